/*
 * Runs FFmpeg as a child process that encodes either a camera capture or a looped still image,
 * together with PCM audio taken from a shared ring buffer, and pushes the result to one or more
 * RTMP(S) targets. Start checks the config, resets the per-run state, probes the camera mode on a
 * background task and then calls Launch. Launch starts the process with three tasks bound to it:
 * an audio pump into stdin, a stderr monitor, and a preview pump reading stdout. The monitor marks
 * the stream live on the first progress line. When the process exits, the monitor either gives up
 * or waits out a backoff, possibly steps the quality down, and calls Launch again. Stop clears
 * _wanted and cancels the token, and every relaunch path checks both before doing anything.
 */
using System.Diagnostics;
using System.Text;
using RadioEncoder.Core.Audio;
using RadioEncoder.Core.Data;
using RadioEncoder.Core.Streaming;

namespace RadioEncoder.Core.Video;

/// <summary>
/// One video stream target: a platform's RTMP ingest URL with the account's stream key.
/// </summary>
public sealed class VideoStreamTarget
{
    /// <summary>
    /// The RTMPS ingest URLs of the platforms we support. RTMPS is the TLS-wrapped
    /// variant on port 443.
    /// </summary>
    public static readonly string YouTubeUrl = "rtmps://a.rtmps.youtube.com:443/live2";
    public static readonly string FacebookUrl = "rtmps://live-api-s.facebook.com:443/rtmp/";

    /// <summary>Ingest URL, without the key. <see cref="FullUrl"/> is what FFmpeg uses.</summary>
    public required string Url { get; init; }
    /// <summary>
    /// Start refuses a blank key on any target, and MaskKeys replaces each non-empty key with
    /// asterisks wherever it appears in logged arguments and FFmpeg output.
    /// </summary>
    public required string StreamKey { get; init; }

    /// <summary>The two joined with exactly one slash.</summary>
    public string FullUrl => Url.TrimEnd('/') + "/" + StreamKey.TrimStart('/');
}

/// <summary>
/// Everything the UI hands <see cref="VideoStreamer.Start"/>.
///
/// All destinations take the <i>same</i> encode: <c>-f flv</c> when there's only one,
/// <c>-f tee</c> (the whole pipeline once, copied to each) when there are several.
/// </summary>
public sealed class VideoStreamStartConfig
{
    /// <summary>
    /// Picks the input branch in BuildArgs, the checks in Start, the camera fitting in
    /// EffectiveOutput and whether a preview output exists at all.
    /// </summary>
    public required VideoSourceKind Source { get; init; }

    /// <summary>
    /// The camera's dshow device name. Empty for <see cref="VideoSourceKind.Banner"/>,
    /// which runs no camera at all.
    /// </summary>
    public string CameraName { get; init; } = "";

    /// <summary>A still image turned into a video stream (see <see cref="VideoSourceKind.Banner"/>).</summary>
    public string BannerPath { get; init; } = "";

    /// <summary>Output size.</summary>
    public required int Width { get; init; }
    /// <summary>
    /// An upper bound rather than a guarantee: EffectiveOutput replaces Width, Height and VideoKbps
    /// with the SD or HD preset when the camera's chosen mode is shorter, and auto quality can
    /// lower them further.
    /// </summary>
    public required int Height { get; init; }

    /// <summary>Video bitrate, in kbit/s.</summary>
    public required int VideoKbps { get; init; }

    /// <summary>
    /// Step the encode down one rung after each drop while live, for the rest of this run.
    /// </summary>
    public bool AutoQuality { get; init; }

    /// <summary>
    /// Every platform the broadcast goes to. A stream key is required for each.
    /// </summary>
    public required List<VideoStreamTarget> Targets { get; init; }
}

