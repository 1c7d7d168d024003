/*
 * Binds the native LAME MP3 encoder through P/Invoke with the C calling convention. A caller gets
 * a handle from lame_init and sets rates, channels, mode, bitrate, VBR and quality on it. It must
 * then call lame_init_params before encoding. Interleaved 16-bit PCM goes through
 * lame_encode_buffer_interleaved, lame_encode_flush drains the last frames, and lame_close frees
 * the handle.
 */
using System.Runtime.InteropServices;

namespace RadioEncoder.Core.Streaming;

internal static class NativeLame
{
    private const string Dll = "libmp3lame.64.dll";
    /// <summary>
    /// Values from LAME's MPEG mode enum, passed to lame_set_mode: 3 is mono and 1 is joint stereo.
    /// </summary>
    internal const int Mono = 3;
    internal const int JointStereo = 1;

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern nint lame_init();
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern int lame_set_in_samplerate(nint gfp, int value);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern int lame_set_out_samplerate(nint gfp, int value);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern int lame_set_num_channels(nint gfp, int value);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern int lame_set_mode(nint gfp, int mode);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern int lame_set_brate(nint gfp, int value);
    /// <summary>
    /// Zero switches VBR off, so output keeps the constant bitrate given to lame_set_brate.
    /// </summary>
    internal const int VbrOff = 0;
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern int lame_set_VBR(nint gfp, int vbrMode);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern int lame_set_quality(nint gfp, int value);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern int lame_set_bWriteVbrTag(nint gfp, int value);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern int lame_init_params(nint gfp);
    /// <summary>
    /// numSamples counts samples per channel, so stereo pcm holds twice that many shorts. The
    /// return is the count of MP3 bytes written, or negative on error.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern int lame_encode_buffer_interleaved(nint gfp, short[] pcm, int numSamples, byte[] mp3buf, int mp3bufSize);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern int lame_encode_flush(nint gfp, byte[] mp3buf, int size);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern int lame_close(nint gfp);
}
