/*
 * Holds the engine's shared state: the injected settings and libraries, the audio engine, the
 * video streamer, and every observable value the UI binds to. The other parts of this partial
 * class fill these fields. Init wires the audio engine up. Poll copies state out of the audio
 * engine on each call and runs the feature ticks. The control methods drive the mixer and its
 * decks. The private fields carry state from one tick to the next, such as silence timers,
 * smoothed meter levels, sweeper schedules and preload bookkeeping.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using RadioEncoder.Core.Audio;
using RadioEncoder.Core.Data;
using RadioEncoder.Core.Models;
using RadioEncoder.Core.Streaming;
using RadioEncoder.Core.Video;

namespace RadioEncoder.Core;

/// <summary>The application engine: audio + encoder + playlist + settings.
/// Everything the UI shows derives from this; the UI drives it through methods
/// and reads values it raises change notifications for.</summary>
public partial class Engine : ObservableObject
{
    /// <summary>
    /// Settings are read throughout, and advice actions and scenes write back to them.
    /// </summary>
    private readonly AppSettings _settings;
    private readonly PlaylistLibrary _library;
    private readonly BroadcastHistory _history;
    private readonly SweeperLibrary _sweepers;
    private readonly SceneLibrary _scenes;

    public Engine(AppSettings settings, PlaylistLibrary library, BroadcastHistory history, SweeperLibrary sweepers, SceneLibrary scenes)
    {
        _settings = settings;
        _library = library;
        _history = history;
        _sweepers = sweepers;
        _scenes = scenes;
        // Field initializers run before the constructor body, so Audio and its mixer already exist
        // here. The video streamer reads the mixer's video audio ring at 44100 Hz with 2 channels.
        VideoStream = new VideoStreamer(Audio.Mixer.VideoAudioRing, AudioEngine.SampleRate, AudioEngine.Channels);
    }

    public VideoStreamer VideoStream { get; }
    /// <summary>
    /// Read buffer for the delay filler deck, filled once per poll. It holds 22050 samples, a
    /// quarter second of interleaved 44.1 kHz stereo.
    /// </summary>
    private readonly float[] _fillerBuf = new float[22050];
    public AudioEngine Audio { get; } = new();
    public SceneLibrary Scenes => _scenes;
    public ObservableCollection<AdviceItem> Advice { get; } = new();
    /// <summary>
    /// Maps a rule id to the time until which its advice stays muted; DismissAdvice sets it.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _adviceDismissedUntil = new();
    /// <summary>
    /// Times at which the mic meter was at clipping level, trimmed to the last 10 seconds.
    /// </summary>
    private readonly Queue<DateTimeOffset> _clipTimestamps = new();
    private float _noiseBucketMax;
    /// <summary>
    /// The minimum starts high and the maximum at zero, so the first reading in a noise bucket sets
    /// both.
    /// </summary>
    private float _noiseBucketMin = 1f;
    [ObservableProperty] private string videoError = "";
    [ObservableProperty] private MicMode micMode = MicMode.Always;
    /// <summary>
    /// Keyed by sweeper id. These hold the next due time, the interval that due time was computed
    /// with (so a changed interval is noticed), and when each sweeper last started.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _sweeperNextDueAt = new();
    private readonly Dictionary<string, int> _sweeperScheduledInterval = new();
    private readonly Dictionary<string, DateTimeOffset> _sweeperLastFiredAt = new();
    /// <summary>
    /// Ids of due sweepers waiting for the jingle bus, in order, with no duplicates.
    /// </summary>
    private readonly List<string> _sweeperQueue = new();
    /// <summary>
    /// Paths still to play for the sequence sweeper that is running.
    /// </summary>
    private readonly List<string> _sweeperSequenceRemaining = new();
    private readonly Random _rng = new();
    [ObservableProperty] private int batteryLevel = 100;
    [ObservableProperty] private bool hasInternet = true;
    /// <summary>
    /// Capture device names from the last check. A difference triggers a restart when the default
    /// device is in use.
    /// </summary>
    private List<string> _lastCaptureSignature = new();

    /// <summary>
    /// Always the library's active playlist, so selecting another playlist changes what every music
    /// method acts on.
    /// </summary>
    public Playlist Playlist => _library.Active;
    public Meters Meters => Audio.Mixer.Meters;
    [ObservableProperty] private string audioError = "";
    [ObservableProperty] private string captureDeviceName = "";
    [ObservableProperty] private bool ready;
    [ObservableProperty] private StreamState streamState;
    [ObservableProperty] private StreamHealth streamHealth = StreamHealth.None;
    [ObservableProperty] private string streamError = "";
    [ObservableProperty] private long streamBytes;
    [ObservableProperty] private double streamSeconds;
    [ObservableProperty] private int reconnects;
    [ObservableProperty] private double uplinkKbps;
    [ObservableProperty] private int effectiveBitrateKbps;

    /// <summary>The station whose Go Live button was pressed most recently.</summary>
    [ObservableProperty] private Station? liveStation;

    /// <summary>
    /// Start of the current uplink-rate window and the byte count at that start.
    /// </summary>
    private DateTimeOffset _lastRateAt = DateTimeOffset.Now;
    /// <summary>
    /// History entry of the broadcast in progress; null when none is open.
    /// </summary>
    private BroadcastEntry? _entry;
    private long _lastBytes;
    /// <summary>
    /// Whether the previous Poll saw the stream live, used to detect the moment it goes up or down.
    /// </summary>
    private bool _wasLive = false;

    // --- Dead-air guardian ---
    [ObservableProperty] private bool deadAirTriggered;
    [ObservableProperty] private double deadAirSilentSeconds;
    /// <summary>
    /// When the master meter first fell below the silence threshold; null while there is sound.
    /// </summary>
    private DateTimeOffset? _deadAirSilenceStartedAt;
    /// <summary>
    /// Set when the guardian started music, so StopEmergency knows it has music to stop.
    /// </summary>
    private bool _deadAirEmergencyActive;
    // Silent = well below anything an announcer talking into a mic would reach (~-50dB) — a live
    // presenter pausing briefly never trips this, only an actual empty bus does.
    private const float DeadAirSilenceThreshold = 0.00316f;

    // --- Delay buffer ---
    [ObservableProperty] private bool delayRebuilding;
    [ObservableProperty] private double delayBufferedSeconds;
    /// <summary>
    /// A separate deck that feeds the filler ring while the delay refills, together with the path
    /// it loaded.
    /// </summary>
    private DeckPlayer? _fillerPlayer;
    private string? _fillerLoadedPath;

    // --- Advisor ---
    private float _voiceLevelAvg;
    /// <summary>
    /// Smoothed mic and music meter levels used by the music-over-voice rule.
    /// </summary>
    private float _musicLevelAvg;
    /// <summary>
    /// Start of the current run of high backlog, and start of the current run of a dead mic.
    /// </summary>
    private DateTimeOffset? _backlogOverSince;
    private DateTimeOffset? _micSilentSince;
    private int _noiseBucketTicks;

    // Video stream — see TickVideoStream. VideoActive itself lives on
    // MixerEngine.VideoActive, not here.
    [ObservableProperty] private StreamState videoState;
    [ObservableProperty] private int videoReconnects;
    [ObservableProperty] private double videoLiveSeconds;

    /// <summary>Save a Moment capture progress — see <see cref="TickSaveMoment"/>.</summary>
    [ObservableProperty] private bool savingMoment;
    [ObservableProperty] private double momentRemainingSeconds;
    [ObservableProperty] private int highlightCount;
    [ObservableProperty] private string? lastMomentPath;
    [ObservableProperty] private bool momentFailed;

    /// <summary>The local air-check recorder.</summary>
    [ObservableProperty] private bool recording;
    [ObservableProperty] private double recordSeconds;
    [ObservableProperty] private long recordBytes;
    [ObservableProperty] private string? recordPath;

    // Talk mode — mirrors MixerEngine.Mode/Ptt so the UI can bind to it.
    [ObservableProperty] private bool ptt;

    /// <summary>
    /// Set by the UI. It receives a station's direct-stream token and a title, and sends the title
    /// without going through the stream server.
    /// </summary>
    public Func<string /* token */, string /* title */, Task>? DirectStreamTitleRelay { get; set; }

    // System-audio loopback capture (e.g. software DJ output, or any playback in a show).
    [ObservableProperty] private bool systemAudio;
    [ObservableProperty] private string? systemAudioError;

    // Music deck
    [ObservableProperty] private DeckState musicState;
    [ObservableProperty] private double musicPosition;
    [ObservableProperty] private double musicDuration;
    [ObservableProperty] private Track? nowPlaying;
    private Track? _preloaded;       // the track preloaded on the next deck
    /// <summary>
    /// The last value seen of the mixer's Advanced counter; a different value means the mixer moved
    /// to the preloaded deck.
    /// </summary>
    private int _advancedSeen;

    // Cue (preview) deck
    [ObservableProperty] private DeckState cueState;
    [ObservableProperty] private double cuePosition;
    [ObservableProperty] private double cueDuration;
    [ObservableProperty] private Track? cueTrack;

    // Jingles
    [ObservableProperty] private DeckState jingleState;
    [ObservableProperty] private int? jinglePad;

    /// <summary>
    /// False until audio has started, whatever the audio engine reports.
    /// </summary>
    public bool HasMicrophone => Ready && Audio.HasMicrophone;

    public bool IsLive => StreamState == StreamState.Live;
    public bool IsConnecting => StreamState is StreamState.Connecting or StreamState.Reconnecting;
    public bool IsOnAir => IsLive || IsConnecting;
}
