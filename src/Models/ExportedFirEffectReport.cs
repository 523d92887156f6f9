using System;
using System.Collections.Generic;

namespace MineLix.Models;

/// <summary>
/// Diagnostic report comparing an exported FIR's impulse / phase response to
/// an identity (pure delay) baseline.
///
/// <para>
/// The report is used by the WAV Export flow to detect the case where the
/// "Exported FIR" branch in the FIR Magnitude chart contained essentially
/// the same correction as the "Raw Exported FIR" branch — i.e. the exporter
/// silently fell back to <see cref="FirEffectMode.Magnitude"/> because of a
/// high delay uncertainty or an explicit safety rule. Without this report the
/// user only saw the resulting WAV, with no way to tell whether the requested
/// phase correction had any effect.
/// </para>
///
/// <para>
/// This is diagnostic only — it never changes the FIR being exported and
/// does not affect the live preview, mic capture, sweep, FFT or delay code.
/// Treat it as an explanation of the FIR's behaviour, nothing more.
/// </para>
/// </summary>
public sealed class ExportedFirEffectReport
{
    /// <summary>Effect-level status shown in the overlay.</summary>
    public FirEffectStatus EffectStatus { get; init; } = FirEffectStatus.NearIdentity;

    /// <summary>Human-readable warnings collected while computing the report.</summary>
    public required IReadOnlyList<string> Warnings { get; init; }

    /// <summary>
    /// Worst-case <c>|M_fir(f) / M_identity(f)|</c> in dB across the report's
    /// frequency grid. A value near zero means magnitude flatness, large values
    /// mean the FIR's amplitude response diverges from identity.
    /// </summary>
    public required double MagnitudeFlatnessDb { get; init; }

    /// <summary>
    /// Largest boost and largest cut relative to identity, in dB, reported apart from the single
    /// flatness figure.
    /// </summary>
    public required double MagnitudeMaxBoostDb { get; init; }
    public required double MagnitudeMaxCutDb { get; init; }

    /// <summary>
    /// Mean-squared phase deviation from identity in degrees, measured only
    /// inside the active region. Outside the region we expect the FIR to show
    /// the expected "Pure Delay" residual and we do not want it to inflate the
    /// number reported to the operator.
    /// </summary>
    public required double PhaseCorrectionRmsDegInRegion { get; init; }
    /// <summary>
    /// Peak absolute deviation in the same region as the RMS. One narrow spike can make it large
    /// while the RMS stays small.
    /// </summary>
    public required double PhaseCorrectionMaxAbsDegInRegion { get; init; }

    /// <summary>
    /// Alias used by diagnostic docs / reports. Numerically identical to
    /// <see cref="PhaseCorrectionRmsDegInRegion"/> but reads more naturally
    /// in the FIR Effect panel.
    /// </summary>
    public required double PhaseDiffVsIdentityRmsDegInRegion { get; init; }

    /// <summary>
    /// A small spread around the median group delay is what a near-constant delay looks like.
    /// </summary>
    public required double GroupDelayMedianMs { get; init; }
    public required double GroupDelayStdMs { get; init; }

    /// <summary>True when phase RMS is below the "Pure Delay" threshold.</summary>
    public required bool IsIdentityLike { get; init; }

    /// <summary>True when phase shape is consistent with a near constant group delay.</summary>
    public required bool IsPureDelayLike { get; init; }

    /// <summary>True when phase deviation from identity exceeds the meaningful threshold.</summary>
    public required bool HasMeaningfulPhaseCorrection { get; init; }

    /// <summary>
    /// True when the DALVEVO Phase path is expected to actually carry the requested
    /// correction (i.e. it is not silently falling back to Magnitude).
    /// </summary>
    public required bool DalvevoPhaseCorrectionExpected { get; init; }

    /// <summary>
    /// Compact label suitable for the WAV Export dialog overlay.
    /// When <see cref="IsAlreadyFlat"/> is true, the label is <c>Already Flat</c>.
    /// </summary>
    public string FormatEffectLabel()
    {
        // IsAlreadyFlat wins over EffectStatus, so a flat FIR shows "Already Flat" whatever its
        // status is.
        if (IsAlreadyFlat) return "Already Flat";
        // Any status not listed, including the default NearIdentity, falls through to "Near
        // Identity".
        return EffectStatus switch
        {
            FirEffectStatus.Meaningful => "Meaningful",
            FirEffectStatus.PureDelay => "Pure Delay",
            FirEffectStatus.LatencyTestOnly => "Latency Test Only",
            _ => "Near Identity"
        };
    }

    /// <summary>
    /// Strength the FIR generator actually applied (0–1, or NaN if unknown).
    /// </summary>
    public double CorrectionStrengthUsed { get; init; } = double.NaN;

    /// <summary>
    /// 64→96 taps preview continuity: positive percent = better pre/post-ring
    /// balance, negative = worse, NaN = not applicable or unavailable.
    /// </summary>
    public double PreviewImprovementPercent { get; init; } = double.NaN;

    /// <summary>True when the FIR correction is already flat relative to pure-delay identity.</summary>
    public bool IsAlreadyFlat { get; init; }

    /// <summary>Identity FIR labeled with meaningful DALVEVO Phase / delay-only correction (bug guard).</summary>
    public bool IsSuspiciousIdentity { get; init; }

    /// <summary>Whether a delta-phase region ≥ 8 bins wide exists near the active region.</summary>
    public bool UsefulForPhaseCorrection { get; init; }

    /// <summary>Single-line summary suitable for the WAV Export dialog overlay.</summary>
    public string FormatOverlayLine()
    {
        // Numbers use the current culture. An unknown strength (NaN) prints as the culture's NaN
        // symbol instead of being hidden.
        var label = FormatEffectLabel();
        return
            $"FIR Effect: {label} · Strength: {CorrectionStrengthUsed:0.##} · Phase diff vs Identity: {PhaseDiffVsIdentityRmsDegInRegion:0.0}° · DALVEVO Phase expected: {(DalvevoPhaseCorrectionExpected ? "Yes" : "No")}";
    }
}
