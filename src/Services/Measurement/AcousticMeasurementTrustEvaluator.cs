using System;
using MineLix.Models;

namespace MineLix.Services.Measurement;

/// <summary>
/// Centralizes acoustic measurement trust policy: one evaluation yields the trust flag, the
/// untrusted reason, the TF quality warning and the chart trust label together.
/// </summary>
public static class AcousticMeasurementTrustEvaluator
{
    /// <summary>
    /// Inputs captured from the measurement coordinator at finalization time.
    /// <list type="bullet">
    ///   <item><see cref="AttemptComplete"/>: the attempt finished
    ///   (NOT a user/system cancellation — that is ForcedUntrusted instead).</item>
    ///   <item><see cref="ReadinessEligible"/>: usable for possible EQ right now without operator override.</item>
    ///   <item><see cref="ForcedUntrusted"/>: cancellation or validation failure — trust must be false
    ///   regardless of what the analysis metrics say.</item>
    ///   <item><see cref="HasTrustedSweepMeasurement"/>: the analysis produced a trusted sweep measurement.</item>
    ///   <item><see cref="DiagnosticPreviewOnly"/>: result is a Quick Diagnostic preview — never
    ///   EQ-trusted, even if all other metrics are nominally trusted.</item>
    ///   <item><see cref="UsedAcousticTfPath"/>: result arrived via the acoustic (external tool) TF path
    ///   — gates the low-coherence Acoustic TF quality branch.</item>
    /// </list>
    /// </summary>
    public sealed record EvaluationInput(
        bool AttemptComplete,
        bool ReadinessEligible,
        bool ForcedUntrusted,
        bool HasTrustedSweepMeasurement,
        bool DiagnosticPreviewOnly,
        bool UsedAcousticTfPath,
        ExternalTfAnalysisMetrics? Metrics,
        SweepMeasurementResult? Result);

    /// <summary>
    /// trust evaluation result.
    /// <list type="bullet">
    ///   <item><see cref="Trusted"/>: MeasurementTrusted flag — gates EQ workflow readiness. Low coherence
    ///   (delay-trust warning) forces this false even when other sweep metrics are trusted.</item>
    ///   <item><see cref="UntrustedReason"/>: human-readable log/validation reason; empty when
    ///   <see cref="Trusted"/>.</item>
    ///   <item><see cref="TfQualityWarning"/>: set for the early untrusted exits and for the Acoustic TF
    ///   low-coherence branch; false when trusted or when no delay-trust warning applies.</item>
    ///   <item><see cref="ChartTrustLabel"/>: exact chart title/trust label string:
    ///   Acoustic TF · Trusted / Acoustic TF · Low coherence / Acoustic TF · Untrusted /
    ///   Acoustic · Untrusted.</item>
    /// </list>
    /// </summary>
    public sealed record EvaluationResult(
        bool Trusted,
        string UntrustedReason,
        bool TfQualityWarning,
        string ChartTrustLabel);

