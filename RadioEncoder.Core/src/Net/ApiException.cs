/*
 * The one error PanelApi throws: a message fit to show the user, the HTTP status when the panel
 * answered (null for network failures and timeouts), and whether the panel asks for a two-factor
 * code.
 */
namespace RadioEncoder.Core.Net;

/// <summary>A failed panel call.</summary>
public sealed class ApiException(string message, int? status, bool twoFactorRequired) : Exception(message)
{
    /// <summary>The HTTP status, or null when no answer came.</summary>
    public int? Status { get; } = status;
    /// <summary>True when the sign-in needs a two-factor code.</summary>
    public bool TwoFactorRequired { get; } = twoFactorRequired;
}
