/*
 * Implements the engine's automatic features and its smaller controls. TickDeadAir,
 * TickDelayBuffer, TickSaveMoment and TickAdvisor run from Poll. They turn meter readings and
 * audio-engine flags into state and actions: emergency playback after long silence, a looping
 * filler while the safety delay refills, highlight-clip bookkeeping, and advice items with
 * one-click actions. The remaining methods are UI-facing actions: ending emergency mode, sending
 * titles, the air-check recorder, talk mode, voice presets, scenes and system-audio capture.
 * Advice actions and scenes work by changing settings, which reach the mixer through the settings
 * handler wired in Init.
 */
using System;
using System.IO;
using System.Linq;
using RadioEncoder.Core.Audio;
using RadioEncoder.Core.Data;
using RadioEncoder.Core.Models;
using RadioEncoder.Core.Streaming;
using RadioEncoder.Core.Video;

namespace RadioEncoder.Core;

public partial class Engine
{
    // --- Dead-air guardian --------------------------------------------------

    private void TickDeadAir()
    {
        // Off air, the guardian resets completely, including the emergency flag, so the next
        // broadcast starts with no silence counted.
        if (!IsLive)
        {
            _deadAirSilenceStartedAt = null;
            DeadAirSilentSeconds = 0;
            DeadAirTriggered = false;
            _deadAirEmergencyActive = false;
            return;
        }
        // With the guardian turned off, the silence timer resets, but a banner already raised
        // stays until it is dismissed.
        if (!_settings.DeadAirOn)
        {
            _deadAirSilenceStartedAt = null;
            DeadAirSilentSeconds = 0;
            return;
        }

        if (Meters.Master < DeadAirSilenceThreshold)
        {
            // The start time is kept across ticks so the count runs continuously. Example: with
            // DeadAirSeconds at 10, silence that began at time t triggers on the first tick at
            // t+10s or later. DeadAirTriggered then prevents repeats.
            _deadAirSilenceStartedAt ??= DateTimeOffset.Now;
            DeadAirSilentSeconds = (DateTimeOffset.Now - _deadAirSilenceStartedAt.Value).TotalSeconds;
            if (!DeadAirTriggered && DeadAirSilentSeconds >= _settings.DeadAirSeconds)
                TriggerDeadAir();
        }
        else
        {
            _deadAirSilenceStartedAt = null;
            DeadAirSilentSeconds = 0;
        }
    }

    private void TriggerDeadAir()
    {
        // A negative pad means no jingle is configured.
        if (_settings.DeadAirJinglePad >= 0)
            FireJingle(_settings.DeadAirJinglePad);

        var targetId = _settings.DeadAirPlaylistId;
        // An empty or unknown playlist id keeps the current playlist.
        var target = !string.IsNullOrEmpty(targetId)
            ? _library.Playlists.FirstOrDefault(p => p.Id == targetId)
            : null;
        if (target is not null)
            _library.Select(target);

        // Advances, as a user action would, to the next track of whichever playlist is now active.
        // Emergency mode is marked active only if Advance returned a track.
        var track = Playlist.Advance(fromUser: true);
        if (track is not null)
        {
            Play(track);
            _deadAirEmergencyActive = true;
        }
        // Set even when there is nothing to play, so the banner still shows and the trigger does
        // not repeat.
        DeadAirTriggered = true;
    }

    /// <summary>Called by the UI's "End Emergency Mode" button — stops the
    /// substitute audio and resets the guardian so a fresh silence can trigger
    /// again later.</summary>
    public void StopEmergency()
    {
        // The music deck is stopped only when the guardian started music. Otherwise only the
        // guardian's state is reset.
        if (_deadAirEmergencyActive)
        {
            Stop();
            _deadAirEmergencyActive = false;
        }
        DeadAirTriggered = false;
        _deadAirSilenceStartedAt = null;
        DeadAirSilentSeconds = 0;
    }

    /// <summary>The user dismissed the in-app "you've been silent" warning
    /// without ending Emergency Mode — they know, and they're handling it.</summary>
    public void DismissDeadAirBanner() => DeadAirTriggered = false;