    /// <summary>
    /// Evaluates trust for one acoustic measurement attempt.
    /// </summary>
    public static EvaluationResult Evaluate(EvaluationInput input)
    {
        // A diagnostic preview is checked first, so it overrides every other input and always gets
        // the plain "Acoustic · Untrusted" label, even on the acoustic TF path.
        if (input.DiagnosticPreviewOnly)
        {
            return new EvaluationResult(
                Trusted: false,
                UntrustedReason: "diagnostic preview only",
                TfQualityWarning: true,
                ChartTrustLabel: "Acoustic · Untrusted");
        }

        // Cancellation and validation failure reach this branch only when the attempt also did not
        // complete. In that case the reason reads "validation not passed" rather than
        // "incomplete".
        if (!input.AttemptComplete)
        {
            return new EvaluationResult(
                Trusted: false,
                UntrustedReason: input.ForcedUntrusted ? "validation not passed" : "measurement incomplete or failed",
                TfQualityWarning: true,
                ChartTrustLabel: input.UsedAcousticTfPath ? "Acoustic TF · Untrusted" : "Acoustic · Untrusted");
        }

        if (input.ForcedUntrusted)
        {
            return new EvaluationResult(
                Trusted: false,
                UntrustedReason: "validation not passed",
                TfQualityWarning: true,
                ChartTrustLabel: input.UsedAcousticTfPath ? "Acoustic TF · Untrusted" : "Acoustic · Untrusted");
        }

        if (!input.HasTrustedSweepMeasurement)
        {
            return new EvaluationResult(
                Trusted: false,
                UntrustedReason: "Analysis metrics unavailable.",
                TfQualityWarning: true,
                ChartTrustLabel: input.UsedAcousticTfPath ? "Acoustic TF · Untrusted" : "Acoustic · Untrusted");
        }

        // This guard must stay ahead of the delay-trust check, which dereferences Metrics and
        // Result with the null-forgiving operator. Off the TF path, the && short-circuits, so that
        // check is never called with nulls.
        if (input.UsedAcousticTfPath && (input.Metrics is null || input.Result is null))
        {
            return new EvaluationResult(
                Trusted: false,
                UntrustedReason: "Analysis metrics unavailable.",
                TfQualityWarning: true,
                ChartTrustLabel: "Acoustic TF · Untrusted");
        }

        var tfDelayTrustWarning = input.UsedAcousticTfPath
            && ExternalTfMeasurementService.IsDelayTrustWarning(input.Metrics!, input.Result!);

        // Any one of three DelayTrustLabel spellings, matched case-insensitively, or suspected
        // gate dynamics, adds a warning on top of the service's own verdict. Together they can
        // only raise the warning, never clear it.
        if (input.UsedAcousticTfPath && input.Metrics is not null)
        {
            if (string.Equals(input.Metrics.DelayTrustLabel, "UNTRUSTED", StringComparison.OrdinalIgnoreCase)
                || string.Equals(input.Metrics.DelayTrustLabel, "Warning", StringComparison.OrdinalIgnoreCase)
                || string.Equals(input.Metrics.DelayTrustLabel, "Not trusted", StringComparison.OrdinalIgnoreCase))
            {
                tfDelayTrustWarning = true;
            }

            if (input.Metrics.GateDynamicsSuspected)
            {
                tfDelayTrustWarning = true;
            }
        }

        // Every earlier exit has already ruled out the first three conditions, so the outcome here
        // turns on the delay-trust warning alone.
        var trustedLocal = input.AttemptComplete
            && !input.ForcedUntrusted
            && input.HasTrustedSweepMeasurement
            && !tfDelayTrustWarning;

        // The trusted label is always the TF wording, whichever path produced the result.
        if (trustedLocal)
        {
            return new EvaluationResult(
                Trusted: true,
                UntrustedReason: string.Empty,
                TfQualityWarning: false,
                ChartTrustLabel: "Acoustic TF · Trusted");
        }

        // When the service cannot build a delay-trust reason and returns null, the fixed
        // coherence/delay text is used instead.
        var untrustedReason = !input.ForcedUntrusted
            ? input.AttemptComplete
                ? !tfDelayTrustWarning
                    ? "Analysis metrics unavailable."
                    : ExternalTfMeasurementService.TryBuildDelayTrustReason(input.Metrics, input.Result!)
                        ?? "coherence/delay below trusted threshold"
                : "measurement incomplete or failed"
            : "measurement cancelled";

        // The quality warning and the "Low coherence" label apply only when the TF path raised a
        // delay-trust warning.
        var tfQualityWarning = input.UsedAcousticTfPath && tfDelayTrustWarning;
        var chartTrustLabel = input.UsedAcousticTfPath
            ? tfDelayTrustWarning
                ? "Acoustic TF · Low coherence"
                : "Acoustic TF · Untrusted"
            : "Acoustic · Untrusted";

        return new EvaluationResult(
            Trusted: false,
            UntrustedReason: untrustedReason,
            TfQualityWarning: tfQualityWarning,
            ChartTrustLabel: chartTrustLabel);
    }
}
