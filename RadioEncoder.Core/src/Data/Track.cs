/*
 * One song in a playlist: the file it plays, the title and artist shown for it and its length when
 * known. Tracks are compared by reference, so the same file added twice is two tracks, and the
 * engine and the playlist panel tell the playing one apart by identity. Title, artist and length
 * can be filled in later (the engine learns the length once the deck has opened the file).
 */
using System.Text.Json.Serialization;

namespace RadioEncoder.Core.Data;

/// <summary>A song in a playlist. A class without value equality: two tracks are the same
/// only when they are the same object.</summary>
public sealed class Track
{
    /// <summary>Full path of the audio file.</summary>
    public required string Path { get; init; }
    public string Title { get; set; } = "";
    public string? Artist { get; set; }
    /// <summary>Length in seconds; null while unknown.</summary>
    public double? DurationSec { get; set; }

    /// <summary>The file name with its extension, e.g. "song.mp3".</summary>
    [JsonIgnore]
    public string FileName => System.IO.Path.GetFileName(Path);

    /// <summary>The now-playing text sent to listeners: "Artist — Title", or the title alone
    /// when there is no artist.</summary>
    [JsonIgnore]
    public string Display => string.IsNullOrEmpty(Artist) ? Title : $"{Artist} — {Title}";

    /// <summary>Whether the file is still on disk.</summary>
    [JsonIgnore]
    public bool Exists => File.Exists(Path);

    /// <summary>A title for an untagged file: its name without folder or extension.</summary>
    public static string TitleFromFile(string path) => System.IO.Path.GetFileNameWithoutExtension(path);
}
