/*
 * Stand-in for the station panel's database: the accounts, stations, direct-stream plans, accounts
 * and orders of the JSON data file (snake_case), saved back after each change, plus the signed-in
 * tokens and pending Google codes, which live only as long as the process. Library folders and
 * uploaded files are kept on disk in panel-library/ beside the data file.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace PanelServer;

sealed class PanelData
{
    /// <summary>What the file stands in for (JSON has no comments).</summary>
    public string? About { get; set; }
    public StreamServer StreamServer { get; set; } = new();
    public List<Account> Accounts { get; set; } = [];
    public List<StationRecord> Stations { get; set; } = [];
    public DirectStreamData DirectStream { get; set; } = new();
}

sealed class StreamServer { public string Host { get; set; } = "127.0.0.1"; public int Port { get; set; } = 8000; }

sealed class Account
{
    public string Email { get; set; } = "";
    public string Username { get; set; } = "";
    public string Name { get; set; } = "";
    public string Password { get; set; } = "";
    public string? TwoFactorSecret { get; set; }
    public List<Membership> Stations { get; set; } = [];
}

sealed class Membership
{
    public int Id { get; set; }
    public string RoleLabel { get; set; } = "";
    public bool CanGoLive { get; set; }
    public bool CanUploadRecordings { get; set; }
    public bool CanCreateFolders { get; set; }
}

sealed class StationRecord
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Slug { get; set; } = "";
    public string Status { get; set; } = "active";
    public bool OnAir { get; set; }
    public string Mount { get; set; } = "/live";
    public string SourcePassword { get; set; } = "";
    public string DjMode { get; set; } = "open";
    public string? ListenUrl { get; set; }
    public string? LogoUrl { get; set; }
    public List<Show> Shows { get; set; } = [];
}

/// <summary>A daily show window, "HH:mm" in UTC; an end before the start runs past midnight.</summary>
sealed class Show
{
    public string Name { get; set; } = "";
    public string Start { get; set; } = "00:00";
    public string End { get; set; } = "00:00";

    public bool OpenAt(DateTime utc)
    {
        var now = utc.TimeOfDay;
        var (s, e) = (TimeSpan.Parse(Start), TimeSpan.Parse(End));
        return s <= e ? now >= s && now < e : now >= s || now < e;
    }
}

sealed class DirectStreamData
{
    public string Currency { get; set; } = "USD";
    public List<string> Gateways { get; set; } = [];
    public List<PlanRecord> Plans { get; set; } = [];
    /// <summary>The Google account the stand-in's authorization page signs in as (null: it denies).</summary>
    public string? GoogleEmail { get; set; }
    public List<DirectAccount> Accounts { get; set; } = [];
    public List<Order> Orders { get; set; } = [];
}

sealed class PlanRecord
{
    public string Plan { get; set; } = "";
    public int Listeners { get; set; }
    public int BitrateKbps { get; set; }
    public int AmountMinor { get; set; }
}

sealed class DirectAccount
{
    public string Email { get; set; } = "";
    public string? Password { get; set; }
    public string Plan { get; set; } = "";
    public string Mount { get; set; } = "";
    public string SourcePassword { get; set; } = "";
    public bool ShowListeners { get; set; } = true;
    public string? LogoUrl { get; set; }
    public bool Active { get; set; } = true;
    public string? NowPlaying { get; set; }
}

sealed class Order
{
    public string Reference { get; set; } = "";
    public string Email { get; set; } = "";
    public string Plan { get; set; } = "";
    public string? Gateway { get; set; }
    /// <summary>"pending" until a test marks it "paid"; the stand-in takes no payments.</summary>
    public string Status { get; set; } = "pending";
}

sealed record GoogleCode(string Challenge, string RedirectUri, string Email, DateTimeOffset Expires);

sealed class PanelStore
{
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        WriteIndented = true,
    };

    private readonly string _path;
    public readonly Lock Gate = new();
    public PanelData Data { get; }
    public string LibraryDir { get; }
    /// <summary>Bearer token → email, for app and direct-stream sign-ins.</summary>
    public Dictionary<string, string> AppTokens { get; } = [];
    public Dictionary<string, string> DirectTokens { get; } = [];
    public Dictionary<string, GoogleCode> GoogleCodes { get; } = [];

    public PanelStore(string path)
    {
        _path = Path.GetFullPath(path);
        Data = JsonSerializer.Deserialize<PanelData>(File.ReadAllText(_path), Json) ?? new();
        LibraryDir = Path.Combine(Path.GetDirectoryName(_path)!, "panel-library");
        Directory.CreateDirectory(LibraryDir);
    }

    public void Save() => File.WriteAllText(_path, JsonSerializer.Serialize(Data, Json));

    public static string NewToken(int bytes = 24) =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(bytes)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    // -- Library folders: panel-library/<station>/folders.json, files in panel-library/<station>/<folder>/<asset>-<name>

    public sealed record Folder(int Id, string Name, bool IsHome);

    private string StationDir(int stationId) => Path.Combine(LibraryDir, stationId.ToString());

    /// <summary>A station's folders; a new library starts with a home folder and Recordings.</summary>
    public List<Folder> Folders(int stationId)
    {
        var file = Path.Combine(StationDir(stationId), "folders.json");
        if (File.Exists(file)) return JsonSerializer.Deserialize<List<Folder>>(File.ReadAllText(file), Json)!;
        List<Folder> fresh = [new(1, "Library", true), new(2, "Recordings", false)];
        SaveFolders(stationId, fresh);
        return fresh;
    }

    public void SaveFolders(int stationId, List<Folder> folders)
    {
        Directory.CreateDirectory(StationDir(stationId));
        File.WriteAllText(Path.Combine(StationDir(stationId), "folders.json"), JsonSerializer.Serialize(folders, Json));
    }

    public string FolderDir(int stationId, int folderId) => Path.Combine(StationDir(stationId), folderId.ToString());

    public int FileCount(int stationId, int folderId) =>
        Directory.Exists(FolderDir(stationId, folderId)) ? Directory.GetFiles(FolderDir(stationId, folderId)).Length : 0;

    /// <summary>The next asset id: one past the highest id of any file kept so far.</summary>
    public int NextAssetId() => 1 + Directory.EnumerateFiles(LibraryDir, "*-*", SearchOption.AllDirectories)
        .Select(f => int.TryParse(Path.GetFileName(f).Split('-')[0], out var n) ? n : 0).DefaultIfEmpty(0).Max();
}
