/*
 * Holds the encoder's user settings as observable properties, reads them from a JSON file once,
 * and rewrites that file after every later change. The toolkit generates a public property for
 * each private field, and every setter raises a notification that reaches the OnPropertyChanged
 * override, which calls Save only after Load has finished. Load reads the file into the private
 * Dto, and Apply copies it onto the properties while saving is still off, upgrading values from
 * saves older than version 1. Save copies every property back into a fresh Dto, stamps it version
 * 1 and overwrites the file. Both ends swallow their errors.
 */
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;

namespace RadioEncoder.Core.Data;

public partial class AppSettings : ObservableObject
{
    /// <summary>
    /// Offered bitrate values in kbps. Nothing here checks that BitrateKbps, whether the default
    /// 128 or a loaded value, is one of them.
    /// </summary>
    public static readonly int[] BitrateChoices = { 64, 96, 128, 192, 256, 320 };

    /// <summary>
    /// Each [ObservableProperty] field becomes a generated public property whose name starts with a
    /// capital letter, so bitrateKbps is read and set as BitrateKbps. Only changes made through
    /// that property raise notifications and trigger a save.
    /// </summary>
    [ObservableProperty] private int bitrateKbps = 128;
    [ObservableProperty] private bool sendTitles = true;
    [ObservableProperty] private bool reconnectAutomatically = true;
    [ObservableProperty] private double duckLevel = DefaultDuckLevel;
    /// <summary>
    /// Apply's migration also uses this value, so old saves that hold 0.15 come back at 0.03.
    /// </summary>
    public const double DefaultDuckLevel = 0.03;
    [ObservableProperty] private int duckAttackMs = 120;
    [ObservableProperty] private int duckReleaseMs = 700;
    [ObservableProperty] private bool pttHoldMode;

    // ---- Sound engine (gains in dB) ----
    [ObservableProperty] private double micGain = 1.0;          // linear 0.25–4
    [ObservableProperty] private bool gateOn;
    [ObservableProperty] private double gateThresholdDb = -45;
    [ObservableProperty] private bool compressorOn = true;
    [ObservableProperty] private double compThresholdDb = -18;
    [ObservableProperty] private double compRatio = 3;
    [ObservableProperty] private double compMakeupDb = 4;
    [ObservableProperty] private bool eqOn;
    [ObservableProperty] private double eqHpHz = 80;
    [ObservableProperty] private double eqLowDb;
    [ObservableProperty] private double eqMidDb;
    [ObservableProperty] private double eqMidHz = 3000;
    [ObservableProperty] private double eqHighDb;
    [ObservableProperty] private bool limiterOn = true;
    [ObservableProperty] private double limiterCeilingDb = -1;

    // Auto-talk: duck music while the host is actually speaking.
    [ObservableProperty] private bool autoTalkOn;
    [ObservableProperty] private double autoTalkThresholdDb = -35;
    [ObservableProperty] private int autoTalkHoldMs = 600;

    // Voice preset: "", "natural" or "deep" (a ready EQ tweak on the mic).
    [ObservableProperty] private string voicePresetId = "natural";

    // ---- Mixer: per-source gains + crossfade + program monitor ----
    [ObservableProperty] private double musicGain = 1.0;        // linear 0–2 (file player)
    [ObservableProperty] private double systemGain = 1.0;       // linear 0–2 (PC audio)
    [ObservableProperty] private double crossfadeSeconds = 2;   // 0 = off
    [ObservableProperty] private bool monitorOn;                // hear what's going out
    [ObservableProperty] private double monitorVolume = 0.8;    // linear 0–1
    [ObservableProperty] private bool monitorMic;               // include the mic in the monitor

    // Appearance: dark by default.
    [ObservableProperty] private AppThemeMode themeMode = AppThemeMode.Dark;

    // Keep the screen awake (no taps while talking on air).
    [ObservableProperty] private bool keepScreenOn = true;

    // Long-set warnings, e.g. when the battery runs low.
    [ObservableProperty] private bool batteryWarnings = true;

