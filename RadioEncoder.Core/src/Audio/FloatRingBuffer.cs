/*
 * Bounded FIFO of interleaved float frames passed between two threads. Write never waits and
 * discards the oldest frames on overflow. Read copies out up to the requested number of frames and
 * zero-fills the rest. Drop and Reset discard frames without copying them. Only the read position
 * and the held count are stored; the write position is derived from them modulo capacity.
 */
using System;

namespace RadioEncoder.Core.Audio;

/// <summary>
/// Fixed-capacity interleaved float ring buffer. One producer thread, one
/// consumer thread. The lock guards both the indices and the copies.
/// </summary>
public sealed class FloatRingBuffer
{
    private readonly float[] _buf;        // interleaved samples
    private readonly int _capacity;       // in frames
    private readonly object _gate = new();
    private int _readPos;                 // in frames
    /// <summary>
    /// Ranges from 0 to _capacity; _readPos is always below _capacity.
    /// </summary>
    private int _heldFrames;             // frames currently held

    public FloatRingBuffer(int channels, int capacityFrames)
    {
        _buf = new float[capacityFrames * channels];
        _capacity = capacityFrames;
        Channels = channels;
    }

    public int Channels { get; }

    public int AvailableFrames
    {
        get { lock (_gate) return _heldFrames; }
    }

    /// <summary>Overwrite-oldest on overflow: intake must never block.</summary>
    public void Write(ReadOnlySpan<float> interleaved)
    {
        // A trailing partial frame in the input is ignored.
        int frames = interleaved.Length / Channels;
        lock (_gate)
        {
            // If the incoming slab alone exceeds capacity, keep only the newest tail.
            if (frames > _capacity)
            {
                interleaved = interleaved.Slice((frames - _capacity) * Channels);
                frames = _capacity;
            }
            int free = _capacity - _heldFrames;
            if (frames > free)
            {
                // Example: capacity 100 holding 90 frames, writing 30: free is 10, so 20 oldest
                // frames go, held becomes 70, and 100 after the write.
                int drop = frames - free;
                _readPos = (_readPos + drop) % _capacity;
                _heldFrames -= drop;
            }
            // Write in up to two contiguous passes (wrap).
            int writePos = (_readPos + _heldFrames) % _capacity;
            // Example: capacity 100, write position 90, 30 frames: 10 go at the end and the
            // remaining 20 at index 0.
            int firstPass = Math.Min(frames, _capacity - writePos);
            interleaved.Slice(0, firstPass * Channels)
                       .CopyTo(_buf.AsSpan(writePos * Channels));
            if (firstPass < frames)
            {
                int consumed = firstPass * Channels;
                interleaved.Slice(consumed, frames * Channels - consumed)
                           .CopyTo(_buf.AsSpan(0));
            }
            _heldFrames += frames;
        }
    }

    /// <summary>Pull up to frames; returns count actually pulled. Zero-fills the rest.</summary>
    public int Read(Span<float> dst, int frames)
    {
        lock (_gate)
        {
            // dst must hold at least frames * Channels floats, because the zero-fill covers that
            // whole range.
            int pull = Math.Min(frames, _heldFrames);
            int firstPass = Math.Min(pull, _capacity - _readPos);
            var src = _buf.AsSpan(_readPos * Channels, firstPass * Channels);
            src.CopyTo(dst);
            if (firstPass < pull)
            {
                src = _buf.AsSpan(0, (pull - firstPass) * Channels);
                src.CopyTo(dst.Slice(firstPass * Channels));
            }
            // Wrapping keeps _readPos below capacity, so the write position derived in Write stays
            // valid.
            _readPos = (_readPos + pull) % _capacity;
            _heldFrames -= pull;

            if (pull < frames)
            {
                int filled = pull * Channels;
                dst.Slice(filled, frames * Channels - filled).Clear();
            }
            return pull;
        }
    }

    /// <summary>Discard up to frames from the front without reading them out.</summary>
    public void Drop(int frames)
    {
        lock (_gate)
        {
            // Asking to drop more than is held just empties the buffer.
            int drop = Math.Min(frames, _heldFrames);
            _readPos = (_readPos + drop) % _capacity;
            _heldFrames -= drop;
        }
    }

    public void Reset()
    {
        lock (_gate)
        {
            // Clears the positions only; old samples stay in the array but are overwritten before
            // they can be read again.
            _readPos = 0;
            _heldFrames = 0;
        }
    }
}
