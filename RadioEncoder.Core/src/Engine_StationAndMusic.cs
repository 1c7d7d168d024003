/*
 * Handles going on air and the music, cue and jingle decks. RunChecklistAsync probes network,
 * server, credentials, mic level, headphones, battery, disk space, playlist, dead-air guardian and
 * delay, and returns the results. GoLive and EndBroadcast start and stop the encoder and open and
 * close the history entry that Poll keeps updated. The music methods keep NowPlaying, the playlist
 * cursor and the mixer's preloaded next deck in step: Play loads a track and preloads the next
 * one, and Poll calls OnDeckAdvanced or OnTrackEnded when the mixer moves on. Video streaming,
 * imports and device selection pass through to the audio and video engines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using RadioEncoder.Core.Audio;
using RadioEncoder.Core.Data;
using RadioEncoder.Core.Models;
using RadioEncoder.Core.Streaming;
using RadioEncoder.Core.Video;

namespace RadioEncoder.Core;

public partial class Engine
{
    // --- Go Live ------------------------------------------------------------

    /// <summary>Pre-flight checks run before going live.</summary>
    public async Task<List<ChecklistItem>> RunChecklistAsync(Station station)
    {
        var items = new List<ChecklistItem>();

        // Internet
        RefreshConnectivity();
        // Connectivity is refreshed first, so the server check below is skipped when offline.
        items.Add(new ChecklistItem { Label = "Internet", Status = HasInternet ? ChecklistStatus.Ok : ChecklistStatus.Fail,
            Detail = HasInternet ? null : "No connection detected." });

        // Server reachable — a quick TCP connect, not a full handshake.
        var c = station.Connection;
        var reachable = false;
        // Skipped when offline or when there is no host or port, which reports the server as
        // unreachable.
        if (HasInternet && c.Host.Length > 0 && c.Port > 0)
        {
            try
            {
                using var tcp = new System.Net.Sockets.TcpClient();
                var connect = tcp.ConnectAsync(c.Host, c.Port);
                // Waits at most 4 s, and a slower or failed connect counts as unreachable.
                // Exceptions such as a bad host name land in the catch, and the using block closes
                // the client in every case.
                var finished = await Task.WhenAny(connect, Task.Delay(4000)) == connect;
                reachable = finished && tcp.Connected;
            }
            catch { reachable = false; }
        }
        items.Add(new ChecklistItem { Label = "Stream server", Status = reachable ? ChecklistStatus.Ok : ChecklistStatus.Fail,
            Detail = reachable ? $"{c.Host}:{c.Port}" : "Could not reach the server." });

        // Station credentials present
        if (!c.IsComplete)
            items.Add(new ChecklistItem { Label = "Station credentials", Status = ChecklistStatus.Fail, Detail = "No encoder password set." });
        else if (station.Status == "suspended")
            items.Add(new ChecklistItem { Label = "Station credentials", Status = ChecklistStatus.Fail, Detail = "This station is suspended." });
        else if (c.DjMode == "schedule" && !station.Shows.Any(s => s.WindowOpenNow))
            items.Add(new ChecklistItem { Label = "Station credentials", Status = ChecklistStatus.Warn, Detail = "No scheduled show window is open right now." });
        else
            items.Add(new ChecklistItem { Label = "Station credentials", Status = ChecklistStatus.Ok });

        // A real microphone signal, not just "a device exists".
        if (!Ready || !HasMicrophone)
            items.Add(new ChecklistItem { Label = "Microphone", Status = ChecklistStatus.Fail, Detail = "No microphone detected." });
        else
        {
            // Samples Peak[0] every 50 ms for 30 reads, about 1.5 s, and keeps the highest. A peak
            // below 0.004 warns that the mic is too quiet, and above 0.98 that it is clipping.
            // Example: a peak of 0.3 passes and shows the device name.
            var peak = 0f;
            for (var i = 0; i < 30; i++)
            {
                peak = Math.Max(peak, Audio.Mixer.Meters.Peak[0]);
                await Task.Delay(50);
            }
            items.Add(new ChecklistItem
            {
                Label = "Microphone",
                Status = peak is < 0.004f or > 0.98f ? ChecklistStatus.Warn : ChecklistStatus.Ok,
                Detail = peak < 0.004f ? $"Very quiet — check it's the right device ({CaptureDeviceName})." :
                    peak > 0.98f ? "Clipping — turn the mic gain down a little." : CaptureDeviceName,
            });
        }

        // Monitoring through speakers rather than headphones risks feedback.
        var playbackDevice = Audio.Devices(false).FirstOrDefault(d => d.IsDefault)?.Name ?? "";
        // Decided from the name only: the default output passes if its name contains "headphone"
        // or "headset", ignoring case. With monitoring off, the item always passes.
        var headphones = playbackDevice.Contains("headphone", StringComparison.OrdinalIgnoreCase) ||
                         playbackDevice.Contains("headset", StringComparison.OrdinalIgnoreCase);
        items.Add(!_settings.MonitorOn || headphones
            ? new ChecklistItem { Label = "Headphones", Status = ChecklistStatus.Ok }
            : new ChecklistItem { Label = "Headphones", Status = ChecklistStatus.Warn, Detail = "Monitor is on but your output doesn't look like headphones — feedback risk." });

        RefreshBattery();
        var charging = PowerStatus.IsCharging();
        // Charging, a level of 0 or below, or 30% and up all pass; 1% to 29% on battery warns.
        items.Add(charging || BatteryLevel <= 0 || BatteryLevel >= 30
            ? new ChecklistItem { Label = "Battery", Status = ChecklistStatus.Ok }
            : new ChecklistItem { Label = "Battery", Status = ChecklistStatus.Warn, Detail = $"{BatteryLevel}% and not charging." });

        long free = 0;
        // Checks the drive that holds the recordings folder. If the lookup throws, free stays 0,
        // which is treated as unknown and passes. Less than 300 MB warns, with the amount shown in
        // whole MB.
        try { free = new DriveInfo(Path.GetPathRoot(RecordingsDir()) ?? "C:\\").AvailableFreeSpace; } catch { }
        items.Add(free >= 300L * 1024 * 1024 || free == 0
            ? new ChecklistItem { Label = "Storage", Status = ChecklistStatus.Ok }
            : new ChecklistItem { Label = "Storage", Status = ChecklistStatus.Warn, Detail = $"Only {free / (1024 * 1024)}MB free." });

        // Playlist has something in it.
        var tracks = Playlist.Snapshot.Tracks.Count;
        items.Add(tracks > 0
            ? new ChecklistItem { Label = "Playlist", Status = ChecklistStatus.Ok, Detail = $"{tracks} track(s)" }
            : new ChecklistItem { Label = "Playlist", Status = ChecklistStatus.Warn, Detail = "Your playlist is empty." });

        // Dead-air guardian on.
        items.Add(_settings.DeadAirOn
            ? new ChecklistItem { Label = "Dead-air fallback", Status = ChecklistStatus.Ok }
            : new ChecklistItem { Label = "Dead-air fallback", Status = ChecklistStatus.Warn, Detail = "The dead-air guardian is off." });

        // Safety delay warmed up (if one is configured).
        if (_settings.SafetyDelaySeconds > 0)
        {
            items.Add(Audio.DelayReady
                ? new ChecklistItem { Label = "Safety delay", Status = ChecklistStatus.Ok, Detail = $"{_settings.SafetyDelaySeconds}s ready" }
                : new ChecklistItem { Label = "Safety delay", Status = ChecklistStatus.Warn, Detail = "Still filling the delay buffer." });
        }

        return items;
    }

    /// <summary>Starts the encoder. Returns an error message, or null on success.</summary>
    public string? GoLive(Station station)
    {
        // Each failed check returns a message without starting anything. The order is audio,
        // credentials, suspension, then connectivity.
        if (!Ready)
            return AudioError is { Length: > 0 } audioError ? audioError : "Audio engine not ready";
        var c = station.Connection;
        if (!c.IsComplete) return "This station has no encoder password yet. Set one in the panel under Go Live.";
        if (station.Status == "suspended")
            return "Could not connect — this station's account is suspended, possibly due to non-payment.";

        RefreshConnectivity();
        if (!HasInternet)
            return "No internet connection — connect to Wi-Fi or mobile data, then try again.";

        var cfg = new StreamConfig
        {
            Host = c.Host,
            Port = c.Port,
            Mount = c.Mount,
            Username = c.Username ?? "source",
            Password = c.Password ?? "",
            BitrateKbps = _settings.BitrateKbps,
            Name = station.Name,
            Genre = "Live",
            Url = station.ListenUrl ?? "",
            Description = "Live from Radio Encoder Pro",
            Protocol = c.ServerType == ServerType.ShoutcastV1 ? StreamProtocol.ShoutcastV1 : StreamProtocol.Icecast,
        };
        // The stream state itself comes from the audio engine; Poll picks up the real state after
        // this.
        Audio.StartStream(cfg);
        LiveStation = station;
        // Manual stations log no station id.
        _entry = _history.Begin(station.Name, _settings.BitrateKbps, station.Manual ? null : station.Id);
        // An air-check already running belongs to this broadcast too.
        if (Audio.Recording) _entry.RecordingPath = RecordPath;
        // Resets the uplink-rate window so the first rate is measured from this broadcast's start.
        _lastBytes = 0; _lastRateAt = DateTimeOffset.Now;
        // Set at once so the UI shows the connecting state before the next Poll.
        StreamState = StreamState.Connecting;
        return null;
    }

    /// <summary>Starts the optional video stream. Returns an error message, or null on success.</summary>
    public string? StartVideoStream()
    {
        // Auto starts from the HD tier.
        var resolvedQuality = _settings.VideoQuality == VideoQualityPreset.Auto ? VideoQualityPreset.Hd : _settings.VideoQuality;
        var q = VideoQuality.For(resolvedQuality);
        // The first target is always sent; a second is added only when dual streaming is on.
        var targets = new List<VideoStreamTarget> { new() { Url = PlatformUrl(_settings.VideoPlatform, _settings.VideoRtmpUrl), StreamKey = _settings.VideoStreamKey } };
        if (_settings.VideoDualPlatform)
            targets.Add(new VideoStreamTarget { Url = PlatformUrl(_settings.VideoPlatform2, _settings.VideoRtmpUrl2), StreamKey = _settings.VideoStreamKey2 });
        var config = new VideoStreamStartConfig
        {
            Source = _settings.VideoSource,
            CameraName = _settings.VideoCameraName,
            BannerPath = _settings.VideoBannerPath,
            Width = q.Width,
            Height = q.Height,
            VideoKbps = q.VideoKbps,
            AutoQuality = _settings.VideoQuality == VideoQualityPreset.Auto,
            Targets = targets,
        };
        // VideoActive is raised before Start and lowered again if Start returns an error or the
        // streamer later gives up.
        Audio.Mixer.VideoActive = true;
        VideoStream.GaveUp = () =>
        {
            Audio.Mixer.VideoActive = false;
        };
        var error = VideoStream.Start(config);
        if (error is not null) Audio.Mixer.VideoActive = false;
        return error;
    }

    private void TickVideoStream()
    {
        VideoState = VideoStream.State;
        VideoError = VideoStream.Error;
        VideoReconnects = VideoStream.Reconnects;
        // Live time is computed from the streamer's UTC start time, and is zero when not live.
        VideoLiveSeconds = VideoStream.LiveSinceUtc is { } since ? (DateTimeOffset.UtcNow - since).TotalSeconds : 0;
    }

    public void StopVideoStream()
    {
        VideoStream.Stop();
        Audio.Mixer.VideoActive = false;
    }

    public void EndBroadcast()
    {
        // Closes the history entry here with the presenter's reason; otherwise the change detector
        // in Poll would close it with a different one.
        Audio.StopStream();
        FinishEntry("Ended by presenter");
        _wasLive = false; // prevent the change-detector from logging a second, duplicate entry.
        StreamState = Audio.Stream.State;
    }

    private void FinishEntry(string reason)
    {
        // Returns on null, so a call after the entry has closed does nothing. The recording path is
        // set by GoLive and StartRecording, so only this broadcast's air-check is named.
        var entry = _entry;
        if (entry is null) return;
        entry.EndedAt = DateTimeOffset.Now;
        entry.Bytes = StreamBytes;
        entry.Reconnects = Reconnects;
        entry.EndReason = reason;
        _history.Touch();
        _entry = null;
    }

    // --- Music deck ---------------------------------------------------------

    /// <summary>Plays <paramref name="track"/>, or the playlist's current track if null. Returns an error or null.</summary>
    public string? Play(Track? track = null)
    {
        // A given track is played even if IndexOf does not find it in the playlist; in that case
        // the cursor does not move.
        if (track is not null)
        {
            var index = Playlist.Tracks.ToList().IndexOf(track);
            if (index >= 0) Playlist.JumpTo(index);
        }
        else
            track = Playlist.Current ?? Playlist.JumpTo(0);
        // With no track given, the current track plays, or the first one after jumping to it; an
        // empty playlist ends here.
        if (track is null) return "Add some music to the playlist first.";

        // The same track while paused resumes where it was instead of reloading from the start.
        if (ReferenceEquals(NowPlaying, track) && MusicState == DeckState.Paused)
        {
            Audio.Mixer.PlayMusic();
            MusicState = DeckState.Playing;
            return null;
        }

        // LoadMusic returns 0 on success. A -2 means the file could not be opened, and any other
        // code means the player is not ready.
        var rc = Audio.Mixer.LoadMusic(track.Path);
        if (rc != 0)
            return rc == -2 ? $"Cannot play \"{track.FileName}\" (unsupported or missing file)."
                            : "Player not ready.";
        // A fresh load drops any preload, and PrepareNext below preloads the following track
        // again.
        _preloaded = null;
        Audio.Mixer.PlayMusic();
        NowPlaying = track;
        MusicState = DeckState.Playing;
        // FillDuration stores a duration only for a track that has none.
        FillDuration(track);
        PushTitle(track);
        PrepareNext();
        return null;
    }

    public void Pause() { Audio.Mixer.PauseMusic(); MusicState = DeckState.Paused; }

    public void TogglePlay()
    {
        if (MusicState == DeckState.Playing) Pause();
        else Play();
    }

    public void Stop()
    {
        Audio.Mixer.StopMusic();
        _preloaded = null;
        NowPlaying = null;
        MusicState = DeckState.Stopped;
    }

    public void Seek(double seconds) { Audio.Mixer.SeekMusic(seconds); MusicPosition = seconds; }

    public void Next()
    {
        // With a preload ready and music playing, the mixer moves to the preload itself, and Poll
        // then sees Advanced change and calls OnDeckAdvanced. Otherwise the playlist advances and
        // the track is loaded directly.
        if (_preloaded is not null && Audio.Mixer.HasNextPreload && MusicState == DeckState.Playing)
        {
            Audio.Mixer.SkipToPreload();     // crossfades if enabled, cut if not
            return;
        }
        var next = Playlist.Advance(fromUser: true);
        if (next is not null) Play(next);
    }

    public void Previous()
    {
        // More than 4 s into a track restarts it; within the first 4 s goes back one track.
        if (MusicPosition > 4) { Seek(0); return; }
        var prev = Playlist.Previous();
        if (prev is not null) Play(prev);
    }

    private void PrepareNext()
    {
        var next = Playlist.Next;
        if (next is null) return;
        // _preloaded is set only when the preload succeeds, and Poll retries while it stays null.
        if (Audio.Mixer.PreloadNext(next.Path) == 0)
            _preloaded = next;
    }

    private void OnDeckAdvanced()
    {
        // The preloaded track is what the mixer is now playing, and Playlist.Next is the fallback
        // when none was recorded. It is read before Advance moves the cursor onto it.
        var newTrack = _preloaded ?? Playlist.Next;
        Playlist.Advance(fromUser: false);
        NowPlaying = newTrack;
        _preloaded = null;
        if (newTrack is not null) { FillDuration(newTrack); PushTitle(newTrack); }
        PrepareNext();
    }

    private void OnTrackEnded()
    {
        var next = Playlist.Advance(fromUser: false);
        // At the end of the playlist, playback stops and NowPlaying is cleared.
        if (next is null) { NowPlaying = null; MusicState = DeckState.Stopped; Audio.Mixer.StopMusic(); return; }
        Play(next);
    }

    private void FillDuration(Track t)
    {
        // Fills only unknown or zero durations, taking the value from the mixer's reported
        // duration.
        if ((t.DurationSec ?? 0) <= 0 && MusicDuration > 0)
            Playlist.UpdateTrack(t, null, null, MusicDuration);
    }

    /// <summary>Adds the audio files among <paramref name="paths"/> to the playlist,
    /// reading their tags and durations. Returns how many were added.</summary>
    public int ImportFiles(IEnumerable<string> paths)
    {
        var tracks = new List<Track>();
        foreach (var file in paths)
        {
            // Non-audio and missing files are skipped without a message, and the return value
            // counts only the files added.
            if (!DeviceAudioScanner.IsAudio(file) || !File.Exists(file)) continue;
            var tag = Id3.Read(file);
            // A probe result of 0 or less stores no duration; FillDuration can fill it later
            // during playback.
            var duration = DeckPlayer.ProbeDuration(file);
            tracks.Add(new Track
            {
                Path = file,
                Title = tag.Title ?? Track.TitleFromFile(file),
                Artist = tag.Artist,
                DurationSec = duration > 0 ? duration : null,
            });
        }
        // All tracks are added in one call, after every file has been read.
        Playlist.Add(tracks);
        return tracks.Count;
    }

    // --- Cue deck -----------------------------------------------------------

    /// <summary>Toggles a preview of <paramref name="t"/> on the cue deck. Returns an error or null.</summary>
    public string? Cue(Track t)
    {
        // Pressing cue on the track already being previewed stops it; tracks are compared by
        // reference.
        if (ReferenceEquals(CueTrack, t))
        {
            StopCue();
            return null;
        }
        if (Audio.Mixer.PlayCue(t.Path) != 0)
            return $"Cannot preview \"{t.FileName}\".";
        CueTrack = t;
        CueState = DeckState.Playing;
        return null;
    }

    public void StopCue()
    {
        Audio.Mixer.StopCue();
        CueTrack = null;
        CueState = DeckState.Stopped;
    }

    // --- Jingles ------------------------------------------------------------

    /// <summary>Plays the jingle on <paramref name="pad"/>, or stops it if it is already playing.
    /// Returns an error or null.</summary>
    public string? FireJingle(int pad)
    {
        // A pad number past the end of the list reads as an empty path and returns the assign
        // message.
        var path = pad < _settings.JinglePads.Count ? _settings.JinglePads[pad] : "";
        if (string.IsNullOrEmpty(path))
            return "Assign a file to this pad first (right-click).";

        // Pressing the pad that is playing stops it; pressing any other pad starts that pad's
        // file.
        if (JinglePad == pad && JingleState == DeckState.Playing)
        {
            Audio.Mixer.StopJingle();
            JinglePad = null;
            JingleState = DeckState.Stopped;
            return null;
        }
        // Manual jingles duck the music according to the JinglesDuck setting, while sweepers
        // always pass true.
        if (Audio.Mixer.PlayJingle(path, 1f, _settings.JinglesDuck) != 0)
            return "Cannot play the jingle (missing file?).";
        JinglePad = pad;
        JingleState = DeckState.Playing;
        return null;
    }

    // --- Devices ------------------------------------------------------------

    public List<AudioDeviceInfo> CaptureDevices() => Ready ? Audio.Devices(true) : new List<AudioDeviceInfo>();

    /// <summary>
    /// Before audio is up, both device lists are empty.
    /// </summary>
    public List<AudioDeviceInfo> PlaybackDevices() => Ready ? Audio.Devices(false) : new List<AudioDeviceInfo>();

    public void SelectDevices(int capture, int playback)
    {
        // Both selections are made before a single restart, so capture and playback change
        // together.
        Audio.SelectDevice(true, capture);
        Audio.SelectDevice(false, playback);
        Audio.Restart();
        AudioError = Audio.AudioError;
        CaptureDeviceName = Audio.CaptureDeviceName;
    }
}
