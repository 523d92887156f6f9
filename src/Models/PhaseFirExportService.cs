namespace MineLix.Models;

/// <summary>Outcome of exporting a FIR derived from an expanded phase-tools snapshot.</summary>
public sealed record PhaseFirExportResult
{
    public required bool              Success      { get; init; }
    public required string            Message      { get; init; }
    public string?                    FilePath     { get; init; }
    /// <summary>
    /// Zero unless set, so a failed export can leave out the tap count and sample rate.
    /// </summary>
    public int                        TapCount     { get; init; }
    public double                     SampleRateHz { get; init; }
}

/// <summary>
/// Before vs proposed after phase variance inside a frequency region (summary statistics).
/// </summary>
public sealed record PhaseRegionCompareResult
{
    /// <summary>
    /// Variances are in squared degrees, while the improvement figure is in plain degrees.
    /// </summary>
    public required double VarianceBeforeDeg2   { get; init; }
    public required double VarianceAfterDeg2    { get; init; }
    public required double ImprovementRmsDeg    { get; init; }
    public required bool   Improved             { get; init; }
    public required string SummaryLine          { get; init; }
}
