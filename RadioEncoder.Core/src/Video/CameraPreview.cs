/*
 * A local preview of one camera while no stream runs: its own FFmpeg process captures the camera
 * and writes small MJPEG frames to stdout, which MjpegPipe cuts into JPEGs for the caller.
 */
using System.Diagnostics;

namespace RadioEncoder.Core.Video;

/// <summary>One running camera preview; Start makes it, Stop ends it.</summary>
public sealed class CameraPreview
{
    private readonly Process _proc;
    private readonly CancellationTokenSource _cts = new();
    private volatile bool _ended;

    private CameraPreview(Process proc, string deviceName)
    {
        _proc = proc;
        DeviceName = deviceName;
    }

    /// <summary>The dshow name of the camera this preview shows.</summary>
    public string DeviceName { get; }

    /// <summary>True once the FFmpeg process has exited, whether stopped or failed.</summary>
    public bool HasEnded => _ended;

    /// <summary>
    /// Starts previewing the camera. Each frame goes to onFrame, on a worker thread, with the
    /// preview as sender. Null when FFmpeg can't be started.
    /// </summary>
    public static CameraPreview? Start(string ffmpegPath, string deviceName, Action<object?, byte[]> onFrame)
    {
        var psi = new ProcessStartInfo(ffmpegPath)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // The same small MJPEG output as the stream's preview, so both look alike in the window.
        foreach (var a in (string[])[
                     "-hide_banner", "-nostdin", "-loglevel", "error",
                     "-f", "dshow", "-i", "video=" + deviceName,
                     "-an", "-vf", "scale=640:-2", "-c:v", "mjpeg", "-q:v", "5",
                     "-f", "image2pipe", "-flush_packets", "1", "pipe:1"])
            psi.ArgumentList.Add(a);

        try
        {
            var proc = new Process { StartInfo = psi, EnableRaisingEvents = true };
            var preview = new CameraPreview(proc, deviceName);
            proc.Exited += (_, _) => preview._ended = true;
            if (!proc.Start()) return null;
            // stderr is drained so a chatty FFmpeg never blocks on a full pipe.
            proc.BeginErrorReadLine();
            _ = Task.Run(() => MjpegPipe.PumpAsync(proc.StandardOutput.BaseStream,
                f => onFrame(preview, f), preview._cts.Token));
            return preview;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Ends the preview and its FFmpeg process; HasEnded follows once it has exited.</summary>
    public void Stop()
    {
        _cts.Cancel();
        try
        {
            if (!_proc.HasExited) _proc.Kill(entireProcessTree: true);
        }
        catch { }
    }
}