    // --- Safety/rewind delay ------------------------------------------------

    private void TickDelayBuffer()
    {
        // Rebuilding means a delay is configured but the audio engine's delay buffer is not yet
        // ready; only then is the filler fed.
        DelayBufferedSeconds = Audio.DelayBufferedSeconds;
        DelayRebuilding = _settings.SafetyDelaySeconds > 0 && !Audio.DelayReady;
        if (!DelayRebuilding || string.IsNullOrEmpty(_settings.DelayFillerPath))
            return;

        // Keep a dedicated filler deck going while the buffer fills back up.
        if (_fillerLoadedPath != _settings.DelayFillerPath)
        {
            _fillerPlayer?.Dispose();
            _fillerPlayer = new DeckPlayer(AudioEngine.SampleRate, AudioEngine.Channels);
            _fillerPlayer.Load(_settings.DelayFillerPath);
            _fillerLoadedPath = _settings.DelayFillerPath;
        }
        // A failed load leaves HasFile false, so nothing is written and the delay refills in
        // silence.
        if (_fillerPlayer is null || !_fillerPlayer.HasFile) return;

        // Loop the filler rather than leaving dead air.
        var read = _fillerPlayer.Read(_fillerBuf);
        if (_fillerPlayer.State == DeckState.Ended)
            _fillerPlayer.Restart();
        if (read > 0)
            Audio.FillerRing.Write(_fillerBuf.AsSpan(0, read));
    }

    public void DumpDelay() => Audio.Dump();

    // --- Save a Moment (highlight clip) --------------------------------

    /// <summary>Starts a highlight capture. Returns an error message, or null.</summary>
    public string? SaveMoment()
    {
        // Checks run in order: the feature is enabled, the engine is live, and no capture is
        // already running.
        if (!_settings.HighlightOn)
            return "Turn on Save Moment in Automation settings first.";
        if (!IsLive)
            return "You need to be live to save a moment.";
        if (Audio.CapturingHighlight)
            return null;  // already saving one — show the button's own "Saving…" state instead

        // A timestamped name that uses dashes instead of colons, which Windows file names cannot
        // contain.
        var path = Path.Combine(RecordingsDir(), $"moment-{DateTime.Now:yyyy-MM-dd'T'HH-mm-ss}.mp3");
        // The capture runs inside the audio engine; TickSaveMoment collects its result.
        Audio.StartHighlightCapture(path, _settings.HighlightPreSeconds, _settings.HighlightPostSeconds, _settings.BitrateKbps);
        SavingMoment = true;
        MomentFailed = false;
        return null;
    }

    private void TickSaveMoment()
    {
        // Mirrors the audio engine's progress on each poll. A finished path or a failure is
        // handled once and then cleared, so it is counted only once.
        SavingMoment = Audio.CapturingHighlight;
        MomentRemainingSeconds = Audio.HighlightRemainingSeconds;
        if (Audio.HighlightResultPath is not null)
        {
            LastMomentPath = Audio.HighlightResultPath;
            HighlightCount++;
            Audio.ClearHighlightResult();
        }
        else if (Audio.HighlightFailed)
        {
            MomentFailed = true;
            Audio.ClearHighlightResult();
        }
    }

    // --- Live audio advisor -------------------------------------------------

