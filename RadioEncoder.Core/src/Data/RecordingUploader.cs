/*
 * Uploads recordings to a station's media library and tracks each upload as an observable row with
 * progress, error and cancel state. It also persists which recordings were uploaded and which
 * folder each station used last. UploadAsync adds a RecordingUpload to Active and streams the file
 * through the session's API with a progress callback. On success it stores an UploadedRecording
 * keyed by file path. Active and Uploaded are always replaced with new dictionaries instead of
 * mutated, so their generated setters raise change notifications, and Bump forces one when only a
 * row's fields changed.
 */
using System.Net.Http;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using CommunityToolkit.Mvvm.ComponentModel;
using RadioEncoder.Core.Models;
using RadioEncoder.Core.Net;

namespace RadioEncoder.Core.Data;

/// <summary>
/// One upload of a recording to a station's media library — observable
/// so the Recordings table can show a live progress bar and cancel.
/// </summary>
public sealed partial class RecordingUpload : ObservableObject
{
    public string Path { get; }
    public Station Station { get; }
    public PanelFolder Folder { get; }
    public string Destination => Station.Name + " · " + Folder.Name;
    /// <summary>
    /// Derived on every read: a row stops running once it is done, cancelled or has an error.
    /// Neither this nor Progress raises its own change notification.
    /// </summary>
    public bool Running => !Done && !Cancelled && Error == null;
    /// <summary>
    /// Fraction sent; for example, 50 of 200 gives 0.25. It is 0 while Total is still 0, and
    /// clamped so it never exceeds 1.
    /// </summary>
    public double Progress => Total == 0 ? 0
        : Math.Clamp((double)Sent / Total, 0, 1);

    public RecordingUpload(string path, Station station, PanelFolder folder)
    {
        Path = path;
        Station = station;
        Folder = folder;
    }

    [ObservableProperty] private long sent;
    [ObservableProperty] private long total;
    [ObservableProperty] private string? error;
    [ObservableProperty] private bool cancelled;
    [ObservableProperty] private bool done;

    /// <summary>
    /// Created by UploadAsync once the file is found, and used by Cancel. It stays null for rows
    /// that failed before starting.
    /// </summary>
    internal CancellationTokenSource? Cts;
}

/// <summary>
/// A past upload: which asset it became and where it went. Persisted
/// next to playlists.json.
/// </summary>
public sealed class UploadedRecording
{
    public int AssetId { get; init; }
    public required string StationName { get; init; }
    public string FolderName { get; init; } = "Recordings";
    public string Destination => StationName + " · " + FolderName;
    public DateTimeOffset At { get; init; }
}

/// <summary>
/// Uploads recordings from the Recordings table into a station's media
/// library — one Panel call per file, shown as live progress rows.
/// </summary>
public partial class RecordingUploader : ObservableObject
{
    private readonly string _uploadedPath;
    private readonly string _lastFolderPath;
    [ObservableProperty] private Dictionary<string, RecordingUpload> active = new();
    /// <summary>Recording path → where it went (assetId, destination).</summary>
    [ObservableProperty] private Dictionary<string, UploadedRecording> uploaded = new();
    private Dictionary<int, PanelFolder> _lastFolder = new();

    public RecordingUploader(string? dataDir = null)
    {
        string dir = dataDir ?? AppPaths.DataDir;
        _uploadedPath = Path.Combine(dir, "uploaded_recordings.json");
        _lastFolderPath = Path.Combine(dir, "upload_last_folder.json");
    }

    public RecordingUpload? ActiveFor(string path)
        => Active.GetValueOrDefault(path);

    /// <summary>Where this path went, when it was uploaded before.</summary>
    public UploadedRecording? UploadedFor(string path) => Uploaded.GetValueOrDefault(path);

    /// <summary>
    /// True while any row is running. Finished, failed and cancelled rows don't count.
    /// </summary>
    public bool Busy => Active.Values.Any(u => u.Running);

    public PanelFolder? LastFolderFor(Station station)
        => _lastFolder.GetValueOrDefault(station.Id);

    /// <summary>Restore what was uploaded before and which folder was last
    /// used per station — both survive restarts.</summary>
    public void Load()
    {
        // Each file is read on its own, so a corrupt uploads file doesn't stop the last-folder map
        // from loading.
        try
        {
            if (File.Exists(_uploadedPath))
                Uploaded = JsonSerializer.Deserialize<Dictionary<string, UploadedRecording>>(
                    File.ReadAllText(_uploadedPath)) ?? new();
        }
        catch { /* keep none */ }
        try
        {
            if (File.Exists(_lastFolderPath))
                _lastFolder = JsonSerializer.Deserialize<Dictionary<int, PanelFolder>>(
                    File.ReadAllText(_lastFolderPath)) ?? new();
        }
        catch { /* keep none */ }
    }

