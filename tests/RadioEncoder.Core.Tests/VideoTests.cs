/*
 * The video stream through real FFmpeg: a banner with mono program audio to a local RTMP receiver
 * after a start stopped in its reconnect wait, a target that refuses, Start's checks, two targets
 * through the tee muxer, and the camera helpers through the camera stand-in (stubs/ffmpeg).
 */
using System.Diagnostics;
using System.Text;
using RadioEncoder.Core.Audio;
using RadioEncoder.Core.Data;
using RadioEncoder.Core.Streaming;
using RadioEncoder.Core.Video;

namespace RadioEncoder.Core.Tests;

public class VideoTests
{
    private const string StandInCamera = "Stand-in Camera (FFmpeg testsrc)";

    [Fact]
    public void Banner_and_program_audio_reach_an_rtmp_receiver_then_Stop_returns_to_idle()
    {
        using var receiver = new RtmpReceiver("key");
        using var audio = new ProgramAudio(channels: 1);
        using var streamer = new VideoStreamer(audio.Ring, 44100, 1);
        // A start stopped while it waits to reconnect to a refusing target launches nothing later.
        var refusing = new VideoStreamTarget { Url = $"rtmp://127.0.0.1:{TestData.FreePort()}/live", StreamKey = "key" };
        Assert.Null(streamer.Start(Banner(refusing)));
        TestData.WaitFor(() => streamer.State == StreamState.Reconnecting, "a reconnect", 60);
        streamer.Stop();
        Assert.Null(streamer.Start(Banner(receiver.Target)));

        TestData.WaitFor(() => streamer.State == StreamState.Live, "live", 90);
        Assert.NotNull(streamer.LiveSinceUtc);
        TestData.WaitFor(() => receiver.Got("Video: h264") && receiver.Got("Audio: aac"), "the receiver", 60);
        Assert.True(receiver.Got("Hz, mono"));
        Thread.Sleep(3000);
        Assert.Equal((StreamState.Live, 0), (streamer.State, streamer.Reconnects));

        streamer.Stop();
        Assert.Equal(StreamState.Idle, streamer.State);
        Assert.Null(streamer.LiveSinceUtc);
    }

    [Fact]
    public void A_refusing_target_is_retried_then_fails_with_a_readable_error()
    {
        using var audio = new ProgramAudio();
        using var streamer = new VideoStreamer(audio.Ring, 44100, 2);
        var gaveUp = 0;
        streamer.GaveUp = () => Interlocked.Increment(ref gaveUp);
        // Nothing listens on a port just released, so each connection is refused.
        var target = new VideoStreamTarget { Url = $"rtmp://127.0.0.1:{TestData.FreePort()}/live", StreamKey = "key" };
        Assert.Null(streamer.Start(Banner(target)));

        TestData.WaitFor(() => streamer.State == StreamState.Reconnecting, "a reconnect", 60);
        Assert.Equal(1, streamer.Reconnects);
        TestData.WaitFor(() => streamer.State == StreamState.Failed, "the streamer to give up", 90);
        Assert.Equal(3, streamer.Reconnects);
        Assert.StartsWith("Couldn't connect to the RTMP server.", streamer.Error);
        TestData.WaitFor(() => gaveUp == 1, "GaveUp", 10);
    }