/// <summary>
/// The video stream: a capture card, <i>or</i> a still image, and the studio's program
/// audio, encoded to H.264 + AAC and sent to every target at once.
///
/// Audio is written to FFmpeg's stdin by a dedicated pump rather than by the audio
/// callback, so a slow reader never holds up the audio path.
/// </summary>
public sealed class VideoStreamer : IDisposable
{
    /// <summary>
    /// Written under _stateLock by Start, Stop, Launch and MonitorAsync, usually together with
    /// Error.
    /// </summary>
    public StreamState State { get; private set; } = StreamState.Idle;
    public string Error { get; private set; } = "";
    /// <summary>
    /// Counts every process exit while the stream is wanted, failed cold starts included; only
    /// Start resets it.
    /// </summary>
    public int Reconnects { get; private set; }
    /// <summary>
    /// Set each time a process sends its first frame and cleared by Stop, so after a reconnect it
    /// shows when the latest process went live.
    /// </summary>
    public DateTimeOffset? LiveSinceUtc { get; private set; }

    /// <summary>
    /// MJPEG preview frames of the camera, taken from a second output of the same
    /// FFmpeg run (see <see cref="MjpegPipe"/>).
    /// </summary>
    public event Action<byte[]>? PreviewFrame;

    /// <summary>
    /// They size the 50 ms blocks in FeedAudioAsync and give FFmpeg its audio input format in
    /// BuildArgs.
    /// </summary>
    private readonly int _sampleRate;
    private readonly int _channels;
    /// <summary>
    /// Shared with whatever produces the audio; this class only reads whole blocks from it.
    /// </summary>
    private readonly FloatRingBuffer _audioRing;

    /// <summary>
    /// The current FFmpeg process: Launch disposes the previous one and stores the new one, and
    /// KillProcess takes it and sets the field to null.
    /// </summary>
    private Process? _proc;
    /// <summary>
    /// One source per Start; Stop cancels it, and the relaunch in MonitorAsync reuses its token so
    /// a Stop reaches every later process.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Each Launch overwrites these with the tasks of the new process.
    /// </summary>
    private Task? _audioFeedTask;
    private Task? _monitorTask;
    private Task? _previewTask;
    private readonly Lock _stateLock = new();
    private readonly Lock _logLock = new();

    /// <summary>Whether the user wants the stream running; cleared by <see cref="Stop"/>.</summary>
    private volatile bool _wanted;
    /// <summary>
    /// The running config, which MonitorAsync relaunches with; the relaunch is skipped if it is
    /// null.
    /// </summary>
    private VideoStreamStartConfig? _cfg;

    /// <summary>The capture mode chosen for the camera, or null for the driver's default.</summary>
    private CameraMode? _cameraMode;

    /// <summary>Which rung the auto quality ladder is on — 0 means nominal.</summary>
    private int _autoRung;
    /// <summary>
    /// Rungs run from 0 to 3; MonitorAsync stops stepping once _autoRung reaches AutoRungs - 1.
    /// </summary>
    private const int AutoRungs = 4;

    /// <summary>Called once when we've decided the outage is permanent.</summary>
    public Action? GaveUp { get; set; }

    /// <summary>
    /// True once any process of the current Start has sent a frame; it picks the retry limit and
    /// the backoff curve in MonitorAsync.
    /// </summary>
    private bool _everConnected;
    /// <summary>
    /// Exits since the last first frame; MonitorAsync resets it to 0 when a process starts sending.
    /// </summary>
    private int _failuresInARow;

    /// <summary>Where ffmpeg's output is written, in the app's data folder.</summary>
    public static string LogPath => Path.Combine(AppPaths.DataDir, "video-ffmpeg.log");

    public VideoStreamer(FloatRingBuffer audioRing, int sampleRate, int channels)
    {
        _audioRing = audioRing;
        _sampleRate = sampleRate;
        _channels = channels;
    }

