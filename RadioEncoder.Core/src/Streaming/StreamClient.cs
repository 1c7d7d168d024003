/*
 * Keeps one source connection to a streaming server alive for as long as a Start run lasts. Start
 * launches a background loop that connects over TCP and performs either the Icecast SOURCE request
 * or the Shoutcast v1 password exchange. It then gives the socket's stream to the shared
 * TeeOutputStream so encoded audio flows to the server. While live, a watcher for that one
 * connection samples the kernel's TCP counters every second to publish Health and to close the
 * socket on a stall or lost network. Every path that ends a connection completes the current
 * _socketDown, which wakes the loop to pause and reconnect.
 */
using System.Net.Sockets;
using System.Text;

namespace RadioEncoder.Core.Streaming;

/// <summary>Live view of how healthy the uplink is — bars, round trip, and how much audio is queued to send.</summary>
public sealed record StreamHealth(SignalLevel Level, int Bars, int RttMs, double BacklogSeconds)
{
    /// <summary>
    /// Published whenever no connection is being watched: at startup, after Stop, and after each
    /// dropped connection.
    /// </summary>
    public static readonly StreamHealth None = new(SignalLevel.Unknown, 0, 0, 0);
}

/// <summary>
/// Owns the uplink to the radio panel's Icecast. It watches the connection itself, and doesn't wait
/// for the server to tell it something is wrong — if TCP stops acknowledging the audio, the network
/// quietly dies, or the server vanishes, it notices and fights until the stream is back up.
/// </summary>
public sealed class StreamClient : IDisposable
{
    public StreamState State { get; private set; } = StreamState.Idle;
    public string Error { get; private set; } = "";
    /// <summary>
    /// Read from the tee's own network counter rather than counted here.
    /// </summary>
    public long BytesSent => _tee.NetworkBytesWritten;
    /// <summary>
    /// Reset by Start, and incremented for each successful handshake that was not the run's first
    /// attempt.
    /// </summary>
    public int Reconnects { get; private set; }
    /// <summary>
    /// Measured from the run's first successful connection, since reconnects keep _startedAt; reads
    /// 0 whenever the state is not Live.
    /// </summary>
    public double SecondsLive => _startedAt.HasValue && State == StreamState.Live
        ? (DateTimeOffset.Now - _startedAt.Value).TotalSeconds : 0;

    /// <summary>Fires whenever State changes.</summary>
    public event Action? StateChanged;

    private CancellationTokenSource? _runCts;
    private Task? _loopTask;
    private StreamConfig _cfg = null!;
    private DateTimeOffset? _startedAt;
    private readonly TeeOutputStream _tee;
    /// <summary>
    /// Signals that the current connection is finished. It is replaced before every handshake and
    /// completed by a failed tee write, by Stop or by Kill, and the loop waits on it while live.
    /// </summary>
    private TaskCompletionSource _socketDown = new();
    /// <summary>
    /// The connected socket after a successful handshake, null otherwise; watchers compare against
    /// it to learn that a newer connection has replaced theirs.
    /// </summary>
    private TcpClient? _tcp;
    public StreamHealth Health { get; private set; } = StreamHealth.None;

    private const int ConnectTimeoutMs = 10_000;
    private const int StatusReadTimeoutMs = 8_000;
    /// <summary>
    /// Consecutive one-second samples with data in flight and no acknowledgement progress before
    /// the watcher drops the link.
    /// </summary>
    private const int StallSeconds = 8;

    public StreamClient(TeeOutputStream tee)
    {
        // The handler below reads the _socketDown field at the moment it fires, so it completes
        // whichever connection is current, not the one that existed at construction.
        _tee = tee;
        // A failed send to the network target means the socket is already gone — no need to wait out the
        // watchdog's window.
        _tee.TargetFailed += target => { if (target == "network") _socketDown.TrySetResult(); };
    }

    public void Start(StreamConfig cfg)
    {
        // Cancels any previous run and closes its socket before the new config is taken.
        Stop();
        // Connecting at once, so no caller reads the last run's Failed as this run's.
        SetState(StreamState.Connecting);
        _cfg = cfg;
        _runCts = new CancellationTokenSource();
        Reconnects = 0;
        _startedAt = null;
        // The loop copies _cfg when it starts, so a running attempt keeps the config it began
        // with.
        _loopTask = Task.Run(() => RunLoopAsync(_runCts.Token));
    }

