/*
 * Engine's smaller jobs, through Engine as the program builds and polls it (EngineHarness): Save a
 * Moment and the air-check recorder, the live advisor, talk modes and push-to-talk, voice presets,
 * scenes, system audio, device selection, the video stream's flag on the mixer, and the one-shot
 * battery warning.
 */
using RadioEncoder.Core.Audio;
using RadioEncoder.Core.Data;
using RadioEncoder.Core.Streaming;

namespace RadioEncoder.Core.Tests;

[Collection("Engine")]
public class EngineFeatureTests
{
    // ----- Save a moment, air-check -----

    [Fact]
    public void Save_a_moment_writes_a_counted_mp3_and_an_aircheck_is_linked_to_the_broadcast()
    {
        using var server = new FakeIcecast();
        // One second before and one after keeps the saved moment short, so the test does not wait
        // long for it.
        using var h = new EngineHarness(s => { s.HighlightPreSeconds = 1; s.HighlightPostSeconds = 1; });
        var e = h.Engine;
        // SaveMoment returns a message when refused and null when accepted.
        Assert.Equal("You need to be live to save a moment.", e.SaveMoment());
        h.GoLive(server);

        Assert.Null(e.SaveMoment());
        // SavingMoment is raised at once, before the file exists; HighlightCount rises only when
        // the file is done.
        Assert.True(e.SavingMoment);
        h.PollUntil(() => e.HighlightCount == 1, "the moment");
        Assert.Equal(Engine.RecordingsDir(), Path.GetDirectoryName(e.LastMomentPath));
        // The file must begin like an MP3 frame, whose first byte is 0xFF.
        Assert.Equal(0xFF, File.ReadAllBytes(e.LastMomentPath!)[0]);
        // Further polling checks that one request counts exactly one moment and leaves neither
        // flag raised.
        h.PollFor(0.6);
        Assert.Equal(1, e.HighlightCount);
        Assert.False(e.SavingMoment || e.MomentFailed);

        Assert.Null(e.StartRecording());
        Assert.StartsWith(Path.Combine(Engine.RecordingsDir(), "aircheck-"), e.RecordPath);
        // The air-check has to grow past 8000 bytes before it is stopped, so the later size check
        // has something to measure.
        h.PollUntil(() => e.RecordBytes > 8000, "the air-check");
        e.StopRecording();
        // The test reads Recording only after a Poll has run following StopRecording.
        e.Poll();
        Assert.False(e.Recording);
        e.EndBroadcast();
        // Ending the broadcast must leave exactly one history entry, carrying the air-check's
        // path.
        var entry = Assert.Single(h.History.Entries);
        Assert.Equal(e.RecordPath, entry.RecordingPath);
        Assert.True(new FileInfo(entry.RecordingPath!).Length > 8000);
        // The next show, without an air-check, names none.
        h.GoLive(server);
        e.EndBroadcast();
        // Entries[0] is the newest broadcast, the one that had no air-check.
        Assert.Null(h.History.Entries[0].RecordingPath);

        // With Save Moment turned off, SaveMoment refuses even while live.
        h.Settings.HighlightOn = false;
        Assert.Equal("Turn on Save Moment in Automation settings first.", e.SaveMoment());
    }

    // ----- Advisor -----

    [Fact]
    public void A_clipping_mic_raises_advice_whose_fix_lowers_the_gain_in_the_mixer_and_dismissal_mutes_it()
    {
        var loud = TestAudio.Tone(TestData.NewDir(), "loud", 1, level: 0.9f);
        // A 0.9 tone at gain 4 with the compressor off drives the mic far past full scale, so
        // nothing tames the peaks.
        using var h = new EngineHarness(s => { s.MicGain = 4; s.CompressorOn = false; }, micWav: loud);
        var e = h.Engine;
        // Advice is matched by rule id, not by text.
        bool Clip() => e.Advice.Any(a => a.RuleId == "clip");

        h.PollUntil(Clip, "the clipping advice");
        var advice = e.Advice.Single(a => a.RuleId == "clip");
        Assert.Equal("Lower mic gain", advice.FixLabel);
        // Applying the fix must change both the saved setting and the mixer's live gain to 2.52,
        // and it removes the advice item.
        e.ApplyAdviceFix(advice);
        Assert.Equal(2.52, h.Settings.MicGain, 3);
        Assert.Equal(2.52f, e.Audio.Mixer.MicGainValue, 3);
        Assert.DoesNotContain(advice, e.Advice);

        // Still clipping at 2.52: the advice comes back until it is dismissed.
        h.PollUntil(Clip, "the advice again");
        e.DismissAdvice(e.Advice.Single(a => a.RuleId == "clip"));
        // About a second of ticks with the tone still clipping: a dismissed rule must stay silent.
        for (int i = 0; i < 10; i++) { h.Tick(); Assert.False(Clip()); Thread.Sleep(100); }
    }

