/*
 * Keeps a record of every broadcast: which station, when it started and ended, the bitrate, the
 * bytes sent, the reconnects, the recording made and why it ended. Begin opens an entry at the top
 * of the list, the engine fills it in while the show runs, and Touch writes the list to a JSON file
 * and tells listeners that Entries changed. Load must run first. Read and write failures are
 * swallowed, so a missing or damaged file gives an empty history.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace RadioEncoder.Core.Data;

/// <summary>One broadcast, from going live to going off air.</summary>
public sealed class BroadcastEntry
{
    public string Station { get; set; } = "";
    /// <summary>The panel's station id; null for a manual station.</summary>
    public int? StationId { get; set; }
    public DateTimeOffset StartedAt { get; set; }
    /// <summary>Null while the broadcast is still on air.</summary>
    public DateTimeOffset? EndedAt { get; set; }
    /// <summary>Bitrate in kbps.</summary>
    public int Bitrate { get; set; }
    public long Bytes { get; set; }
    public int Reconnects { get; set; }
    public string? RecordingPath { get; set; }
    public string? EndReason { get; set; }

    /// <summary>Time on air: up to the end, or up to now while still open.</summary>
    [JsonIgnore]
    public TimeSpan Duration => (EndedAt ?? DateTimeOffset.Now) - StartedAt;
}

/// <summary>Every broadcast, newest first, persisted to history.json.</summary>
public partial class BroadcastHistory : ObservableObject
{
    private readonly string _path;
    /// <summary>Replaced on Begin, Load and Clear; Touch raises its change for edits in place.</summary>
    [ObservableProperty] private List<BroadcastEntry> entries = [];

    public BroadcastHistory(string? path = null)
    {
        _path = path ?? Path.Combine(AppPaths.DataDir, "history.json");
    }

    public void Load()
    {
        try
        {
            if (File.Exists(_path))
                Entries = JsonSerializer.Deserialize<List<BroadcastEntry>>(File.ReadAllText(_path)) ?? [];
        }
        catch { Entries = []; }
    }

    /// <summary>Opens an entry for a broadcast starting now and keeps it at the top of the list.</summary>
    public BroadcastEntry Begin(string stationName, int bitrateKbps, int? stationId)
    {
        BroadcastEntry entry = new()
        {
            Station = stationName,
            StationId = stationId,
            StartedAt = DateTimeOffset.Now,
            Bitrate = bitrateKbps,
        };
        Entries = [entry, .. Entries];
        Save();
        return entry;
    }

    /// <summary>Saves entries changed in place and raises the change of Entries.</summary>
    public void Touch()
    {
        Save();
        OnPropertyChanged(nameof(Entries));
    }

    public void Clear()
    {
        Entries = [];
        Save();
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(Entries));
        }
        catch { /* an unsaved history is harmless */ }
    }
}
