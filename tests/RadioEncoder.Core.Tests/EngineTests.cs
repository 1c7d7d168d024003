/*
 * Engine as the program builds and polls it: going live and ending, the pre-flight checklist, the
 * music, cue and jingle decks, sweepers, the dead-air guardian and the safety delay. Audio runs in
 * real time on the stand-in devices and a fake Icecast server on 127.0.0.1 takes the stream.
 */
using RadioEncoder.Core.Audio;
using RadioEncoder.Core.Data;
using RadioEncoder.Core.Models;
using RadioEncoder.Core.Streaming;

namespace RadioEncoder.Core.Tests;

[Collection("Engine")]
public class EngineTests
{
    [Fact]
    public void GoLive_goes_live_after_the_handshake_and_EndBroadcast_closes_the_history_entry()
    {
        using var server = new FakeIcecast();
        // 96 kbps is chosen so the request header and the uplink rate can be checked against it.
        using var h = new EngineHarness(s => s.BitrateKbps = 96);
        var e = h.Engine;

        // GoLive returns null when it accepts the station and is connecting straight away; IsLive
        // comes later, after the handshake.
        Assert.Null(e.GoLive(EngineHarness.StationFor(server)));
        Assert.True(e.IsConnecting);
        h.PollUntil(() => e.IsLive, "live");
        // Both the server's count of received bytes and the engine's count of sent bytes must pass
        // 4000.
        h.PollUntil(() => server.AudioBytes > 4000 && e.StreamBytes > 4000, "audio at the server");
        // The single SOURCE request must announce the chosen bitrate in its ice-audio-info header.
        Assert.Contains("ice-audio-info: ice-bitrate=96;", Assert.Single(server.SourceRequests));
        h.PollUntil(() => e.StreamSeconds > 2.5, "time on air");
        // The measured uplink rate only has to fall in a wide band around the 96 kbps stream.
        Assert.InRange(e.UplinkKbps, 48, 400);

        e.EndBroadcast();
        // EndBroadcast returns the stream state to Idle at once, without a Poll.
        Assert.Equal(StreamState.Idle, e.StreamState);
        var entry = Assert.Single(h.History.Entries);
        // A manual station has no station id, and a presenter's end is recorded as such.
        Assert.Equal(("Night Shift", 96, (int?)null, "Ended by presenter"), (entry.Station, entry.Bitrate, entry.StationId, entry.EndReason));
        Assert.NotNull(entry.EndedAt);
        Assert.True(entry.Bytes > 4000);
        // Polling on after the end checks that no second entry appears.
        h.PollFor(0.5);
        Assert.Single(h.History.Entries);
    }