    // ----- Talk modes, presets, scenes, system audio, devices -----

    [Fact]
    public void Talk_modes_and_push_to_talk_open_and_close_the_mic_and_choosing_a_device_restarts_it()
    {
        using var h = new EngineHarness();
        var e = h.Engine;
        var mixer = e.Audio.Mixer;
        h.PollFor(0.6);
        Assert.True(e.Meters.Mic < 0.001f);

        // A chosen device is opened afresh: the stand-in now plays a tone.
        Environment.SetEnvironmentVariable("RADIOENCODER_MIC_WAV", TestAudio.Tone(h.Dir, "voice", 1));
        // Choosing device index 0 replaces the default capture device, which reopens it and picks
        // up the WAV variable set just above.
        e.SelectDevices(0, 0);
        Assert.False(e.Audio.UsingDefaultCaptureDevice);
        Assert.Equal("Stand-in microphone (no hardware)", e.CaptureDeviceName);
        // An empty AudioError means the device opened without a problem.
        Assert.Equal("", e.AudioError);
        h.PollUntil(() => e.Meters.Master > 0.1f, "the mic on air");

        // Tap-to-talk closes the mic until push-to-talk is held, so the master output falls silent
        // even though the tone keeps playing.
        e.SetMicMode(MicMode.TapToTalk);
        Assert.Equal(MicMode.TapToTalk, mixer.Mode);
        h.PollUntil(() => e.Meters.Master < 0.001f, "the mic closed");
        e.SetPtt(true);
        Assert.True(mixer.Ptt);
        h.PollUntil(() => e.Meters.Master > 0.1f, "push-to-talk");
        // Toggling from held releases push-to-talk on both the engine and the mixer.
        e.TogglePtt();
        Assert.False(e.Ptt || mixer.Ptt);
        // Pressed again, so that the mode change below has a held push-to-talk to release.
        e.TogglePtt();
        // Leaving tap-to-talk releases a held push-to-talk.
        e.SetMicMode(MicMode.Off);
        Assert.False(e.Ptt || mixer.Ptt);
        Assert.Equal(MicMode.Off, e.MicMode);
        h.PollUntil(() => e.Meters.Master < 0.001f, "the mic off");
    }

    [Fact]
    public void Voice_presets_and_scenes_reach_the_mixer_and_scenes_are_saved_and_deleted()
    {
        using var h = new EngineHarness();
        var e = h.Engine;
        var mixer = e.Audio.Mixer;

        // ApplyVoicePreset returns true for a known id and writes the id to settings along with
        // the gate, EQ and compressor values in the mixer.
        Assert.True(e.ApplyVoicePreset("sports"));
        Assert.Equal("sports", h.Settings.VoicePresetId);
        Assert.True(mixer.GateOn && mixer.EqOn);
        Assert.Equal(6f, mixer.CompRatio);
        // An unknown preset id returns false and leaves the previous preset selected.
        Assert.False(e.ApplyVoicePreset("deleted-custom"));
        Assert.Equal("sports", h.Settings.VoicePresetId);

        // Tap-to-talk with push-to-talk held, so the scene below shows that it overrides both.
        e.SetMicMode(MicMode.TapToTalk);
        e.SetPtt(true);
        // The news scene sets the mic mode, releases push-to-talk, turns auto-talk on and sets the
        // duck target, music and mic gains and the voice preset.
        Assert.True(e.ApplyScene("news"));
        Assert.Equal(MicMode.Always, mixer.Mode);
        Assert.False(mixer.Ptt);
        Assert.True(mixer.AutoTalkOn);
        Assert.Equal(0.05f, mixer.DuckGainTarget);
        Assert.Equal(0.7f, mixer.MusicGain);
        Assert.Equal(1.1f, mixer.MicGainValue);
        Assert.Equal("news", h.Settings.VoicePresetId);
        Assert.Equal("news", e.Scenes.LastAppliedId);
        Assert.False(e.ApplyScene("nope"));

        // A saved scene keeps the playlist it was saved on and brings it back.
        var first = e.Playlist;
        // The name is trimmed before saving, and the scene records the current playlist's id and
        // mic mode.
        var saved = e.SaveCurrentAsScene("  Drive time ", SceneIcon.Mic);
        Assert.Equal(("Drive time", first.Id, MicMode.Always), (saved.Name, saved.PlaylistId, saved.MicMode));
        // A fresh library on the same file shows that the scene was written to disk, marked as not
        // built in.
        var reloaded = new SceneLibrary(Path.Combine(h.Dir, "scenes.json"));
        reloaded.Load();
        Assert.Contains(reloaded.Scenes, s => s.Id == saved.Id && !s.Builtin);
        // Creating a playlist switches the active one away, so applying the scene has to switch
        // back.
        h.Library.Create("Other");
        Assert.NotEqual(first.Id, e.Playlist.Id);
        Assert.True(e.ApplyScene(saved.Id));
        Assert.Equal(first.Id, e.Playlist.Id);

        // Built-in scenes cannot be deleted; Delete returns false for them.
        Assert.False(e.Scenes.Delete("news"));
        Assert.True(e.Scenes.Delete(saved.Id));
        // The deleted scene was the last one applied, so LastAppliedId is cleared.
        Assert.Equal("", e.Scenes.LastAppliedId);
        reloaded.Load();
        Assert.DoesNotContain(reloaded.Scenes, s => s.Id == saved.Id);
    }

