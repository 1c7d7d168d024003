/*
 * Keeps the playlists and the id of the active one, loading both from disk and saving them again
 * whenever a playlist, the list or the selection changes. Load must run first. It guarantees at
 * least one playlist and an active id that matches one of them, and Active relies on both. Attach
 * hooks each playlist so its own Changed event saves the whole list. The list goes to the JSON
 * file and the active id to a separate text file, and write failures are swallowed.
 */
using System.IO;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;

namespace RadioEncoder.Core.Data;

/// <summary>
/// The app's playlists and which one is <see cref="Active"/>, persisted to
/// playlists.json. The active id is stored in a tiny sidecar file instead of
/// the DTO list, so every existing playlists.json still loads unchanged.
/// </summary>
public partial class PlaylistLibrary : ObservableObject
{
    /// <summary>
    /// JSON file for the playlist list. The active-id sidecar always lives in AppPaths.DataDir,
    /// even when a custom path is given here.
    /// </summary>
    private readonly string _path;
    [NotifyPropertyChangedFor(nameof(Active))]
    [ObservableProperty] private List<Playlist> playlists = [];
    [NotifyPropertyChangedFor(nameof(Active))]
    [ObservableProperty] private string activeId = "";

    public PlaylistLibrary(string? path = null)
    {
        _path = path ?? Path.Combine(AppPaths.DataDir, "playlists.json");
    }

    /// <summary>
    /// Falls back to the first playlist when ActiveId matches none, for example after Playlists is
    /// replaced and before ActiveId is updated. It needs a non-empty list, which Load and Delete
    /// keep.
    /// </summary>
    public Playlist Active =>
        Playlists.FirstOrDefault(p => p.Id == ActiveId) ?? Playlists[0];

    public void Load()
    {
        List<Playlist> loaded = [];
        try
        {
            if (File.Exists(_path))
            {
                List<PlaylistDto> dtos = JsonSerializer.Deserialize<List<PlaylistDto>>(
                    File.ReadAllText(_path)) ?? [];
                loaded = dtos.Select(Playlist.FromDto).ToList();
            }
        }
        catch { loaded = []; }
        // A missing, unreadable or empty file all end here, so the library never starts without a
        // playlist. The seeded playlist ends up with repeat mode All.
        if (loaded.Count == 0)
        {
            Playlist fresh = new(NewId(), "Main Playlist", RepeatMode.Off);
            fresh.SetRepeatMode(RepeatMode.All);
            loaded.Add(fresh);
        }
        foreach (Playlist p in loaded) Attach(p);
        Playlists = loaded;
        // A saved id that matches no loaded playlist, or a missing sidecar, selects the first
        // playlist.
        string? savedActive = ReadActiveId();
        ActiveId = loaded.Any(p => p.Id == savedActive)
            ? savedActive!
            : loaded[0].Id;
    }

    private string? ReadActiveId()
    {
        try
        {
            string file = Path.Combine(AppPaths.DataDir, "playlists.active.txt");
            return File.Exists(file) ? File.ReadAllText(file).Trim() : null;
        }
        catch { return null; }
    }

    private void SaveActiveId()
    {
        try
        {
            Directory.CreateDirectory(AppPaths.DataDir);
            File.WriteAllText(Path.Combine(AppPaths.DataDir, "playlists.active.txt"),
                              ActiveId);
        }
        catch { /* unsaved active is harmless */ }
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            List<PlaylistDto> dtos = Playlists.Select(p => p.ToDto()).ToList();
            File.WriteAllText(_path, JsonSerializer.Serialize(dtos));
        }
        catch { /* unsaved playlist is harmless */ }
        // Runs even when the list write failed, so the selection is stored on its own.
        SaveActiveId();
    }

    private void Attach(Playlist pl)
    {
        pl.Changed += _ => { OnPropertyChanged(nameof(Playlists)); Save(); };
    }

    /// <summary>
    /// Current UTC tick count in hex; for example, 255 ticks gives "ff".
    /// </summary>
    private static string NewId() => DateTime.UtcNow.Ticks.ToString("x");

    /// <summary>Add a new playlist and make it active.</summary>
    public Playlist Create(string name)
    {
        Playlist pl = new(NewId(), string.IsNullOrWhiteSpace(name)
            ? "New playlist" : name.Trim(), RepeatMode.Off);
        Attach(pl);
        Playlists = [.. Playlists, pl];
        ActiveId = pl.Id;
        Save();
        return pl;
    }

    /// <summary>Make <paramref name="pl"/> the active playlist.</summary>
    public void Select(Playlist pl)
    {
        if (ActiveId == pl.Id) return;
        ActiveId = pl.Id;
        SaveActiveId();
    }

    /// <summary>Delete a playlist — the last one can't be deleted. If it
    /// was active, another becomes active. False when not allowed.</summary>
    public bool Delete(Playlist pl)
    {
        if (Playlists.Count <= 1) return false;
        // Matches by Id, so a playlist that isn't in the list leaves it unchanged but still
        // triggers a save.
        List<Playlist> next = Playlists.Where(p => p.Id != pl.Id).ToList();
        Playlists = next;
        if (ActiveId == pl.Id) ActiveId = next[0].Id;
        Save();
        return true;
    }
}
