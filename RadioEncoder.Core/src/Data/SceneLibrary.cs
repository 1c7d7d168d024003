/*
 * Keeps the scene list as the builtin presets followed by user scenes, and stores only the user
 * scenes on disk as a JSON array. Load must run first to fill the list. SaveCurrentAs and Delete
 * then build a new list, assign it through Scenes, and rewrite the file, so the file mirrors the
 * non-builtin part of the list.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using RadioEncoder.Core.Audio;
using RadioEncoder.Core.Models;

namespace RadioEncoder.Core.Data;

public partial class SceneLibrary : ObservableObject
{
    private readonly string _path;

    // Scenes are added / removed at runtime (SaveCurrentAs / Delete); the
    // list is always replaced through the property so change notifications fire.
    [ObservableProperty]
    private List<Scene> scenes = new();

    public SceneLibrary(string? path = null)
    {
        _path = path ?? Path.Combine(AppPaths.DataDir, "scenes.json");
    }

    // The full library: builtins first, then the user scenes from disk.
    public void Load()
    {
        List<Scene> user = new();
        // Any read or parse failure leaves user empty, so a missing or corrupt file yields only
        // the builtins, and a JSON null also becomes an empty list.
        try
        {
            if (File.Exists(_path))
                user = JsonSerializer.Deserialize<List<Scene>>(File.ReadAllText(_path)) ?? new();
        }
        catch { }
        Scenes = [.. Scene.Builtins, .. user];
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Builtins are filtered out because Load re-adds them from Scene.Builtins, and writing
            // them here would duplicate them on the next load.
            List<Scene> userScenes = Scenes.Where(s => !s.Builtin).ToList();
            File.WriteAllText(_path, JsonSerializer.Serialize(userScenes));
        }
        catch { }
    }

    public Scene SaveCurrentAs(string name, SceneIcon icon, MicMode micMode, AppSettings s, string activePlaylistId)
    {
        // Blank or whitespace names fall back to "Custom scene" and other names are trimmed. The
        // id is the current UTC tick count in hex.
        var scene = new Scene
        {
            Id = DateTime.UtcNow.Ticks.ToString("x"),
            Name = string.IsNullOrWhiteSpace(name) ? "Custom scene" : name.Trim(),
            Icon = icon,
            Builtin = false,
            MicMode = micMode,
            AutoTalk = s.AutoTalkOn, DuckLevel = s.DuckLevel,
            VoicePresetId = s.VoicePresetId,
            MicGain = s.MicGain, MusicGain = s.MusicGain, SystemGain = s.SystemGain,
            BitrateKbps = s.BitrateKbps, PlaylistId = activePlaylistId,
            JinglesDuck = s.JinglesDuck,
        };
        // The new scene always goes last.
        // Re-assign so the property setter raises change notifications —
        // a bare `.Add` on the existing list wouldn't.
        Scenes = [.. Scenes, scene];
        Save();
        return scene;
    }

    public bool Delete(string id)
    {
        var s = Scenes.FirstOrDefault(x => x.Id == id);
        // Unknown ids and builtin presets are refused with false, leaving the list and the file
        // untouched.
        if (s == null || s.Builtin) return false;
        // Same re-assignment rationale as SaveCurrentAs above.
        Scenes = Scenes.Where(x => x.Id != id).ToList();
        if (LastAppliedId == id) LastAppliedId = "";
        Save();
        return true;
    }

    // Id of the scene that was last applied. Cleared on Delete.
    [ObservableProperty]
    private string lastAppliedId = "";
}
