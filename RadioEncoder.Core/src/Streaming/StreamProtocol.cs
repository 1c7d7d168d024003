namespace RadioEncoder.Core.Streaming;

/// <summary>
/// Lists the stream protocols: Icecast or Shoutcast v1.
/// </summary>
public enum StreamProtocol { Icecast, ShoutcastV1 }