    [Fact]
    public void GoLive_refuses_an_incomplete_or_suspended_station_and_a_dropped_stream_closes_the_entry_with_the_failure()
    {
        using var server = new FakeIcecast();
        using var h = new EngineHarness();
        var e = h.Engine;
        // A station with no password is refused with a message, before any connection.
        Assert.Equal("This station has no encoder password yet. Set one in the panel under Go Live.",
            e.GoLive(EngineHarness.StationFor(server, password: null)));
        var suspended = EngineHarness.StationFor(server);
        // A suspended station is refused as well, and neither refusal adds a history entry or
        // leaves the idle state.
        suspended.Status = "suspended";
        Assert.Equal("Could not connect — this station's account is suspended, possibly due to non-payment.", e.GoLive(suspended));
        Assert.Empty(h.History.Entries);
        Assert.Equal(StreamState.Idle, e.StreamState);

        h.GoLive(server);
        h.PollUntil(() => e.StreamBytes > 0, "audio sent");
        // A drop that is redialled keeps the broadcast's entry open and counts the reconnect.
        server.Drop();
        h.PollUntil(() => e.IsLive && e.Reconnects == 1, "the redial");
        var entry = Assert.Single(h.History.Entries);
        Assert.Null(entry.EndedAt);
        // The server drops the source again and refuses the redial.
        server.SourceReply = "HTTP/1.0 401 Unauthorized";
        server.Drop();
        h.PollUntil(() => e.StreamState == StreamState.Failed, "the run to fail");
        // The failure closes the same entry object rather than opening a new one, keeping the
        // earlier reconnect count.
        Assert.Same(entry, Assert.Single(h.History.Entries));
        Assert.Equal(("Server rejected the username or password", 1), (entry.EndReason, entry.Reconnects));
        Assert.NotNull(entry.EndedAt);
        Assert.True(entry.Bytes > 0);

        // An attempt refused before it is ever live closes its own entry with the failure.
        Assert.Null(e.GoLive(EngineHarness.StationFor(server)));
        // The new entry sits at index 0, newest first, and closes once the 401 is received.
        h.PollUntil(() => h.History.Entries[0].EndedAt is not null, "the refused attempt's entry to close");
        Assert.Equal((2, "Server rejected the username or password"), (h.History.Entries.Count, h.History.Entries[0].EndReason));

        // A panel station's broadcast keeps its station id, and the last run's failure does not close it.
        var panel = EngineHarness.StationFor(server);
        // Manual false with id 7 makes it a panel station, whose id the entry must keep.
        panel.Manual = false;
        panel.Id = 7;
        server.SourceReply = "HTTP/1.0 200 OK";
        Assert.Null(e.GoLive(panel));
        h.PollUntil(() => e.IsLive, "live");
        // The previous run's failure must not close the new broadcast's entry.
        Assert.Null(h.History.Entries[0].EndedAt);
        e.EndBroadcast();
        Assert.Equal((3, 7, "Ended by presenter"), (h.History.Entries.Count, h.History.Entries[0].StationId, h.History.Entries[0].EndReason));
    }

    [Fact]
    public async Task The_checklist_reads_each_item_from_the_real_state()
    {
        var mic = TestAudio.Tone(TestData.NewDir(), "mic", 1);
        // A five-second safety delay and a mic tone give the delay and microphone items something
        // real to report.
        using var h = new EngineHarness(s => s.SafetyDelaySeconds = 5, micWav: mic);
        var e = h.Engine;
        // A free port with nothing listening, so the stream server item fails.
        int deadPort = TestData.FreePort();
        // Emptying the delay buffer makes the safety delay item report that it is still filling.
        e.DumpDelay();

        // Items are keyed by label for lookup; this station has no password and points at the dead
        // port.
        var items = (await e.RunChecklistAsync(Station.CreateManual("x", new StreamConnection { Host = "127.0.0.1", Port = deadPort })))
            .ToDictionary(i => i.Label);
        Assert.Equal(ChecklistStatus.Fail, items["Stream server"].Status);
        Assert.Equal((ChecklistStatus.Fail, "No encoder password set."), (items["Station credentials"].Status, items["Station credentials"].Detail));
        Assert.Equal(ChecklistStatus.Ok, items["Microphone"].Status);
        Assert.Equal((ChecklistStatus.Warn, "Your playlist is empty."), (items["Playlist"].Status, items["Playlist"].Detail));
        // The dead-air guardian is off by default, which the checklist reports as a warning.
        Assert.Equal(ChecklistStatus.Warn, items["Dead-air fallback"].Status);
        Assert.Equal((ChecklistStatus.Warn, "Still filling the delay buffer."), (items["Safety delay"].Status, items["Safety delay"].Detail));

        using var server = new FakeIcecast();
        e.ImportFiles([TestAudio.Tone(h.Dir, "song", 1)]);
        h.Settings.DeadAirOn = true;
        // With the delay set to 0, the safety delay item is left out of the list entirely.
        h.Settings.SafetyDelaySeconds = 0;
        items = (await e.RunChecklistAsync(EngineHarness.StationFor(server))).ToDictionary(i => i.Label);
        Assert.Equal(ChecklistStatus.Ok, items["Stream server"].Status);
        Assert.Equal(ChecklistStatus.Ok, items["Station credentials"].Status);
        Assert.Equal((ChecklistStatus.Ok, "1 track(s)"), (items["Playlist"].Status, items["Playlist"].Detail));
        Assert.Equal(ChecklistStatus.Ok, items["Dead-air fallback"].Status);
        Assert.False(items.ContainsKey("Safety delay"));

        var scheduled = EngineHarness.StationFor(server);
        // A scheduled DJ mode with no open show window turns the credentials item into a warning.
        scheduled.Connection.DjMode = "schedule";
        items = (await e.RunChecklistAsync(scheduled)).ToDictionary(i => i.Label);
        Assert.Equal(ChecklistStatus.Warn, items["Station credentials"].Status);
        // An open window now exists, but the suspended status makes the item fail with its own
        // message.
        scheduled.Shows = [new StationShow { WindowOpenNow = true }];
        scheduled.Status = "suspended";
        items = (await e.RunChecklistAsync(scheduled)).ToDictionary(i => i.Label);
        Assert.Equal((ChecklistStatus.Fail, "This station is suspended."), (items["Station credentials"].Status, items["Station credentials"].Detail));
    }

