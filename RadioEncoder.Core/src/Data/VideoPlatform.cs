namespace RadioEncoder.Core.Data;

/// <summary>
/// Lists the video platforms to stream to, including a custom target.
/// </summary>
public enum VideoPlatform
{
    YouTube,
    Facebook,
    Custom,
}
