/*
 * The mixer's audio callback, driven by hand without a device: which mic modes reach the program,
 * when the music ducks, how a preload takes over the Music deck, what the device output carries
 * and that the limiter holds its ceiling. Decks play small WAV files made here.
 */
using NAudio.Wave;
using RadioEncoder.Core.Audio;

namespace RadioEncoder.Core.Tests;

/// <summary>Writes the small test WAV files the decks and the stand-in devices play.</summary>
internal static class Wav
{
    /// <summary>A mono float WAV of the given length whose sample i is sample(i).</summary>
    public static string Write(string dir, string name, int rate, double seconds, Func<int, float> sample)
    {
        var path = Path.Combine(dir, name + ".wav");
        using var w = new WaveFileWriter(path, WaveFormat.CreateIeeeFloatWaveFormat(rate, 1));
        for (int i = 0; i < (int)(seconds * rate); i++) w.WriteSample(sample(i));
        return path;
    }
}

public class MixerTests
{
    private const int Rate = 8000, Block = 800;   // 0.1 s blocks

    private static MixerEngine NewMixer() =>
        new(Rate, 2) { CompOn = false, EncoderActive = true, DuckAttackMs = 20, DuckReleaseMs = 20 };

    /// <summary>Runs one callback with mic samples of the given level; returns the device output.</summary>
    private static float[] Run(MixerEngine m, float mic = 0f)
    {
        m.MicRing.Write(Enumerable.Repeat(mic, Block * 2).ToArray());
        var output = new float[Block * 2];
        m.Read(output, 0, output.Length);
        return output;
    }

    /// <summary>The meters as the UI reads them after the last callback.</summary>
    private static Meters Levels(MixerEngine m)
    {
        m.Meters.Poll();
        return m.Meters;
    }

    /// <summary>Peak of what the callbacks since the last call wrote to the encoder ring.</summary>
    private static float ProgramPeak(MixerEngine m)
    {
        var buf = new float[m.EncoderRing.AvailableFrames * 2];
        m.EncoderRing.Read(buf, buf.Length / 2);
        return buf.Length == 0 ? 0 : buf.Max(MathF.Abs);
    }

    [Fact]
    public void Mic_reaches_the_program_only_when_always_on_or_while_PTT_is_held()
    {
        var m = NewMixer();
        foreach (var (mode, ptt, heard) in new[]
                 {
                     (MicMode.Always, false, true), (MicMode.Off, false, false),
                     (MicMode.TapToTalk, false, false), (MicMode.TapToTalk, true, true),
                 })
        {
            m.Mode = mode;
            m.Ptt = ptt;
            Run(m, 0.3f);            // lets the on/off ramp settle
            ProgramPeak(m);
            Run(m, 0.3f);
            float peak = ProgramPeak(m);
            if (heard) Assert.InRange(peak, 0.29f, 0.31f);
            else Assert.Equal(0f, peak);
            // The mic meter reads the mic in every mode.
            Assert.InRange(Levels(m).Mic, 0.29f, 0.31f);
        }
    }

    [Fact]
    public void Music_ducks_under_talk_and_a_ducking_jingle_but_not_under_a_plain_one()
    {
        var dir = TestData.NewDir();
        var m = NewMixer();
        m.Mode = MicMode.TapToTalk;
        m.LoadMusic(Wav.Write(dir, "music", Rate, 5, _ => 0.5f));
        var jingle = Wav.Write(dir, "jingle", Rate, 1, _ => 0.1f);

        float MusicLevel(float mic = 0f) { Run(m, mic); Run(m, mic); return Levels(m).Music; }

        Assert.InRange(MusicLevel(), 0.49f, 0.51f);
        m.Ptt = true;                                           // tap-to-talk held
        Assert.InRange(MusicLevel(), 0.07f, 0.08f);
        Assert.InRange(Levels(m).Duck, 0.149f, 0.151f);
        m.Ptt = false;
        Assert.InRange(MusicLevel(), 0.49f, 0.51f);

        m.Mode = MicMode.Always;                                // talking without auto talk
        Assert.InRange(MusicLevel(0.3f), 0.49f, 0.51f);
        m.AutoTalkOn = true;                                    // voice detected
        Assert.InRange(MusicLevel(0.3f), 0.07f, 0.08f);
        Assert.True(Levels(m).VoiceActive);
        m.Mode = MicMode.TapToTalk;                             // mic closed: no talk
        Assert.InRange(MusicLevel(0.3f), 0.49f, 0.51f);

        m.PlayJingle(jingle, 1f, duckMusic: true);
        Assert.InRange(MusicLevel(), 0.07f, 0.08f);
        m.PlayJingle(jingle, 1f, duckMusic: false);
        Assert.InRange(MusicLevel(), 0.49f, 0.51f);
        Assert.InRange(Levels(m).Jingle, 0.09f, 0.11f);
    }

