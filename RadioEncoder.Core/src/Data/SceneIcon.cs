namespace RadioEncoder.Core.Data;

/// <summary>
/// Lists the icons a scene can show, including a custom one.
/// </summary>
public enum SceneIcon
{
    Sun,
    News,
    Sports,
    Church,
    Mic,
    Field,
    Custom,
}
