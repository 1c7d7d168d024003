/*
 * Declares the sweeper and battery-warning state, plus read-only views for the UI: a sweeper's
 * next due and last fired times, whether the jingle bus is taken, and whether a monitoring hint
 * should show.
 */
using System;
using RadioEncoder.Core.Audio;
using RadioEncoder.Core.Data;

namespace RadioEncoder.Core;

public partial class Engine
{
    private string? _activeSweeperId;
    private bool _batteryWarned;
    private int _slowTick;

    public DateTimeOffset? SweeperNextDueAt(Sweeper s) => _sweeperNextDueAt.TryGetValue(s.Id, out var at) ? at : null;
    public DateTimeOffset? SweeperLastFiredAt(Sweeper s) => _sweeperLastFiredAt.TryGetValue(s.Id, out var at) ? at : null;
    /// <summary>
    /// Stays busy while a sweeper sequence owns the bus, even between its tracks when the jingle
    /// deck has stopped.
    /// </summary>
    public bool SweeperBusBusy => _activeSweeperId != null || JingleState == DeckState.Playing;

    /// <summary>True when monitoring isn't on, but audio is playing that the
    /// presenter probably can't hear.</summary>
    public bool NeedsMonitorHint =>
        !_settings.MonitorOn && (MusicState == DeckState.Playing || JingleState == DeckState.Playing);
}