    [Fact]
    public void A_preload_takes_over_at_the_end_on_a_skip_and_after_a_crossfade()
    {
        var dir = TestData.NewDir();
        var shortA = Wav.Write(dir, "a", Rate, 0.3, _ => 0.2f);
        var longA = Wav.Write(dir, "long", Rate, 3, _ => 0.2f);
        var b = Wav.Write(dir, "b", Rate, 3, _ => 0.6f);
        var m = NewMixer();
        m.CrossfadeSeconds = 0;

        // Music runs out: a cut to the preload.
        m.LoadMusic(shortA);
        m.PreloadNext(b);
        for (int i = 0; i < 10 && m.Advanced == 0; i++) Run(m);
        Assert.Equal(1, m.Advanced);
        Assert.False(m.HasNextPreload);
        Assert.Equal(DeckState.Playing, m.Music.State);
        Run(m);
        Assert.InRange(Levels(m).Music, 0.59f, 0.61f);

        // A skip without crossfade: at the next callback.
        m.LoadMusic(longA);
        m.PreloadNext(b);
        Run(m);
        Assert.True(m.SkipToPreload());
        Run(m);
        Assert.Equal(2, m.Advanced);
        Assert.InRange(Levels(m).Music, 0.59f, 0.61f);

        // A crossfade starts CrossfadeSeconds before Music ends and ends with the takeover.
        m.CrossfadeSeconds = 0.25;
        m.LoadMusic(shortA);
        m.PreloadNext(b);
        Run(m);
        Run(m);                         // 0.1..0.2 s: the blend has begun
        Assert.Equal(2, m.Advanced);
        Assert.True(Levels(m).Music > 0.25f);
        Run(m);                         // 0.2..0.3 s: A ends, B has taken over
        Assert.Equal(3, m.Advanced);
        Run(m);
        Assert.Equal(DeckState.Playing, m.Music.State);
        Assert.InRange(Levels(m).Music, 0.59f, 0.61f);
    }

    [Fact]
    public void The_output_carries_the_cue_and_the_monitored_program_and_the_encoder_only_the_program()
    {
        var dir = TestData.NewDir();
        var m = NewMixer();
        m.LoadMusic(Wav.Write(dir, "music", Rate, 2, _ => 0.4f));
        m.PlayCue(Wav.Write(dir, "cue", Rate, 2, _ => 0.05f));
        m.Mode = MicMode.Always;

        Run(m, 0.2f);
        var output = Run(m, 0.2f);
        Assert.All(output, s => Assert.InRange(s, 0.049f, 0.051f));      // monitor off: cue only
        Assert.InRange(ProgramPeak(m), 0.59f, 0.61f);                    // music + mic, no cue

        m.MonitorOn = true;
        m.MonitorVolume = 0.5f;
        output = Run(m, 0.2f);
        Assert.All(output, s => Assert.InRange(s, 0.249f, 0.251f));      // cue + music / 2
        m.MonitorMic = true;
        output = Run(m, 0.2f);
        Assert.All(output, s => Assert.InRange(s, 0.349f, 0.351f));      // and the mic / 2
    }

    [Fact]
    public void The_limiter_holds_the_program_under_its_ceiling()
    {
        var dir = TestData.NewDir();
        var m = NewMixer();
        m.SetLimiterCeilingDb(-6f);
        m.LoadMusic(Wav.Write(dir, "music", Rate, 2, i => 0.9f * MathF.Sin(i * 0.3f)));
        m.PlayJingle(Wav.Write(dir, "jingle", Rate, 2, i => 0.9f * MathF.Sin(i * 0.3f)), 1f, duckMusic: false);

        for (int i = 0; i < 3; i++) Run(m);
        Assert.InRange(ProgramPeak(m), 0.45f, 0.502f);
        m.LimiterOn = false;
        Run(m);
        Assert.True(ProgramPeak(m) > 1.5f);
    }
}