    [Fact]
    public void Music_imports_tagged_files_plays_pauses_seeks_skips_takes_over_the_preload_and_stops_at_the_end()
    {
        using var server = new FakeIcecast();
        // No crossfade, so each track ends before the next starts and the takeover can be seen.
        using var h = new EngineHarness(s => s.CrossfadeSeconds = 0);
        var e = h.Engine;
        var a = TestAudio.Tag(TestAudio.Tone(h.Dir, "a", 6), "Alpha", "The Band");
        var b = TestAudio.Tone(h.Dir, "b", 1.5);
        var c = TestAudio.Tone(h.Dir, "c", 1.5);
        var notes = Path.Combine(h.Dir, "notes.txt");
        File.WriteAllText(notes, "not audio");
        // Five paths go in, but the text file and the missing file are rejected, so 3 tracks are
        // added.
        Assert.Equal(3, e.ImportFiles([a, notes, b, Path.Combine(h.Dir, "gone.wav"), c]));
        var t = e.Playlist.Tracks;
        // The tagged file takes its title and artist from the tags; the untagged b is titled from
        // its file name.
        Assert.Equal(("Alpha", "The Band", "b"), (t[0].Title, t[0].Artist, t[1].Title));
        Assert.InRange(t[0].DurationSec ?? 0, 5.8, 6.3);
        // Repeat is off, so the playlist stops after its last track.
        e.Playlist.SetRepeatMode(RepeatMode.Off);
        h.GoLive(server);

        e.TogglePlay();
        Assert.Same(t[0], e.NowPlaying);
        h.PollUntil(() => e.MusicPosition > 0.3, "playback");
        // The title reaches the server as an admin request: artist, an em dash, then title,
        // percent-encoded.
        h.PollUntil(() => server.AdminRequests.Any(r => r.Contains("song=The%20Band%20%E2%80%94%20Alpha")), "the title at the server");
        e.TogglePlay();
        h.PollUntil(() => e.MusicState == DeckState.Paused, "pause");
        var at = e.MusicPosition;
        h.PollFor(0.6);
        // While paused, the position must not move at all.
        Assert.Equal(at, e.MusicPosition);
        e.Play();
        h.PollUntil(() => e.MusicState == DeckState.Playing && e.MusicPosition > at, "resume where it was");
        e.Seek(5);
        h.PollUntil(() => e.MusicPosition >= 5, "seek");
        // Previous five seconds into a track restarts that same track.
        e.Previous();
        h.PollUntil(() => e.MusicPosition < 2, "a restart of the track");
        Assert.Same(t[0], e.NowPlaying);

        e.Next();
        h.PollUntil(() => ReferenceEquals(e.NowPlaying, t[1]), "the skip");
        // Previous near the start of a track goes back to the one before it.
        e.Previous();
        h.PollUntil(() => ReferenceEquals(e.NowPlaying, t[0]) && e.MusicState == DeckState.Playing, "back one track");
        e.Next();
        h.PollUntil(() => ReferenceEquals(e.NowPlaying, t[1]), "the skip");
        // b runs out; the mixer takes the preloaded c over on its own, then c ends the playlist.
        int advancedBefore = e.Audio.Mixer.Advanced;
        h.PollUntil(() => ReferenceEquals(e.NowPlaying, t[2]), "the preloaded track");
        // The mixer's Advanced counter changes, showing that the mixer made the switch, not a Next
        // call.
        Assert.NotEqual(advancedBefore, e.Audio.Mixer.Advanced);
        Assert.Equal(2, e.Playlist.CurrentIndex);
        h.PollUntil(() => server.AdminRequests.Any(r => r.Contains("song=c ")), "c's title at the server");
        h.PollUntil(() => e.MusicState == DeckState.Stopped, "the end of the playlist");
        Assert.Null(e.NowPlaying);
        e.Stop();
    }