    private void TickAdvisor()
    {
        // Turning the advisor off clears all advice but keeps the dismissal mutes.
        if (!_settings.AdvisorOn)
        {
            if (Advice.Count > 0) Advice.Clear();
            return;
        }

        var now = DateTimeOffset.Now;
        var meters = Meters;

        // --- rule: recent clipping (3+ hot samples in the last 10s) ---
        while (_clipTimestamps.Count > 0 && (now - _clipTimestamps.Peek()).TotalSeconds > 10.0)
            _clipTimestamps.Dequeue();
        // Each poll with the mic meter at 0.99 or more adds one timestamp, after entries older
        // than 10 s are dropped. Three such polls within 10 s raise the advice.
        if (meters.Mic >= 0.99f)
            _clipTimestamps.Enqueue(now);
        // The action scales mic gain by 0.63, about -4 dB, with a floor of 0.3. A gain of 1.0
        // becomes 0.63, and 0.4 becomes 0.3.
        Raise("clip", _clipTimestamps.Count >= 3,
            "Your mic is clipping — the signal is hitting the ceiling and distorting.",
            "Lower mic gain", () => { _settings.MicGain = Math.Max(0.3, _settings.MicGain * 0.63); });

        // --- rule: music louder than voice while talking ---
        var kLevel = 1f - MathF.Exp(-0.04f);
        // kLevel is about 0.039, so each average moves about 4% of the way toward the current
        // meter on each poll, smoothing over roughly 25 polls.
        _voiceLevelAvg += (meters.Mic - _voiceLevelAvg) * kLevel;
        _musicLevelAvg += (meters.Music - _musicLevelAvg) * kLevel;
        // Talking is judged from the smoothed voice level. The rule also needs an always-on mic,
        // Auto Talk off, music playing, and music averaging more than 1.4 times the voice.
        // Example: voice at 0.1 and music at 0.15 raises it.
        var talking = MicMode != MicMode.Off && _voiceLevelAvg > 0.05f;
        Raise("musicOverVoice", MicMode == MicMode.Always && !_settings.AutoTalkOn &&
            MusicState == DeckState.Playing && talking && _musicLevelAvg > (_voiceLevelAvg * 1.4f),
            "Your music sounds louder than your voice while you're talking.",
            "Turn on Auto Talk", () => { _settings.AutoTalkOn = true; });

        // --- rule: a steady hum from the mic even when you're not talking ---
        _noiseBucketMin = Math.Min(_noiseBucketMin, meters.Mic);
        // The minimum and maximum are collected over buckets of 25 polls.
        _noiseBucketMax = Math.Max(_noiseBucketMax, meters.Mic);
        _noiseBucketTicks++;
        if (_noiseBucketTicks >= 25)
        {
            // Levels at or below 1e-5 count as -100 dB, which avoids taking the log of zero.
            var minDb = _noiseBucketMin > 1e-5f ? 20f * MathF.Log10(_noiseBucketMin) : -100f;
            var maxDb = _noiseBucketMax > 1e-5f ? 20f * MathF.Log10(_noiseBucketMax) : -100f;
            // The rule needs the gate off, the engine live, a floor above -45 dB, peaks below -18
            // dB and less than 12 dB of spread: a steady low signal rather than speech. The action
            // sets the gate threshold 8 dB above the observed peak, clamped to -70..-25, so a peak
            // of -40 dB gives -32.
            Raise("noiseFloor", !_settings.GateOn && IsLive && minDb > -45f && maxDb < -18f && (maxDb - minDb) < 12f,
                "There's a steady background hum your noise gate could clean up.",
                "Enable noise gate", () => { _settings.GateOn = true; _settings.GateThresholdDb = Math.Clamp(maxDb + 8f, -70f, -25f); });
            // The bucket resets for the next 25 polls whatever the result.
            _noiseBucketMin = 1f;
            _noiseBucketMax = 0f;
            _noiseBucketTicks = 0;
        }

        // --- rule: stream backlog not draining ---
        if (IsLive && Audio.CurrentBacklogMs > 3000)
            _backlogOverSince ??= now;
        else
            _backlogOverSince = null;
        // Requires the backlog to stay above 3000 ms for more than 5 s without a break; any dip
        // resets the start time.
        Raise("network", _backlogOverSince is not null && (now - _backlogOverSince.Value).TotalSeconds > 5 && !_settings.AdaptiveBitrateOn,
            "Your connection is struggling to keep up with the stream.",
            "Enable adaptive quality", () => { _settings.AdaptiveBitrateOn = true; });

        // --- rule: battery getting low while live ---
        Raise("battery", IsLive && BatteryLevel is > 0 and <= 20 && !PowerStatus.IsCharging(),
            "Running low on battery while on-air — plug in if you can.", null, null);

        // --- rule: mic signal is completely dead while the mic should be hot ---
        if (MicMode == MicMode.Always && IsLive && meters.Mic < 0.001f)
            _micSilentSince ??= now;
        else
            _micSilentSince = null;
        // Fires after the mic reads below 0.001 for more than 15 s while live with the mic always
        // on; other mic modes are expected to go quiet.
        Raise("micSilent", _micSilentSince is not null && (now - _micSilentSince.Value).TotalSeconds > 15,
            "Your mic has been completely silent for a while — check it's not muted or disconnected.", null, null);
    }