    /// <summary>null on success.</summary>
    public string? Start(VideoStreamStartConfig cfg)
    {
        // Checks run in order and return the first message; nothing is started or changed when one
        // fails.
        if (cfg.Targets.Count == 0 || cfg.Targets.Any(t => string.IsNullOrWhiteSpace(t.StreamKey)))
            return "Enter a stream key first.";
        if (cfg.Source == VideoSourceKind.Camera && string.IsNullOrWhiteSpace(cfg.CameraName))
            return "Choose a camera first.";
        if (cfg.Source == VideoSourceKind.Banner && !File.Exists(cfg.BannerPath))
            return "Choose a banner image first.";

        var ffmpeg = FFmpegLocator.Find();
        if (ffmpeg == null)
            return "FFmpeg wasn't found. Install it (or place ffmpeg.exe in an \"ffmpeg\" folder "
                 + "next to this app) to use video streaming.";

        // Stopping first cancels the old token, so the old run's monitor cannot relaunch into the
        // new one.
        if (_wanted) Stop();

        _wanted = true;
        _cfg = cfg;
        // The camera mode is probed again for every Start, because the camera or the size may have
        // changed.
        _cameraMode = null;
        _everConnected = false;
        _failuresInARow = 0;
        _autoRung = 0;
        Reconnects = 0;
        // OpenLog truncates the log, so it only ever holds the current run.
        OpenLog();

        // Kept in a local so the closure checks this run's token even if a later Start replaces
        // _cts.
        var cts = new CancellationTokenSource();
        _cts = cts;
        lock (_stateLock) { State = StreamState.Connecting; Error = ""; }

        // Start returns null at once with State set to Connecting; probing and launching happen
        // off the caller's thread.
        _ = Task.Run(() =>
        {
            // Probed here rather than in Launch, because Launch runs again on every
            // reconnect and probing means spawning ffmpeg.
            if (cfg.Source is VideoSourceKind.Camera)
            {
                // A null result means no mode is forced: BuildArgs then passes no codec, size or
                // rate, and EffectiveOutput keeps the asked-for size.
                _cameraMode = CameraDevices.BestMode(ffmpeg, cfg.CameraName, cfg.Width, cfg.Height);
                Log("[camera mode] " + (_cameraMode is null
                    ? "driver default"
                    : $"{_cameraMode.Width}x{_cameraMode.Height} @ {_cameraMode.Fps} {_cameraMode.Codec}"));
            }
            // A Stop during the probe cancels this, so no process is started.
            if (cts.IsCancellationRequested) return;
            Launch(ffmpeg, cfg, cts.Token);
        });
        return null;
    }

    /// <summary>
    /// _wanted is cleared before the kill, so the monitor of the dying process sees the exit as a
    /// stop and not a crash.
    /// </summary>
    public void Stop()
    {
        _wanted = false;
        _cts?.Cancel();
        KillProcess();
        lock (_stateLock) { State = StreamState.Idle; Error = ""; LiveSinceUtc = null; }
        Log("[stopped by user]");
    }

    /// <summary>
    /// Called from Start's background task and again from MonitorAsync for each reconnect, each
    /// time building arguments from the current _autoRung and _cameraMode.
    /// </summary>
    private void Launch(string ffmpegPath, VideoStreamStartConfig cfg, CancellationToken ct)
    {
        lock (_stateLock)
        {
            State = StreamState.Connecting;
            Error = "";
        }

        // All three pipes are redirected: stdin carries the audio, stdout the MJPEG preview, and
        // stderr the log and progress lines read by the monitor.
        var psi = new ProcessStartInfo(ffmpegPath)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,   // The preview stream — see PreviewFrame
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        var args = BuildArgs(cfg, _cameraMode);
        foreach (var a in args) psi.ArgumentList.Add(a);

        var (w, h, kbps) = EffectiveOutput(cfg, _cameraMode);
        Log($"[output] {w}x{h} @ {kbps}k, x264 {X264Preset()} on {Environment.ProcessorCount} cores " +
            $"(preset asked for {cfg.Width}x{cfg.Height})");
        // Every argument passes through MaskKeys, because the target URLs contain the stream keys.
        Log("$ ffmpeg " + string.Join(' ', args.Select(a => MaskKeys(a, cfg))));

        Process proc;
        try
        {
            // When FFmpeg fails to start, State becomes Failed and no monitor runs, so no
            // reconnect follows.
            proc = Process.Start(psi) ?? throw new InvalidOperationException("ffmpeg did not start");
        }
        catch (Exception ex)
        {
            lock (_stateLock) { State = StreamState.Failed; Error = ex.Message; }
            Log("[could not start] " + ex.Message);
            return;
        }

        // Disposes the handle of the previous, already exited process before the new one replaces
        // it.
        _proc?.Dispose();
        _proc = proc;

        // Stop() won the race against a reconnect: the process it wanted dead is this one.
        if (ct.IsCancellationRequested) { KillProcess(); return; }

        // All three tasks capture this particular proc, so a relaunch never points them at a
        // different process.
        _audioFeedTask = Task.Run(() => FeedAudioAsync(proc, ct), ct);
        _monitorTask = Task.Run(() => MonitorAsync(proc, cfg, ct), ct);
        _previewTask = Task.Run(() => MjpegPipe.PumpAsync(proc.StandardOutput.BaseStream,
            f => PreviewFrame?.Invoke(f), ct), ct);
    }

