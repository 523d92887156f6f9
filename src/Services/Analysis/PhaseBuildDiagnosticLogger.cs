/*
 * Formats two tagged single-line diagnostics and hands each to ZenveTecDiag.Log: one for the
 * phase-build inputs and one for the FIR build output. Nothing is returned.
 */
namespace MineLix.Services.Analysis;

using System.Globalization;
using MineLix.Models;
using MineLix.Services.Audio;

/// <summary>
/// Diagnostic-only runtime line for log-file fingerprints, written through ZenveTecDiag.Log; never gates logic.
/// </summary>
public static class PhaseBuildDiagnosticLogger
{
    public static void LogPhaseBuildInput(
        PhaseRegionBounds region,
        double measuredMedianAbsDeg,
        bool unwrapJumpDetected,
        double requiredCorrectionMedianDeg)
    {
        // Invariant culture keeps the decimal separator a period, and the flag is lowercased to
        // true/false, so lines read the same on any machine.
        ZenveTecDiag.Log(
            string.Create(
                CultureInfo.InvariantCulture,
                $"[PhaseBuildInput] region={region.LowHz:0}-{region.HighHz:0} " +
                $"measuredMedian={measuredMedianAbsDeg:0.#} " +
                $"unwrapJumpDetected={unwrapJumpDetected.ToString().ToLowerInvariant()} " +
                $"requiredCorrectionMedian={requiredCorrectionMedianDeg:0.#}"));
    }

    public static void LogFirBuildOutput(
        FirPhaseEffectVerificationReport report,
        string? exportBlockedReason)
    {
        // A null or blank reason is logged as none, so the field is present in every line.
        ZenveTecDiag.Log(
            string.Create(
                CultureInfo.InvariantCulture,
                $"[FirBuildOutput] actualCorrectionMedian={report.ActualFirCorrectionMedianDeg:0.#} " +
                $"effect={report.EffectType} " +
                $"exportBlockedReason={(string.IsNullOrWhiteSpace(exportBlockedReason) ? "none" : exportBlockedReason)}"));
    }
}
