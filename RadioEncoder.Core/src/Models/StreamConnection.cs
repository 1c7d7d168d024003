/*
 * Describes where and how the encoder connects to a stream server: host, port, mount, source
 * credentials, server type and the station's DJ mode. It is read from the panel's station JSON
 * (snake_case), stored by Session as JSON, and built directly by the manual-connection dialog.
 */
using System.Text.Json.Serialization;

namespace RadioEncoder.Core.Models;

/// <summary>A stream server's address and source login.</summary>
public sealed class StreamConnection
{
    [JsonPropertyName("host")] public string Host { get; set; } = "";
    [JsonPropertyName("port")] public int Port { get; set; }
    [JsonPropertyName("mount")] public string Mount { get; set; } = "/";
    [JsonPropertyName("username")] public string? Username { get; set; }
    [JsonPropertyName("password")] public string? Password { get; set; }
    /// <summary>Written and read by name ("Icecast", "ShoutcastV1"), in any case.</summary>
    [JsonPropertyName("server_type"), JsonConverter(typeof(JsonStringEnumConverter<ServerType>))]
    public ServerType ServerType { get; set; } = ServerType.Icecast;
    /// <summary>The panel's DJ mode; "schedule" allows going live only in an open show window.</summary>
    [JsonPropertyName("dj_mode")] public string? DjMode { get; set; }

    /// <summary>True when host, port and password are all present, so a source can connect.</summary>
    [JsonIgnore] public bool IsComplete => Host.Length > 0 && Port > 0 && !string.IsNullOrEmpty(Password);
}
