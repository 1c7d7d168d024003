/*
 * One line of the pre-flight checklist run before going live: what was checked, how it went and
 * an optional detail for the presenter.
 */
namespace RadioEncoder.Core.Data;

/// <summary>One checked item of the pre-flight checklist.</summary>
public sealed class ChecklistItem
{
    public required string Label { get; init; }
    public ChecklistStatus Status { get; init; }
    /// <summary>What is wrong or what was found; null when there is nothing to add.</summary>
    public string? Detail { get; init; }
}
