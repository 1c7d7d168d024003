/*
 * Reads the kernel's own TCP counters for a connected socket, so StreamClient's health watcher can
 * see throughput, round trip, unacknowledged data, retransmissions and retransmission timeouts
 * without waiting on the server. Windows answers SIO_TCP_INFO with TCP_INFO_v0, whose field names
 * the snapshot keeps; Linux answers getsockopt(IPPROTO_TCP, TCP_INFO) with struct tcp_info, from
 * which the same figures are taken as described on each member.
 */
using System.Buffers.Binary;
using System.Net.Sockets;

namespace RadioEncoder.Core.Streaming;

/// <summary>One reading of a socket's TCP counters.</summary>
public static class TcpInfo
{
    /// <summary>The counters StreamClient uses, named as in Windows' TCP_INFO_v0.</summary>
    /// <param name="BytesOut">Data bytes sent. Windows: BytesOut. Linux: tcpi_bytes_sent − tcpi_bytes_retrans,
    /// each byte counted once, so BytesOut − BytesInFlight is what the peer has acknowledged.</param>
    /// <param name="BytesInFlight">Sent bytes not yet acknowledged. Windows: BytesInFlight. Linux: BytesOut −
    /// tcpi_bytes_acked (not below 0).</param>
    /// <param name="RttUs">Smoothed round trip in microseconds. Windows: RttUs. Linux: tcpi_rtt.</param>
    /// <param name="BytesRetrans">Bytes retransmitted in all. Windows: BytesRetrans. Linux: tcpi_bytes_retrans.</param>
    /// <param name="TimeoutEpisodes">Retransmission-timeout episodes; a rise means a new one. Windows:
    /// TimeoutEpisodes. Linux 6.7 and later: tcpi_total_rto_recoveries, the same running total.
    /// Older kernels keep no total, so tcpi_retransmits stands in: the timeouts in a row on the oldest
    /// unacknowledged data, which rises at each timeout and drops to 0 once data is acknowledged.</param>
    public readonly record struct Snapshot(ulong BytesOut, ulong BytesInFlight, uint RttUs, ulong BytesRetrans, uint TimeoutEpisodes);

    /// <summary>WSAIoctl control code _WSAIORW(IOC_VENDOR, 39).</summary>
    private const int SioTcpInfo = unchecked((int)0xD8000027);
    /// <summary>sizeof(TCP_INFO_v0).</summary>
    private const int TcpInfoV0Size = 88;
    private const int IpProtoTcp = 6, LinuxTcpInfo = 11;
    /// <summary>struct tcp_info up to tcpi_bytes_retrans (Linux 4.19 and later).</summary>
    private const int LinuxTcpInfoMinSize = 216;
    /// <summary>struct tcp_info up to tcpi_total_rto_recoveries (Linux 6.7 and later).</summary>
    private const int LinuxTcpInfoRtoSize = 244;

    /// <summary>
    /// Reads the counters, or returns null where the system doesn't answer (another platform, an
    /// older kernel or Windows build, or a socket the system no longer reports on). A disposed
    /// socket throws ObjectDisposedException.
    /// </summary>
    public static Snapshot? TryRead(Socket socket)
    {
        try
        {
            if (OperatingSystem.IsWindows()) return ReadWindows(socket);
            if (OperatingSystem.IsLinux()) return ReadLinux(socket);
        }
        catch (SocketException) { }
        catch (PlatformNotSupportedException) { }
        return null;
    }

    private static Snapshot? ReadWindows(Socket socket)
    {
        // Version 0 in, TCP_INFO_v0 out; offsets follow the struct's natural alignment.
        var info = new byte[TcpInfoV0Size];
        int n = socket.IOControl(SioTcpInfo, BitConverter.GetBytes(0), info);
        if (n < 84) return null;
        var s = info.AsSpan();
        return new Snapshot(
            BytesOut: BinaryPrimitives.ReadUInt64LittleEndian(s[48..]),
            BytesInFlight: BinaryPrimitives.ReadUInt32LittleEndian(s[28..]),
            RttUs: BinaryPrimitives.ReadUInt32LittleEndian(s[20..]),
            BytesRetrans: BinaryPrimitives.ReadUInt32LittleEndian(s[68..]),
            TimeoutEpisodes: BinaryPrimitives.ReadUInt32LittleEndian(s[80..]));
    }

    private static Snapshot? ReadLinux(Socket socket)
    {
        Span<byte> info = stackalloc byte[256];
        int n = socket.GetRawSocketOption(IpProtoTcp, LinuxTcpInfo, info);
        if (n < LinuxTcpInfoMinSize) return null;
        uint timeouts = n >= LinuxTcpInfoRtoSize ? BitConverter.ToUInt16(info[242..]) : info[2];
        uint rtt = BitConverter.ToUInt32(info[68..]);
        ulong acked = BitConverter.ToUInt64(info[120..]);
        ulong sent = BitConverter.ToUInt64(info[200..]);
        ulong retrans = BitConverter.ToUInt64(info[208..]);
        ulong outBytes = sent >= retrans ? sent - retrans : 0;
        return new Snapshot(
            BytesOut: outBytes,
            BytesInFlight: outBytes > acked ? outBytes - acked : 0,
            RttUs: rtt,
            BytesRetrans: retrans,
            TimeoutEpisodes: timeouts);
    }
}
