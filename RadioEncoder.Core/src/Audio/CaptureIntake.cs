/*
 * Turns captured PCM of any format into float audio at the engine's rate and channel count and
 * writes it to a FloatRingBuffer. The constructor builds a fixed chain once: a
 * BufferedWaveProvider holding raw bytes, float conversion, a channel change, then resampling.
 * Each Push appends one capture block and drains the chain into the target ring.
 * DownmixSampleProvider reduces the channel count by keeping only the leading channels of each
 * frame.
 */
using System;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace RadioEncoder.Core.Audio;

// Captured PCM (any rate/channels) → engine rate + channels, written to a ring buffer.
//
// The conversion chain mirrors DeckPlayer.Load: format-convert to float, up/downmix to the
// engine channel count if needed, then resample if the rate differs. The whole chain runs on
// the capture callback thread; the engine callback only pulls from the FloatRingBuffer.
// Holds an intermediate read buffer so it never allocates inside Push.
public sealed class CaptureIntake
{
    private readonly BufferedWaveProvider _buffer;
    private readonly ISampleProvider _chain;

    // Reusable read buffer holding half a second of engine-rate audio. Allocated once at
    // construction so Push never allocates on the capture callback thread.
    private readonly float[] _scratch;

    private readonly int _engineChannels;

    public CaptureIntake(WaveFormat sourceFormat, int engineSampleRate, int engineChannels)
    {
        _engineChannels = engineChannels;

        // Overflowing bytes are discarded instead of throwing. With ReadFully false, Read returns
        // 0 once the buffer is empty, and that ends the loop in Push.
        _buffer = new BufferedWaveProvider(sourceFormat)
        {
            DiscardOnBufferOverflow = true,
            ReadFully = false,
        };

        ISampleProvider chain = _buffer.ToSampleProvider();

        // Only mono is upmixed, and only to stereo. Any source wider than the engine is cut to its
        // first channels, and every other combination passes unchanged.
        if (sourceFormat.Channels == 1 && engineChannels == 2)
            chain = new MonoToStereoSampleProvider(chain);
        else if (sourceFormat.Channels > engineChannels)
            chain = new DownmixSampleProvider(chain, engineChannels);

        if (sourceFormat.SampleRate != engineSampleRate)
            chain = new WdlResamplingSampleProvider(chain, engineSampleRate);

        _chain = chain;
        // Example: 48000 Hz stereo gives 24000 * 2 = 48000 floats.
        _scratch = new float[engineSampleRate / 2 * engineChannels];
    }

    public void Push(byte[] buffer, int bytesRecorded, FloatRingBuffer target)
    {
        _buffer.AddSamples(buffer, 0, bytesRecorded);
        int read;
        // Loops because one Read returns at most the scratch size. It stops when the chain
        // produces nothing more.
        while ((read = _chain.Read(_scratch)) > 0)
            target.Write(_scratch.AsSpan(0, read));
    }
}

// Channel down-mixer: keeps the first outChannels of every input frame. The scratch buffer
// grows on demand, so it only allocates when a larger read arrives.
internal sealed class DownmixSampleProvider : ISampleProvider
{
    private readonly ISampleProvider _source;
    private readonly int _inChannels;
    private readonly int _outChannels;
    private float[] _scratch = Array.Empty<float>();

    public DownmixSampleProvider(ISampleProvider source, int outChannels)
    {
        _source = source;
        _inChannels = source.WaveFormat.Channels;
        _outChannels = outChannels;
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(source.WaveFormat.SampleRate, outChannels);
    }

    public WaveFormat WaveFormat { get; }

    public int Read(Span<float> buffer)
    {
        // Input floats needed for the same number of frames: a 960-float output at 2 channels is
        // 480 frames, which needs 2880 floats from a 6-channel source.
        int needed = buffer.Length / _outChannels * _inChannels;
        if (_scratch.Length < needed)
            _scratch = new float[needed];

        // The integer division drops a trailing partial frame from the source.
        int framesRead = _source.Read(_scratch.AsSpan(0, needed)) / _inChannels;
        for (int f = 0; f < framesRead; f++)
        {
            int inOffset = f * _inChannels;
            int outOffset = f * _outChannels;
            for (int c = 0; c < _outChannels; c++)
                buffer[outOffset + c] = _scratch[inOffset + c];
        }

        // Returns output floats, not frames, matching the ISampleProvider convention.
        return framesRead * _outChannels;
    }
}
