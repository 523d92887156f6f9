/*
 * Two export snapshots for a transfer-function trace. The primary snapshot validates itself before
 * export, and a Smaart-oriented variant with different defaults converts into it and reuses that
 * validation. Validation checks that the arrays are non-empty and of equal length, that coherence
 * agrees with the true/proxy flag, that sample rate and FFT size are positive, and that the
 * snapshot is frozen. Labels and file name prefixes depend on SourceKind alone: only
 * NoiseTransferFunction gets the noise wording, and every other kind gets the sweep wording.
 */
namespace MineLix.Models;

/// <summary>
/// Immutable snapshot for export.
/// </summary>
public sealed class TransferFunctionExportSnapshot
{
    public required TransferFunctionSourceKind SourceKind { get; init; }
    public required string DataSourceDescription { get; init; }
    public required string TraceName { get; init; }
    public string? SessionId { get; init; }
    public required DateTimeOffset CapturedUtc { get; init; }
    public required int SampleRateHz { get; init; }
    public required int FftSize { get; init; }
    public required string SmoothingLabel { get; init; }
    public double? EffectiveDelayMs { get; init; }
    public required bool IsPolarityInverted { get; init; }

    public required double[] FrequenciesHz { get; init; }
    public required double[] MagnitudesDb { get; init; }
    public required double[] PhasesDegrees { get; init; }
    public double[]? CoherenceValues { get; init; }

    /// <summary>True pair-wise coherence; otherwise <see cref="CoherenceValues"/> may be a proxy.</summary>
    public required bool HasTrueCoherence { get; init; }

    public required bool IsFrozen { get; init; }

    public double? ExportBandStartHz { get; init; }

    public double? ExportBandEndHz { get; init; }

    /// <summary>Full-resolution export audit.</summary>
    public SmaartFullResolutionExportAudit? FullResolutionAudit { get; init; }

    /// <summary>File / trace metadata label per source type.</summary>
    public string SourceMetadataLabel =>
        SourceKind == TransferFunctionSourceKind.NoiseTransferFunction ? "Noise TF" : "Sweep TF";

    /// <summary>Compact trace label (no session/datetime in the label).</summary>
    public string CompactSmaartTraceLabel =>
        SourceKind == TransferFunctionSourceKind.NoiseTransferFunction
            ? "Galbevel Noise TF"
            : "Galbevel Sweep TF";

    /// <summary>Default file name prefix per source type.</summary>
    public string DefaultFileNamePrefix =>
        SourceKind == TransferFunctionSourceKind.NoiseTransferFunction
            ? "Galbevel_NoiseTF"
            : "Galbevel_SweepTF";

    /// <summary>
    /// Runs the full validation and discards the message; call TryValidate to learn which check
    /// failed.
    /// </summary>
    public bool IsValid => TryValidate(out _);

    /// <summary>
    /// Checks run in a fixed order and return at the first failure, so only one message is reported
    /// even when several rules break; errorMessage stays null on success.
    /// </summary>
    public bool TryValidate(out string? errorMessage)
    {
        errorMessage = null;
        if (FrequenciesHz.Length == 0)
        {
            errorMessage = "Frequency array is empty.";
            return false;
        }

        var n = FrequenciesHz.Length;
        // n comes from the frequency array, and magnitude and phase must match it exactly; for
        // example, 512 frequencies with 511 phases fails here.
        if (MagnitudesDb.Length != n || PhasesDegrees.Length != n)
        {
            errorMessage = "Frequency, magnitude, and phase arrays must have equal length.";
            return false;
        }

        // With true coherence the array is mandatory and must have n entries. Without it, null or
        // empty is accepted and only a non-empty array of another length fails, so n = 3 with an
        // empty proxy array passes.
        if (HasTrueCoherence)
        {
            if (CoherenceValues == null || CoherenceValues.Length != n)
            {
                errorMessage = "True coherence requires a coherence array of equal length.";
                return false;
            }
        }
        else if (CoherenceValues is { Length: > 0 } && CoherenceValues.Length != n)
        {
            errorMessage = "Coherence array length mismatch.";
            return false;
        }

        if (SampleRateHz <= 0 || FftSize <= 0)
        {
            errorMessage = "Sample rate and FFT size must be positive.";
            return false;
        }

        // Frozen state is checked last, so an unfrozen snapshot that also has bad arrays reports
        // the array error first.
        if (!IsFrozen)
        {
            errorMessage = "Export requires a frozen Transfer Function snapshot.";
            return false;
        }

        return true;
    }
}

/// <summary>
/// Smaart-style snapshot whose defaults are a noise transfer function, true coherence and frozen
/// state, so callers can omit those fields.
/// </summary>
public sealed class SmaartTransferFunctionExportSnapshot
{
    public required string TraceName { get; init; }
    public required DateTimeOffset ExportedUtc { get; init; }
    public required int SampleRateHz { get; init; }
    public required int FftSize { get; init; }
    public required string SmoothingLabel { get; init; }
    public double? EffectiveDelayMs { get; init; }
    public required bool IsPolarityInverted { get; init; }

    public required double[] FrequenciesHz { get; init; }
    public required double[] MagnitudesDb { get; init; }
    public required double[] PhasesDegrees { get; init; }
    public double[]? CoherenceValues { get; init; }

    public TransferFunctionSourceKind SourceKind { get; init; } =
        TransferFunctionSourceKind.NoiseTransferFunction;

    public string? SessionId { get; init; }

    /// <summary>Converts to the primary export model.</summary>
    public TransferFunctionExportSnapshot ToTransferFunctionSnapshot() => new()
    {
        SourceKind = SourceKind,
        DataSourceDescription = DataSourceDescription,
        TraceName = TraceName,
        SessionId = SessionId,
        CapturedUtc = ExportedUtc,
        SampleRateHz = SampleRateHz,
        FftSize = FftSize,
        SmoothingLabel = SmoothingLabel,
        EffectiveDelayMs = EffectiveDelayMs,
        IsPolarityInverted = IsPolarityInverted,
        FrequenciesHz = FrequenciesHz,
        MagnitudesDb = MagnitudesDb,
        PhasesDegrees = PhasesDegrees,
        CoherenceValues = CoherenceValues,
        HasTrueCoherence = HasTrueCoherence,
        IsFrozen = IsFrozen
    };

    public string DataSourceDescription { get; init; } = "Kết quả hiện tại — Noise TF";

    /// <summary>True Smaart pair coherence; false when <see cref="CoherenceValues"/> is a proxy (e.g. spectral SNR).</summary>
    public bool HasTrueCoherence { get; init; } = true;

    public bool IsFrozen { get; init; } = true;

    /// <summary>
    /// Validation first builds a primary snapshot, so both types share one rule set. The conversion
    /// maps ExportedUtc to CapturedUtc, shares the same array instances instead of copying them,
    /// and leaves the export band and full-resolution audit null.
    /// </summary>
    public bool TryValidate(out string? errorMessage) => ToTransferFunctionSnapshot().TryValidate(out errorMessage);
}