    // Audio devices by index — -1 for the system default.
    [ObservableProperty] private int captureDeviceIndex = -1;
    [ObservableProperty] private int playbackDeviceIndex = -1;

    // ---- Jingles pads ----
    // Pad paths indexed 0–5 — "" for an empty pad.
    [ObservableProperty] private List<string> jinglePads = new() { "", "", "", "", "", "" };

    // Dip the show while a jingle plays.
    [ObservableProperty] private bool jinglesDuck = true;

    // ---- Dead-air guard ----
    // Watch for silence once the show goes live...
    [ObservableProperty] private bool deadAirOn;

    // ...lasting this long...
    [ObservableProperty] private int deadAirSeconds = 8;

    // ...and answer it with a jingle pad (-1 for none)...
    [ObservableProperty] private int deadAirJinglePad = -1;

    /// <summary>
    /// Saved and restored as they are: nothing in this class checks that the pad index is -1 or
    /// 0–5, or that the playlist id matches anything.
    /// </summary>
    [ObservableProperty] private string deadAirPlaylistId = "";   // ...or a playlist

    // ---- Safety delay ----
    // Hold everything leaving the machine for this many seconds.
    [ObservableProperty] private int safetyDelaySeconds;

    // ---- Delay filler ----
    // Audio file played where a delayed stretch was cut. "" for off.
    [ObservableProperty] private string delayFillerPath = "";

    // ---- Auto-highlights ----
    // Mark a moment and cut it out of the show's own recording.
    [ObservableProperty] private bool highlightOn = true;
    [ObservableProperty] private int highlightPreSeconds = 30;    // this far before the mark
    [ObservableProperty] private int highlightPostSeconds = 60;   // and this far after

    // ---- Adaptive bitrate ----
    // Turn the encoder down a notch while the link is in trouble and back
    // up when it clears.
    [ObservableProperty] private bool adaptiveBitrateOn;

    // ---- Show advisor ----
    // Occasional advice from the app while on air.
    [ObservableProperty] private bool advisorOn = true;

    // ---- Show checklist before going live ----
    // A short checklist opens on GO LIVE and waits for confirmation.
    [ObservableProperty] private bool checklistBeforeLive = true;

    // ---- Video ----
    // Source (banner image by default), camera, banner and quality.
    [ObservableProperty] private VideoSourceKind videoSource = VideoSourceKind.Banner;
    [ObservableProperty] private string videoCameraName = "";
    [ObservableProperty] private string videoBannerPath = "";
    /// <summary>
    /// Auto is the default, and Apply also turns Hd from pre-version-1 saves into Auto.
    /// </summary>
    [ObservableProperty] private VideoQualityPreset videoQuality = VideoQualityPreset.Auto;
    [ObservableProperty] private bool videoShowOnDeck = true;

    // Where a video stream goes: platform, server and stream key.
    [ObservableProperty] private VideoPlatform videoPlatform;
    [ObservableProperty] private string videoRtmpUrl = "";
    [ObservableProperty] private string videoStreamKey = "";

    // Optional second platform for the same stream, off by default.
    [ObservableProperty] private bool videoDualPlatform;
    [ObservableProperty] private VideoPlatform videoPlatform2 = VideoPlatform.Facebook;
    [ObservableProperty] private string videoRtmpUrl2 = "";
    [ObservableProperty] private string videoStreamKey2 = "";

    // ---- Getting-started tour ----
    // First-launch walkthrough of the whole app, shown once.
    [ObservableProperty] private bool tourSeen;

    // ---- Mic tip: on-stage noise ----
    // Dismissable one-time tip under the mic card.
    [ObservableProperty] private bool noiseTipDismissed;

    // ---- Intro ----
    // First-launch intro, shown once.
    [ObservableProperty] private bool introSeen;

    // Language: whether one was picked, and its code.
    [ObservableProperty] private bool languagePicked;