    public void Stop()
    {
        _runCts?.Cancel();
        // Order: detach the tee's network target, close the socket, then release the loop's wait
        // on _socketDown.
        _tee.SetNetworkTarget(null);
        _tcp?.Dispose();
        _tcp = null;
        _socketDown.TrySetResult();
        Health = StreamHealth.None;
        // A Failed state is left as is so the reason the run ended stays on screen.
        if (State != StreamState.Failed) SetState(StreamState.Idle);
    }

    /// <summary>
    /// Raises StateChanged only on a real change, on whichever thread calls it, usually the
    /// background loop.
    /// </summary>
    private void SetState(StreamState s) { if (State != s) { State = s; StateChanged?.Invoke(); } }

    private async Task RunLoopAsync(CancellationToken ct)
    {
        var cfg = _cfg;
        // Delay in seconds after a failed handshake: 1, 2, 4, then capped at 5 for every further
        // try.
        int backoff = 1;
        int attempts = 0;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // The first attempt of a run shows Connecting; every later one, including after a
                // live drop, shows Reconnecting.
                SetState(attempts == 0 ? StreamState.Connecting : StreamState.Reconnecting);
                // A fresh completion source for each attempt, so a signal left over from the
                // previous connection can't end the next one at once.
                _socketDown = new TaskCompletionSource();
                var (ok, fatal, reason) = await TryHandshakeAsync(cfg, ct);
                attempts++;
                if (ok)
                {
                    Error = "";
                    // Example: first attempt refused, second accepted; attempts is 2 here, so
                    // Reconnects goes to 1.
                    if (attempts > 1) Reconnects++;
                    // Only the run's first success sets the start time, so SecondsLive spans
                    // reconnects.
                    _startedAt ??= DateTimeOffset.Now;
                    backoff = 1;
                    SetState(StreamState.Live);

                    // Keep an eye on the connection while audio is flowing — don't wait for it to
                    // break on its own, and don't wait for the server to say anything.
                    var tcp = _tcp!;
                    // Captured locally so this watcher keeps checking its own socket and
                    // completion source after the fields have moved on to a later connection.
                    var down = _socketDown;
                    _ = Task.Run(() => WatchHealthAsync(tcp, down, cfg, ct), ct);

                    // Returns when the connection ends by any route; cancellation throws instead
                    // and leaves the loop through the catch below.
                    await _socketDown.Task.WaitAsync(ct);
                    Health = StreamHealth.None;
                    _tcp?.Dispose();
                    _tcp = null;
                    if (ct.IsCancellationRequested) break;
                    // One-second pause before redialing after a live connection ends; backoff is
                    // already back at 1 for any failure that follows.
                    await Task.Delay(TimeSpan.FromSeconds(1), ct);
                    continue;
                }
                // Fatal answers (bad credentials, a refusal, 5xx from Icecast, any refusal line
                // from Shoutcast v1) end the run instead of retrying.
                if (fatal) { Error = reason; SetState(StreamState.Failed); return; }
                Error = reason;
                await Task.Delay(TimeSpan.FromSeconds(backoff), ct);
                backoff = Math.Min(backoff * 2, 5);
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Reads the kernel's own view of the socket once a second — throughput, round trip, bytes queued
    /// un-acknowledged — and turns it into a bar. The moment the server stops acknowledging anything
    /// while there's audio still queued, or the network under the whole thing drops, this calls the
    /// connection dead rather than waiting on a send or a status read that may never come.
    /// </summary>
    private async Task WatchHealthAsync(TcpClient tcp, TaskCompletionSource down, StreamConfig cfg, CancellationToken ct)
    {
        // Bytes per second of audio at the configured bitrate, used to turn queued bytes into
        // seconds: 128 kbps gives 16000; the floor of 1 keeps a zero bitrate from dividing by
        // zero.
        double bytesPerSec = Math.Max(1, cfg.BitrateKbps * 1000.0 / 8.0);
        TcpInfo.Snapshot? last = null;
        ulong lastAcked = 0;
        int stalledFor = 0, offlineFor = 0;
        double rttEma = 0;

        try
        {
            // Ends when the run is canceled, the connection is finished, or _tcp now holds a
            // different connection.
            while (!ct.IsCancellationRequested && !down.Task.IsCompleted && tcp == _tcp)
            {
                await Task.Delay(1000, ct);
                if (down.Task.IsCompleted || tcp != _tcp) break;

                bool networkUp = System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable();
                // Consecutive seconds with no usable network interface; any second with one resets
                // the count.
                offlineFor = networkUp ? 0 : offlineFor + 1;

                TcpInfo.Snapshot? now;
                // A read that throws ends the watch without declaring the link down; a null result
                // is handled below.
                try { now = tcp.Client is { } s ? TcpInfo.TryRead(s) : null; }
                catch { break; }

                if (now is not { } snap)
                {
                    // Unreadable mid-teardown — a little while of that is normal, a lot means dead.
                    Health = new StreamHealth(networkUp ? SignalLevel.Unknown : SignalLevel.NoNetwork, 0, 0, 0);
                    // Counters unreadable while two consecutive seconds were offline is taken as a
                    // dead link.
                    if (offlineFor >= 2) { Kill(tcp, down); break; }
                    continue;
                }

                // Bytes the peer has acknowledged so far; with data in flight and no movement
                // since the last second the stall count grows, and any progress or an empty queue
                // resets it.
                ulong acked = snap.BytesOut - snap.BytesInFlight;
                stalledFor = snap.BytesInFlight > 0 && acked == lastAcked ? stalledFor + 1 : 0;
                lastAcked = acked;

                double rtt = snap.RttUs / 1000.0;
                // Smoothed round trip in ms from the kernel's microsecond value, weighting each
                // new sample 0.3: a smoothed 100 ms and a 300 ms sample give 160 ms.
                rttEma = rttEma == 0 ? rtt : rttEma * 0.7 + rtt * 0.3;
                // Unacknowledged audio in seconds: 32000 bytes in flight at 128 kbps is 2.0 s.
                double backlogSec = snap.BytesInFlight / bytesPerSec;

                // Per-second deltas; the first sample has nothing to compare against, so it
                // reports no retransmits and no new timeout.
                double dOut = last is { } b ? snap.BytesOut - b.BytesOut : 0;
                double dRetrans = last is { } p ? snap.BytesRetrans - p.BytesRetrans : 0;
                double retransPct = dOut > 0 ? dRetrans / dOut : 0;
                bool newTimeout = last is { } l && snap.TimeoutEpisodes > l.TimeoutEpisodes;
                last = snap;

                // Checked worst first: offline, three stalled seconds, then the Poor, Fair and
                // Good thresholds. Example: 150 ms smoothed round trip, 1.5 s backlog and no
                // retransmits lands on Fair, because the backlog exceeds 1 s.
                var level = !networkUp && offlineFor >= 1 ? SignalLevel.NoNetwork
                    : stalledFor >= 3 ? SignalLevel.Stalled
                    : newTimeout || backlogSec > 2 || retransPct > 0.20 ? SignalLevel.Poor
                    : rttEma > 500 || backlogSec > 1 || retransPct > 0.05 ? SignalLevel.Fair
                    : rttEma > 200 || retransPct > 0 ? SignalLevel.Good
                    : SignalLevel.Excellent;

                // Stalled, NoNetwork and Unknown all map to zero bars.
                int bars = level switch
                {
                    SignalLevel.Excellent => 4, SignalLevel.Good => 3,
                    SignalLevel.Fair => 2, SignalLevel.Poor => 1, _ => 0,
                };
                Health = new StreamHealth(level, bars, (int)Math.Round(rttEma), Math.Round(backlogSec, 1));

                // Eight stalled seconds or two offline seconds close the socket, so the loop
                // reconnects instead of waiting on TCP's own timeouts.
                if (stalledFor >= StallSeconds || offlineFor >= 2)
                {
                    Kill(tcp, down);
                    break;
                }
            }
        }
        catch (OperationCanceledException) { }
        catch { }
    }

    private void Kill(TcpClient tcp, TaskCompletionSource down)
    {
        // The message is set before the completion, so it is already in place when the loop wakes;
        // dispose errors are swallowed so the completion still happens.
        Error = "Connection stalled — reconnecting.";
        try { tcp.Dispose(); } catch { }
        down.TrySetResult();
    }

    /// <summary>Connects, completes the source handshake and waits for the server's verdict.</summary>
    private async Task<(bool Ok, bool Fatal, string Reason)> TryHandshakeAsync(StreamConfig cfg, CancellationToken ct)
    {
        TcpClient? tcp = null;
        try
        {
            tcp = new TcpClient();
            using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The connect is bounded by 10 s and by the run token; any failure, timeout included,
            // is reported as unreachable and retried.
            connectCts.CancelAfter(ConnectTimeoutMs);
            await tcp.ConnectAsync(cfg.Host, cfg.Port, connectCts.Token);
        }
        catch (Exception)
        {
            tcp?.Dispose();
            return (false, false, $"Cannot reach {cfg.Host}:{cfg.Port}. Check the server address and port.");
        }
        // Small header and audio writes go out at once instead of being coalesced.
        tcp.NoDelay = true;
        tcp.SendTimeout = ConnectTimeoutMs;
        // Keepalive alone takes minutes to declare a dead peer by default; with these settings, a vanished server
        // surfaces as a send error within tens of seconds even when audio isn't flowing at full rate.
        try
        {
            var s = tcp.Client;
            s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
            // Probes start after 15 s idle, repeat every 5 s and give up after 3 misses, about 30
            // s in all. If any option is rejected, the rest are skipped and the socket proceeds as
            // is.
            s.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, 15);
            s.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveInterval, 5);
            s.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveRetryCount, 3);
        }
        catch { }
        var stream = tcp.GetStream();
        try
        {
            // Both handshakes leave the stream at the point where audio must begin; on a refusal
            // the socket is closed here and the verdict is passed up.
            if (cfg.Protocol == StreamProtocol.ShoutcastV1)
            {
                var hr = await HandshakeV1Async(stream, cfg, ct);
                if (!hr.Ok) { tcp.Dispose(); return (false, hr.Fatal, hr.Reason); }
            }
            else
            {
                var hr = await HandshakeIcecastAsync(stream, cfg, ct);
                if (!hr.Ok) { tcp.Dispose(); return (false, hr.Fatal, hr.Reason); }
            }
        }
        catch (Exception ex)
        {
            tcp.Dispose();
            // Write or read errors during the handshake are always treated as retryable.
            return (false, false, "Connection error: " + ex.Message);
        }

        // Only a completed handshake publishes the socket and routes the tee's audio to it, before
        // the loop reads _tcp.
        _tcp = tcp;
        _tee.SetNetworkTarget(stream);
        return (true, false, "");
    }

    /// <summary>Icecast 2 source-client handshake: SOURCE auth, wait for the 200 verdict, then audio goes straight after the header block.</summary>
    private static async Task<(bool Ok, bool Fatal, string Reason)> HandshakeIcecastAsync(
        NetworkStream stream, StreamConfig cfg, CancellationToken ct)
    {
        // HTTP Basic credentials: the UTF-8 bytes of "user:password" in Base64.
        string auth = Convert.ToBase64String(Encoding.UTF8.GetBytes(cfg.Username + ":" + cfg.Password));
        // The blank line ends the header block; after a 200 the next bytes on the stream are
        // audio.
        string header =
            $"SOURCE {cfg.Mount} HTTP/1.0\r\n" +
            $"Host: {cfg.Host}:{cfg.Port}\r\n" +
            $"Authorization: Basic {auth}\r\n" +
            "User-Agent: MeltarelEncoder/1.0 (Windows)\r\n" +
            "Content-Type: audio/mpeg\r\n" +
            $"ice-name: {HeaderSafe(cfg.Name)}\r\n" +
            $"ice-genre: {HeaderSafe(cfg.Genre)}\r\n" +
            $"ice-url: {HeaderSafe(cfg.Url)}\r\n" +
            $"ice-description: {HeaderSafe(cfg.Description)}\r\n" +
            $"ice-public: {(cfg.IsPublic ? 1 : 0)}\r\n" +
            $"ice-audio-info: ice-bitrate={cfg.BitrateKbps};ice-channels=2;ice-samplerate=44100\r\n" +
            "\r\n";
        await WriteAllAsync(stream, header, ct);

        var (statusCode, statusText) = await ReadStatusAsync(stream, StatusReadTimeoutMs, ct);
        if (statusCode == 200) return (true, false, "");
        if (statusCode == 401) return (false, true, "Server rejected the username or password");
        // A 403 that mentions "in use" is read as the previous session still holding the mount and
        // is retried; other 403s are fatal.
        if (statusCode == 403 && statusText.Contains("in use", StringComparison.OrdinalIgnoreCase))
            return (false, false, "Server still holds the previous session — retrying.");
        if (statusCode == 403) return (false, true, "Server refused the connection (" + (statusText.Length > 0 ? statusText : "mount busy or outside your live window") + ")");
        // A negative code means no parsable reply arrived within 8 s, which is retried.
        if (statusCode < 0) return (false, false, "No answer from the server");
        // Any other code: 5xx is fatal, anything else, for example 404, is retried.
        return (false, statusCode >= 500, $"Server answered {statusCode} {statusText}");
    }

    /// <summary>
    /// Shoutcast v1 source handshake: raw password line, then an "OK2" verdict, then the stream.
    /// Unlike Icecast there's no mount — one connection, one stream.
    /// </summary>
    private static async Task<(bool Ok, bool Fatal, string Reason)> HandshakeV1Async(
        NetworkStream stream, StreamConfig cfg, CancellationToken ct)
    {
        // Only the password is sent; Username and Mount play no part in this protocol.
        await WriteAllAsync(stream, cfg.Password + "\r\n", ct);

        var (statusCode, statusText) = await ReadStatusAsync(stream, StatusReadTimeoutMs, ct);
        if (statusCode != 200)
        {
            // No reply at all is retryable and reported as a likely port mix-up; any reply other
            // than OK is fatal.
            if (statusCode < 0)
                return (false, false, "Connected, but got no reply — this port probably isn't a Shoutcast v1 port. "
                    + "Try the port one higher (many panels pair an Icecast port with a Shoutcast v1 port right next to it).");
            return (false, true, "Server rejected the connection (" + (statusText.Length > 0 ? statusText : "wrong password?") + ")");
        }

        // Identity block, ending with the blank line that says "audio from here on".
        string ident =
            $"icy-name:{HeaderSafe(cfg.Name)}\r\n" +
            $"icy-genre:{HeaderSafe(cfg.Genre)}\r\n" +
            $"icy-pub:{(cfg.IsPublic ? 1 : 0)}\r\n" +
            $"icy-br:{cfg.BitrateKbps}\r\n" +
            $"icy-url:{HeaderSafe(cfg.Url)}\r\n" +
            "content-type:audio/mpeg\r\n" +
            "\r\n";
        // No reply is awaited after the identity block.
        await WriteAllAsync(stream, ident, ct);
        return (true, false, "");
    }

    /// <summary>
    /// Reads the server's reply and normalizes it: returns the numeric status and the rest of the
    /// reply line. Icecast answers HTTP; Shoutcast v1 answers "OK2" with status fields after it.
    /// Never returns protocol noise as the "reason" — a legacy reply must not surface as
    /// "No answer from the server".
    /// </summary>
    private static async Task<(int Code, string Text)> ReadStatusAsync(
        NetworkStream stream, int timeoutMs, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Both the timeout and the caller's cancellation are swallowed below, so whatever has
        // arrived is still parsed.
        cts.CancelAfter(timeoutMs);
        var buf = new byte[1024];
        var sb = new StringBuilder();
        try
        {
            // Reads at most 256 bytes per call into the start of the buffer, stopping at end of
            // stream, at the first newline, or once about 1 KB has built up.
            while (sb.Length < buf.Length - 1)
            {
                int n = await stream.ReadAsync(buf.AsMemory(0, 256), cts.Token);
                if (n == 0) break;
                sb.Append(Encoding.ASCII.GetString(buf, 0, n));
                // Shoutcast v1 replies with one short line and holds the connection open; waiting
                // longer just turns a port-mismatch report into a misleading timeout.
                if (sb.ToString().Contains("\r\n\r\n") || sb.ToString().Contains("\n\n") || sb.ToString().Contains('\n')) break;
            }
        }
        catch (OperationCanceledException) { }

        string reply = sb.ToString();
        // Nothing received, whether by timeout, cancellation or a closed connection, maps to -1,
        // which callers read as no answer.
        if (reply.Length == 0) return (-1, "");

        if (reply.StartsWith("HTTP/") || reply.StartsWith("ICY"))
        {
            // "HTTP/1.0 200 OK\r\n..." splits into "HTTP/1.0", "200" and the rest, whose first
            // line "OK" becomes the text.
            var parts = reply.Split(' ', 3);
            if (parts.Length >= 2 && int.TryParse(parts[1], out int code))
            {
                string text = parts.Length >= 3 ? parts[2].Split('\r', '\n')[0] : "";
                return (code, text);
            }
            // A status line without a numeric code is also reported as no answer.
            return (-1, "");
        }

        // Shoutcast v1: "OK2" for an accepted source, otherwise the reply is the refusal reason —
        // hand it back with a non-200 code so the caller reports it instead of "no answer".
        if (reply.StartsWith("OK2") || reply.StartsWith("OK")) return (200, "");
        // Any other reply is treated as a refusal: code 403 with its first line as the reason.
        string firstLine = reply.Split('\r', '\n')[0];
        return (403, firstLine);
    }

    private static async Task WriteAllAsync(NetworkStream stream, string text, CancellationToken ct)
    {
        // ASCII encoding turns any non-ASCII character into '?'.
        byte[] bytes = Encoding.ASCII.GetBytes(text);
        await stream.WriteAsync(bytes, ct);
    }

    /// <summary>
    /// Replacing CR and LF with spaces keeps a user-supplied value from ending its header line or
    /// starting a new one.
    /// </summary>
    private static string HeaderSafe(string s) => s.Replace('\r', ' ').Replace('\n', ' ');

    /// <summary>
    /// Best-effort live title push via Icecast's admin updinfo endpoint, the same thing the panel page
    /// does by hand — no-op for Shoutcast v1, which has no such endpoint.
    /// Failure is silent; this never affects the stream.
    /// </summary>
    public static async Task<bool> UpdateMetadataAsync(StreamConfig cfg, string title)
    {
        // Returns true without contacting the server.
        if (cfg.Protocol == StreamProtocol.ShoutcastV1) return true; // no per-stream metadata channel
        try
        {
            using var tcp = new TcpClient();
            // A single 6 s budget covers connect, write and read, on a connection separate from
            // the source stream.
            using var cts = new CancellationTokenSource(6000);
            await tcp.ConnectAsync(cfg.Host, cfg.Port, cts.Token);
            var stream = tcp.GetStream();
            string auth = Convert.ToBase64String(Encoding.UTF8.GetBytes(cfg.Username + ":" + cfg.Password));
            // CR and LF are flattened before URL escaping, so the title stays a single query
            // value.
            string song = Uri.EscapeDataString(HeaderSafe(title));
            string mount = Uri.EscapeDataString(cfg.Mount);
            string req =
                $"GET /admin/metadata?mode=updinfo&mount={mount}&charset=UTF-8&song={song} HTTP/1.0\r\n" +
                $"Host: {cfg.Host}:{cfg.Port}\r\n" +
                $"Authorization: Basic {auth}\r\n" +
                "User-Agent: MeltarelEncoder/1.0 (Windows)\r\n\r\n";
            await WriteAllAsync(stream, req, cts.Token);
            // The reply's status is not inspected: true means only that the request was sent and
            // no exception occurred.
            await ReadStatusAsync(stream, 4000, cts.Token);
            return true;
        }
        catch { return false; }
    }

    public void Dispose()
    {
        Stop();
        // Stop runs first because it cancels the run source that is disposed here.
        _runCts?.Dispose();
    }
}
