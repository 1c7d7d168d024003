/*
 * One piece of advice the engine shows while something needs attention, such as a clipping mic or
 * a low battery, with an optional one-click fix.
 */
namespace RadioEncoder.Core.Data;

/// <summary>An advice banner: which rule raised it, what it says, and its fix, if any.</summary>
public sealed class AdviceItem
{
    /// <summary>The rule that raised it; the engine keeps one item per rule.</summary>
    public required string RuleId { get; init; }
    public required string Message { get; init; }
    /// <summary>Label of the fix button; null when there is no fix.</summary>
    public string? FixLabel { get; init; }
    /// <summary>What the fix button does; null when there is no fix.</summary>
    public Action? Fix { get; init; }
}