    [Fact]
    public void Music_error_paths_and_titles_only_while_live_with_SendTitles_on()
    {
        using var server = new FakeIcecast();
        using var h = new EngineHarness(s => s.SendTitles = false);
        var e = h.Engine;
        // With an empty playlist, Play refuses with a message.
        Assert.Equal("Add some music to the playlist first.", e.Play());
        var broken = Path.Combine(h.Dir, "broken.mp3");
        File.WriteAllText(broken, "not an mp3");
        var song = TestAudio.Tone(h.Dir, "song", 3);
        e.ImportFiles([broken, song]);
        // Play without a track tries the first one, the broken file, and reports it by name.
        Assert.Equal("Cannot play \"broken.mp3\" (unsupported or missing file).", e.Play());

        // Off air, playing sends no title to the server.
        Assert.Null(e.Play(e.Playlist.Tracks[1]));   // off air: no title
        h.GoLive(server);
        Assert.Null(e.Play(e.Playlist.Tracks[1]));   // SendTitles off: no title
        h.Settings.SendTitles = true;
        // Stop clears both the deck state and the track now playing.
        e.Stop();
        Assert.Equal((DeckState.Stopped, null), (e.MusicState, e.NowPlaying));
        Assert.Null(e.Play(e.Playlist.Tracks[1]));
        h.PollUntil(() => !server.AdminRequests.IsEmpty, "the title");
        h.PollFor(0.5);
        // After a further half second there is still exactly one admin request: the earlier plays
        // sent none.
        Assert.Contains("song=song ", Assert.Single(server.AdminRequests));

        // A direct-stream station's titles go through the relay, not the stream server.
        e.EndBroadcast();
        var relayed = new List<(string, string)>();
        // The relay records each token and title instead of calling out.
        e.DirectStreamTitleRelay = (token, title) => { relayed.Add((token, title)); return Task.CompletedTask; };
        // A direct-stream station with token "tok", reusing the fake server's connection for the
        // audio.
        var direct = Station.CreateDirectStream("dj@radio.test", "Pro", "http://radio.test/", null, "tok", EngineHarness.StationFor(server).Connection, true);
        Assert.Null(e.GoLive(direct));
        h.PollUntil(() => e.IsLive, "live");
        Assert.Null(e.Play(e.Playlist.Tracks[1]));
        // The title goes to the relay with the station's token, at once and without polling.
        Assert.Equal([("tok", "song")], relayed);
        h.PollFor(0.5);
        // The server's admin requests still number one, so the title did not also go there.
        Assert.Single(server.AdminRequests);
    }

