/*
 * Cuts the MJPEG stream FFmpeg writes with -f image2pipe into whole JPEG images: each runs from a
 * start-of-image marker (FF D8) to the next end-of-image marker (FF D9).
 */
namespace RadioEncoder.Core.Video;

/// <summary>Reads JPEG frames out of a concatenated MJPEG stream.</summary>
public static class MjpegPipe
{
    /// <summary>
    /// Hands each whole JPEG in the stream to onFrame, on the reading thread, until the stream ends,
    /// fails, or ct fires. Bytes before a start marker are skipped.
    /// </summary>
    public static async Task PumpAsync(Stream stream, Action<byte[]> onFrame, CancellationToken ct)
    {
        var buf = new byte[64 * 1024];
        var len = 0;        // bytes held in buf
        var scan = 0;       // next index to test as the first byte of a marker
        var start = -1;     // index of the current frame's FF D8, or -1 between frames
        try
        {
            while (!ct.IsCancellationRequested)
            {
                if (len == buf.Length) Array.Resize(ref buf, buf.Length * 2);
                var n = await stream.ReadAsync(buf.AsMemory(len), ct);
                if (n == 0) return;
                len += n;

                for (; scan + 1 < len; scan++)
                {
                    if (buf[scan] != 0xFF) continue;
                    if (start < 0)
                    {
                        if (buf[scan + 1] == 0xD8) start = scan++;
                    }
                    else if (buf[scan + 1] == 0xD9)
                    {
                        onFrame(buf[start..(scan + 2)]);
                        start = -1;
                        scan++;
                    }
                }

                // Keep only the unfinished frame, or the last unscanned byte between frames.
                var keep = start >= 0 ? start : scan;
                if (keep > 0)
                {
                    Buffer.BlockCopy(buf, keep, buf, 0, len - keep);
                    len -= keep;
                    scan -= keep;
                    if (start >= 0) start = 0;
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
    }
}
