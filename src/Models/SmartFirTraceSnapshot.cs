/*
 * Immutable set of preformatted display strings for one trace; all of them are required, so each
 * line must be supplied at creation.
 */
namespace MineLix.Models;

public sealed class SmartFirTraceSnapshot
{
    public required string Label { get; init; }

    public required string DelayLine { get; init; }

    public required string PhaseRmsLine { get; init; }

    public required string MagnitudeLine { get; init; }

    public required string TimestampLine { get; init; }

    public required string PassBadge { get; init; }
}