    [Fact]
    public void Cue_toggles_a_preview_and_jingle_pads_fire_stop_and_answer_when_empty()
    {
        using var h = new EngineHarness();
        var e = h.Engine;
        var tone = TestAudio.Tone(h.Dir, "tone", 5);
        var shortOne = TestAudio.Tone(h.Dir, "short", 0.6);
        e.ImportFiles([tone]);
        var t = e.Playlist.Tracks[0];

        // Cue returns null when the preview starts; the music deck stays stopped throughout.
        Assert.Null(e.Cue(t));
        h.PollUntil(() => e.CueState == DeckState.Playing && e.CuePosition > 0.2, "the preview");
        Assert.Same(t, e.CueTrack);
        Assert.Equal(DeckState.Stopped, e.MusicState);
        // Cueing the track already being previewed stops the preview; the state clears on the next
        // Tick.
        Assert.Null(e.Cue(t));
        h.Tick();
        Assert.Equal((DeckState.Stopped, null), (e.CueState, e.CueTrack));
        // A preview that runs out clears itself; a missing file answers with its message.
        e.ImportFiles([shortOne]);
        Assert.Null(e.Cue(e.Playlist.Tracks[1]));
        h.PollUntil(() => e.CueTrack is null && e.CueState == DeckState.Stopped, "the preview's end");
        File.Delete(shortOne);
        // The deleted file makes Cue refuse with its file name.
        Assert.Equal("Cannot preview \"short.wav\".", e.Cue(e.Playlist.Tracks[1]));
        // The short tone is written again so that a jingle pad can use it.
        shortOne = TestAudio.Tone(h.Dir, "short", 0.6);

        // Pad 1 is empty by default, and an index past the six pads gets the same message.
        Assert.Equal("Assign a file to this pad first (right-click).", e.FireJingle(1));
        Assert.Equal("Assign a file to this pad first (right-click).", e.FireJingle(9));
        // Six pads: 0 long, 1 short, 2 a missing file, 3 to 5 empty.
        h.Settings.JinglePads = [tone, shortOne, Path.Combine(h.Dir, "gone.wav"), "", "", ""];
        Assert.Equal("Cannot play the jingle (missing file?).", e.FireJingle(2));
        Assert.Null(e.FireJingle(0));
        h.PollUntil(() => e.JingleState == DeckState.Playing && e.Meters.Jingle > 0.1f, "the jingle");
        Assert.Equal(0, e.JinglePad);
        // Firing the pad already playing stops it, freeing the bus on the next Tick.
        Assert.Null(e.FireJingle(0));
        h.Tick();
        Assert.Equal((DeckState.Stopped, null), (e.JingleState, e.JinglePad));
        // A pad that runs out frees the bus by itself.
        Assert.Null(e.FireJingle(1));
        // A pad that finishes by itself ends in the Ended state, not Stopped, with no pad
        // recorded.
        h.PollUntil(() => e.JinglePad is null && e.JingleState == DeckState.Ended, "the jingle's end");
    }

    [Fact]
    public void A_due_sweeper_waits_for_the_jingle_then_plays_its_sequence_in_order()
    {
        using var h = new EngineHarness();
        var e = h.Engine;
        var pad = TestAudio.Tone(h.Dir, "pad", 1.5);
        string[] seq = [TestAudio.Tone(h.Dir, "s1", 0.8), TestAudio.Tone(h.Dir, "s2", 1.2), TestAudio.Tone(h.Dir, "s3", 1.6)];
        h.Settings.JinglePads = [pad, "", "", "", "", ""];
        // The pad takes the jingle bus first, so the sweeper due below has to wait for it.
        Assert.Null(e.FireJingle(0));
        var sw = h.Sweepers.Create();
        // IntervalMinutes 0 makes the sweeper due straight away; All plays every track in turn.
        h.Sweepers.Edit(sw, s => { s.Tracks = [.. seq]; s.Mode = SweeperPlayMode.All; s.IntervalMinutes = 0; });
        // Previewing a sweeper with no tracks is refused.
        Assert.Equal("Add at least one track first.", e.PreviewSweeper(h.Sweepers.Create("Empty")));

        h.Tick();
        h.Tick();
        // Two ticks with the pad still playing: the due sweeper has not fired.
        Assert.Null(e.SweeperLastFiredAt(sw));
        // A preview is refused while the bus is busy.
        Assert.Equal("Something is already playing on the jingle bus — try again in a moment.", e.PreviewSweeper(sw));
        // The pad's own 1.5 s runs out, then the sequence plays: 0.8 s, 1.2 s, 1.6 s.
        var played = new List<double>();
        // Each distinct duration seen on the jingle deck after the sweeper has fired marks the
        // next track taking the bus, rounded to 0.1 s.
        h.PollUntil(() =>
        {
            var d = Math.Round(e.Audio.Mixer.Jingle.DurationSec, 1);
            if (e.SweeperLastFiredAt(sw) is not null && e.JingleState == DeckState.Playing && (played.Count == 0 || played[^1] != d))
                played.Add(d);
            return played.Count == 3;
        }, "the sequence");
        Assert.Equal([0.8, 1.2, 1.6], played);
        // The last track is still playing, so the sweeper still holds the bus.
        Assert.True(e.SweeperBusBusy);
    }