    [Fact]
    public void System_audio_is_heard_when_on_and_silent_when_off_and_a_failed_start_says_why()
    {
        using var h = new EngineHarness(systemWav: TestAudio.Tone(TestData.NewDir(), "system", 1));
        var e = h.Engine;

        e.SetSystemAudio(true);
        Assert.True(e.SystemAudio && e.Audio.Mixer.SystemEnabled);
        Assert.Null(e.SystemAudioError);
        h.PollUntil(() => e.Meters.System > 0.1f, "system audio");
        e.SetSystemAudio(false);
        Assert.False(e.SystemAudio || e.Audio.Mixer.SystemEnabled);
        // Once system audio is off, the system meter must read exactly zero, not just quiet.
        h.PollUntil(() => e.Meters.System == 0f, "system audio off");

        Environment.SetEnvironmentVariable("RADIOENCODER_SYSTEM_WAV", Path.Combine(h.Dir, "missing.wav"));
        e.SetSystemAudio(true);
        // A failed start leaves system audio off in both the engine and the mixer, with the reason
        // kept in SystemAudioError.
        Assert.False(e.SystemAudio || e.Audio.Mixer.SystemEnabled);
        Assert.StartsWith("System audio capture unavailable", e.SystemAudioError);
    }

    // ----- Video -----

    [Fact]
    public void Video_through_the_engine_raises_the_mixers_video_flag_and_stop_lowers_it()
    {
        // A local RTMP receiver expecting stream key "key", used as the custom target below.
        using var receiver = new RtmpReceiver("key");
        var banner = TestData.BannerPng();
        using var h = new EngineHarness(s =>
        {
            s.VideoPlatform = VideoPlatform.Custom; s.VideoRtmpUrl = receiver.Target.Url; s.VideoStreamKey = "key";
            // A banner image as the video source at SD quality keeps the encode light.
            s.VideoSource = VideoSourceKind.Banner; s.VideoBannerPath = banner; s.VideoQuality = VideoQualityPreset.Sd;
        });
        var e = h.Engine;

        // The mixer's video flag goes up as soon as the start is accepted, before the stream is
        // live.
        Assert.Null(e.StartVideoStream());
        Assert.True(e.Audio.Mixer.VideoActive);
        // Up to 90 seconds, since the video pipeline takes time to connect.
        h.PollUntil(() => e.VideoState == StreamState.Live, "video live", 90);
        // The mixer feeds the program audio to the video stream while the flag is up.
        h.PollUntil(() => receiver.Got("Video: h264") && receiver.Got("Audio: aac"), "the receiver", 60);
        // Stopping lowers the flag at once; the state returns to Idle only after the next Poll.
        e.StopVideoStream();
        Assert.False(e.Audio.Mixer.VideoActive);
        e.Poll();
        Assert.Equal(StreamState.Idle, e.VideoState);
    }

