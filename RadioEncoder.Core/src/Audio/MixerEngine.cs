/*
 * Central mixer that produces the station's output as an NAudio ISampleProvider in one fixed rate
 * and channel count. Controller-thread methods change the four DeckPlayer decks only inside
 * _deckLock. Capture code fills MicRing and SystemRing, and the mix is copied into the encoder,
 * highlight and video rings. Gains, dynamics settings and EQ are public fields, or setters that
 * convert dB to linear once, so the audio path works in linear values. Moving Music on to Next is
 * driven either by the _skipRequest flag or by the crossfade fields.
 */
using System;
using NAudio.Wave;

namespace RadioEncoder.Core.Audio;

/// <summary>
/// The always-running audio graph.
///
/// Inputs (float32, engine rate/channels):
///   Music  — playback deck, with a Next deck for preload, skip and crossfade
///   Mic    — captured microphone ring, with gate, compressor and EQ settings
///   System — captured system-audio ring
///   Cue    — one-shot playback deck
///   Jingle — one-shot playback deck with its own gain and optional music duck
///
/// Outputs are also teed into the encoder, highlight and video-audio rings.
/// </summary>
public sealed partial class MixerEngine : ISampleProvider
{
    private readonly int _sr;
    private readonly int _ch;

    // Flags set by the controller thread and read by the audio callback.
    public bool VideoActive, EncoderActive, SystemEnabled, Ptt, GateOn, MonitorOn, MonitorMic;

    // EQ: high-pass, low shelf at 200 Hz, mid peaking, high shelf at 4 kHz; per-channel state.
    private Biquad _eqHp, _eqLow, _eqMid, _eqHigh;
    /// <summary>
    /// One state per channel index, sized to the channel count in the constructor; each filter's
    /// coefficients are shared across channels.
    /// </summary>
    private Biquad.ChannelState[] _eqHpState, _eqLowState, _eqMidState, _eqHighState;
    public bool EqOn;
    /// <summary>
    /// The low and high shelf corners are fixed; only the high-pass corner and the mid frequency
    /// can be set. A 0 dB band, or an hpHz of 1 or less, becomes bypass. Filter histories are kept,
    /// so a change applies without a reset.
    /// </summary>
    public void SetEq(float hpHz, float lowDb, float midDb, float midHz, float highDb)
    {
        _eqHp.SetHighPass(_sr, hpHz);
        _eqLow.SetLowShelf(_sr, 200, lowDb);
        _eqMid.SetPeaking(_sr, midHz, midDb);
        _eqHigh.SetHighShelf(_sr, 4000, highDb);
    }

    // Auto-talk (dynamic ducking) — voice-activity envelope + hold.
    public bool AutoTalkOn;
    private float _vadEnv, _vadHoldRemaining;

    public int AutoTalkHoldMs = 600;
    private bool _xfading;               // true during a crossfade
    private long _xfPos;                 // current frame inside blend window
    private long _xfLen;
    /// <summary>
    /// Volatile so that the audio thread sees a request written by the controller thread.
    /// </summary>
    private volatile bool _skipRequest;  // SkipToPreload: advance Music to Next at next callback
    private int _advanced;               // Music track advances
    public int Advanced => _advanced;

    // Mic chain state.
    private float _micSmooth;
    private float _gateEnv;
    /// <summary>
    /// Starts at unity, so the gate begins open, matching the initial GateOpen meter.
    /// </summary>
    private float _gateGain = 1f;
    private float _compGrDb;
    private float _compEnvDb = -100f;

    // Per-callback scratch buffers.
    private float[] _musicBuf;
    private float[] _nextBuf;
    private float[] _sysBuf;
    private float[] _cueBuf;
    private float[] _jingleBuf;
    private float[] _mixBuf;
    private float[] _micBuf;

    /// <summary>
    /// Every deck control method takes this lock, so loading, closing and state changes never
    /// overlap a pull made under it.
    /// </summary>
    private readonly object _deckLock = new();  // guards the decks

    public WaveFormat WaveFormat { get; }

