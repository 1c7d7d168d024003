/*
 * Turns interleaved 16-bit PCM into constant-bitrate MP3 through a native LAME handle and writes
 * each call's frames straight to the output stream. Quality is one setting shared by the whole
 * class: encoders time their own calls, and once smoothed encode time exceeds half the audio's
 * duration they lower the shared setting. NeedsRecreate then reports this for every encoder built
 * at the old value. Dispose flushes the frames LAME still holds, then closes the handle.
 */
namespace RadioEncoder.Core.Streaming;

/// <summary>
/// Thin managed wrapper over LAME. Interleaved int16 stereo PCM in, raw MP3 frames out,
/// written incrementally to the output stream.
/// </summary>
public sealed class Mp3Encoder : IDisposable
{
    // Falls back a notch if a machine can't keep up in real time — see the throughput guard below.
    // Static, not per-instance: a slow machine IS a slow machine regardless of which encoder hit it
    // first, so every encoder built afterwards starts at the fallback setting.
    // LAME's own "-q" scale: 0 slowest/best, 9 fastest.
    private const int FallbackQuality = 5;
    // 2 (near-high) is the stock default: good quality at streaming bitrates without the extra
    // encode CPU that 0 and 1 cost.
    private static int _quality = 2;
    /// <summary>
    /// Smoothed ratio of encode time to audio time, shared by every instance.
    /// </summary>
    private static double _cpuShareEma;

    private nint _gfp;
    private readonly Stream _output;
    private readonly int _sampleRate;
    private byte[] _mp3buf = Array.Empty<byte>();
    private readonly int _builtQuality;

    /// <summary>
    /// True once the shared quality has moved away from the value this handle was built with.
    /// </summary>
    public bool NeedsRecreate => _builtQuality != _quality;

    public Mp3Encoder(Stream output, int sampleRate, int channels, int bitrateKbps)
    {
        _output = output;
        _sampleRate = sampleRate;
        _builtQuality = _quality;
        _gfp = Create(sampleRate, channels, bitrateKbps, _builtQuality);
    }

    private static nint Create(int sampleRate, int channels, int bitrateKbps, int quality)
    {
        nint gfp = NativeLame.lame_init();
        if (gfp == nint.Zero) throw new InvalidOperationException("LAME failed to initialize.");
        NativeLame.lame_set_in_samplerate(gfp, sampleRate);
        NativeLame.lame_set_out_samplerate(gfp, sampleRate);
        NativeLame.lame_set_num_channels(gfp, channels);
        NativeLame.lame_set_mode(gfp, channels == 1 ? NativeLame.Mono : NativeLame.JointStereo);
        NativeLame.lame_set_brate(gfp, bitrateKbps);
        NativeLame.lame_set_VBR(gfp, NativeLame.VbrOff); // CBR — simplest for a streaming sink
        NativeLame.lame_set_quality(gfp, quality);
        NativeLame.lame_set_bWriteVbrTag(gfp, 0);
        if (NativeLame.lame_init_params(gfp) < 0)
        {
            // The handle is closed before throwing so a failed setup doesn't leak it.
            NativeLame.lame_close(gfp);
            throw new InvalidOperationException("LAME failed to initialize.");
        }
        return gfp;
    }

    /// <summary>interleaved stereo int16 PCM</summary>
    public void EncodePcm16(byte[] pcm16, int count)
    {
        // Four bytes per stereo frame, two channels of two bytes each: count 4103 gives 1025
        // frames, and the last 3 bytes are ignored.
        int samples = count / 4;
        if (samples <= 0) return;
        var buf = new short[samples * 2];
        Buffer.BlockCopy(pcm16, 0, buf, 0, samples * 4);

        // LAME's documented worst case per call.
        int outCap = (int)(1.25 * samples) + 7200;
        // For 1152 frames the buffer needs 1440 + 7200 = 8640 bytes; it only grows and is reused
        // across calls.
        if (_mp3buf.Length < outCap) _mp3buf = new byte[outCap];
        // Handles already built at the fallback quality or faster skip timing entirely.
        var sw = _builtQuality < FallbackQuality ? System.Diagnostics.Stopwatch.StartNew() : null; // only timed while a faster setting is left
        int n = NativeLame.lame_encode_buffer_interleaved(_gfp, buf, samples, _mp3buf, _mp3buf.Length);
        if (sw is not null)
        {
            // Cost of this call, as a share of the audio it covered. Under 1.0 a machine is keeping
            // up; sustained above 1.0 it's falling behind the live source and the stream drifts.
            double frameSec = samples / (double)_sampleRate;
            double share = sw.Elapsed.TotalSeconds / frameSec;
            // Example: 1152 frames at 44.1 kHz cover about 26 ms; a 15 ms call gives a share near
            // 0.57, and once the smoothed share passes 0.5 the shared quality drops to 5.
            _cpuShareEma = _cpuShareEma <= 0 ? share : _cpuShareEma * 0.9 + share * 0.1;
            if (_cpuShareEma > 0.5) _quality = FallbackQuality;
        }
        if (n > 0) _output.Write(_mp3buf, 0, n);
    }

    public void Dispose()
    {
        if (_gfp == nint.Zero) return;
        var tmp = new byte[7200];
        // Writes out frames still buffered inside LAME; zeroing the handle after closing makes a
        // second Dispose return at once.
        int n = NativeLame.lame_encode_flush(_gfp, tmp, tmp.Length);
        // A failing output still lets LAME's handle go before the error reaches the caller.
        try { if (n > 0) _output.Write(tmp, 0, n); }
        finally
        {
            NativeLame.lame_close(_gfp);
            _gfp = nint.Zero;
        }
    }
}
