/*
 * Decides whether a sweep measurement may go to FIR export. It runs the general acoustic quality
 * gate first, then adds an IR-peak check. That check forces a Failed result when the peak
 * confidence label is Low or the deconvolved IR peak is below 1e-12. The quality gate's warnings
 * are carried through whether or not export is locked.
 */
using System.Collections.Generic;
using MineLix.Models;
using MineLix.Services.Ui;

namespace MineLix.Services.Analysis;

/// <summary>FIR/DALVEVO 匯出前聲學閘門（Quality gate 之上；IR 峰值不穩時硬鎖匯出）。</summary>
public static class FirAcousticExportGateHelper
{
    /// <summary>
    /// Kind and FailureReason mirror the quality gate unless the IR check blocks. IrPeakUnstable
    /// and IrPeakBlockReason are only set together, by that block.
    /// </summary>
    public sealed record GateResult(
        AcousticResponseQualityGateHelper.QualityKind Kind,
        string? FailureReason,
        IReadOnlyList<string> Warnings,
        bool IrPeakUnstable,
        string? IrPeakBlockReason);

    public static GateResult Evaluate(
        SweepMeasurementResult? result,
        ExternalTfAnalysisMetrics? metrics,
        SweepCorrelationDiagnostics? diagnostics)
    {
        // With no result the quality gate is never run, so Warnings is empty and IrPeakUnstable is
        // false.
        if (result == null)
        {
            return new GateResult(
                AcousticResponseQualityGateHelper.QualityKind.Failed,
                "No measurement result.",
                System.Array.Empty<string>(),
                false,
                null);
        }

        var quality = AcousticResponseQualityGateHelper.Evaluate(result, metrics, diagnostics);
        var irBlocked = false;
        string? irReason = null;

        // With metrics, a Low confidence label (any letter case) locks export even if the peak
        // amplitude is fine. Without metrics, only the amplitude threshold applies; for example, a
        // peak of 5e-13 gives the weak-peak lock.
        if (metrics != null)
        {
            if (string.Equals(metrics.IrPeakConfidenceLabel, "Low", System.StringComparison.OrdinalIgnoreCase))
            {
                irBlocked = true;
                irReason =
                    "Export locked: IR peak confidence low — delay/TF not clear enough.";
            }
            else if (result.DeconvolvedIrPeak < 1e-12)
            {
                irBlocked = true;
                irReason =
                    "Export locked: IR peak too weak after deconvolution.";
            }
        }
        else if (result.DeconvolvedIrPeak < 1e-12)
        {
            irBlocked = true;
            irReason =
                "Export locked: IR peak too weak after deconvolution.";
        }

        // A block replaces whatever Kind the quality gate produced, Passed included, but keeps its
        // warnings.
        if (irBlocked)
        {
            return new GateResult(
                AcousticResponseQualityGateHelper.QualityKind.Failed,
                irReason ?? quality.FailureReason,
                quality.Warnings,
                true,
                irReason);
        }

        return new GateResult(
            quality.Kind,
            quality.FailureReason,
            quality.Warnings,
            false,
            null);
    }
}
