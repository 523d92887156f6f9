namespace MineLix.Models;

/// <summary>
/// UI-safe summary of the "Fine Phase (beta)" two-stage scheme.
/// Mirrors <see cref="FineAlignReport"/> with everything the WPF panel needs
/// in a single immutable record so the ViewModel can map one path instead
/// of re-deriving values from the DSP types on every redraw.
/// </summary>
/// <remarks>
/// <para>Stage 1 is the existing user-selected delay. Stage 2 is a zero
/// intercept linear baseline (slope only) fit across the safe band.
/// Residual = compensated phase − baseline, and the displayed trace is
/// the residual expressed in symmetric degrees.</para>
/// <para>The original <c>rawMeasuredPhaseDegrees</c>, the delay already
/// applied, and the FIR export path are untouched: this view is display only.</para>
/// </remarks>
public sealed class FinePhaseViewState
{
    /// <summary>True when the user enabled the experimental Fine Phase display.</summary>
    public bool IsFineEnabled { get; init; }

    /// <summary>True when the fine-phase quality check passed and the residual is usable.</summary>
    public bool IsFineTrusted { get; init; }

    /// <summary>True when residual exceeds "weak" thresholds.</summary>
    public bool IsFineWeak { get; init; }

    /// <summary>Human readable reason; empty when trusted.</summary>
    public string FineQualityReason { get; init; } = string.Empty;

    /// <summary>Stage 1 delay the residual was computed against, in ms.</summary>
    public double DelayUsedMs { get; init; }

    /// <summary>Stage 2 zero-intercept linear baseline slope, in deg per Hz.</summary>
    public double BaselineSlopeDegPerHz { get; init; }

    /// <summary>Reserved (kept at 0 by construction). Reported for clarity.</summary>
    public double BaselineInterceptDeg { get; init; }

    /// <summary>Safe-band low edge used for the fit, in Hz.</summary>
    public double FineBandLowHz { get; init; }

    /// <summary>Safe-band high edge used for the fit, in Hz.</summary>
    public double FineBandHighHz { get; init; }

    /// <summary>Frequency grid shared by all three traces.</summary>
    public required double[] FrequenciesHz { get; init; }

    /// <summary>Compensated phase, symmetric-degree wrapped. The "before" trace.</summary>
    public double[] CompensatedPhaseDegrees { get; init; } = System.Array.Empty<double>();

    /// <summary>Raw measured phase, symmetric-degree wrapped. The "reference" trace.</summary>
    public double[] RawMeasuredPhaseDegrees { get; init; } = System.Array.Empty<double>();

    /// <summary>
    /// Residual phase used for the RMS / peak metrics. In diagnostic mode this
    /// is zero-anchored so <see cref="FineResidualRmsDeg"/> and the statistics
    /// match the plotted "Fine Phase (deg)" values.
    /// </summary>
    public required double[] DisplayPhaseDegrees { get; init; }

    /// <summary>Post-compensated residual phase, symmetric-degree wrapped. The "after" trace.</summary>
    public required double[] ResidualPhaseDegrees { get; init; }

    /// <summary>Display phase with the zero-anchor median offset removed.</summary>
    public double[] ZeroAnchoredDisplayPhaseDegrees { get; init; } = System.Array.Empty<double>();

    /// <summary>Residual RMS in degrees, measured on the symmetric-wrap trace.</summary>
    public double FineResidualRmsDeg { get; init; }

    /// <summary>Residual peak-to-peak in degrees (wrap-aware).</summary>
    public double FineResidualPeakDeg { get; init; }

    /// <summary>Short status string the VM can show in the panel header.</summary>
    public string StatusText { get; init; } = string.Empty;

    /// <summary>Single-line recommendation; empty string when fine is fully trusted.</summary>
    public string WarningText { get; init; } = string.Empty;

    /// <summary>True when the residual was zero-anchored for display.</summary>
    public bool DisplayZeroAnchorApplied { get; init; }

    /// <summary>Median baseline offset subtracted for display, in degrees.</summary>
    public double DisplayZeroAnchorMedianDeg { get; init; } = double.NaN;

    /// <summary>Empty-state "no fine data" value for the panel card.</summary>
    public static FinePhaseViewState Disabled { get; } = new()
    {
        IsFineEnabled = false,
        FrequenciesHz = System.Array.Empty<double>(),
        DisplayPhaseDegrees = System.Array.Empty<double>(),
        ResidualPhaseDegrees = System.Array.Empty<double>()
    };
}
