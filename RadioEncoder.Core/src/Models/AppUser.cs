/*
 * The signed-in panel account as the panel's login and me responses give it, and as Session
 * stores it in SecureStore.
 */
using System.Text.Json.Serialization;

namespace RadioEncoder.Core.Models;

/// <summary>The signed-in account.</summary>
public sealed class AppUser
{
    [JsonPropertyName("email")] public string? Email { get; set; }
    [JsonPropertyName("name")] public string? Name { get; set; }
}
