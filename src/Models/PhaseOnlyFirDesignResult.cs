using MineLix.Services;

namespace MineLix.Models;

/// <summary>
/// Output of <see cref="PhaseOnlyFirController"/> for Phase Align preview and later FIR generation.
/// </summary>
public sealed class PhaseOnlyFirDesignResult
{
    /// <summary>
    /// Success, MagnitudeSafe and HasMeaningfulPhaseCorrection are separate flags, so a successful
    /// result can still be magnitude-unsafe or a phase no-op.
    /// </summary>
    public required double[] TapsCentered { get; init; }
    public required double[] FrequenciesHz { get; init; }
    public required double[] MagnitudeDb { get; init; }
    public required double[] PhaseCorrectionDeg { get; init; }
    public required double RegionPhaseErrorRmsDeg { get; init; }
    public required double RegionMagnitudeRippleDb { get; init; }
    public required double FullbandMagnitudeRippleDb { get; init; }
    public required double TrebleBypassMinDb { get; init; }
    public required double MaxAbsCoefficient { get; init; }

    /// <summary>RMS difference between designed response phase and identity model (≈0 → broadband no-op).</summary>
    public required double PhaseDiffVsIdentityRmsDeg { get; init; }

    public required bool MagnitudeSafe { get; init; }

    /// <summary>True when correction materially differs from identity (not a flat phase-no-op).</summary>
    public required bool HasMeaningfulPhaseCorrection { get; init; }

    /// <summary>
    /// Set independently of the safety and meaningfulness flags; true does not imply either of
    /// them.
    /// </summary>
    public required bool Success { get; init; }
    public required string DesignMethod { get; init; }
    public int IterationsUsed { get; init; }
    /// <summary>
    /// Empty rather than null when no failure text was given. IterationsUsed likewise defaults to
    /// 0.
    /// </summary>
    public string FailureReason { get; init; } = string.Empty;
}