    [ObservableProperty] private string language = "";
    /// <summary>
    /// Settings file location, fixed at construction. Every Load and Save uses it.
    /// </summary>
    private readonly string _path;
    /// <summary>
    /// Gate for auto-save. It stays false until Load's finally block runs, so assignments made
    /// during construction and during Apply never write the file. Once set to true it never goes
    /// back.
    /// </summary>
    private bool _loaded;

    /// <summary>
    /// Only fixes the file path. Nothing is read until Load is called, and until then changes are
    /// not saved either.
    /// </summary>
    public AppSettings(string? path = null)
    {
        // A null path falls back to settings.json inside AppPaths.DataDir, while callers can pass
        // their own file.
        _path = path ?? Path.Combine(AppPaths.DataDir, "settings.json");
    }

    /// One-time startup load. Reads defaults instead of crashing when the
    /// file is missing or hand-damaged — a saved config never blocks launch.
    public void Load()
    {
        // The whole read sits inside one try, so a missing folder, an unreadable file or malformed
        // JSON leaves every property at its initializer value.
        try
        {
            // When there is no file, as on a first launch, the defaults stay and nothing is
            // written until the first change.
            if (File.Exists(_path))
            {
                // Properties absent from the file keep the Dto's own defaults, which are this
                // class's initializers, and Apply copies those across. A JSON literal null yields
                // null, which the next line skips.
                var dto = JsonSerializer.Deserialize<Dto>(File.ReadAllText(_path));
                if (dto is not null) Apply(dto);
            }
        }
        catch { /* ignore */ }
        finally
        {
            // This runs in finally, so saving switches on even when reading failed. Calling Load
            // again afterwards would run Apply with saving on and rewrite the file once for each
            // property that changes.
            _loaded = true;
        }
    }

