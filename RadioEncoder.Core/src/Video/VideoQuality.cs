/*
 * The size and video bitrate of each video quality preset: SD for cameras shorter than 720 lines,
 * HD at 1280x720 and Full HD at 1920x1080.
 */
using RadioEncoder.Core.Data;

namespace RadioEncoder.Core.Video;

/// <summary>The output size and video bitrate of one quality preset.</summary>
public sealed record VideoQuality(int Width, int Height, int VideoKbps)
{
    /// <summary>
    /// The values of a preset. SD stays above the 700k floor of the last auto quality rung; Auto
    /// is resolved by the caller and gets HD here.
    /// </summary>
    public static VideoQuality For(VideoQualityPreset preset) => preset switch
    {
        VideoQualityPreset.Sd => new(854, 480, 1200),
        VideoQualityPreset.FullHd => new(1920, 1080, 4500),
        _ => new(1280, 720, 2500),
    };
}
