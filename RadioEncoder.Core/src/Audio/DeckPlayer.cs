/*
 * Plays one audio file as float frames in the engine format, with a DeckState that decides whether
 * Read produces audio. Load opens the file and builds the conversion chain. The transport methods
 * only change State or the reader position. Read pulls from the chain, counts the frames played
 * and marks the deck Ended when nothing more comes. AdoptFrom moves an open file from one deck to
 * another. The class has no locking of its own, so callers serialise access.
 */
using System;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace RadioEncoder.Core.Audio;

// One playback deck: a file reader + a decode chain that always ends at the engine's
// output sample rate / channel count (float32). MixerEngine pulls from here once per
// callback while holding the mixer's deck lock.
public sealed class DeckPlayer : IDisposable
{
    private readonly int _engineSampleRate;
    private readonly int _engineChannels;
    /// <summary>
    /// _reader owns the open file; _provider is the end of the chain built on it and is only valid
    /// while _reader is set.
    /// </summary>
    private AudioFileReader? _reader;
    private ISampleProvider? _provider;
    /// <summary>
    /// Both counters are in engine-rate frames, not the file's own rate.
    /// </summary>
    private long _lengthFrames;
    private long _cursorFrames;

    public DeckPlayer(int engineSampleRate, int engineChannels)
    {
        _engineSampleRate = engineSampleRate;
        _engineChannels = engineChannels;
    }

    public DeckState State { get; set; }

    public double DurationSec => _reader?.TotalTime.TotalSeconds ?? 0;

    /// <summary>
    /// Counts frames actually read out: 96000 frames at 48000 Hz is 2.0 s.
    /// </summary>
    public double PositionSec =>
        _engineSampleRate > 0 ? (double)_cursorFrames / _engineSampleRate : 0;

    public bool HasFile => _reader != null;

    public long LengthFrames => _lengthFrames;

    public long CursorFrames => _cursorFrames;

    // Opens the file through AudioFileReader and builds a conversion chain to the engine's
    // channel count and sample rate. Starts playing on success; returns false and leaves
    // the deck empty if the file can't be opened.
    public bool Load(string path)
    {
        // Closing first means a failed Load also drops the previously loaded file.
        Close();
        try
        {
            var reader = new AudioFileReader(path);
            ISampleProvider p = reader;

            if (reader.WaveFormat.Channels == 1 && _engineChannels == 2)
                p = new MonoToStereoSampleProvider(p);
            else if (reader.WaveFormat.Channels > _engineChannels)
            {
                // Stereo into a mono engine combines both sides. Wider sources go through
                // DownmixSampleProvider, which keeps only the first channels.
                if (reader.WaveFormat.Channels == 2)
                    p = new StereoToMonoSampleProvider(p);
                else
                    p = new DownmixSampleProvider(p, _engineChannels);
            }

            if (reader.WaveFormat.SampleRate != _engineSampleRate)
                p = new WdlResamplingSampleProvider(p, _engineSampleRate);

            _reader = reader;
            _provider = p;
            // Example: a 180 s file at an engine rate of 48000 Hz gives 8,640,000 frames, whatever
            // the file's own rate.
            _lengthFrames = (long)(reader.TotalTime.TotalSeconds * _engineSampleRate);
            _cursorFrames = 0;
            // A successful load starts playback at once; a caller that wants a silent load changes
            // State afterwards.
            State = DeckState.Playing;
            return true;
        }
        catch
        {
            Close();
            return false;
        }
    }

    // Reads just the file's duration without building the decode chain.
    // Returns -1 if the file can't be opened.
    public static double ProbeDuration(string path)
    {
        try
        {
            using var r = new AudioFileReader(path);
            return r.TotalTime.TotalSeconds;
        }
        catch
        {
            // -1 rather than 0 lets callers tell an unreadable file from a zero-length one.
            return -1;
        }
    }

    public void Play()
    {
        // Ignored when no file is open.
        if (_reader != null) State = DeckState.Playing;
    }

    public void Pause()
    {
        if (_reader != null) State = DeckState.Paused;
    }

    public void Stop()
    {
        Close();
        State = DeckState.Stopped;
    }

    public void Seek(double seconds)
    {
        if (_reader == null) return;
        // Negative positions clamp to 0. The cursor is set from the requested time, not read back
        // from the reader.
        var clamped = Math.Max(0, seconds);
        _reader.CurrentTime = TimeSpan.FromSeconds(clamped);
        _cursorFrames = (long)(clamped * _engineSampleRate);
        // Ended becomes Paused, so a finished track that is sought back into can resume with Play;
        // Restart depends on this.
        if (State == DeckState.Ended) State = DeckState.Paused;
    }

    public void Restart()
    {
        Seek(0);
        Play();
    }

    /// <summary>
    /// Fill dst with mixer-rate interleaved float samples. Returns the sample count
    /// (frames * channels) actually produced — shortfall means EOF.
    /// </summary>
    public int Read(Span<float> dst)
    {
        // Paused, Stopped and Ended decks output silence and return 0 without changing State.
        if (_provider == null || State != DeckState.Playing)
        {
            dst.Clear();
            return 0;
        }

        int read;
        try
        {
            read = _provider.Read(dst);
        }
        catch
        {
            // A file failing mid-read is treated as EOF so the engine
            // advances instead of dying.
            read = 0;
        }

        // Advances by whole frames actually produced.
        _cursorFrames += read / _engineChannels;
        // The rest of the span is zeroed, so a caller mixing the whole span adds silence instead
        // of stale samples.
        if (read < dst.Length)
            dst.Slice(read).Clear();

        // Only a completely empty read ends the deck. A short final read leaves it Playing, and
        // the next call returns 0 and sets Ended.
        if (read == 0)
            State = DeckState.Ended;
        return read;
    }

    public void Close()
    {
        // State and the frame counters are left as they were.
        _reader?.Dispose();
        _reader = null;
        _provider = null;
    }

    // Takes over another deck's open file/decode state and leaves that deck empty,
    // without re-running Load()'s open + decode-chain cost. Reference swap only, no I/O.
    public void AdoptFrom(DeckPlayer other)
    {
        // Releases this deck's own file before taking the other's.
        Close();
        _reader = other._reader;
        _provider = other._provider;
        _lengthFrames = other._lengthFrames;
        _cursorFrames = other._cursorFrames;
        State = other.State;

        // The other deck's references are cleared so that only one deck ever disposes the reader.
        other._reader = null;
        other._provider = null;
        other._lengthFrames = 0;
        other._cursorFrames = 0;
        other.State = DeckState.Stopped;
    }

    public void Dispose()
    {
        Close();
    }
}
