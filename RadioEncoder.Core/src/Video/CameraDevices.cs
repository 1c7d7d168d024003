/*
 * Asks FFmpeg for the DirectShow cameras and for the capture modes of one of them, by running it
 * with -list_devices / -list_options and reading the listing it prints on stderr.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;

namespace RadioEncoder.Core.Video;

/// <summary>The cameras FFmpeg can capture from, and the mode to capture each in.</summary>
public static partial class CameraDevices
{
    /// <summary>
    /// The names of the DirectShow video devices, in FFmpeg's order; empty when FFmpeg lists none
    /// or can't run.
    /// </summary>
    public static List<string> List(string ffmpegPath)
    {
        var names = new List<string>();
        // Older FFmpeg prints a "DirectShow video devices" heading before the names; newer ones
        // put "(video)" after each name.
        var inVideoSection = false;
        foreach (var line in Run(ffmpegPath, "-list_devices", "true", "-f", "dshow", "-i", "dummy"))
        {
            if (line.Contains("DirectShow video devices", StringComparison.Ordinal)) { inVideoSection = true; continue; }
            if (line.Contains("DirectShow audio devices", StringComparison.Ordinal)) { inVideoSection = false; continue; }
            var m = DeviceLine().Match(line);
            if (!m.Success) continue;
            var kind = m.Groups["kind"].Value;
            if (kind.Contains("video", StringComparison.Ordinal) || (kind.Length == 0 && inVideoSection))
                names.Add(m.Groups["name"].Value);
        }
        return names;
    }

    /// <summary>
    /// The mode of the camera closest to the asked size, the higher frame rate winning between
    /// equally close ones; null when FFmpeg lists no mode for it.
    /// </summary>
    public static CameraMode? BestMode(string ffmpegPath, string name, int width, int height)
    {
        var modes = new List<CameraMode>();
        foreach (var line in Run(ffmpegPath, "-list_options", "true", "-f", "dshow", "-i", "video=" + name))
        {
            var m = ModeLine().Match(line);
            if (!m.Success) continue;
            // A range lists its largest size and rate as max; fixed modes give the same twice.
            modes.Add(new CameraMode(
                int.Parse(m.Groups["w"].Value, CultureInfo.InvariantCulture),
                int.Parse(m.Groups["h"].Value, CultureInfo.InvariantCulture),
                double.Parse(m.Groups["fps"].Value, CultureInfo.InvariantCulture),
                m.Groups["codec"].Value,
                m.Groups["key"].Value == "pixel_format"));
        }
        return modes
            .OrderBy(c => Math.Abs(c.Width - width) + Math.Abs(c.Height - height))
            .ThenByDescending(c => c.Fps)
            .FirstOrDefault();
    }

    /// <summary>
    /// Runs FFmpeg and returns its stderr lines. Device enumeration can hang on a bad driver, so
    /// the run is killed after 20 s; a run that can't start gives no lines.
    /// </summary>
    private static List<string> Run(string ffmpegPath, params string[] args)
    {
        var psi = new ProcessStartInfo(ffmpegPath)
        {
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var a in (string[])["-hide_banner", "-nostdin", .. args]) psi.ArgumentList.Add(a);
        try
        {
            using var proc = Process.Start(psi);
            if (proc is null) return [];
            proc.StandardOutput.ReadToEndAsync();
            var stderr = proc.StandardError.ReadToEndAsync();
            if (!proc.WaitForExit(20_000)) { try { proc.Kill(entireProcessTree: true); } catch { } }
            return stderr.Wait(5_000) ? stderr.Result.Split('\n').Select(l => l.TrimEnd('\r')).ToList() : [];
        }
        catch { return []; }
    }

    /// <summary>A device line: `[dshow @ 0x…]  "Name"`, with `(video)` or `(audio)` after it in newer FFmpeg.</summary>
    [GeneratedRegex("""^\[dshow @ [^\]]*\]\s+"(?<name>[^"]+)"\s*(?:\((?<kind>[^)]*)\))?\s*$""")]
    private static partial Regex DeviceLine();

    /// <summary>A mode line: `vcodec=mjpeg  min s=1280x720 fps=30 max s=1280x720 fps=30`, or pixel_format=….</summary>
    [GeneratedRegex(@"(?<key>vcodec|pixel_format)=(?<codec>\S+)\s+min s=\d+x\d+ fps=[\d.]+\s+max s=(?<w>\d+)x(?<h>\d+) fps=(?<fps>[\d.]+)")]
    private static partial Regex ModeLine();
}