    [Fact]
    public void Start_refuses_without_key_camera_banner_or_ffmpeg()
    {
        using var streamer = new VideoStreamer(new FloatRingBuffer(2, 44100), 44100, 2);
        var target = new VideoStreamTarget { Url = "rtmp://127.0.0.1/live", StreamKey = "key" };
        VideoStreamStartConfig Config(VideoSourceKind source, string key = "key", string banner = "") => new()
        {
            Source = source, BannerPath = banner, Width = 1280, Height = 720, VideoKbps = 2500,
            Targets = [new VideoStreamTarget { Url = target.Url, StreamKey = key }],
        };

        Assert.Equal("Enter a stream key first.", streamer.Start(Config(VideoSourceKind.Banner, key: " ")));
        Assert.Equal("Choose a camera first.", streamer.Start(Config(VideoSourceKind.Camera)));
        Assert.Equal("Choose a banner image first.",
            streamer.Start(Config(VideoSourceKind.Banner, banner: Path.Combine(TestData.NewDir(), "none.png"))));

        var banner = Banner(target);
        var path = Environment.GetEnvironmentVariable("PATH");
        string? error;
        try
        {
            Environment.SetEnvironmentVariable("PATH", TestData.NewDir());
            error = streamer.Start(banner);
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
        Assert.StartsWith("FFmpeg wasn't found.", error);
        Assert.Equal(StreamState.Idle, streamer.State);
    }

    [Fact]
    public void Two_targets_go_through_the_tee_muxer_and_the_keys_stay_out_of_the_log()
    {
        using var first = new RtmpReceiver("secretkey1");
        using var second = new RtmpReceiver("secretkey2");
        using var audio = new ProgramAudio();
        using var streamer = new VideoStreamer(audio.Ring, 44100, 2);
        var cfg = Banner(first.Target);
        cfg.Targets.Add(second.Target);
        Assert.Null(streamer.Start(cfg));

        TestData.WaitFor(() => streamer.State == StreamState.Live, "live", 90);
        TestData.WaitFor(() => first.Got("Video: h264") && second.Got("Video: h264"), "both receivers", 60);
        streamer.Stop();

        using var log = new StreamReader(new FileStream(VideoStreamer.LogPath, FileMode.Open,
            FileAccess.Read, FileShare.ReadWrite));
        var text = log.ReadToEnd();
        Assert.Contains("-f tee", text);
        Assert.DoesNotContain("secretkey", text);
    }

    [Fact]
    public void The_stand_in_camera_is_listed_gets_a_mode_and_previews_jpeg_frames()
    {
        var ffmpeg = StubFfmpeg();
        Assert.Equal([StandInCamera], CameraDevices.List(ffmpeg));
        Assert.Equal(new CameraMode(1280, 720, 30, "mjpeg", false), CameraDevices.BestMode(ffmpeg, StandInCamera, 1920, 1080));
        Assert.Null(CameraDevices.BestMode(ffmpeg, "No Such Camera", 1280, 720));
        Assert.Null(CameraPreview.Start(Path.Combine(TestData.NewDir(), "ffmpeg"), StandInCamera, (_, _) => { }));

        var frames = 0;
        object? sender = null;
        byte[]? frame = null;
        var preview = CameraPreview.Start(ffmpeg, StandInCamera, (s, f) => { sender = s; frame = f; Interlocked.Increment(ref frames); });
        Assert.NotNull(preview);
        try
        {
            TestData.WaitFor(() => frames >= 3, "three frames", 60);
            Assert.Same(preview, sender);
            Assert.Equal([0xFF, 0xD8], frame![..2]);
            Assert.Equal([0xFF, 0xD9], frame[^2..]);
            Assert.False(preview.HasEnded);
        }
        finally { preview.Stop(); }
        TestData.WaitFor(() => preview.HasEnded, "the preview to end", 30);
    }

    // ----- helpers -----

    /// <summary>A banner run to the target, with a small PNG made by FFmpeg.</summary>
    private static VideoStreamStartConfig Banner(VideoStreamTarget target)
    {
        return new VideoStreamStartConfig
        {
            Source = VideoSourceKind.Banner, BannerPath = TestData.BannerPng(), Width = 640, Height = 360, VideoKbps = 800,
            Targets = [target],
        };
    }

    private static string StubFfmpeg()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            var stub = Path.Combine(dir.FullName, "stubs", "ffmpeg", "ffmpeg");
            if (File.Exists(stub)) return stub;
        }
        throw new FileNotFoundException("stubs/ffmpeg/ffmpeg");
    }

    /// <summary>A second FFmpeg listening as an RTMP server on loopback, keeping what it prints.</summary>
    /// <summary>A 440 Hz tone written into the program audio ring in real time.</summary>
    private sealed class ProgramAudio : IDisposable
    {
        private readonly CancellationTokenSource _cts = new();

        public ProgramAudio(int channels = 2)
        {
            Ring = new(channels, 44100 * 2);
            _ = Task.Run(async () =>
            {
                var block = new float[2205 * channels];
                var n = 0L;
                while (!_cts.IsCancellationRequested)
                {
                    for (var i = 0; i < block.Length; i++)
                        block[i] = (float)Math.Sin(2 * Math.PI * 440 * (n + i / channels) / 44100) * 0.3f;
                    n += 2205;
                    Ring.Write(block);
                    await Task.Delay(50);
                }
            });
        }

        public FloatRingBuffer Ring { get; }

        public void Dispose() => _cts.Cancel();
    }
}

/// <summary>A second FFmpeg listening as an RTMP server on loopback for one stream key.</summary>
internal sealed class RtmpReceiver : IDisposable
{
    private readonly Process _proc;
    private readonly StringBuilder _err = new();

    public RtmpReceiver(string key)
    {
        var port = TestData.FreePort();
        Target = new VideoStreamTarget { Url = $"rtmp://127.0.0.1:{port}/live", StreamKey = key };
        var psi = new ProcessStartInfo("ffmpeg", ["-hide_banner", "-nostdin", "-listen", "1", "-f", "flv",
            "-i", Target.FullUrl, "-c", "copy", "-f", "null", "-"]) { RedirectStandardError = true };
        _proc = Process.Start(psi)!;
        _proc.ErrorDataReceived += (_, e) => { lock (_err) _err.AppendLine(e.Data); };
        _proc.BeginErrorReadLine();
        Thread.Sleep(1000);   // a head start to listen; the streamer retries a refused start anyway
    }

    public VideoStreamTarget Target { get; }

    public bool Got(string text) { lock (_err) return _err.ToString().Contains(text); }

    public void Dispose()
    {
        try { _proc.Kill(); } catch { }
        _proc.Dispose();
    }
}