    private void SaveUploaded()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_uploadedPath)!);
            File.WriteAllText(_uploadedPath, JsonSerializer.Serialize(Uploaded));
        }
        catch { /* worst case: not remembered */ }
    }

    private void RememberFolder(Station station, PanelFolder folder)
    {
        _lastFolder[station.Id] = folder;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_lastFolderPath)!);
            File.WriteAllText(_lastFolderPath, JsonSerializer.Serialize(_lastFolder));
        }
        catch { /* worst case: it just isn't remembered */ }
    }

    /// <summary>
    /// Upload one recording into the station's folder. A second upload of
    /// the same file while one runs is ignored; a finished one may retry.
    /// </summary>
    public async Task UploadAsync(Session session, Station station, string path,
                                  PanelFolder? folder = null,
                                  DateTimeOffset? recordedAt = null)
    {
        folder ??= PanelFolder.Recordings;
        // Only a running upload blocks a new one. A finished or failed row for the same path is
        // replaced by the new row.
        if (Active.TryGetValue(path, out RecordingUpload? existing) && existing.Running)
            return;
        RecordingUpload up = new(path, station, folder);
        Active = new(Active) { [path] = up };
        // The folder is remembered before the file check, so even an upload that fails at once
        // updates the station's last folder.
        RememberFolder(station, folder);
        if (!File.Exists(path))
        {
            up.Error = "The file is no longer on this device.";
            Bump();
            return;
        }
        // A fresh client for each upload with a two-hour timeout; it is disposed in finally.
        HttpClient client = new() { Timeout = TimeSpan.FromHours(2) };
        up.Cts = new CancellationTokenSource();
        DateTimeOffset lastTick = DateTimeOffset.MinValue;
        try
        {
            JsonObject asset = await session.ApiWith(client).UploadRecordingAsync(
                station.Id, path, folder, onProgress: (sent, total) =>
                {
                    up.Sent = sent;
                    up.Total = total;
                    DateTimeOffset now = DateTimeOffset.Now;
                    // Sent and Total update on every callback, but the table refresh is throttled.
                    // With callbacks at 0, 100 and 200 ms, the first fires because lastTick starts
                    // at MinValue, 100 is skipped, and 200 fires since 200 − 0 > 150.
                    if ((now - lastTick).TotalMilliseconds > 150)
                    {
                        lastTick = now;
                        Bump();
                    }
                }, ct: up.Cts.Token, recordedAt: recordedAt);
            // In the record below, a missing id gives AssetId 0 and a missing folder falls back to
            // the requested folder's name.
            up.Done = true;
            // Remember where it went, with the asset id the Panel echoed —
            // the destination then shows in the table.
            UploadedRecording record = new()
            {
                AssetId = asset["id"]?.GetValue<int>() ?? 0,
                StationName = station.Name,
                FolderName = asset["folder"]?.GetValue<string>() ?? folder.Name,
                At = DateTimeOffset.Now,
            };
            // Replaces any earlier record for this path, so a re-upload overwrites the destination
            // shown.
            Uploaded = new(Uploaded) { [path] = record };
            SaveUploaded();
        }
        catch (ApiException e)
        {
            // Cancel sets Cancelled before it fires the token, so the exception a cancelled upload
            // ends with is not shown as an error.
            if (!up.Cancelled) up.Error = e.Message;
        }
        catch (Exception e)
        {
            if (!up.Cancelled) up.Error = "Upload failed: " + e.Message;
        }
        finally
        {
            client.Dispose();
            // Final refresh whatever the outcome, since the throttled callback may have skipped
            // the last progress.
            Bump();
        }
    }

    public void Cancel(string path)
    {
        if (!Active.TryGetValue(path, out RecordingUpload? up) || !up.Running) return;
        // Set before the token fires so UploadAsync's catch blocks leave Error empty. The row
        // leaves Active at once while the upload task winds down.
        up.Cancelled = true;
        up.Cts?.Cancel();
        Active = Active.Where(kv => kv.Key != path).ToDictionary();
    }

    /// <summary>Drop a finished/failed row from the table.</summary>
    public void Dismiss(string path)
    {
        // Running rows are kept; they only leave through Cancel.
        if (Active.TryGetValue(path, out RecordingUpload? up) && up.Running) return;
        Active = Active.Where(kv => kv.Key != path).ToDictionary();
    }

    /// <summary>Stop tracking one path entirely — its upload row and its
    /// remembered "uploaded to …" destination — so it can be started cleanly
    /// from the beginning as if never uploaded. Used when a RECORDING is
    /// deleted: the row and its destination must not linger after the file
    /// is gone. A still-running upload for the same file is cancelled first.
    /// A no-op for a path that was never uploaded.
    /// </summary>
    public void Forget(string path)
    {
        // Cancel returns at once when the path has no running row.
        Cancel(path);
        // Cancel() already dropped a live row; drop any finished/failed one too.
        Active = Active.Where(kv => kv.Key != path).ToDictionary();
        // The file is rewritten only when a record was actually removed.
        if (Uploaded.ContainsKey(path))
        {
            Uploaded = Uploaded.Where(kv => kv.Key != path).ToDictionary();
            SaveUploaded();
        }
    }

    /// <summary>
    /// Raises Active's change without replacing the dictionary, so bindings re-read row fields such
    /// as Progress and Running.
    /// </summary>
    private void Bump() => OnPropertyChanged(nameof(Active));
}