    public DeckPlayer Music { get; }
    public DeckPlayer Next { get; }
    public DeckPlayer Cue { get; }
    public DeckPlayer Jingle { get; }

    public FloatRingBuffer MicRing { get; }
    public FloatRingBuffer SystemRing { get; }
    public FloatRingBuffer EncoderRing { get; }
    public FloatRingBuffer HighlightRing { get; }
    public FloatRingBuffer VideoAudioRing { get; }

    // Levels for the UI, polled by a timer.
    public Meters Meters { get; } = new();

    // Gains.
    public float MusicGain = 1f, SystemGainValue = 1f, JingleGainValue = 1f;
    public double CrossfadeSeconds = 2.0;   // crossfade length in seconds
    public MicMode Mode = MicMode.Always;

    // Mic chain: gain, gate, compressor.
    public float MicGainValue = 1f;

    /// <summary>
    /// -45 dB ≈ 0.0056 linear.
    /// </summary>
    private float _gateThresholdLinear = DbToLin(-45f);
    public void SetGateThresholdDb(float db) => _gateThresholdLinear = DbToLin(db);

    public bool CompOn = true;
    public float CompThresholdDb = -18f, CompRatio = 3f;
    /// <summary>
    /// +4 dB ≈ 1.585 linear.
    /// </summary>
    private float _compMakeupLinear = DbToLin(4f);
    public void SetCompMakeupDb(float db) => _compMakeupLinear = DbToLin(db);

    // Music ducking under the mic: target gain and attack/release times.
    public float DuckGainTarget = 0.15f;
    public int DuckAttackMs = 120, DuckReleaseMs = 700;

    // Monitor output volume.
    public float MonitorVolume = 0.8f;

    // Output limiter; ceiling -1 dBFS by default.
    public bool LimiterOn = true;
    /// <summary>
    /// -1 dB ≈ 0.891 linear.
    /// </summary>
    private float _limiterCeilingLinear = DbToLin(-1f);
    private float _limiterEnv = 1f;
    private float _limiterGain = 1f;
    public void SetLimiterCeilingDb(float db) => _limiterCeilingLinear = DbToLin(db);

    // Auto-talk threshold (linear, set in dB).
    private float _autoTalkThresholdLinear = DbToLin(-35f);
    public void SetAutoTalkThresholdDb(float db) => _autoTalkThresholdLinear = DbToLin(db);

    // Current duck gain.
    private float _duckCur = 1f;
    // Gain and music-duck flag of the jingle currently playing, captured at PlayJingle time.
    private float _activeJingleGain = 1f;
    private bool _activeJingleDuck = true;

    public MixerEngine(int sampleRate, int channels)
    {
        _sr = sampleRate;
        _ch = channels;
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, channels);
        Music = new DeckPlayer(sampleRate, channels);
        Next = new DeckPlayer(sampleRate, channels);
        Cue = new DeckPlayer(sampleRate, channels);
        Jingle = new DeckPlayer(sampleRate, channels);

        // Capture rings hold 2 s; the encoder, highlight and video-audio rings
        // hold 35 s, 60 s and 4 s.
        MicRing = new FloatRingBuffer(channels, sampleRate * 2);
        SystemRing = new FloatRingBuffer(channels, sampleRate * 2);
        // At 48000 Hz stereo the encoder ring holds 1,680,000 frames, or 3,360,000 floats.
        EncoderRing = new FloatRingBuffer(channels, sampleRate * 35);
        HighlightRing = new FloatRingBuffer(channels, sampleRate * 60);
        VideoAudioRing = new FloatRingBuffer(channels, sampleRate * 4);

        // Scratch buffers (2 s each) allocated once instead of per callback.
        int scratch = sampleRate * 2 * channels;
        // At 48000 Hz stereo each array is 192,000 floats, so one callback can handle at most 2 s
        // of audio in these buffers.
        _musicBuf = new float[scratch];
        _nextBuf = new float[scratch];
        _sysBuf = new float[scratch];
        _cueBuf = new float[scratch];
        _jingleBuf = new float[scratch];
        _mixBuf = new float[scratch];
        _micBuf = new float[scratch];