    // ----- Command line ------------------------------------------------------------

    private List<string> BuildArgs(VideoStreamStartConfig cfg, CameraMode? mode)
    {
        // FFmpeg must log at info level, because the monitor relies on the "frame=" progress lines
        // that come with it.
        var a = new List<string> { "-hide_banner", "-loglevel", "info" };

        if (cfg.Source is VideoSourceKind.Camera)
        {
            // rtbufsize is the room for frames the capture card has delivered but this pipe
            // hasn't taken yet.
            a.AddRange(["-f", "dshow", "-rtbufsize", "150M"]);

            // Ask the driver for the chosen capture format, size and frame rate rather than
            // leaving it to negotiate its own.
            if (mode?.Codec is { } pixfmt) a.AddRange([mode.IsPixelFormat ? "-pixel_format" : "-vcodec", pixfmt]);

            // The size and rate are the probed mode's own, not the output size, which the scale
            // filter applies later.
            if (mode is not null)
                a.AddRange(["-video_size", $"{mode.Width}x{mode.Height}",
                           "-framerate", mode.Fps.ToString("0.###",
                               System.Globalization.CultureInfo.InvariantCulture)]);

            // dshow takes the device as "video=<name>", here the camera name as configured.
            a.AddRange(["-i", $"video={cfg.CameraName}"]);
        }
        else
        {
            // A still image has no clock — `-loop 1` plus an explicit rate is how you tell
            // FFmpeg how often to re-encode something that only ever existed at t=0.
            a.AddRange(["-loop", "1", "-framerate", "30", "-i", cfg.BannerPath]);
        }
        // This becomes input 1: raw signed 16-bit little-endian samples at the ring's rate and
        // channel count read from stdin, the same layout FeedAudioAsync writes.
        a.AddRange(["-f", "s16le", "-ar", $"{_sampleRate}", "-ac", $"{_channels}", "-i", "pipe:0"]);

        // Letterboxes instead of stretching; for example a 640x480 source into 1280x720 scales to
        // 960x720 and pads 160 px on each side.
        var (w, h, kbps) = EffectiveOutput(cfg, mode);
        var vf = $"scale={w}:{h}:force_original_aspect_ratio=decrease,"
               + $"pad={w}:{h}:(ow-iw)/2:(oh-ih)/2,setsar=1,format=yuv420p";
        a.AddRange([
            "-c:v", "libx264",
            "-preset", X264Preset(),
            "-tune", cfg.Source is VideoSourceKind.Banner ? "stillimage" : "zerolatency",
            "-vf", vf,
            "-r", "30",
            // Two seconds between keyframes at 30 fps, with no shorter interval allowed.
            "-g", "60",
            "-keyint_min", "60",
            "-b:v", $"{kbps}k",
            "-maxrate", $"{kbps}k",
            "-bufsize", $"{kbps * 2}k",
            "-c:a", "aac", "-b:a", "128k", "-ar", "44100",
        ]);

        // One destination goes straight to the FLV muxer. Several go through tee: the same
        // single encode, one muxer per target with only that target's URL in it.
        if (cfg.Targets.Count == 1)
        {
            // rw_timeout is given in microseconds, so this is 10 s, and it is only set for the
            // single-target path.
            a.AddRange(["-rw_timeout", "10000000", "-f", "flv", cfg.Targets[0].FullUrl]);
        }
        else
        {
            // For two targets this becomes "[f=flv]urlA|[f=flv]urlB", one FLV muxer per URL fed
            // from the single encode.
            var tee = string.Join('|', cfg.Targets.Select(t => $"[f=flv]{t.FullUrl}"));
            // The tee muxer needs explicit maps: video from the capture or image (input 0) and
            // audio from the pipe (input 1).
            a.AddRange(["-f", "tee", "-map", "0:v", "-map", "1:a", tee]);
        }

        // A banner run adds no preview output, so PreviewFrame never fires for it.
        if (cfg.Source is VideoSourceKind.Camera)
        {
            // The preview is a second output of the same run rather than a second
            // capture, which would fight the stream for the device.
            a.AddRange([
                "-map", "0:v", "-an", "-vf", "scale=640:-2",
                "-c:v", "mjpeg", "-q:v", "5",
                "-f", "image2pipe", "-flush_packets", "1", "pipe:1"
            ]);
        }

        return a;
    }

