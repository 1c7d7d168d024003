/*
 * Finds the FFmpeg binary: first in an "ffmpeg" folder next to the app, then on PATH.
 */
namespace RadioEncoder.Core.Video;

/// <summary>Locates the FFmpeg executable the video features run.</summary>
public static class FFmpegLocator
{
    /// <summary>The full path of FFmpeg, or null when there is none.</summary>
    public static string? Find()
    {
        var exe = OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg";
        var local = Path.Combine(AppContext.BaseDirectory, "ffmpeg", exe);
        if (File.Exists(local)) return local;

        // PATH is read on each call, so a binary installed while the app runs is found.
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        foreach (var dir in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            var candidate = Path.Combine(dir.Trim('"'), exe);
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }
}
