/*
 * One capture mode a camera offers: size, frame rate and the format it is delivered in.
 */
namespace RadioEncoder.Core.Video;

/// <summary>
/// A camera capture mode as FFmpeg's DirectShow option listing gives it. Codec is the name FFmpeg
/// takes as the -vcodec input option (a compressed format such as mjpeg) or, when IsPixelFormat is
/// set, as -pixel_format (a raw format such as yuyv422); null when the mode names none.
/// </summary>
public sealed record CameraMode(int Width, int Height, double Fps, string? Codec, bool IsPixelFormat);
