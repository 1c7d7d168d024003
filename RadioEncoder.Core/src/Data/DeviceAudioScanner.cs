/*
 * Finds the audio on this computer for the music picker. It walks folder trees (by default the
 * user's music, downloads, desktop and documents folders), and every folder that directly holds
 * audio files becomes one AudioFolder with those files sorted by name. The walk stops once the
 * file limit is reached, skips folders it may not read, and visits each folder once even when
 * the roots overlap. Audio is told by file extension: the formats the decks open.
 */
namespace RadioEncoder.Core.Data;

/// <summary>A folder that directly holds audio files.</summary>
public sealed class AudioFolder
{
    public required string Path { get; init; }
    /// <summary>The folder's own name, for display.</summary>
    public required string Name { get; init; }
    /// <summary>Full paths of its audio files, sorted by name.</summary>
    public required List<string> Files { get; init; }
}

/// <summary>Scans folder trees for audio files, grouped by folder.</summary>
public static class DeviceAudioScanner
{
    /// <summary>File limit for a scan of one chosen folder.</summary>
    private const int FolderLimit = 4000;

    /// <summary>Extensions the decks open: NAudio reads WAV, AIFF and MP3 itself and the rest
    /// through Media Foundation.</summary>
    private static readonly HashSet<string> Extensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp3", ".wav", ".flac", ".m4a", ".aac", ".wma", ".aif", ".aiff",
    };

    private static readonly EnumerationOptions Options = new()
    {
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.Hidden | FileAttributes.System,
    };

    /// <summary>True when the path's extension is one the decks play.</summary>
    public static bool IsAudio(string path) => Extensions.Contains(Path.GetExtension(path));

    /// <summary>
    /// Walks <paramref name="roots"/>, or the user's usual music folders when null, and returns the
    /// folders holding audio, stopping once <paramref name="limit"/> files have been found.
    /// </summary>
    public static List<AudioFolder> Scan(List<string>? roots, int limit)
    {
        roots ??= DefaultRoots();
        List<AudioFolder> found = [];
        HashSet<string> visited = new(StringComparer.OrdinalIgnoreCase);
        int count = 0;
        foreach (string root in roots)
        {
            if (!Directory.Exists(root)) continue;
            Stack<string> pending = new();
            pending.Push(Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)));
            while (pending.Count > 0 && count < limit)
            {
                string dir = pending.Pop();
                if (!visited.Add(dir)) continue;
                List<string> files;
                string[] subdirs;
                try
                {
                    files = Directory.EnumerateFiles(dir, "*", Options).Where(IsAudio)
                        .Order(StringComparer.OrdinalIgnoreCase).Take(limit - count).ToList();
                    subdirs = Directory.GetDirectories(dir, "*", Options);
                }
                catch { continue; }
                if (files.Count > 0)
                {
                    // A drive root has no folder name of its own and shows its path instead.
                    string name = Path.GetFileName(dir);
                    found.Add(new AudioFolder { Path = dir, Name = name.Length > 0 ? name : dir, Files = files });
                    count += files.Count;
                }
                // Pushed in reverse so sub-folders are walked in name order.
                foreach (string sub in subdirs.Order(StringComparer.OrdinalIgnoreCase).Reverse())
                    pending.Push(sub);
            }
            if (count >= limit) break;
        }
        return found;
    }

    /// <summary>The folders holding audio inside one chosen folder, the folder itself included.</summary>
    public static List<AudioFolder> ScanFolder(string folder) => Scan([folder], FolderLimit);

    private static List<string> DefaultRoots()
    {
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return new List<string>
        {
            Environment.GetFolderPath(Environment.SpecialFolder.MyMusic),
            Path.Combine(home, "Downloads"),
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        }.Where(p => !string.IsNullOrEmpty(p)).ToList();
    }
}