    [Fact]
    public void Sweepers_a_disabled_one_never_fires_a_random_one_plays_one_track_and_a_deleted_one_leaves_the_schedule()
    {
        using var h = new EngineHarness();
        var e = h.Engine;
        var off = h.Sweepers.Create("Off");
        // Due straight away but disabled, so it must never fire.
        h.Sweepers.Edit(off, s => { s.Tracks = [TestAudio.Tone(h.Dir, "x", 0.5)]; s.IntervalMinutes = 0; s.Enabled = false; });
        var sw = h.Sweepers.Create("Random");
        h.Sweepers.Edit(sw, s => { s.Tracks = [TestAudio.Tone(h.Dir, "r", 4)]; s.IntervalMinutes = 0; });

        h.PollUntil(() => e.SweeperLastFiredAt(sw) is not null && e.JingleState == DeckState.Playing, "the sweeper");
        // A random-mode sweeper with one four-second track plays that track.
        Assert.Equal(4, e.Audio.Mixer.Jingle.DurationSec, 1);
        Assert.NotNull(e.SweeperNextDueAt(sw));
        // The disabled sweeper has neither a next due time nor a last fired time.
        Assert.Null(e.SweeperNextDueAt(off) ?? e.SweeperLastFiredAt(off));
        h.Sweepers.Delete(sw);
        // After a delete, one Tick drops the sweeper from the schedule.
        h.Tick();
        Assert.Null(e.SweeperNextDueAt(sw));
    }

    [Fact]
    public void PreviewSweeper_plays_the_first_track_of_a_sequence_on_the_jingle_bus()
    {
        using var h = new EngineHarness();
        var e = h.Engine;
        var sw = h.Sweepers.Create();
        h.Sweepers.Edit(sw, s => { s.Tracks = [TestAudio.Tone(h.Dir, "s1", 0.9), TestAudio.Tone(h.Dir, "s2", 2)]; s.Mode = SweeperPlayMode.All; });
        // A preview plays only the first track of the sequence, the 0.9 s one.
        Assert.Null(e.PreviewSweeper(sw));
        h.PollUntil(() => e.JingleState == DeckState.Playing, "the preview");
        Assert.Equal(0.9, e.Audio.Mixer.Jingle.DurationSec, 1);
        // A preview does not count as the sweeper firing.
        Assert.Null(e.SweeperLastFiredAt(sw));
    }

