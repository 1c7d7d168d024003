namespace RadioEncoder.Core.Streaming;

/// <summary>
/// Grades stream signal from unknown and no network up to excellent.
/// </summary>
public enum SignalLevel { Unknown, NoNetwork, Stalled, Poor, Fair, Good, Excellent }
