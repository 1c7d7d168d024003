namespace RadioEncoder.Core.Data;

/// <summary>
/// Lists the video quality presets, from SD up to Full HD, plus automatic.
/// </summary>
public enum VideoQualityPreset
{
    Sd,

    Hd,

    FullHd,

    Auto,
}