    private void Raise(string ruleId, bool active, string message, string? fixLabel, Action? fix)
    {
        // Keeps one item per rule id. Raise adds the item once while its rule holds and removes it
        // when the rule clears or is muted.
        var existing = Advice.FirstOrDefault(a => a.RuleId == ruleId);
        var muted = _adviceDismissedUntil.TryGetValue(ruleId, out var until) && DateTimeOffset.Now < until;

        if (!active || muted)
        {
            if (existing is not null) Advice.Remove(existing);
            return;
        }
        // An existing item is not replaced, so its message and action stay as first captured. The
        // noise-gate action keeps the maxDb from the bucket that first raised it.
        if (existing is null)
            Advice.Add(new AdviceItem { RuleId = ruleId, Message = message, FixLabel = fixLabel, Fix = fix });
    }

    public void DismissAdvice(AdviceItem item)
    {
        // Mutes the rule for 10 minutes. Until then, Raise removes and skips it even if the
        // condition still holds.
        _adviceDismissedUntil[item.RuleId] = DateTimeOffset.Now.AddMinutes(10);
        Advice.Remove(item);
    }

    public void ApplyAdviceFix(AdviceItem item)
    {
        // Fix is null for advice with no action. The item is removed either way and can return on
        // a later poll if the condition persists.
        item.Fix?.Invoke();
        Advice.Remove(item);
    }

    /// <summary>Sends the now-playing title to the live station, if titles are enabled —
    /// through the direct-stream relay when the station uses one, otherwise via the
    /// stream server's metadata update.</summary>
    private void PushTitle(Track? t)
    {
        // Titles are sent only while live; tracks played off air are not sent later.
        if (t is null || !_settings.SendTitles || !IsLive) return;
        var station = LiveStation;
        var relay = DirectStreamTitleRelay;
        // The relay is used only when the station is direct-stream, has a token, and the UI has
        // set a relay. Otherwise the server metadata update is used.
        if (station is { IsDirectStream: true } && relay is not null && station.DirectStreamToken is not null)
        {
            relay(station.DirectStreamToken, t.Display);
            return;
        }
        // Shoutcast source protocol requires re-entering the source password to
        // update the title mid-stream, so we re-handshake with the live config.
        var config = CurrentStreamConfigForMetadata();
        // The returned task is not awaited, so playback does not wait on the server.
        if (config is not null)
            StreamClient.UpdateMetadataAsync(config, t.Display);
    }

    private StreamConfig? CurrentStreamConfigForMetadata()
    {
        var station = LiveStation;
        // Null when Go Live has not been pressed, in which case PushTitle sends nothing.
        if (station is null) return null;
        var c = station.Connection;
        // Built fresh from the station connection with the same defaults as GoLive: user "source"
        // and an empty password when unset, and Icecast unless the server is Shoutcast v1.
        return new StreamConfig
        {
            Host = c.Host,
            Port = c.Port,
            Mount = c.Mount,
            Username = c.Username ?? "source",
            Password = c.Password ?? "",
            Protocol = c.ServerType == ServerType.ShoutcastV1 ? StreamProtocol.ShoutcastV1 : StreamProtocol.Icecast,
        };
    }

    // --- Air-check recorder -------------------------------------------------

