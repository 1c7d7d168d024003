/*
 * Holds a fixed table of voice presets and the helpers around it. One helper looks a preset up by
 * id, one copies its gate, compressor and EQ values onto AppSettings, and one tests whether live
 * settings still match a preset. Presets are immutable once built. ApplyTo writes every compared
 * value, so Matches holds right after ApplyTo until a setting changes by 0.01 or more. CustomId
 * names a state that has no entry in the table.
 */
namespace RadioEncoder.Core.Data;

using System;
using System.Linq;

/// <summary>Voice presets: a curated named combination of gate, compressor and EQ values.
/// Switching to a preset replaces those parameter values and turns the EQ on.</summary>
public sealed class VoicePreset
{
    public required string Id { get; init; }          // stable key; saved to settings
    public required string NameKey { get; init; }     // i18n key (Loc)
    public bool GateOn { get; init; }
    /// <summary>
    /// Defaults apply only to a preset built without these values; every entry in All sets all of
    /// them explicitly.
    /// </summary>
    public double GateThresholdDb { get; init; } = -50.0;
    public double CompThresholdDb { get; init; } = -18.0;
    public double CompRatio { get; init; } = 3.0;
    public double CompMakeupDb { get; init; } = 4.0;
    public double EqHpHz { get; init; } = 70.0;
    public double EqLowDb { get; init; }
    public double EqMidDb { get; init; }
    public double EqMidHz { get; init; } = 3000.0;
    public double EqHighDb { get; init; }
}

public static class VoicePresets
{
    /// <summary>
    /// This id has no entry in All, so Find returns null for it.
    /// </summary>
    public const string CustomId = "custom";

    /// <summary>
    /// Find scans this array in order and returns the first match, so each Id must appear once.
    /// </summary>
    public static readonly VoicePreset[] All =
    {
        new() { Id = "natural",    NameKey = "VoicePreset_Natural",    GateOn = false, GateThresholdDb = -50, CompThresholdDb = -18, CompRatio = 3, CompMakeupDb = 4, EqHpHz = 70,  EqLowDb = 0,  EqMidDb = 0,  EqMidHz = 3000, EqHighDb = 0 },
        new() { Id = "deep_radio", NameKey = "VoicePreset_DeepRadio",  GateOn = true,  GateThresholdDb = -50, CompThresholdDb = -20, CompRatio = 4, CompMakeupDb = 6, EqHpHz = 60,  EqLowDb = 4,  EqMidDb = 2,  EqMidHz = 2500, EqHighDb = 1 },
        new() { Id = "warm",       NameKey = "VoicePreset_Warm",       GateOn = false, GateThresholdDb = -50, CompThresholdDb = -18, CompRatio = 3, CompMakeupDb = 4, EqHpHz = 80,  EqLowDb = 3,  EqMidDb = -1, EqMidHz = 3000, EqHighDb = 0 },
        new() { Id = "podcast",    NameKey = "VoicePreset_Podcast",    GateOn = true,  GateThresholdDb = -48, CompThresholdDb = -20, CompRatio = 3, CompMakeupDb = 5, EqHpHz = 90,  EqLowDb = 1,  EqMidDb = 3,  EqMidHz = 3000, EqHighDb = 2 },
        new() { Id = "church",     NameKey = "VoicePreset_Church",     GateOn = true,  GateThresholdDb = -45, CompThresholdDb = -22, CompRatio = 4, CompMakeupDb = 6, EqHpHz = 100, EqLowDb = -2, EqMidDb = 2,  EqMidHz = 2500, EqHighDb = 1 },
        new() { Id = "news",       NameKey = "VoicePreset_News",       GateOn = false, GateThresholdDb = -50, CompThresholdDb = -20, CompRatio = 5, CompMakeupDb = 6, EqHpHz = 100, EqLowDb = -1, EqMidDb = 4,  EqMidHz = 3500, EqHighDb = 2 },
        new() { Id = "sports",     NameKey = "VoicePreset_Sports",     GateOn = true,  GateThresholdDb = -42, CompThresholdDb = -24, CompRatio = 6, CompMakeupDb = 8, EqHpHz = 120, EqLowDb = -3, EqMidDb = 4,  EqMidHz = 3000, EqHighDb = 3 },
        new() { Id = "outdoor",    NameKey = "VoicePreset_Outdoor",    GateOn = true,  GateThresholdDb = -40, CompThresholdDb = -22, CompRatio = 5, CompMakeupDb = 7, EqHpHz = 150, EqLowDb = -4, EqMidDb = 3,  EqMidHz = 3000, EqHighDb = 1 },
        new() { Id = "female",     NameKey = "VoicePreset_Female",     GateOn = false, GateThresholdDb = -50, CompThresholdDb = -18, CompRatio = 3, CompMakeupDb = 4, EqHpHz = 100, EqLowDb = 1,  EqMidDb = 1,  EqMidHz = 4000, EqHighDb = 1 },
        new() { Id = "male",       NameKey = "VoicePreset_Male",       GateOn = false, GateThresholdDb = -50, CompThresholdDb = -18, CompRatio = 3, CompMakeupDb = 4, EqHpHz = 70,  EqLowDb = 2,  EqMidDb = 2,  EqMidHz = 2500, EqHighDb = 1 },
    };

    /// <summary>
    /// Uses exact, case-sensitive comparison and returns null for an unknown id or for CustomId.
    /// </summary>
    public static VoicePreset? Find(string id) => All.FirstOrDefault(p => p.Id == id);

    /// <summary>Write the preset's values onto the live settings and select it.</summary>
    public static void ApplyTo(AppSettings s, VoicePreset p)
    {
        // EqOn is forced on even though a preset has no EQ switch, and VoicePresetId is set last
        // to record the selection.
        s.GateOn = p.GateOn;
        s.GateThresholdDb = p.GateThresholdDb;
        s.CompThresholdDb = p.CompThresholdDb;
        s.CompRatio = p.CompRatio;
        s.CompMakeupDb = p.CompMakeupDb;
        s.EqOn = true;
        s.EqHpHz = p.EqHpHz;
        s.EqLowDb = p.EqLowDb;
        s.EqMidDb = p.EqMidDb;
        s.EqMidHz = p.EqMidHz;
        s.EqHighDb = p.EqHighDb;
        s.VoicePresetId = p.Id;
    }

    /// <summary>True when the live settings match the preset's parameter values.</summary>
    public static bool Matches(AppSettings s, VoicePreset p)
        => s.GateOn == p.GateOn && NearlyEqual(s.GateThresholdDb, p.GateThresholdDb)
        && NearlyEqual(s.CompThresholdDb, p.CompThresholdDb) && NearlyEqual(s.CompRatio, p.CompRatio)
        && NearlyEqual(s.CompMakeupDb, p.CompMakeupDb) && NearlyEqual(s.EqHpHz, p.EqHpHz)
        && NearlyEqual(s.EqLowDb, p.EqLowDb) && NearlyEqual(s.EqMidDb, p.EqMidDb)
        && NearlyEqual(s.EqMidHz, p.EqMidHz) && NearlyEqual(s.EqHighDb, p.EqHighDb);

    /// <summary>
    /// Compares with a tolerance of 0.01 in each value's own unit: 3.004 against 3 matches, but
    /// 2.98 does not. Matches applies it to every value except GateOn, and never checks EqOn or
    /// VoicePresetId.
    /// </summary>
    private static bool NearlyEqual(double a, double b) => Math.Abs(a - b) < 0.01;
}
