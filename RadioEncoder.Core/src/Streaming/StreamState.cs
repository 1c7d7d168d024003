namespace RadioEncoder.Core.Streaming;

/// <summary>
/// Lists the lifecycle states of a stream connection, from idle to failed.
/// Failed is terminal for a run: StreamClient's loop returns on a fatal handshake answer, and Stop
/// leaves Failed in place so Error stays visible.
/// </summary>
public enum StreamState { Idle, Connecting, Live, Reconnecting, Failed }
