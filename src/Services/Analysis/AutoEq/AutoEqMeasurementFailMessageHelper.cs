/*
 * Turns a measurement fail reason into user-facing text: a short label, a one-sentence summary,
 * and a detail string. BuildDetail starts from BuildSummary's text. The optional capture metrics
 * only change the wording for UnstableNoise and AverageTooShort. When metrics are null, both
 * methods fall back to generic sentences.
 */
using MineLix.Models.AutoEq;

namespace MineLix.Services.Analysis.AutoEq;

public static class AutoEqMeasurementFailMessageHelper
{
    /// <summary>
    /// Enum values not listed here get an empty string rather than an exception, so the caller
    /// receives no label text for them.
    /// </summary>
    public static string FormatFailReasonLabel(AutoEqMeasurementFailReason reason) =>
        reason switch
        {
            AutoEqMeasurementFailReason.NoPinkNoiseDetected => "No Pink Noise Detected",
            AutoEqMeasurementFailReason.MicTooLow => "Mic Too Low",
            AutoEqMeasurementFailReason.Clipping => "Clipping",
            AutoEqMeasurementFailReason.UnstableNoise => "Unstable Noise",
            AutoEqMeasurementFailReason.AverageTooShort => "Average Too Short",
            AutoEqMeasurementFailReason.NoValidSpectrum => "No Valid Spectrum",
            AutoEqMeasurementFailReason.DeviceOrRouteMissing => "Device / Route Missing",
            _ => string.Empty,
        };

    /// <summary>
    /// UnstableNoise picks its near-completion wording only when metrics exist and the stability
    /// diagnostic accepts them. AverageTooShort with metrics prints accepted against required
    /// seconds to one decimal, e.g. "Only 9.0/15.0 s accepted". Any unlisted reason gets a generic
    /// retake message.
    /// </summary>
    public static string BuildSummary(AutoEqMeasurementFailReason reason, AutoEqMeasurementCaptureMetrics? metrics = null) =>
        reason switch
        {
            AutoEqMeasurementFailReason.NoPinkNoiseDetected =>
                "Pink noise not detected — check speaker output, routing, mute, mic input, or start external pink noise.",
            AutoEqMeasurementFailReason.MicTooLow =>
                "Mic level too low during measurement — increase mic gain or pink noise level.",
            AutoEqMeasurementFailReason.Clipping =>
                "Mic input clipping — reduce mic gain or pink noise level.",
            AutoEqMeasurementFailReason.UnstableNoise =>
                metrics != null && AutoEqNoiseStabilityDiagnostic.IsNearCompletionWithGoodLevel(metrics)
                    ? "Noise unstable near completion — retake with steady pink noise."
                    : "Noise is unstable — keep pink noise steady and reduce background changes.",
            AutoEqMeasurementFailReason.AverageTooShort =>
                metrics != null
                    ? $"Only {metrics.AverageSeconds:F1}/{metrics.RequiredAverageSeconds:F1} s accepted — check FFT/grid/dropouts, keep pink noise steady."
                    : "Average time too short — keep measurement running until 15s completes.",
            AutoEqMeasurementFailReason.NoValidSpectrum =>
                "No valid RTA spectrum captured — check audio input/output device.",
            AutoEqMeasurementFailReason.DeviceOrRouteMissing =>
                "Audio device or routing missing — select mic and output, then retake.",
            _ => "Measurement failed — retake after checking audio routing.",
        };

    /// <summary>Summary text, followed by a metric hint for unstable noise.</summary>
    public static string BuildDetail(AutoEqMeasurementFailReason reason, AutoEqMeasurementCaptureMetrics? metrics = null)
    {
        // The summary already reflects the metrics, so the hint below is added on top of that
        // metrics-aware sentence rather than replacing it.
        var summary = BuildSummary(reason, metrics);
        // Only unstable noise with metrics present gets the extra hint, joined by a single space.
        // Every other reason, or null metrics, returns the summary unchanged.
        if (reason == AutoEqMeasurementFailReason.UnstableNoise && metrics != null)
        {
            return summary + " " + AutoEqNoiseStabilityDiagnostic.DescribeHint(metrics);
        }

        return summary;
    }
}
