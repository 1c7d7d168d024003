/*
 * Copies the audio engine's state into the observable properties on each call and drives every
 * time-based feature, so the caller runs Poll on a steady timer. It updates the stream figures and
 * uplink rate, and closes the history entry when a live show drops. It follows the music deck's
 * automatic advances and track ends, and clears finished cue and jingle state. It then runs the
 * sweeper, dead-air, delay, moment, advisor and video ticks, and checks the battery on every 150th
 * call and the capture devices on every 13th.
 */
using System;
using RadioEncoder.Core.Audio;
using RadioEncoder.Core.Streaming;

namespace RadioEncoder.Core;

public partial class Engine
{
    public void Poll()
    {
        // Nothing is polled until audio has started, because every tick below reads the mixer.
        if (!Ready) return;

        // Stream
        var st = Audio.Stream.State;
        var se = Audio.Stream.Error;
        var bytes = Audio.Stream.BytesSent;
        var live = Audio.Stream.SecondsLive;
        var re = Audio.Stream.Reconnects;
        // When offline while connecting, a plainer message replaces the stream's own error;
        // otherwise the stream's error passes through.
        StreamError = !HasInternet && (st == StreamState.Connecting || st == StreamState.Reconnecting)
            ? "No internet connection — will keep trying once you're back online."
            : se;
        StreamState = st;
        StreamHealth = Audio.Stream.Health;
        StreamBytes = bytes;
        StreamSeconds = live;
        Reconnects = re;
        EffectiveBitrateKbps = Audio.EffectiveBitrateKbps;

        var now = DateTimeOffset.Now;
        var dt = (now - _lastRateAt).TotalMilliseconds;
        // The rate is measured over windows of at least one second. Bytes times 8 divided by
        // milliseconds gives kilobits per second: 16000 bytes in 1000 ms gives 128.
        if (dt >= 1000)
        {
            UplinkKbps = (bytes - _lastBytes) * 8.0 / dt;
            _lastBytes = bytes;
            _lastRateAt = now;
        }
        // The change from live to stopped or failed closes the history entry, and it does so once;
        // an attempt that fails before it is ever live closes it with the failure too.
        if (st == StreamState.Live && !_wasLive)
        {
            // Show just went live.
            _wasLive = true;
        }
        else if (_wasLive && (st == StreamState.Idle || st == StreamState.Failed))
        {
            // Show just went down (unexpected or manual).
            _wasLive = false;
            FinishEntry(st == StreamState.Failed ? se : "Ended");
        }
        else if (st == StreamState.Failed) FinishEntry(se);
        // Keeps the open history entry's totals current between GoLive and FinishEntry.
        if (_entry is not null)
        {
            _entry.Bytes = bytes;
            _entry.Reconnects = re;
        }

        // Air-check recorder
        Recording = Audio.Recording;
        if (Recording) { RecordSeconds = Audio.RecordSeconds; RecordBytes = Audio.RecordBytes; }

        // Music deck: a consumed preload means the engine advanced on its own.
        var musicBefore = MusicState;
        MusicState = Audio.Mixer.Music.State;
        MusicPosition = Audio.Mixer.Music.PositionSec;
        MusicDuration = Audio.Mixer.Music.DurationSec;
        var advanced = Audio.Mixer.Advanced;
        // A change in Mixer.Advanced means the mixer moved onto the preloaded deck itself, and
        // that case takes priority. An end without an advance means no preload was ready, so the
        // next track is loaded from scratch. Otherwise, while music plays with nothing preloaded,
        // PrepareNext is retried on every poll until a preload succeeds.
        if (advanced != _advancedSeen)
        {
            _advancedSeen = advanced;
            OnDeckAdvanced();
        }
        else if (MusicState == DeckState.Ended && musicBefore == DeckState.Playing)
            OnTrackEnded();
        else if (MusicState == DeckState.Playing && _preloaded is null && MusicDuration > 0)
            PrepareNext();

        // Cue deck
        CueState = Audio.Mixer.Cue.State;
        CuePosition = Audio.Mixer.Cue.PositionSec;
        CueDuration = Audio.Mixer.Cue.DurationSec;
        if (CueState is DeckState.Stopped or DeckState.Ended)
        {
            // An ended cue is also stopped in the mixer, so the next poll reads Stopped.
            if (CueState == DeckState.Ended) Audio.Mixer.StopCue();
            CueTrack = null;
        }

        // Jingles
        JingleState = Audio.Mixer.Jingle.State;
        // Clearing JinglePad frees the bus for sweepers, which wait while it is set.
        if (JingleState is DeckState.Stopped or DeckState.Ended)
            JinglePad = null;

        // These ticks read the deck states refreshed just above.
        TickSweepers();
        TickDeadAir();
        TickDelayBuffer();
        TickSaveMoment();
        TickAdvisor();
        TickVideoStream();

        // Battery level barely changes — poll it less often than the rest.
        _slowTick++;
        if (_slowTick % 150 == 0)
            RefreshBattery();

        // Backstop for a default-device change with no WASAPI callback of its own
        // (e.g. Windows Sound Control Panel / Sound settings), which otherwise left
        // audio silent until the app was restarted.
        if (_slowTick % 13 == 0)
            TickAudioRoute();
    }
}