    /// <summary>
    /// The size and bitrate actually encoded: the asked-for values, lowered to fit a camera
    /// that can't deliver the asked-for height, then stepped down by the auto quality rung.
    /// </summary>
    private (int Width, int Height, int Kbps) EffectiveOutput(VideoStreamStartConfig cfg, CameraMode? mode)
    {
        var w = cfg.Width;
        var h = cfg.Height;
        var kbps = cfg.VideoKbps;

        // For example, asking for 1920x1080 from a camera whose best mode is 720 tall selects the
        // HD preset, while one that is 480 tall selects SD.
        if (cfg.Source is VideoSourceKind.Camera && mode is not null && mode.Height < h)
        {
            var fit = VideoQuality.For(mode.Height < 720 ? VideoQualityPreset.Sd : VideoQualityPreset.Hd);
            w = fit.Width;
            h = fit.Height;
            kbps = fit.VideoKbps;
        }

        // Without auto quality the rung is ignored, even though MonitorAsync is the only code that
        // raises it.
        if (!cfg.AutoQuality) return (w, h, kbps);

        // With 4500k, rung 1 gives 2700k (integer 4500*6/10), rung 2 clamps size and rate to the
        // SD preset, and rung 3 also caps the rate at 700k.
        var sd = VideoQuality.For(VideoQualityPreset.Sd);
        return _autoRung switch
        {
            0 => (w, h, kbps),
            1 => (w, h, kbps * 6 / 10),
            2 => (Math.Min(w, sd.Width), Math.Min(h, sd.Height), Math.Min(kbps, sd.VideoKbps)),
            _ => (Math.Min(w, sd.Width), Math.Min(h, sd.Height), Math.Min(kbps, 700)),
        };
    }

    /// <summary>
    /// A cheaper preset on fewer cores keeps the encoder up to speed: 6 cores get superfast, 2 get
    /// ultrafast.
    /// </summary>
    private static string X264Preset() => Environment.ProcessorCount switch
    {
        >= 8 => "veryfast",
        >= 4 => "superfast",
        _ => "ultrafast",
    };

    // ----- Audio in ----------------------------------------------------------------

