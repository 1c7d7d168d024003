/*
 * Keeps named groups of station-ID clips, each with its own play interval, mode and on/off flag,
 * as a JSON list in a single file. Create and Delete assign a new list, and Edit raises the change
 * by hand, so bindings refresh after every change. Each change is written to the file at once.
 * Load and Save swallow every error, so a missing or unreadable file never stops the app; a file
 * that Load could not read is not saved over.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;

namespace RadioEncoder.Core.Data;

public sealed class Sweeper
{
    public required string Id { get; init; }
    public string Name { get; set; } = "Sweeper";
    public List<string> Tracks { get; set; } = new();
    public int IntervalMinutes { get; set; } = 15;
    public SweeperPlayMode Mode { get; set; } = SweeperPlayMode.Random;
    public bool Enabled { get; set; } = true;
}

/// <summary>Sweepers = station IDs: named sets of audio clips played on a repeating
/// timer between songs. Persisted as one file per install — like
/// carts, they're not secret, so this isn't DPAPI-protected.</summary>
public partial class SweeperLibrary : ObservableObject
{
    private readonly string _path;
    [ObservableProperty] private List<Sweeper> sweepers = new();
    /// <summary>Set when the file exists but could not be read, so Save keeps its sweepers.</summary>
    private bool _unreadable;

    public SweeperLibrary(string? path = null) => _path = path ?? Path.Combine(AppPaths.DataDir, "sweepers.json");

    public void Load()
    {
        try
        {
            // With no file, or when reading or parsing fails, the current list stays as it is.
            if (File.Exists(_path))
                Sweepers = JsonSerializer.Deserialize<List<Sweeper>>(File.ReadAllText(_path)) ?? new();
        }
        catch { _unreadable = true; }
    }

    private void Save()
    {
        if (_unreadable) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(Sweepers));
        }
        catch { }
    }

    /// <summary>
    /// The Id is the current UTC tick count written in hex.
    /// </summary>
    private static string NewId() => DateTime.UtcNow.Ticks.ToString("x");

    public Sweeper Create(string name = "Station ID")
    {
        var s = new Sweeper { Id = NewId(), Name = name };
        // Assigns a new list instead of adding to the old one, so the generated setter sees a
        // different reference and raises the change.
        Sweepers = [.. Sweepers, s];
        Save();
        return s;
    }

    public void Edit(Sweeper s, Action<Sweeper> fn)
    {
        // Sweeper is a mutable class, not INotifyPropertyChanged — so a UI that
        // draws a summary off e.g. `Tracks.Count` won't re-render on its own; raise
        // the aggregate here so any such binding stays current after an edit.
        fn(s);
        OnPropertyChanged(nameof(Sweepers));
        Save();
    }

    public void Delete(Sweeper s)
    {
        // Matches by Id rather than by reference, so it removes every entry with that Id.
        Sweepers = Sweepers.Where(x => x.Id != s.Id).ToList();
        Save();
    }
}
