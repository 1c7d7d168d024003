/*
 * The streaming uplink: StreamClient against a listener on 127.0.0.1 that plays an Icecast 2 or
 * Shoutcast v1 server (handshakes, refusals and retries, a dropped connection, the title push),
 * and the TeeOutputStream that feeds both the server and the recording file.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using RadioEncoder.Core.Streaming;

namespace RadioEncoder.Core.Tests;

public class StreamingTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);

    private static TcpListener Listen()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        return l;
    }

    private static StreamConfig Config(TcpListener l, StreamProtocol protocol) => new()
    {
        Host = "127.0.0.1", Port = ((IPEndPoint)l.LocalEndpoint).Port, Mount = "/live",
        Username = "source", Password = "hack me", BitrateKbps = 128, Name = "Night Shift",
        Genre = "Live", Url = "http://radio.test/", Description = "Late show", IsPublic = true,
        Protocol = protocol,
    };

    private static async Task<NetworkStream> AcceptAsync(TcpListener l) =>
        (await l.AcceptTcpClientAsync().WaitAsync(Wait)).GetStream();

    /// <summary>Reads byte by byte up to and including the terminator, so nothing after it is consumed.</summary>
    private static async Task<string> ReadUntilAsync(NetworkStream s, string terminator)
    {
        var sb = new StringBuilder();
        var one = new byte[1];
        while (!sb.ToString().EndsWith(terminator))
        {
            if (await s.ReadAsync(one).AsTask().WaitAsync(Wait) == 0) break;
            sb.Append((char)one[0]);
        }
        return sb.ToString();
    }

    private static async Task<byte[]> ReadBytesAsync(NetworkStream s, int count)
    {
        var buf = new byte[count];
        await s.ReadExactlyAsync(buf).AsTask().WaitAsync(Wait);
        return buf;
    }

    private static async Task UntilAsync(Func<bool> condition)
    {
        var end = DateTime.UtcNow + Wait;
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < end, "condition not met in time");
            await Task.Delay(20);
        }
    }

    private static Task AnswerAsync(NetworkStream s, string reply) => s.WriteAsync(Encoding.ASCII.GetBytes(reply)).AsTask();

    [Fact]
    public async Task Icecast_source_goes_live_and_the_encoders_mp3_reaches_the_server()
    {
        using var server = new DisposableListener(Listen());
        var tee = new TeeOutputStream();
        using var client = new StreamClient(tee);
        var path = Path.Combine(TestData.NewDir(), "aircheck.mp3");
        using var file = File.Create(path);
        tee.SetFileTarget(file);
        client.Start(Config(server.L, StreamProtocol.Icecast));

        var s = await AcceptAsync(server.L);
        string head = await ReadUntilAsync(s, "\r\n\r\n");
        Assert.StartsWith("SOURCE /live HTTP/1.0\r\n", head);
        Assert.Contains("Authorization: Basic " + Convert.ToBase64String("source:hack me"u8) + "\r\n", head);
        Assert.Contains("ice-name: Night Shift\r\n", head);
        Assert.Contains("ice-public: 1\r\n", head);
        Assert.Contains("ice-audio-info: ice-bitrate=128;", head);
        await AnswerAsync(s, "HTTP/1.0 200 OK\r\n\r\n");
        await UntilAsync(() => client.State == StreamState.Live);

        var pcm = new byte[22050 * 4];
        for (int i = 0; i < 22050; i++)
        {
            short v = (short)(Math.Sin(2 * Math.PI * 440 * i / 44100.0) * 12000);
            BitConverter.TryWriteBytes(pcm.AsSpan(i * 4), v);
            BitConverter.TryWriteBytes(pcm.AsSpan(i * 4 + 2), v);
        }
        using (var encoder = new Mp3Encoder(tee, 44100, 2, 128)) encoder.EncodePcm16(pcm, pcm.Length);
        tee.SetFileTarget(null);
        file.Dispose();

        // The server gets exactly the frames the recording got, and BytesSent counts them.
        var mp3 = File.ReadAllBytes(path);
        Assert.True(mp3.Length > 4000 && mp3[0] == 0xFF);
        Assert.Equal(mp3, await ReadBytesAsync(s, mp3.Length));
        Assert.Equal(mp3.Length, client.BytesSent);
        // The watcher reads the kernel's counters: an idle loopback link is all bars.
        await UntilAsync(() => client.Health.Level == SignalLevel.Excellent && client.Health.Bars == 4);
    }

    [Fact]
    public async Task Shoutcast_v1_sends_the_password_then_after_OK2_the_icy_block_then_audio()
    {
        using var server = new DisposableListener(Listen());
        var tee = new TeeOutputStream();
        using var client = new StreamClient(tee);
        client.Start(Config(server.L, StreamProtocol.ShoutcastV1));

        var s = await AcceptAsync(server.L);
        Assert.Equal("hack me\r\n", await ReadUntilAsync(s, "\n"));
        await AnswerAsync(s, "OK2\r\nicy-caps:11\r\n\r\n");
        string icy = await ReadUntilAsync(s, "\r\n\r\n");
        Assert.Contains("icy-name:Night Shift\r\n", icy);
        Assert.Contains("icy-pub:1\r\n", icy);
        Assert.Contains("icy-br:128\r\n", icy);
        await UntilAsync(() => client.State == StreamState.Live);

        tee.Write([0xFF, 0xFB, 0x90, 0x64]);
        Assert.Equal([0xFF, 0xFB, 0x90, 0x64], await ReadBytesAsync(s, 4));
        Assert.Equal(4, client.BytesSent);
    }

    [Fact]
    public async Task Refusals_a_401_fails_the_run_while_a_busy_mount_and_a_mute_server_are_retried()
    {
        using var server = new DisposableListener(Listen());
        using var client = new StreamClient(new TeeOutputStream());
        var cfg = Config(server.L, StreamProtocol.Icecast);

        client.Start(cfg);
        var s = await AcceptAsync(server.L);
        await ReadUntilAsync(s, "\r\n\r\n");
        await AnswerAsync(s, "HTTP/1.0 401 Unauthorized\r\n\r\n");
        await UntilAsync(() => client.State == StreamState.Failed);
        Assert.Equal("Server rejected the username or password", client.Error);

        client.Start(cfg);
        s = await AcceptAsync(server.L);
        await ReadUntilAsync(s, "\r\n\r\n");
        await AnswerAsync(s, "HTTP/1.0 403 Mountpoint in use\r\n\r\n");

        // The redial comes after the backoff; this server hangs up without a word.
        s = await AcceptAsync(server.L);
        Assert.Equal(StreamState.Reconnecting, client.State);
        Assert.Contains("previous session", client.Error);
        await ReadUntilAsync(s, "\r\n\r\n");
        s.Socket.Close();

        s = await AcceptAsync(server.L);
        Assert.Equal("No answer from the server", client.Error);
        await ReadUntilAsync(s, "\r\n\r\n");
        await AnswerAsync(s, "HTTP/1.0 200 OK\r\n\r\n");
        await UntilAsync(() => client.State == StreamState.Live);
        Assert.Equal(1, client.Reconnects);
        Assert.Equal("", client.Error);
    }

    [Fact]
    public async Task A_live_connection_the_server_drops_is_redialled_and_the_count_carries_on()
    {
        using var server = new DisposableListener(Listen());
        var tee = new TeeOutputStream();
        using var client = new StreamClient(tee);
        var states = new ConcurrentQueue<StreamState>();
        client.StateChanged += () => states.Enqueue(client.State);
        var cfg = Config(server.L, StreamProtocol.Icecast);
        client.Start(cfg);

        var s = await AcceptAsync(server.L);
        await ReadUntilAsync(s, "\r\n\r\n");
        await AnswerAsync(s, "HTTP/1.0 200 OK\r\n\r\n");
        await UntilAsync(() => client.State == StreamState.Live);

        // The encoder keeps writing, as the worker does, while the server goes away.
        using var stop = new CancellationTokenSource();
        var writer = Task.Run(async () =>
        {
            var frame = new byte[418];
            while (!stop.IsCancellationRequested) { tee.Write(frame); await Task.Delay(20); }
        });
        await UntilAsync(() => client.BytesSent >= 418 * 5);
        s.Socket.LingerState = new LingerOption(true, 0);
        s.Socket.Close();
        long before = client.BytesSent;

        s = await AcceptAsync(server.L);
        await ReadUntilAsync(s, "\r\n\r\n");
        await AnswerAsync(s, "HTTP/1.0 200 OK\r\n\r\n");
        await UntilAsync(() => client.State == StreamState.Live && client.BytesSent > before);
        stop.Cancel();
        await writer;

        Assert.Equal([StreamState.Connecting, StreamState.Live, StreamState.Reconnecting, StreamState.Live], states);
        Assert.Equal(1, client.Reconnects);
        // A new broadcast counts from 0 again.
        client.Start(cfg);
        Assert.Equal(0, client.BytesSent);
    }

    [Fact]
    public void Tee_copies_every_write_to_the_file_and_drops_a_failing_network_target_alone()
    {
        var tee = new TeeOutputStream();
        var failures = new List<string>();
        tee.TargetFailed += failures.Add;
        var path = Path.Combine(TestData.NewDir(), "aircheck.mp3");
        var net = new MemoryStream();
        using (var file = File.Create(path))
        {
            tee.SetFileTarget(file);
            tee.SetNetworkTarget(net);
            tee.Write([1, 2, 3]);
            net.Dispose();
            tee.Write([4, 5]);
            tee.Write([6]);
            tee.SetFileTarget(null);
            tee.Write([7]);
        }
        Assert.Equal([1, 2, 3, 4, 5, 6], File.ReadAllBytes(path));
        Assert.Equal(["network"], failures);
        Assert.Equal(3, tee.NetworkBytesWritten);
    }

    [Fact]
    public async Task UpdateMetadata_sends_the_admin_request_with_the_escaped_title()
    {
        using var server = new DisposableListener(Listen());
        var push = StreamClient.UpdateMetadataAsync(Config(server.L, StreamProtocol.Icecast), "Café & Co\nNews");

        var s = await AcceptAsync(server.L);
        string req = await ReadUntilAsync(s, "\r\n\r\n");
        await AnswerAsync(s, "HTTP/1.0 200 OK\r\n\r\n");
        Assert.True(await push.WaitAsync(Wait));
        Assert.StartsWith("GET /admin/metadata?mode=updinfo&mount=%2Flive&charset=UTF-8&song=Caf%C3%A9%20%26%20Co%20News HTTP/1.0\r\n", req);
        Assert.Contains("Authorization: Basic " + Convert.ToBase64String("source:hack me"u8) + "\r\n", req);
    }

    private sealed class DisposableListener(TcpListener l) : IDisposable
    {
        public TcpListener L { get; } = l;
        public void Dispose() => L.Stop();
    }
}
