/*
 * One named pass/fail check with an optional detail text.
 */
namespace MineLix.Models;

public sealed class AlignmentChecklistItem
{
    public required string Label { get; init; }
    public required bool Passed { get; init; }
    public string? Detail { get; init; }
}
