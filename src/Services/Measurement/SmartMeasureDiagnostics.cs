/*
 * Writes the SmartAuto classification of a measurement to the measure-gate diagnostic log as
 * several "[SMART-MEASURE]" lines. The lines cover the requested profile and context flags,
 * correlation details when diagnostics succeeded, and the final analysis mode with its reason.
 * InferPolarityLabel labels polarity as Normal, Inverted or Unknown from the sign of a correlation
 * that passes the strength check. It prefers the mic-versus-generated correlation and falls back
 * to reference-versus-mic with a 0.15 argument.
 */
using System.Globalization;
using MineLix.Models;
using MineLix.Services.Diagnostics;

namespace MineLix.Services.Measurement;

/// <summary>
/// Diagnostics cho SmartAuto — một dòng [SMART-MEASURE] trong Diagnostic log.
/// </summary>
public static class SmartMeasureDiagnostics
{
    public static void LogClassification(
        SweepTestMeasurementMode requestedProfile,
        SmartMeasureResolveContext context,
        SweepCorrelationDiagnostics? diagnostics,
        SmartMeasureResolution resolution,
        string? reason = null)
    {
        // A null context is replaced by the Empty instance so the flags below can always be read.
        var ctx = context ?? SmartMeasureResolveContext.Empty;
        // SmartAuto with an external TF requested is logged under the ExternalTfDsp profile name.
        var requested = requestedProfile == SweepTestMeasurementMode.SmartAuto && ctx.ExternalTfRequested
            ? nameof(SweepTestMeasurementMode.ExternalTfDsp)
            : requestedProfile.ToString();
        DiagnosticLog.MeasureGate(string.Create(CultureInfo.InvariantCulture,
            $"[SMART-MEASURE] requested={requested} checkIo={(ctx.CheckIoPass ? "PASS" : "—")} " +
            $"fingerprintMatch={ctx.FingerprintMatch.ToString().ToLowerInvariant()}"));

        // Correlation lines are written only when diagnostics exist and report success.
        if (diagnostics is { Success: true })
        {
            var refOk = CapturedReferenceTfGateHelper.IsCapturedRefLevelOk(diagnostics);
            var refGen = diagnostics.RefVsGeneratedSweepCorrelation;
            var micGen = diagnostics.MicVsGeneratedSweepCorrelation;
            // Prefers the reference-versus-mic correlation after best delay, falling back to the
            // raw value.
            var refMic = diagnostics.RefVsMicCorrelationAfterBestDelay ?? diagnostics.RefVsMicCorrelationRaw;
            DiagnosticLog.MeasureGate(string.Create(CultureInfo.InvariantCulture,
                $"[SMART-MEASURE] refUsable={refOk.ToString().ToLowerInvariant()} " +
                $"refGen={refGen?.ToString("0.000") ?? "—"} micGen={micGen?.ToString("0.000") ?? "—"} " +
                $"refMic@delay={refMic?.ToString("0.000") ?? "—"}"));

            // Effective correlation takes mic-versus-generated first, then reference-versus-mic,
            // then 0.
            var effectiveCorr = micGen ?? refMic ?? 0;
            DiagnosticLog.MeasureGate(string.Create(CultureInfo.InvariantCulture,
                $"[SMART-MEASURE] corr={effectiveCorr:0.000} absCorr={Math.Abs(effectiveCorr):0.000} " +
                $"polarity={InferPolarityLabel(diagnostics)}"));

            // A negative mic-versus-generated correlation that still passes the strength check is
            // logged as an inverted external TF, alongside the final mode.
            if (micGen is { } invMic && invMic < 0 && AlignmentCorrelationSemantics.IsDelayStrengthPass(invMic))
            {
                DiagnosticLog.MeasureGate(string.Create(CultureInfo.InvariantCulture,
                    $"[SMART-MEASURE] inverted_external_tf detected corr={invMic:0.000} " +
                    $"abs={Math.Abs(invMic):0.000} final={resolution.FinalAnalysisMode}"));
            }
        }

        // Reason priority: the explicit argument, then the resolution's override reason, then a
        // dash.
        var reasonText = reason ?? resolution.OverrideReason ?? "—";
        DiagnosticLog.MeasureGate(string.Create(CultureInfo.InvariantCulture,
            $"[SMART-MEASURE] final={resolution.FinalAnalysisMode} reason={reasonText}"));
    }

    public static string InferPolarityLabel(SweepCorrelationDiagnostics diagnostics)
    {
        // A missing correlation is treated as 0 before the strength check.
        var micGen = diagnostics.MicVsGeneratedSweepCorrelation ?? 0;
        if (AlignmentCorrelationSemantics.IsDelayStrengthPass(micGen))
        {
            return micGen < 0 ? "Inverted" : "Normal";
        }

        var refMic = diagnostics.RefVsMicCorrelationAfterBestDelay
                     ?? diagnostics.RefVsMicCorrelationRaw
                     ?? 0;
        // The fallback check passes 0.15 as an explicit second argument to the strength test.
        if (AlignmentCorrelationSemantics.IsDelayStrengthPass(refMic, 0.15))
        {
            return refMic < 0 ? "Inverted" : "Normal";
        }

        // Returned when neither correlation passes its strength check.
        return "Unknown";
    }
}
