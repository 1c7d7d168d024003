namespace RadioEncoder.Core.Streaming;

/// <summary>
/// Lists the lifecycle states of a stream connection, from idle to failed.
/// </summary>
public enum StreamState { Idle, Connecting, Live, Reconnecting, Failed }
