/*
 * Lists the video sources: a camera or a banner.
 */
namespace RadioEncoder.Core.Data;

public enum VideoSourceKind
{
    Camera,
    Banner,
}