    [Fact]
    public void A_refused_video_start_and_a_streamer_that_gives_up_leave_the_video_flag_down()
    {
        var banner = TestData.BannerPng();
        using var h = new EngineHarness(s =>
        {
            // A free local port with nothing listening, so every connection attempt is refused.
            s.VideoPlatform = VideoPlatform.Custom; s.VideoRtmpUrl = $"rtmp://127.0.0.1:{TestData.FreePort()}/live";
            s.VideoSource = VideoSourceKind.Banner; s.VideoBannerPath = banner; s.VideoQuality = VideoQualityPreset.Sd;
        });
        var e = h.Engine;

        // With no stream key, the start is refused before the flag is ever raised.
        Assert.Equal("Enter a stream key first.", e.StartVideoStream());
        Assert.False(e.Audio.Mixer.VideoActive);

        // Nothing listens there: the streamer retries, gives up, and the flag comes down.
        h.Settings.VideoStreamKey = "key";
        Assert.Null(e.StartVideoStream());
        Assert.True(e.Audio.Mixer.VideoActive);
        // Up to two minutes for the streamer's retries to run out.
        h.PollUntil(() => e.VideoState == StreamState.Failed, "the streamer to give up", 120);
        h.PollUntil(() => !e.Audio.Mixer.VideoActive, "the flag down", 10);
        // The error keeps the connection failure's text.
        Assert.StartsWith("Couldn't connect to the RTMP server.", e.VideoError);
    }

    // ----- Battery -----

    [Fact]
    public void The_battery_warning_fires_once_while_live_when_low_and_again_only_after_rising_above_20()
    {
        var power = TestData.NewDir();
        // A fake power-supply folder: an AC entry that is offline and a BAT0 entry whose capacity
        // file Level rewrites.
        Directory.CreateDirectory(Path.Combine(power, "AC"));
        File.WriteAllText(Path.Combine(power, "AC", "type"), "Mains\n");
        File.WriteAllText(Path.Combine(power, "AC", "online"), "0\n");
        Directory.CreateDirectory(Path.Combine(power, "BAT0"));
        File.WriteAllText(Path.Combine(power, "BAT0", "type"), "Battery\n");
        void Level(int percent) => File.WriteAllText(Path.Combine(power, "BAT0", "capacity"), percent + "\n");
        Level(12);
        // SysPower is process-wide, so the real path is saved here and restored in finally.
        var sys = PowerStatus.SysPower;
        PowerStatus.SysPower = power;
        try
        {
            using var server = new FakeIcecast();
            using var h = new EngineHarness();
            var e = h.Engine;
            // Poll reads the battery on every 150th call.
            void Reads(int percent)
            {
                Level(percent);
                // At most 150 polls, which covers one battery read, stopping as soon as the new
                // level is seen.
                for (int i = 0; i < 150 && e.BatteryLevel != percent; i++) e.Poll();
                Assert.Equal(percent, e.BatteryLevel);
            }

            // The battery is already read at 12% before any Poll has run.
            Assert.Equal(12, e.BatteryLevel);
            // Low battery while off air gives no warning.
            Assert.False(e.ConsumeBatteryWarning());   // not live
            h.GoLive(server);
            // Going live at 12% raises the warning once; consuming it clears it.
            Assert.True(e.ConsumeBatteryWarning());
            Assert.False(e.ConsumeBatteryWarning());
            Assert.Contains(e.Advice, a => a.RuleId == "battery");

            Reads(18);                                  // not back above 20: no new warning
            Reads(10);
            Assert.False(e.ConsumeBatteryWarning());
            // Rising to 50% re-arms the warning without raising one.
            Reads(50);
            Assert.False(e.ConsumeBatteryWarning());
            // Falling back below 20% after the re-arm raises a new warning, once.
            Reads(12);
            Assert.True(e.ConsumeBatteryWarning());
            Assert.False(e.ConsumeBatteryWarning());

            // Charging silences the advice, not the warning.
            File.WriteAllText(Path.Combine(power, "AC", "online"), "1\n");
            // One Poll after the AC reports online is enough for the battery advice to disappear.
            e.Poll();
            Assert.DoesNotContain(e.Advice, a => a.RuleId == "battery");
        }
        finally { PowerStatus.SysPower = sys; }
    }
}