        _eqHpState = new Biquad.ChannelState[channels];
        _eqLowState = new Biquad.ChannelState[channels];
        _eqMidState = new Biquad.ChannelState[channels];
        _eqHighState = new Biquad.ChannelState[channels];
        // Default EQ: an 80 Hz high-pass, with the three tone bands at 0 dB, which SetEq turns
        // into bypass.
        SetEq(80, 0, 0, 3000, 0);
    }

    /// <summary>
    /// dB to linear amplitude: -6 dB ≈ 0.501, 0 dB = 1.
    /// </summary>
    private static float DbToLin(float db) => MathF.Pow(10f, db / 20f);
    private static float Clamp01(float v) => v < 0f ? 0f : (v > 1f ? 1f : v);

    // =========================================================================
    // Deck controls — called from the controller thread, not the audio
    // callback. Each grabs _deckLock briefly.
    // =========================================================================

    /// <summary>Load a file into the Music deck. 0 ok, -2 load failed.</summary>
    public int LoadMusic(string path)
    {
        lock (_deckLock)
        {
            // Loading a new Music track discards any preload, so a stale Next never follows it.
            Next.Close();
            return Music.Load(path) ? 0 : -2;
        }
    }

    public void PlayMusic() { lock (_deckLock) Music.Play(); }
    public void PauseMusic() { lock (_deckLock) Music.Pause(); }

    public void StopMusic()
    {
        // Stopping also discards the preload, for the same reason as LoadMusic.
        lock (_deckLock) { Music.Stop(); Next.Close(); }
    }

    public void SeekMusic(double seconds) { lock (_deckLock) Music.Seek(seconds); }

    /// <summary>Load a file into the Next deck silently (no play). 0 ok, -2 load failed.</summary>
    public int PreloadNext(string path)
    {
        lock (_deckLock)
        {
            var ok = Next.Load(path);
            // Load leaves the deck Playing. Switching it to Paused inside the same lock means no
            // pull made under the lock ever sees it Playing.
            if (ok) Next.State = DeckState.Paused; // loaded, waiting to be unpaused (crossfade or skip)
            return ok ? 0 : -2;
        }
    }

    public void ClearNextPreload()
    {
        lock (_deckLock) Next.Close();
    }

    /// <summary>True when a preload is loaded in the Next deck.</summary>
    public bool HasNextPreload { get { lock (_deckLock) return Next.HasFile; } }

    /// <summary>
    /// Requests that the audio callback advance Music to the preloaded Next deck now,
    /// without waiting for Music to end. Returns false if no preload is loaded.
    /// </summary>
    public bool SkipToPreload()
    {
        lock (_deckLock)
        {
            // Checked under the lock, so the flag is raised only when a preload exists at that
            // moment.
            if (!Next.HasFile) return false;
            _skipRequest = true;   // consumed by the next audio callback
            return true;
        }
    }

    public int PlayCue(string path)
    {
        // A new cue replaces the one that was playing and starts at once.
        lock (_deckLock) return Cue.Load(path) ? 0 : -2;
    }

    public void StopCue() { lock (_deckLock) Cue.Stop(); }
    public void SeekCue(double seconds) { lock (_deckLock) Cue.Seek(seconds); }

    /// <summary>0 ok, -2 load failed.</summary>
    public int PlayJingle(string path, float gain, bool duckMusic)
    {
        lock (_deckLock)
        {
            // A new jingle replaces the current one. Gain and duck flag change only after a
            // successful load, so a failed call keeps the previous values.
            if (!Jingle.Load(path)) return -2;
            _activeJingleGain = gain;
            _activeJingleDuck = duckMusic;
            return 0;
        }
    }

    public void StopJingle() { lock (_deckLock) Jingle.Stop(); }

    /// <summary>
    /// The array form required by ISampleProvider; it forwards the requested window to the
    /// Span&lt;float&gt; overload.
    /// </summary>
    public int Read(float[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));
}
