namespace RadioEncoder.Core.Data;

/// <summary>
/// Lists the repeat choices: none, the whole list, or one item.
/// </summary>
public enum RepeatMode
{
    Off,
    All,
    One,
}
