/*
 * The Core's building blocks: the MP3 encoder through the native library, the settings file and
 * its migrations, the ring buffer and the biquad filter.
 */
using RadioEncoder.Core.Audio;
using RadioEncoder.Core.Data;
using RadioEncoder.Core.Streaming;

namespace RadioEncoder.Core.Tests;

public class BuildingBlocksTests
{
    [Fact]
    public void Mp3Encoder_turns_a_tone_into_mp3_frames()
    {
        var output = new MemoryStream();
        using (var encoder = new Mp3Encoder(output, 44100, 2, 128))
        {
            // One second of 16-bit stereo: 44100 frames of 4 bytes, left sample then right sample,
            // each written in the host's byte order.
            var pcm = new byte[44100 * 4];
            for (int i = 0; i < 44100; i++)
            {
                // A 440 Hz sine at 12000 of the 32767 a short can hold, loud enough to encode
                // without clipping.
                short s = (short)(Math.Sin(2 * Math.PI * 440 * i / 44100.0) * 12000);
                BitConverter.TryWriteBytes(pcm.AsSpan(i * 4), s);
                BitConverter.TryWriteBytes(pcm.AsSpan(i * 4 + 2), s);
            }
            // The encoder is disposed before the output is read, so anything it writes when closed
            // is included in the length check.
            encoder.EncodePcm16(pcm, pcm.Length);
        }
        var mp3 = output.ToArray();
        // One second at 128 kbps is about 16 kB of frames, each starting with the 11-bit sync word.
        Assert.InRange(mp3.Length, 14000, 18000);
        Assert.Equal(0xFF, mp3[0]);
        Assert.Equal(0xE0, mp3[1] & 0xE0);
    }

    [Fact]
    public void AppSettings_migrates_old_files_saves_changes_and_survives_damage()
    {
        var dir = TestData.NewDir();
        var path = Path.Combine(dir, "settings.json");
        // An old-style file: its DuckLevel and VideoQuality values must come back migrated, while
        // BitrateKbps is kept as written.
        File.WriteAllText(path, """{"DuckLevel":0.15,"VideoQuality":1,"BitrateKbps":192}""");
        var old = new AppSettings(path);
        old.Load();
        // The stored 0.15 is expected to load as 0.03 after migration.
        Assert.Equal(0.03, old.DuckLevel);
        Assert.Equal(VideoQualityPreset.Auto, old.VideoQuality);
        Assert.Equal(192, old.BitrateKbps);
        // Settings the old file lacks keep their defaults.
        Assert.True(old.AdvisorOn && old.ChecklistBeforeLive);
        Assert.Equal(-1, old.CaptureDeviceIndex);

        // No Save call comes before the reread, so the test requires that changing a property
        // writes the file by itself.
        old.SendTitles = !old.SendTitles;
        var reread = new AppSettings(path);
        reread.Load();
        Assert.Equal(old.SendTitles, reread.SendTitles);
        Assert.Equal(0.03, reread.DuckLevel);

        // A damaged file must not throw from Load; the settings fall back to the defaults an
        // AppSettings has when its file does not exist.
        File.WriteAllText(path, "{ not json");
        var damaged = new AppSettings(path);
        damaged.Load();
        Assert.Equal(new AppSettings(Path.Combine(dir, "none.json")).BitrateKbps, damaged.BitrateKbps);
    }

    [Fact]
    public void FloatRingBuffer_overwrites_the_oldest_and_zero_fills_short_reads()
    {
        // One channel, room for four samples.
        var ring = new FloatRingBuffer(1, 4);
        ring.Write(new float[] { 1, 2, 3 });
        // Six samples into room for four: 1 and 2 are overwritten, leaving 3, 4, 5, 6 oldest
        // first.
        ring.Write(new float[] { 4, 5, 6 });
        var dst = new float[6];
        // Asking for 6 with only 4 stored returns 4 and zero-fills the last two slots of dst.
        int got = ring.Read(dst, 6);
        Assert.Equal(4, got);
        Assert.Equal(new float[] { 3, 4, 5, 6, 0, 0 }, dst);
    }

    [Fact]
    public void Biquad_passes_at_zero_gain_and_its_high_pass_removes_dc()
    {
        var shelf = new Biquad();
        // A low shelf with 0 dB gain should be a pass-through, so a constant 0.5 comes out as 0.5
        // once the filter settles.
        shelf.SetLowShelf(48000, 200, 0);
        // The filter's memory lives in this ChannelState, passed by ref, so each Process call
        // continues from the previous sample.
        var s1 = new Biquad.ChannelState();
        float y = 0;
        for (int i = 0; i < 100; i++) y = shelf.Process(0.5f, ref s1);
        Assert.Equal(0.5f, y, 3);

        var hp = new Biquad();
        hp.SetHighPass(48000, 80);
        var s2 = new Biquad.ChannelState();
        // One second at 48 kHz of a constant 0.5 through an 80 Hz high-pass; the DC must decay
        // below 0.001.
        for (int i = 0; i < 48000; i++) y = hp.Process(0.5f, ref s2);
        Assert.True(Math.Abs(y) < 1e-3);
    }
}