    /// <summary>
    /// The studio's program audio, converted to 16-bit PCM in 50 ms blocks and written
    /// to FFmpeg's stdin.
    /// </summary>
    private async Task FeedAudioAsync(Process proc, CancellationToken ct)
    {
        // At 48000 Hz stereo this gives 2400 frames, 4800 floats and 9600 bytes per write.
        var frames = _sampleRate / 20;          // 50 ms
        var pcmFloat = new float[frames * _channels];
        var pcm16 = new byte[pcmFloat.Length * 2];

        try
        {
            var stdin = proc.StandardInput.BaseStream;
            while (!ct.IsCancellationRequested && !proc.HasExited)
            {
                // Polls every 10 ms, so only whole blocks are ever read and written.
                if (_audioRing.AvailableFrames < frames)
                {
                    // Not a full block buffered yet: wait for more.
                    await Task.Delay(10, ct);
                    continue;
                }
                // Exactly one block is read; the check above makes sure that many frames are
                // buffered.
                _audioRing.Read(pcmFloat, frames);
                for (var i = 0; i < pcmFloat.Length; i++)
                {
                    // Clamps before casting, so 1.2f * 32767 = 39320 becomes 32767 instead of
                    // wrapping negative.
                    var s = (short)Math.Clamp(pcmFloat[i] * 32767f, short.MinValue, short.MaxValue);
                    // Low byte first, matching the s16le input format declared in BuildArgs.
                    pcm16[i * 2] = (byte)(s & 0xFF);
                    pcm16[i * 2 + 1] = (byte)((s >> 8) & 0xFF);
                }
                // A stalled FFmpeg blocks only this await and never the code that fills the ring
                // buffer.
                await stdin.WriteAsync(pcm16, ct);
            }
        }
        catch (OperationCanceledException) { }
        catch { /* the pipe dying is what a dead ffmpeg looks like from here — the monitor reports it */ }
    }

    // ----- Process monitor -----------------------------------------------------------

    private async Task MonitorAsync(Process proc, VideoStreamStartConfig cfg, CancellationToken ct)
    {
        // sawFrame belongs to this process only, while _everConnected spans the whole Start.
        var sawFrame = false;
        string lastLine = "", lastErrorLine = "";

        try
        {
            // ReadLineAsync returns null once FFmpeg closes stderr, which normally means it is
            // exiting.
            while (await proc.StandardError.ReadLineAsync(ct) is { } line)
            {
                if (line.Length == 0) continue;

                // ffmpeg's progress line: the first one means frames are going out.
                if (line.StartsWith("frame=", StringComparison.Ordinal))
                {
                    // Only the first progress line changes state; the rest are skipped without
                    // logging so the log stays readable.
                    if (!sawFrame)
                    {
                        sawFrame = true;
                        _everConnected = true;
                        _failuresInARow = 0;
                        Log("[connected — first frame sent]");
                        lock (_stateLock) { State = StreamState.Live; LiveSinceUtc = DateTimeOffset.UtcNow; Error = ""; }
                    }
                    continue;
                }

                // lastLine is kept as a fallback reason for when no line looks like an error.
                Log(line = MaskKeys(line, cfg));
                lastLine = line;
                if (LooksLikeError(line)) lastErrorLine = line;
            }
        }
        catch (OperationCanceledException) { }
        catch { /* pipe closed */ }

        // A cancelled token means Stop already owns the state, so this path does no reporting or
        // relaunch.
        if (ct.IsCancellationRequested) return;

        // Reap it, so the ExitCode read below is available.
        try { await proc.WaitForExitAsync(CancellationToken.None); } catch { }
        if (!_wanted) return;                       // stopped, not crashed

        // The last error-looking line is preferred, since the final lines are often totals or
        // summaries.
        var reason = Describe(lastErrorLine.Length > 0 ? lastErrorLine : lastLine, cfg,
                              sawFrame || _everConnected);
        var code = -1;
        // ExitCode can throw if the process was never properly reaped, so -1 stands for unknown.
        try { code = proc.ExitCode; } catch { }
        Log($"[exited code={code} connected={sawFrame}] {reason}");

        // A run that never came up retries after the 1st and 2nd exits and gives up on the 3rd;
        // once live it gives up when the count reaches 21.
        _failuresInARow++;
        // Every exit counts as a dropout, cold starts included.
        Reconnects++;
        // A stream that never came up gives up after 3 tries; one that was live gets 20 retries.
        if (_everConnected ? _failuresInARow > 20 : _failuresInARow >= 3)
        {
            lock (_stateLock) { State = StreamState.Failed; Error = reason; }
            _wanted = false;
            // Runs on the monitor's thread-pool thread, not the caller's.
            GaveUp?.Invoke();
            return;
        }

        lock (_stateLock) { State = StreamState.Reconnecting; Error = reason; }
        // A drop while live steps the auto quality down one rung for the reconnect.
        if (cfg.AutoQuality && sawFrame && _autoRung < AutoRungs - 1)
        {
            // The rung only rises when this process had actually sent frames, so failed cold
            // starts never lower quality.
            _autoRung++;
            var (w, h, kbps) = EffectiveOutput(cfg, _cameraMode);
            Log($"[auto quality] dropped while live — stepping down to {w}x{h} @ {kbps}k for the reconnect");
        }
        // Once connected the wait is 2 + failures seconds, capped at 15 (3 s after the first drop,
        // 15 s from the 13th on); before that it is a flat 3 s. The uncancellable delay always
        // runs its full length.
        await Task.Delay(TimeSpan.FromSeconds(_everConnected ? Math.Min(2 + _failuresInARow, 15) : 3),
                         CancellationToken.None);
        // Re-check `_wanted` and the token AFTER the sleep: a Stop() that landed during the backoff
        // would otherwise be silently undone by the relaunch below, or, followed by a Start, get a
        // second process launched into the new run.
        if (ct.IsCancellationRequested || !_wanted || _cfg is null) return;

        // Located again before each relaunch, because the binary can disappear during a long
        // outage.
        var ffmpeg = FFmpegLocator.Find();
        if (ffmpeg == null)
        {
            lock (_stateLock)
            {
                State = StreamState.Failed;
                Error = "FFmpeg is no longer available.";
            }
            return;
        }

        // Relaunches with the current config and token, which Stop cancels to end the chain.
        Launch(ffmpeg, _cfg, _cts!.Token);
    }

