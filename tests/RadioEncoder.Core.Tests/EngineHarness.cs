/*
 * Builds Engine as the program does (settings, playlists, history, sweepers and scenes loaded from
 * a test folder, Init on the stand-in devices) and ticks it as the program's timers do: Engine.Poll
 * every 200 ms, each time after the meter timer's Meters.Poll, which the dead-air guardian and the
 * advisor read. Also makes WAV, MP3 and tagged files, and plays an Icecast server on 127.0.0.1
 * that accepts the source, reads the audio, can drop it, and records the admin requests it
 * receives. Every Engine test runs in the "Engine" collection, alone, because Engine uses
 * process-wide things (the stand-in's WAV variables, the active-playlist file in AppPaths.DataDir,
 * SecureStore).
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using RadioEncoder.Core.Data;
using RadioEncoder.Core.Models;
using RadioEncoder.Core.Streaming;

namespace RadioEncoder.Core.Tests;

/// <summary>Engine tests run one after another and never beside another test class.</summary>
[CollectionDefinition("Engine", DisableParallelization = true)]
public class EngineCollection { }

/// <summary>An Engine built and started as AppContainer does, on files in a fresh folder.</summary>
internal sealed class EngineHarness : IDisposable
{
    public string Dir { get; } = TestData.NewDir();
    public AppSettings Settings { get; }
    public PlaylistLibrary Library { get; }
    public BroadcastHistory History { get; }
    public SweeperLibrary Sweepers { get; }
    public SceneLibrary Scenes { get; }
    public Engine Engine { get; }

    /// <param name="configure">Changes settings after Load and before Init (they are saved, as a user's would be).</param>
    /// <param name="micWav">WAV the stand-in microphone loops; silence when null.</param>
    /// <param name="systemWav">WAV the stand-in system-audio capture loops; silence when null.</param>
    public EngineHarness(Action<AppSettings>? configure = null, string? micWav = null, string? systemWav = null)
    {
        // The stand-in reads these when a device opens (Init, Restart, system audio on), so they
        // stay set for the engine's life; the Engine collection runs alone, so no one else sees them.
        Environment.SetEnvironmentVariable("RADIOENCODER_MIC_WAV", micWav);
        Environment.SetEnvironmentVariable("RADIOENCODER_SYSTEM_WAV", systemWav);
        Settings = new AppSettings(Path.Combine(Dir, "settings.json"));
        Library = new PlaylistLibrary(Path.Combine(Dir, "playlists.json"));
        History = new BroadcastHistory(Path.Combine(Dir, "history.json"));
        Sweepers = new SweeperLibrary(Path.Combine(Dir, "sweepers.json"));
        Scenes = new SceneLibrary(Path.Combine(Dir, "scenes.json"));
        Settings.Load();
        Library.Load();
        Scenes.Load();
        Sweepers.Load();
        History.Load();
        configure?.Invoke(Settings);
        Engine = new Engine(Settings, Library, History, Sweepers, Scenes);
        Engine.Init();
    }

    /// <summary>One tick of the program's timers: the meter timer's Meters.Poll, then Engine.Poll.</summary>
    public void Tick()
    {
        Engine.Meters.Poll();
        Engine.Poll();
    }

    /// <summary>Ticks every 200 ms on this thread, as the program's poll timer does, until the condition holds.</summary>
    public void PollUntil(Func<bool> cond, string what, double seconds = 30)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            Tick();
            if (cond()) return;
            Assert.True(DateTime.UtcNow < until, "Timed out waiting for " + what);
            Thread.Sleep(200);
        }
    }

    /// <summary>Ticks every 200 ms for the given time.</summary>
    public void PollFor(double seconds)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < until) { Tick(); Thread.Sleep(200); }
    }

    /// <summary>Goes live on the fake server and polls until the stream is live.</summary>
    public void GoLive(FakeIcecast server)
    {
        Assert.Null(Engine.GoLive(StationFor(server)));
        PollUntil(() => Engine.IsLive, "going live");
    }

    /// <summary>A manual station pointing at the fake server (password "hack me").</summary>
    public static Station StationFor(FakeIcecast server, string? password = "hack me") =>
        Station.CreateManual("Night Shift", new StreamConnection
        {
            Host = "127.0.0.1", Port = server.Port, Mount = "/live", Username = "source", Password = password,
        });

    public void Dispose()
    {
        Engine.Shutdown();
        Environment.SetEnvironmentVariable("RADIOENCODER_MIC_WAV", null);
        Environment.SetEnvironmentVariable("RADIOENCODER_SYSTEM_WAV", null);
    }
}

/// <summary>Test audio files.</summary>
internal static class TestAudio
{
    /// <summary>A 44.1 kHz mono WAV of a tone at the given level (0 gives silence).</summary>
    public static string Tone(string dir, string name, double seconds, float level = 0.3f, float step = 0.06f) =>
        Wav.Write(dir, name, 44100, seconds, i => level * MathF.Sin(i * step));

    /// <summary>A 44.1 kHz stereo MP3 of a tone, encoded by the Core's own encoder.</summary>
    public static string Mp3(string dir, string name, double seconds)
    {
        var path = Path.Combine(dir, name + ".mp3");
        int frames = (int)(seconds * 44100);
        var pcm = new byte[frames * 4];
        for (int i = 0; i < frames; i++)
        {
            short v = (short)(Math.Sin(2 * Math.PI * 440 * i / 44100.0) * 9000);
            BitConverter.TryWriteBytes(pcm.AsSpan(i * 4), v);
            BitConverter.TryWriteBytes(pcm.AsSpan(i * 4 + 2), v);
        }
        using (var f = File.Create(path))
        using (var enc = new Mp3Encoder(f, 44100, 2, 128))
            enc.EncodePcm16(pcm, pcm.Length);
        return path;
    }

    /// <summary>A copy of a WAV or MP3 file tagged with title and artist by FFmpeg's -metadata; returns its path.</summary>
    public static string Tag(string path, string title, string artist)
    {
        var tagged = Path.Combine(Path.GetDirectoryName(path)!, "tagged-" + Path.GetFileName(path));
        TestData.Ffmpeg("-i", path, "-c", "copy", "-metadata", "title=" + title, "-metadata", "artist=" + artist, tagged);
        return tagged;
    }
}

/// <summary>
/// An Icecast server on 127.0.0.1: answers each SOURCE with <see cref="SourceReply"/> and reads
/// the audio that follows, answers admin requests with 200 and records them.
/// </summary>
internal sealed class FakeIcecast : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource _cts = new();
    private volatile Socket? _source;
    private long _audioBytes;

    public FakeIcecast()
    {
        _listener.Start();
        _ = Task.Run(AcceptLoopAsync);
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
    /// <summary>Status line sent to the next SOURCE requests.</summary>
    public string SourceReply { get; set; } = "HTTP/1.0 200 OK";
    /// <summary>Every SOURCE request's head, in order.</summary>
    public ConcurrentQueue<string> SourceRequests { get; } = new();
    /// <summary>The request line of every other request (admin/metadata), in order.</summary>
    public ConcurrentQueue<string> AdminRequests { get; } = new();
    /// <summary>Audio bytes read from sources so far.</summary>
    public long AudioBytes => Interlocked.Read(ref _audioBytes);

    /// <summary>Resets the live source connection.</summary>
    public void Drop()
    {
        var s = _source;
        if (s is null) return;
        s.LingerState = new LingerOption(true, 0);
        s.Close();
    }

    private async Task AcceptLoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(_cts.Token); }
            catch { return; }
            _ = Task.Run(() => ServeAsync(client));
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using var _ = client;
        try
        {
            var s = client.GetStream();
            var head = new StringBuilder();
            var one = new byte[1];
            while (!head.ToString().EndsWith("\r\n\r\n"))
            {
                if (await s.ReadAsync(one, _cts.Token) == 0) return;
                head.Append((char)one[0]);
            }
            var text = head.ToString();
            if (!text.StartsWith("SOURCE "))
            {
                AdminRequests.Enqueue(text[..text.IndexOf('\r')]);
                await s.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\n\r\n"), _cts.Token);
                return;
            }
            SourceRequests.Enqueue(text);
            var reply = SourceReply;
            await s.WriteAsync(Encoding.ASCII.GetBytes(reply + "\r\n\r\n"), _cts.Token);
            if (!reply.Contains(" 200 ")) return;
            _source = client.Client;
            var buf = new byte[8192];
            int n;
            while ((n = await s.ReadAsync(buf, _cts.Token)) > 0)
                Interlocked.Add(ref _audioBytes, n);
        }
        catch { /* dropped or shut down */ }
    }

    public void Dispose()
    {
        _cts.Cancel();
        _listener.Stop();
        try { _source?.Close(); } catch { }
    }
}