    public string? StartRecording()
    {
        var dir = RecordingsDir();
        var stamp = DateTime.Now.ToString("yyyy-MM-dd'T'HH-mm-ss");
        var path = Path.Combine(dir, $"aircheck-{stamp}.mp3");
        var rc = Audio.StartRecord(path, _settings.BitrateKbps);
        // StartRecord returns 0 on success. A -2 is reported as an unwritable path, and any other
        // code as a general failure.
        if (rc != 0) return rc == -2 ? $"Cannot write to {path}" : "Recorder failed to start";
        RecordPath = path; Recording = true;
        // Links the file to the open broadcast entry.
        if (_entry is not null) _entry.RecordingPath = path;
        return null;
    }

    public void StopRecording() { Audio.StopRecord(); Recording = false;}

    public static string RecordingsDir()
    {
        // Creates the folder on every call, so callers get a directory that exists.
        var dir = Path.Combine(AppPaths.DataDir, "Recordings");
        Directory.CreateDirectory(dir);
        return dir;
    }

    // --- Talk mode ----------------------------------------------------------

    public void SetMicMode(MicMode m)
    {
        Audio.Mixer.Mode = m;
        // Leaving tap-to-talk releases a held push-to-talk so the mixer is not left latched on.
        if (m != MicMode.TapToTalk && Ptt) SetPtt(false);
        MicMode = m;
    }

    public void SetPtt(bool on)
    {
        Audio.Mixer.Ptt = on;
        Ptt = on;
    }

    public void TogglePtt() => SetPtt(!Ptt);

    // --- Voice presets ------------------------------------------------------

    /// <summary>Applies a voice preset's mic/ducking settings. Returns false if the
    /// id doesn't match any preset (e.g. a custom one was deleted).</summary>
    public bool ApplyVoicePreset(string id)
    {
        // The preset is applied by writing settings, which then reach the mixer through the
        // settings handler.
        var p = VoicePresets.Find(id);
        if (p is null) return false;
        VoicePresets.ApplyTo(_settings, p);
        return true;
    }

    public bool ApplyScene(string id)
    {
        var scene = _scenes.Scenes.FirstOrDefault(s => s.Id == id);
        if (scene is null) return false;

        // Mic mode goes through SetMicMode so a held push-to-talk is released, and each settings
        // write below triggers a full ApplySettings.
        SetMicMode(scene.MicMode);
        _settings.AutoTalkOn = scene.AutoTalk;
        _settings.DuckLevel = scene.DuckLevel;
        _settings.MicGain = scene.MicGain;
        _settings.MusicGain = scene.MusicGain;
        _settings.SystemGain = scene.SystemGain;
        _settings.BitrateKbps = scene.BitrateKbps;
        _settings.JinglesDuck = scene.JinglesDuck;
        // The preset's result is ignored, so a scene whose preset no longer exists still applies
        // its other values.
        ApplyVoicePreset(scene.VoicePresetId);
        // The scene's playlist is selected only if it still exists in the library.
        if (!string.IsNullOrEmpty(scene.PlaylistId) && _library.Playlists.Any(p => p.Id == scene.PlaylistId))
        {
            var target = _library.Playlists.First(p => p.Id == scene.PlaylistId);
            _library.Select(target);
        }
        _scenes.LastAppliedId = id;
        return true;
    }

    public Scene SaveCurrentAsScene(string name, SceneIcon icon)
        => _scenes.SaveCurrentAs(name, icon, MicMode, _settings, Playlist.Id);

    public void SetSystemAudio(bool on)
    {
        SystemAudioError = null;
        var ok = Audio.SetSystemAudioEnabled(on);
        // SystemAudio is true only when enabling succeeded. A failed call copies the audio
        // engine's error.
        SystemAudio = ok && on;
        if (!ok) SystemAudioError = Audio.AudioError;
    }

    /// <summary>
    /// Known platforms use their fixed ingest URL; any other value uses the custom URL from
    /// settings.
    /// </summary>
    private static string PlatformUrl(VideoPlatform platform, string customUrl) => platform switch
    {
        VideoPlatform.YouTube => VideoStreamTarget.YouTubeUrl,
        VideoPlatform.Facebook => VideoStreamTarget.FacebookUrl,
        _ => customUrl,
    };
}
