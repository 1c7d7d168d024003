/*
 * The direct-stream service's answers as PanelApi builds them: the plans on sale, a checkout, an
 * account (with its stream connection and API token), the stream's status and a checkout order's
 * status.
 */
using RadioEncoder.Core.Models;

namespace RadioEncoder.Core.Net;

/// <summary>The plans on sale, their currency and the payment gateways offered.</summary>
public sealed class DirectStreamPlans
{
    public string Currency { get; init; } = "USD";
    public List<string> Gateways { get; init; } = [];
    public List<DirectStreamPlan> Plans { get; init; } = [];
}

/// <summary>One plan: its key, listener slots, bitrate and price in minor units.</summary>
public sealed class DirectStreamPlan
{
    public string Plan { get; init; } = "";
    public int Listeners { get; init; }
    public int BitrateKbps { get; init; }
    public int AmountMinor { get; init; }
}

/// <summary>A started checkout: where to pay, and the order reference to poll.</summary>
public sealed class DirectStreamCheckout
{
    public required string CheckoutUrl { get; init; }
    public required string Reference { get; init; }
}

/// <summary>A signed-in direct-stream account.</summary>
public sealed class DirectStreamAccount
{
    public string Email { get; init; } = "";
    public string Plan { get; init; } = "";
    public string ListenUrl { get; init; } = "";
    public string? LogoUrl { get; init; }
    /// <summary>The bearer token of the account's direct-stream calls.</summary>
    public string ApiToken { get; init; } = "";
    public StreamConnection Connection { get; init; } = new();
    public bool ShowListeners { get; init; } = true;
}

/// <summary>Whether the account may stream now, why not, and its listener count.</summary>
public sealed class DirectStreamStatus
{
    public bool Ok { get; init; }
    public string? Message { get; init; }
    public int? Listeners { get; init; }
}

/// <summary>A checkout order's state ("pending", "paid", "failed", "unknown"), with the account once paid.</summary>
public sealed class DirectStreamOrderStatus
{
    public string Status { get; init; } = "unknown";
    public DirectStreamAccount? Account { get; init; }
    public string? Reason { get; init; }
}