    /// <summary>
    /// Matches case-sensitive fragments such as "rror" and "ailed", which catch both "Error" and
    /// "error", "Failed" and "failed".
    /// </summary>
    private static bool LooksLikeError(string line)
    {
        // "Conversion failed!" is ffmpeg's summary after the specific error it already said;
        // "video:…" is the end-of-run totals line. Neither tells the user anything.
        if (line.StartsWith("Conversion failed", StringComparison.Ordinal)) return false;
        if (line.StartsWith("video:", StringComparison.Ordinal)) return false;

        return line.Contains("rror", StringComparison.Ordinal)
            || line.Contains("ailed", StringComparison.Ordinal)
            || line.Contains("refused", StringComparison.OrdinalIgnoreCase)
            || line.Contains("timed out", StringComparison.OrdinalIgnoreCase)
            || line.Contains("Broken pipe", StringComparison.Ordinal)
            || line.Contains("Could not", StringComparison.Ordinal)
            || line.Contains("Cannot", StringComparison.Ordinal)
            || line.Contains("Unable", StringComparison.Ordinal)
            || line.Contains("Invalid", StringComparison.Ordinal)
            || line.Contains("not found", StringComparison.OrdinalIgnoreCase)
            || line.Contains("Server returned", StringComparison.Ordinal)
            || line.Contains("Permission denied", StringComparison.Ordinal);
    }

