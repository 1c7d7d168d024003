/*
 * The settings of one source connection to a streaming server: where to connect, how to log in and
 * how the station describes itself. Engine.GoLive builds one from the station's connection for
 * StreamClient.Start and AudioEngine.StartStream; the title push builds a shorter one that carries
 * only the address, login and protocol.
 */
namespace RadioEncoder.Core.Streaming;

/// <summary>Where and how StreamClient connects, and the station details it announces to the server.</summary>
public sealed class StreamConfig
{
    /// <summary>Server host name or address.</summary>
    public string Host { get; init; } = "";
    public int Port { get; init; }
    /// <summary>Icecast mount point, for example "/live"; Shoutcast v1 ignores it.</summary>
    public string Mount { get; init; } = "";
    /// <summary>Icecast source user; Shoutcast v1 sends only the password.</summary>
    public string Username { get; init; } = "";
    public string Password { get; init; } = "";
    /// <summary>Nominal MP3 bitrate, announced to the server and used to turn queued bytes into seconds.</summary>
    public int BitrateKbps { get; init; }
    /// <summary>Station name, genre, web address and description sent in the ice-* / icy-* headers.</summary>
    public string Name { get; init; } = "";
    public string Genre { get; init; } = "";
    public string Url { get; init; } = "";
    public string Description { get; init; } = "";
    /// <summary>Asks the server to list the stream in its public directory.</summary>
    public bool IsPublic { get; init; }
    public StreamProtocol Protocol { get; init; } = StreamProtocol.Icecast;
}
