/*
 * What a panel sign-in returns: the bearer token, the account and its stations.
 */
using RadioEncoder.Core.Models;

namespace RadioEncoder.Core.Net;

/// <summary>The result of PanelApi.LoginAsync.</summary>
public sealed class LoginResult
{
    public string Token { get; init; } = "";
    public AppUser User { get; init; } = new();
    public List<Station> Stations { get; init; } = [];
}
