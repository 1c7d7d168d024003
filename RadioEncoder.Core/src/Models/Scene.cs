/*
 * Defines Scene, a settable bundle of mixer gains, mic mode, ducking, voice preset, playlist and
 * bitrate, plus the fixed list of built-in scenes. Built-ins have Builtin set and keep the
 * defaults for every property they don't assign. Any other scene has Builtin false unless it is
 * set.
 */
using RadioEncoder.Core.Audio;
using RadioEncoder.Core.Data;

namespace RadioEncoder.Core.Models;

/// <summary>
/// One show recipe: the mixer levels plus which voice presets, tone and
/// playlist a show uses, switched as one from the Studio. Built-ins cover
/// the common shows; custom ones save from the current setup.
/// </summary>
public sealed class Scene
{
    /// <summary>
    /// Init-only, so a scene's id can't change after creation, while its name and settings can.
    /// </summary>
    public required string Id { get; init; }
    public required string Name { get; set; }
    public bool Builtin { get; init; }
    public SceneIcon Icon { get; set; } = SceneIcon.Custom;
    public MicMode MicMode { get; set; } = MicMode.Always;
    /// <summary>
    /// Whether switching to this scene turns the talk mode on at once.
    /// </summary>
    public bool AutoTalk { get; set; }
    /// <summary>
    /// Defaults for any scene that doesn't set them: ducking 0.03, voice "natural", all three gains
    /// 1.0 and 128 kbps.
    /// </summary>
    public double DuckLevel { get; set; } = AppSettings.DefaultDuckLevel;
    public string VoicePresetId { get; set; } = "natural";
    /// <summary>
    /// "" = keep whatever playlist is selected; the scene then changes
    /// only the faders, tone, bitrate and ducking.
    /// </summary>
    public string PlaylistId { get; set; } = "";
    /// <summary>
    /// Each scene owns its faders, not just the mic.
    /// </summary>
    public double MicGain { get; set; } = 1.0;
    public double MusicGain { get; set; } = 1.0;
    public double SystemGain { get; set; } = 1.0;
    /// <summary>
    /// Only the field built-in lowers this, to 64.
    /// </summary>
    public int BitrateKbps { get; set; } = 128;
    /// <summary>
    /// Whether jingle drops and door-song starts dip the music while they
    /// play — on by default.
    /// </summary>
    public bool JinglesDuck { get; set; } = true;

    /// <summary>
    /// Five presets in order: morning, news, sports, church and field. None sets PlaylistId, so
    /// switching to a built-in keeps the selected playlist. None sets JinglesDuck, so all of them
    /// dip the music for jingles.
    /// </summary>
    public static IReadOnlyList<Scene> Builtins { get; } =
    [
        new Scene
        {
            // Only morning uses TapToTalk; the others use Always, and only news and sports turn
            // talk mode on when selected.
            Id = "morning", Name = "Scene_Morning", Builtin = true, Icon = SceneIcon.Sun,
            MicMode = MicMode.TapToTalk, AutoTalk = false, DuckLevel = 0.03,
            VoicePresetId = "warm",
            MicGain = 1.0, MusicGain = 0.9, SystemGain = 1.0, BitrateKbps = 128,
        },
        new Scene
        {
            Id = "news", Name = "Scene_News", Builtin = true, Icon = SceneIcon.News,
            MicMode = MicMode.Always, AutoTalk = true, DuckLevel = 0.05,
            VoicePresetId = "news",
            MicGain = 1.1, MusicGain = 0.7, SystemGain = 1.0, BitrateKbps = 128,
        },
        new Scene
        {
            Id = "sports", Name = "Scene_Sports", Builtin = true, Icon = SceneIcon.Sports,
            MicMode = MicMode.Always, AutoTalk = true, DuckLevel = 0.35,
            VoicePresetId = "sports",
            MicGain = 1.1, MusicGain = 0.6, SystemGain = 0.6, BitrateKbps = 128,
        },
        new Scene
        {
            Id = "church", Name = "Scene_Church", Builtin = true, Icon = SceneIcon.Church,
            MicMode = MicMode.Always, AutoTalk = false, DuckLevel = 0.30,
            VoicePresetId = "church",
            MicGain = 1.0, MusicGain = 0.9, SystemGain = 0.9, BitrateKbps = 128,
        },
        new Scene
        {
            Id = "field", Name = "Scene_Field", Builtin = true, Icon = SceneIcon.Field,
            MicMode = MicMode.Always, AutoTalk = false, DuckLevel = 0.03,
            VoicePresetId = "outdoor",
            MicGain = 1.2, MusicGain = 0.8, SystemGain = 1.0, BitrateKbps = 64,
        },
    ];
}