    /// <summary>
    /// Every generated property raises its notification through this single override, so a newly
    /// added [ObservableProperty] field saves automatically with no extra code.
    /// </summary>
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        // The base call comes first so subscribers hear about the change even if the save that
        // follows fails silently.
        base.OnPropertyChanged(e);
        // Each change rewrites the whole file synchronously on the calling thread. A slider that
        // sets its value ten times writes the file ten times.
        if (_loaded) Save();
    }

    private void Apply(Dto d)
    {
        // These are plain copies with no range or membership checks, so a hand-edited file with
        // BitrateKbps 100 or MicGain 10 is taken as it stands. The generated setters raise only
        // when the value differs, so unchanged fields stay quiet.
        BitrateKbps = d.BitrateKbps;
        SendTitles = d.SendTitles;
        ReconnectAutomatically = d.ReconnectAutomatically;
        // Saves written before version 1 may still hold the old 0.15 duck
        // level; those read as the current default.
        var migrate = d.Version < 1;
        // A file with no Version key reads Version as 0, so every save from before version
        // stamping gets migrated. Version 0 with DuckLevel 0.15 becomes 0.03, while version 0 with
        // 0.2, or version 1 with 0.15, is kept. The exact comparison works because the same
        // decimal text always parses to the same double.
        DuckLevel = migrate && d.DuckLevel == 0.15 ? DefaultDuckLevel : d.DuckLevel;
        DuckAttackMs = d.DuckAttackMs;
        DuckReleaseMs = d.DuckReleaseMs;
        PttHoldMode = d.PttHoldMode;
        MicGain = d.MicGain;
        GateOn = d.GateOn;
        GateThresholdDb = d.GateThresholdDb;
        CompressorOn = d.CompressorOn;
        CompThresholdDb = d.CompThresholdDb;
        CompRatio = d.CompRatio;
        CompMakeupDb = d.CompMakeupDb;
        EqOn = d.EqOn;
        EqHpHz = d.EqHpHz;
        EqLowDb = d.EqLowDb;
        EqMidDb = d.EqMidDb;
        EqMidHz = d.EqMidHz;
        EqHighDb = d.EqHighDb;
        LimiterOn = d.LimiterOn;
        LimiterCeilingDb = d.LimiterCeilingDb;
        AutoTalkOn = d.AutoTalkOn;
        AutoTalkThresholdDb = d.AutoTalkThresholdDb;
        AutoTalkHoldMs = d.AutoTalkHoldMs;
        VoicePresetId = d.VoicePresetId;
        MusicGain = d.MusicGain;
        SystemGain = d.SystemGain;
        CrossfadeSeconds = d.CrossfadeSeconds;
        MonitorOn = d.MonitorOn;
        MonitorVolume = d.MonitorVolume;
        MonitorMic = d.MonitorMic;
        ThemeMode = d.ThemeMode;
        KeepScreenOn = d.KeepScreenOn;
        BatteryWarnings = d.BatteryWarnings;
        CaptureDeviceIndex = d.CaptureDeviceIndex;
        PlaybackDeviceIndex = d.PlaybackDeviceIndex;
        // Only a list of exactly six entries replaces the pads, so a missing key (an empty list)
        // or a wrong count keeps the six empty pads. The loaded list instance itself becomes
        // JinglePads. Editing its items in place raises no notification and so saves nothing until
        // the property is given a new list.
        if (d.JinglePads.Count == 6)
            JinglePads = d.JinglePads;
        JinglesDuck = d.JinglesDuck;
        DeadAirOn = d.DeadAirOn;
        DeadAirSeconds = d.DeadAirSeconds;
        DeadAirJinglePad = d.DeadAirJinglePad;
        DeadAirPlaylistId = d.DeadAirPlaylistId;
        SafetyDelaySeconds = d.SafetyDelaySeconds;
        DelayFillerPath = d.DelayFillerPath;
        HighlightOn = d.HighlightOn;
        HighlightPreSeconds = d.HighlightPreSeconds;
        HighlightPostSeconds = d.HighlightPostSeconds;
        AdaptiveBitrateOn = d.AdaptiveBitrateOn;
        AdvisorOn = d.AdvisorOn;
        ChecklistBeforeLive = d.ChecklistBeforeLive;
        VideoSource = d.VideoSource;
        VideoCameraName = d.VideoCameraName;
        VideoBannerPath = d.VideoBannerPath;
        // A save before version 1 that still carries HD reads as Auto.
        VideoQuality = migrate && d.VideoQuality == VideoQualityPreset.Hd ? VideoQualityPreset.Auto : d.VideoQuality;
        VideoShowOnDeck = d.VideoShowOnDeck;
        VideoPlatform = d.VideoPlatform;
        VideoRtmpUrl = d.VideoRtmpUrl;
        VideoStreamKey = d.VideoStreamKey;
        VideoDualPlatform = d.VideoDualPlatform;
        VideoPlatform2 = d.VideoPlatform2;
        VideoRtmpUrl2 = d.VideoRtmpUrl2;
        VideoStreamKey2 = d.VideoStreamKey2;
        TourSeen = d.TourSeen;
        NoiseTipDismissed = d.NoiseTipDismissed;
        IntroSeen = d.IntroSeen;
        LanguagePicked = d.LanguagePicked;
        // Every property written by Save must also be copied here. A field missing from this list
        // is saved but comes back at its initializer after a restart.
        Language = d.Language;
    }

    /// <summary>
    /// Called only from OnPropertyChanged after loading. It builds a complete snapshot, so the file
    /// always holds every setting and never a partial update.
    /// </summary>
    private void Save()
    {
        try
        {
            // Creates the data folder on the first save after a fresh install and does nothing
            // when the folder already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Version is always 1 here, so once a file has been rewritten, Apply's migrations
            // never fire for it again.
            var dto = new Dto
            {
                Version = 1,
                BitrateKbps = BitrateKbps,
                SendTitles = SendTitles,
                ReconnectAutomatically = ReconnectAutomatically,
                    DuckLevel = DuckLevel,
                    DuckAttackMs = DuckAttackMs,
                    DuckReleaseMs = DuckReleaseMs,
                    PttHoldMode = PttHoldMode,
                    MicGain = MicGain,
                    GateOn = GateOn,
                    GateThresholdDb = GateThresholdDb,
                    CompressorOn = CompressorOn,
                    CompThresholdDb = CompThresholdDb,
                    CompRatio = CompRatio,
                    CompMakeupDb = CompMakeupDb,
                    EqOn = EqOn,
                    EqHpHz = EqHpHz,
                    EqLowDb = EqLowDb,
                    EqMidDb = EqMidDb,
                    EqMidHz = EqMidHz,
                    EqHighDb = EqHighDb,
                    LimiterOn = LimiterOn,
                    LimiterCeilingDb = LimiterCeilingDb,
                    AutoTalkOn = AutoTalkOn,
                    AutoTalkThresholdDb = AutoTalkThresholdDb,
                    AutoTalkHoldMs = AutoTalkHoldMs,
                    VoicePresetId = VoicePresetId,
                    MusicGain = MusicGain,
                    SystemGain = SystemGain,
                    CrossfadeSeconds = CrossfadeSeconds,
                    MonitorOn = MonitorOn,
                    MonitorVolume = MonitorVolume,
                    MonitorMic = MonitorMic,
                    ThemeMode = ThemeMode,
                    KeepScreenOn = KeepScreenOn,
                    BatteryWarnings = BatteryWarnings,
                    CaptureDeviceIndex = CaptureDeviceIndex,
                    PlaybackDeviceIndex = PlaybackDeviceIndex,
                    JinglePads = JinglePads,
                    JinglesDuck = JinglesDuck,
                    DeadAirOn = DeadAirOn,
                    DeadAirSeconds = DeadAirSeconds,
                    DeadAirJinglePad = DeadAirJinglePad,
                    DeadAirPlaylistId = DeadAirPlaylistId,
                    SafetyDelaySeconds = SafetyDelaySeconds,
                    DelayFillerPath = DelayFillerPath,
                    HighlightOn = HighlightOn,
                    HighlightPreSeconds = HighlightPreSeconds,
                    HighlightPostSeconds = HighlightPostSeconds,
                    AdaptiveBitrateOn = AdaptiveBitrateOn,
                    AdvisorOn = AdvisorOn,
                    ChecklistBeforeLive = ChecklistBeforeLive,
                    VideoSource = VideoSource,
                    VideoCameraName = VideoCameraName,
                    VideoBannerPath = VideoBannerPath,
                    VideoQuality = VideoQuality,
                    VideoShowOnDeck = VideoShowOnDeck,
                    VideoPlatform = VideoPlatform,
                    VideoRtmpUrl = VideoRtmpUrl,
                    VideoStreamKey = VideoStreamKey,
                    VideoDualPlatform = VideoDualPlatform,
                    VideoPlatform2 = VideoPlatform2,
                    VideoRtmpUrl2 = VideoRtmpUrl2,
                    VideoStreamKey2 = VideoStreamKey2,
                TourSeen = TourSeen,
                NoiseTipDismissed = NoiseTipDismissed,
                IntroSeen = IntroSeen,
                LanguagePicked = LanguagePicked,
                Language = Language,
            };
            // Default serializer options write property names as declared in Dto and enum values
            // as numbers, and the file is replaced whole. Any IO error, such as a locked file, is
            // dropped by the catch, and that change simply isn't kept.
            File.WriteAllText(_path, JsonSerializer.Serialize(dto));
        }
        catch { /* ignore */ }
    }

    /// <summary>
    /// A flat mirror of the settings whose property names are the JSON keys, so renaming one makes
    /// older files lose that value. Adding a setting needs a field above, a property here with the
    /// same default, and a line in both Apply and Save.
    /// </summary>
    private sealed class Dto
    {
        /// <summary>
        /// Absent in older files, so it reads as 0 and drives Apply's migrations.
        /// </summary>
        public int Version { get; set; }
        public int BitrateKbps { get; set; } = 128;
        public bool SendTitles { get; set; } = true;
        public bool ReconnectAutomatically { get; set; } = true;
        public double DuckLevel { get; set; } = DefaultDuckLevel;
        public int DuckAttackMs { get; set; } = 120;
        public int DuckReleaseMs { get; set; } = 700;
        public bool PttHoldMode { get; set; }
        public double MicGain { get; set; } = 1.0;
        public bool GateOn { get; set; }
        public double GateThresholdDb { get; set; } = -45;
        public bool CompressorOn { get; set; } = true;
        public double CompThresholdDb { get; set; } = -18;
        public double CompRatio { get; set; } = 3;
        public double CompMakeupDb { get; set; } = 4;
        public bool EqOn { get; set; }
        public double EqHpHz { get; set; } = 80;
        public double EqLowDb { get; set; }
        public double EqMidDb { get; set; }
        public double EqMidHz { get; set; } = 3000;
        public double EqHighDb { get; set; }
        public bool LimiterOn { get; set; } = true;
        public double LimiterCeilingDb { get; set; } = -1;
        public bool AutoTalkOn { get; set; }
        public double AutoTalkThresholdDb { get; set; } = -35;
        public int AutoTalkHoldMs { get; set; } = 600;
        public string VoicePresetId { get; set; } = "natural";
        public double MusicGain { get; set; } = 1.0;
        public double SystemGain { get; set; } = 1.0;
        public double CrossfadeSeconds { get; set; } = 2;
        public bool MonitorOn { get; set; }
        public double MonitorVolume { get; set; } = 0.8;
        public bool MonitorMic { get; set; }
        /// <summary>
        /// Enum-typed properties are stored as their numeric values, so reordering or inserting
        /// members of AppThemeMode, VideoSourceKind, VideoQualityPreset or VideoPlatform changes
        /// what existing files mean.
        /// </summary>
        public AppThemeMode ThemeMode { get; set; } = AppThemeMode.Dark;
        public bool KeepScreenOn { get; set; } = true;
        public bool BatteryWarnings { get; set; } = true;
        public int CaptureDeviceIndex { get; set; } = -1;
        public int PlaybackDeviceIndex { get; set; } = -1;
        /// <summary>
        /// Starts empty rather than with six slots, so a file without this key fails Apply's count
        /// check and the six-slot default from the field initializer stays.
        /// </summary>
        public List<string> JinglePads { get; set; } = new();
        public bool JinglesDuck { get; set; } = true;
        public bool DeadAirOn { get; set; }
        public int DeadAirSeconds { get; set; } = 8;
        public int DeadAirJinglePad { get; set; } = -1;
        public string DeadAirPlaylistId { get; set; } = "";
        public int SafetyDelaySeconds { get; set; }
        public string DelayFillerPath { get; set; } = "";
        public bool HighlightOn { get; set; } = true;
        public int HighlightPreSeconds { get; set; } = 30;
        public int HighlightPostSeconds { get; set; } = 60;
        public bool AdaptiveBitrateOn { get; set; }
        public bool AdvisorOn { get; set; } = true;
        public bool ChecklistBeforeLive { get; set; } = true;
        public VideoSourceKind VideoSource { get; set; } = VideoSourceKind.Banner;
        public string VideoCameraName { get; set; } = "";
        public string VideoBannerPath { get; set; } = "";
        public VideoQualityPreset VideoQuality { get; set; } = VideoQualityPreset.Auto;
        public bool VideoShowOnDeck { get; set; } = true;
        public VideoPlatform VideoPlatform { get; set; }
        public string VideoRtmpUrl { get; set; } = "";
        public string VideoStreamKey { get; set; } = "";
        public bool VideoDualPlatform { get; set; }
        public VideoPlatform VideoPlatform2 { get; set; } = VideoPlatform.Facebook;
        public string VideoRtmpUrl2 { get; set; } = "";
        public string VideoStreamKey2 { get; set; } = "";
        public bool TourSeen { get; set; }
        public bool NoiseTipDismissed { get; set; }
        public bool IntroSeen { get; set; }
        public bool LanguagePicked { get; set; }
        /// <summary>
        /// Empty when the key is absent, and Apply copies it straight into Language.
        /// </summary>
        public string Language { get; set; } = "";
    }
}
