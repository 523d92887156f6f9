namespace MineLix.Models;

/// <summary>
/// Phase trace of the best valid verify pass after the FIR, relative to the BEFORE snapshot's
/// baseline, with the RMS figures shown beside it. <see cref="Empty"/> means no verified trace.
/// </summary>
public sealed record VerifiedAfterPhaseViewState
{
    public static VerifiedAfterPhaseViewState Empty { get; } = new();

    public bool HasVerifiedAfterPhase { get; init; }
    public double[] FrequenciesHz { get; init; } = Array.Empty<double>();
    public double[] PhaseDegrees { get; init; } = Array.Empty<double>();
    public string Label { get; init; } = string.Empty;
    public Guid SnapshotId { get; init; }
    public DateTime TimestampUtc { get; init; }
    public int PassIndex { get; init; }
    public double BeforeRmsDeg { get; init; } = double.NaN;
    public double? PredictedRmsDeg { get; init; }
    public double VerifiedAfterRmsDeg { get; init; } = double.NaN;
    public double ImprovementPercent { get; init; } = double.NaN;
}
