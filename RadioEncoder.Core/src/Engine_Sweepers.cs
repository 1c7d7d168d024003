/*
 * Schedules and plays sweepers, which are timed groups of tracks played on the jingle bus. On each
 * poll, TickSweepers drops state for deleted sweepers, schedules newly enabled or changed ones one
 * interval ahead, and moves due ones into a queue without duplicates. Only one sweeper plays at a
 * time, and none starts while a manual jingle plays or a pad is set. StartNextQueuedSweeper takes
 * the head of the queue and plays either one random track or the first track of a sequence; later
 * polls play the rest of the sequence as the bus frees. PreviewSweeper plays a single track on
 * demand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RadioEncoder.Core.Audio;
using RadioEncoder.Core.Data;

namespace RadioEncoder.Core;

public partial class Engine
{
    private void TickSweepers()
    {
        var now = DateTimeOffset.Now;
        var sweepers = _sweepers.Sweepers;
        var ids = sweepers.Select(s => s.Id).ToHashSet();

        // Forget sweepers that were deleted.
        foreach (var stale in _sweeperNextDueAt.Keys.Where(k => !ids.Contains(k)).ToList())
            _sweeperNextDueAt.Remove(stale);
        foreach (var stale in _sweeperScheduledInterval.Keys.Where(k => !ids.Contains(k)).ToList())
            _sweeperScheduledInterval.Remove(stale);
        _sweeperQueue.RemoveAll(id => !ids.Contains(id));

        // (Re)schedule enabled sweepers whose interval is new or has changed.
        foreach (var s in sweepers)
        {
            if (!s.Enabled)
            {
                _sweeperNextDueAt.Remove(s.Id);
                _sweeperScheduledInterval.Remove(s.Id);
            }
            else if (!_sweeperScheduledInterval.TryGetValue(s.Id, out var interval) || interval != s.IntervalMinutes)
            {
                // A new or changed interval counts from now, so a new 15-minute sweeper first
                // fires 15 minutes later rather than at once.
                _sweeperNextDueAt[s.Id] = now.AddMinutes(s.IntervalMinutes);
                _sweeperScheduledInterval[s.Id] = s.IntervalMinutes;
            }
        }

        // A sweeper is running: play its next track once the jingle bus is free.
        if (_activeSweeperId != null)
        {
            // Waits until the jingle deck has stopped, then plays the next sequence track, one per
            // poll that finds the bus free.
            if (JingleState is DeckState.Stopped or DeckState.Ended)
            {
                if (_sweeperSequenceRemaining.Count > 0)
                {
                    var nextPath = _sweeperSequenceRemaining[0];
                    _sweeperSequenceRemaining.RemoveAt(0);
                    Audio.Mixer.PlayJingle(nextPath, 1f, true);
                    return;
                }
                // When the sequence is done, the bus is released and any queued sweeper starts
                // straight away.
                _activeSweeperId = null;
                StartNextQueuedSweeper();
            }
            return;
        }
        // A manual jingle holds off scheduling completely. Due times keep passing, and those
        // sweepers fire once the bus is free.
        if (JingleState == DeckState.Playing || JinglePad.HasValue)
            return;

        var due = new List<string>();
        foreach (var s in sweepers)
        {
            if (s.Enabled && _sweeperNextDueAt.TryGetValue(s.Id, out var dueAt) && now >= dueAt)
                due.Add(s.Id);
        }
        if (due.Count == 0)
        {
            StartNextQueuedSweeper();
            return;
        }

        foreach (var dueId in due)
        {
            var sweeper = sweepers.First(x => x.Id == dueId);
            // The next due time counts from this poll rather than from the missed due time, so a
            // late sweeper does not fire twice to catch up.
            _sweeperNextDueAt[dueId] = now.AddMinutes(sweeper.IntervalMinutes);
            if (!_sweeperQueue.Contains(dueId))
                _sweeperQueue.Add(dueId);
        }
        StartNextQueuedSweeper();
    }

    private void StartNextQueuedSweeper()
    {
        if (_sweeperQueue.Count == 0 || _activeSweeperId != null) return;
        if (JingleState == DeckState.Playing || JinglePad.HasValue) return;

        var id = _sweeperQueue[0];
        _sweeperQueue.RemoveAt(0);
        var sweeper = _sweepers.Sweepers.FirstOrDefault(x => x.Id == id);
        // A sweeper deleted or emptied after it was queued is dropped without playing and without
        // recording a fire time.
        if (sweeper is null || sweeper.Tracks.Count == 0) return;

        _activeSweeperId = id;
        _sweeperLastFiredAt[id] = DateTimeOffset.Now;
        _sweeperSequenceRemaining.Clear();
        if (sweeper.Mode == SweeperPlayMode.Random)
        {
            // Random mode plays a single track each time it fires.
            Audio.Mixer.PlayJingle(sweeper.Tracks[_rng.Next(sweeper.Tracks.Count)], 1f, true);
            return;
        }

        // Sequence mode: play the tracks in order, one per free jingle bus.
        _sweeperSequenceRemaining.AddRange(sweeper.Tracks);
        var first = _sweeperSequenceRemaining[0];
        _sweeperSequenceRemaining.RemoveAt(0);
        Audio.Mixer.PlayJingle(first, 1f, true);
    }

    /// <summary>Plays one track of <paramref name="s"/> on the jingle bus. Returns an error or null.</summary>
    public string? PreviewSweeper(Sweeper s)
    {
        if (s.Tracks.Count == 0)
            return "Add at least one track first.";
        // Refused while a sweeper sequence owns the bus or a jingle is playing.
        if (SweeperBusBusy)
            return "Something is already playing on the jingle bus — try again in a moment.";

        // In sequence mode, the preview plays the first track.
        var path = s.Mode == SweeperPlayMode.Random ? s.Tracks[_rng.Next(s.Tracks.Count)] : s.Tracks[0];
        if (Audio.Mixer.PlayJingle(path, 1f, true) != 0)
            return "Could not play that file.";
        return null;
    }
}
