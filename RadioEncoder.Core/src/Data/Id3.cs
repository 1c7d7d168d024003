/*
 * Reads a music file's title and artist from its tags (ID3 in MP3 files, and the matching tags of
 * the other formats) through TagLib#; the artist falls back to the album artists, where TagLib# puts
 * a WAV's RIFF INFO artist. A file without them, or one TagLib# cannot read, gives nulls,
 * and the caller falls back to the file name.
 */
namespace RadioEncoder.Core.Data;

/// <summary>Title and artist read from a file's tags; null where the tag is absent or blank.</summary>
public sealed record Id3Tag(string? Title, string? Artist);

/// <summary>Reads the tags of music files.</summary>
public static class Id3
{
    public static Id3Tag Read(string path)
    {
        try
        {
            using TagLib.File file = TagLib.File.Create(path);
            return new Id3Tag(Blank(file.Tag.Title), Blank(file.Tag.JoinedPerformers) ?? Blank(file.Tag.JoinedAlbumArtists));
        }
        catch
        {
            return new Id3Tag(null, null);
        }
    }

    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