    /// <summary>
    /// Camera patterns are tested before network ones, and anything unmatched returns the raw
    /// detail line, or a generic message when it is empty.
    /// </summary>
    private static string Describe(string detail, VideoStreamStartConfig cfg, bool wasConnected)
    {
        // With several targets it cannot tell which one failed, so a generic name is used.
        var target = cfg.Targets.Count == 1 ? PlatformName(cfg.Targets[0].Url) : "the streaming servers";
        var tail = detail.Length > 0 ? " (" + detail + ")" : "";

        // dshow says this when something else already has the card.
        if (detail.Contains("video=", StringComparison.Ordinal)
            || detail.Contains("Could not run graph", StringComparison.Ordinal)
            || detail.Contains("dshow", StringComparison.Ordinal))
            return "Couldn't open the camera — another app may be using it." + tail;

        // The wording depends on wasConnected: a drop suggests a network loss, while a failure
        // that never connected points at the key or the platform setup.
        if (detail.Contains("rtmp", StringComparison.OrdinalIgnoreCase)
            || detail.Contains("tls", StringComparison.OrdinalIgnoreCase)
            || detail.Contains("Connection", StringComparison.Ordinal)
            || detail.Contains("I/O error", StringComparison.Ordinal)
            || detail.Contains("Server returned", StringComparison.Ordinal)
            || detail.Contains("Broken pipe", StringComparison.Ordinal)
            || detail.Contains("Error opening output", StringComparison.Ordinal)
            || detail.Contains("timed out", StringComparison.OrdinalIgnoreCase)
            || detail.Contains("Error writing trailer", StringComparison.Ordinal)
            || detail.Contains("av_interleaved_write_frame", StringComparison.Ordinal))
        {
            return wasConnected
                ? $"Lost the connection to {target}." + tail
                : $"Couldn't connect to {target}. Check the stream key and that the live "
                + "stream is set up there." + tail;
        }

        return detail.Length > 0 ? detail : "FFmpeg exited unexpectedly.";
    }

    private static string PlatformName(string url) =>
        url.Contains("youtube", StringComparison.OrdinalIgnoreCase) ? "YouTube"
        : url.Contains("facebook", StringComparison.OrdinalIgnoreCase) ? "Facebook"
        : "the RTMP server";

    /// <summary>
    /// The command line and FFmpeg's output (which echoes the URLs) go into the log, so the stream
    /// keys are masked out of them.
    /// </summary>
    private static string MaskKeys(string arg, VideoStreamStartConfig cfg) =>
        cfg.Targets.Aggregate(arg, (s, t) => string.IsNullOrEmpty(t.StreamKey) ? s : s.Replace(t.StreamKey, "***"));

    /// <summary>
    /// Truncates any earlier log and creates the data folder if needed; on failure _log is null and
    /// Log writes nothing.
    /// </summary>
    private void OpenLog()
    {
        lock (_logLock)
        {
            try
            {
                _log?.Dispose();
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                _log = new StreamWriter(LogPath, append: false, Encoding.UTF8) { AutoFlush = true };
            }
            catch { _log = null; /* logging is best-effort; the stream mustn't depend on it */ }
        }
    }

    private StreamWriter? _log;
    /// <summary>
    /// Lines are stamped with local wall-clock time, and the lock keeps lines from the monitor and
    /// the caller from interleaving.
    /// </summary>
    private void Log(string line)
    {
        lock (_logLock)
        {
            try { _log?.WriteLine($"{DateTime.Now:HH:mm:ss} {line}"); }
            catch { }
        }
    }

    /// <summary>
    /// Takes and clears _proc first, so a second call does nothing; closing stdin makes a pending
    /// audio write fail before the whole process tree is killed.
    /// </summary>
    private void KillProcess()
    {
        var p = _proc;
        _proc = null;
        if (p == null) return;
        try
        {
            if (!p.HasExited)
            {
                p.StandardInput.Close();
                p.Kill(entireProcessTree: true);
            }
        }
        catch { }
        // Disposes the handle even when closing or killing threw.
        p.Dispose();
    }

    /// <summary>
    /// Stop runs first so its final log line is written before the writer is closed.
    /// </summary>
    public void Dispose()
    {
        Stop();
        lock (_logLock) { try { _log?.Dispose(); } catch { } _log = null; }
    }
}
