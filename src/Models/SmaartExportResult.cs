/*
 * Holds result and state types for an export. SmaartExportResult has two factories, Failed and
 * Succeeded, which set Success and fill in the fields that match. Succeeded can attach a
 * SmaartFullResolutionExportAudit. The file also holds a delay-lock state record and a
 * per-candidate region diagnostic that formats itself as a log line.
 */
namespace MineLix.Models;

public sealed class SmaartExportResult
{
    public bool Success { get; init; }

    public int RowsWritten { get; init; }

    public int RowsSkipped { get; init; }

    public string OutputPath { get; init; }

    public string ErrorMessage { get; init; }

    public SmaartExportResolution Resolution { get; init; }

    public int SourceRowCount { get; init; }

    public int ExportedRowCount { get; init; }

    public long OriginalEstimatedBytes { get; init; }

    public long CompactFileBytes { get; init; }

    public double ReductionPercent { get; init; }

    public SmaartFullResolutionExportAudit FullResolutionAudit { get; init; }

    /// <summary>
    /// Leaves every field except ErrorMessage at its default, so OutputPath is null, the counts are
    /// zero and FullResolutionAudit is null.
    /// </summary>
    public static SmaartExportResult Failed(string message)
    {
        return new SmaartExportResult
        {
            Success = false,
            ErrorMessage = message
        };
    }

    /// <summary>
    /// RowsWritten and ExportedRowCount both take outputRowCount. The optional sizes default to
    /// zero, and a zero estimate sets ReductionPercent to 0.
    /// </summary>
    public static SmaartExportResult Succeeded(
        string path,
        int outputRowCount,
        int skippedRowCount,
        SmaartExportResolution resolution = SmaartExportResolution.Compact,
        int sourceRowCount = 0,
        long estimatedFullBytes = 0,
        long outputFileBytes = 0,
        SmaartFullResolutionExportAudit fullResolutionAudit = null)
    {
        // ReductionPercent is the share of bytes saved against the estimate. For example, 400
        // output bytes against 1000 estimated gives 100*(1-0.4)=60. An output larger than the
        // estimate gives a negative value, which is clamped to 0.
        return new SmaartExportResult
        {
            Success = true,
            OutputPath = path,
            RowsWritten = outputRowCount,
            RowsSkipped = skippedRowCount,
            Resolution = resolution,
            SourceRowCount = sourceRowCount,
            ExportedRowCount = outputRowCount,
            OriginalEstimatedBytes = estimatedFullBytes,
            CompactFileBytes = outputFileBytes,
            ReductionPercent = estimatedFullBytes > 0
                ? Math.Max(0, 100.0 * (1.0 - ((double)outputFileBytes / estimatedFullBytes)))
                : 0,
            FullResolutionAudit = fullResolutionAudit
        };
    }
}

/// <summary>
/// Describes a full-resolution export: the source snapshot id, the FFT setup, the bin count and the
/// phase mode, plus flags saying whether the data was display-resampled or smoothed.
/// </summary>
public sealed class SmaartFullResolutionExportAudit
{
    public Guid SourceComplexSnapshotId { get; init; }

    public int FftSize { get; init; }

    public int SampleRateHz { get; init; }

    public double BinSpacingHz { get; init; }

    public int ExportedBinCount { get; init; }

    public SmaartFullResolutionPhaseMode PhaseMode { get; init; }

    public double DelayMetadataMs { get; init; }

    public bool IsDisplayResampled { get; init; }

    public bool IsSmoothed { get; init; }
}

public sealed record SmartDelayLockState
{
    public required bool IsActive { get; init; }

    public required double LockedDelayMs { get; init; }

    public required bool IsProvisional { get; init; }

    /// <summary>
    /// Null when no lock time is recorded, as in Inactive.
    /// </summary>
    public DateTimeOffset? LockedAtUtc { get; init; }

    /// <summary>
    /// Shared inactive instance. LockedDelayMs is NaN, so every numeric comparison against it is
    /// false.
    /// </summary>
    public static SmartDelayLockState Inactive { get; } = new()
    {
        IsActive = false,
        LockedDelayMs = double.NaN,
        IsProvisional = false
    };
}

public sealed class SmartFirRegionCandidateDiagnostic
{
    public required string BandLabel { get; init; }

    public bool IsFallback { get; init; }

    public int UsablePoints { get; init; }

    public double PhaseSlopeScore { get; init; }

    public double PhaseJumpScore { get; init; }

    public double MagnitudeNullScore { get; init; }

    public double CoherenceScore { get; init; }

    public bool HasCoherence { get; init; }

    public bool DelayInserted { get; init; }

    public MeasurementFirGateTier GateTier { get; init; }

    public double FinalScore { get; init; }

    public bool Accepted { get; init; }

    public string RejectReason { get; init; }

    /// <summary>
    /// Uses the invariant culture, so decimals print with a dot on any locale. A null RejectReason
    /// prints as an em dash. FinalScore is rounded to three decimals and the other scores to two.
    /// </summary>
    public string FormatLogLine()
    {
        return string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"candidate {BandLabel} score={FinalScore:0.000} rejectReason={RejectReason ?? "—"} " +
            $"usablePoints={UsablePoints} phaseSlopeScore={PhaseSlopeScore:0.00} phaseJumpScore={PhaseJumpScore:0.00} " +
            $"magnitudeNullScore={MagnitudeNullScore:0.00} coherenceScore={CoherenceScore:0.00} " +
            $"hasCoherence={HasCoherence} delayInserted={DelayInserted} gateTier={GateTier} " +
            $"accepted={Accepted} fallback={IsFallback}");
    }
}