    [Fact]
    public void Dead_air_while_live_fires_the_pad_and_the_emergency_playlist_and_StopEmergency_ends_it()
    {
        using var server = new FakeIcecast();
        using var h = new EngineHarness();
        var e = h.Engine;
        var main = h.Library.Active;
        // Creating the playlist makes it active, so the import fills the emergency playlist.
        var emergency = h.Library.Create("Emergency");
        e.ImportFiles([TestAudio.Tone(h.Dir, "backup", 20)]);
        // Back to the empty main playlist, so going live leads to silence.
        h.Library.Select(main);
        h.Settings.JinglePads = [TestAudio.Tone(h.Dir, "pad", 3), "", "", "", "", ""];
        h.Settings.DeadAirJinglePad = 0;
        h.Settings.DeadAirPlaylistId = emergency.Id;
        h.Settings.DeadAirSeconds = 2;
        h.Settings.DeadAirOn = true;
        h.GoLive(server);

        // After two seconds of silence on air, the guardian fires.
        h.PollUntil(() => e.DeadAirTriggered, "the guardian");
        Assert.True(e.DeadAirSilentSeconds >= 2);
        // It fires pad 0 and plays music at the same time.
        Assert.Equal((0, DeckState.Playing), (e.JinglePad, e.MusicState));
        // The emergency playlist becomes the active one, playing its first track.
        Assert.Same(emergency, e.Playlist);
        Assert.Same(emergency.Tracks[0], e.NowPlaying);
        h.PollUntil(() => e.Meters.Master > 0.01f, "sound on air");

        e.StopEmergency();
        // StopEmergency clears the trigger and stops the music at once.
        Assert.Equal((false, DeckState.Stopped, null), (e.DeadAirTriggered, e.MusicState, e.NowPlaying));
        // For a second after that, the music stays stopped and the guardian stays quiet.
        h.PollFor(1);
        Assert.Equal(DeckState.Stopped, e.MusicState);
        Assert.False(e.DeadAirTriggered);
    }

    [Fact]
    public void Dead_air_stays_quiet_while_music_plays_or_the_guardian_is_off_and_fires_again_after_StopEmergency()
    {
        using var server = new FakeIcecast();
        using var h = new EngineHarness(s => { s.DeadAirOn = true; s.DeadAirSeconds = 1; });
        var e = h.Engine;
        e.ImportFiles([TestAudio.Tone(h.Dir, "a", 20), TestAudio.Tone(h.Dir, "b", 20)]);
        var t = e.Playlist.Tracks;
        h.GoLive(server);
        Assert.Null(e.Play());
        // Two seconds of music on air, twice the one-second threshold, without the guardian
        // firing.
        h.PollFor(2);
        Assert.False(e.DeadAirTriggered);

        // Silence on the current playlist: the guardian moves on to its next track.
        e.Stop();
        h.PollUntil(() => e.DeadAirTriggered, "the guardian");
        // With no emergency playlist set, the guardian plays the current playlist's next track, b.
        Assert.Same(t[1], e.NowPlaying);
        e.StopEmergency();
        h.PollUntil(() => e.DeadAirTriggered, "the guardian again");
        // The next time it fires, it picks a again.
        Assert.Same(t[0], e.NowPlaying);

        h.Settings.DeadAirOn = false;
        e.StopEmergency();
        h.PollFor(2);
        // With the guardian off, it neither fires nor counts any silence.
        Assert.Equal((false, 0.0), (e.DeadAirTriggered, e.DeadAirSilentSeconds));
    }

    [Fact]
    public void The_safety_delay_sends_the_filler_while_it_refills_and_DumpDelay_empties_it()
    {
        using var server = new FakeIcecast();
        // A three-second delay, with a one-second filler tone sent while the delay rebuilds.
        using var h = new EngineHarness(s => { s.SafetyDelaySeconds = 3; s.DelayFillerPath = TestAudio.Tone(TestData.NewDir(), "filler", 1); });
        var e = h.Engine;
        h.GoLive(server);
        // While the buffer warms up the listeners hear the filler, so audio reaches the server.
        h.PollUntil(() => server.AudioBytes > 8000, "filler at the server", 10);
        Assert.True(e.DelayRebuilding);
        // Within a tenth of a second of the three seconds set, the buffer counts as full.
        h.PollUntil(() => !e.DelayRebuilding && e.DelayBufferedSeconds >= 2.9, "the delay to fill");

        e.DumpDelay();
        // After one tick, the emptied buffer holds less than a second and is rebuilding again.
        h.Tick();
        Assert.True(e.DelayRebuilding);
        Assert.True(e.DelayBufferedSeconds < 1);
        h.PollUntil(() => !e.DelayRebuilding, "the delay to refill");
    }
}
