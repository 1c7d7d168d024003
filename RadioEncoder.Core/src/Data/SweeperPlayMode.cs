namespace RadioEncoder.Core.Data;

/// <summary>
/// Lists how sweepers play: all of them or at random.
/// </summary>
public enum SweeperPlayMode
{
    All,
    Random,
}
