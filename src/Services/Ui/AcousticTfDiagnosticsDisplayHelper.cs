/*
 * Decides when a successful captured-reference Acoustic TF run should be shown with diagnostic
 * wording, and supports that wording. FilterAdvisorHints drops hints that blame a low
 * mic-vs-generated correlation, FormatAcousticTfValidLine writes a one-line validity summary, and
 * TryParseHfCoherence turns displayed coherence text back into a number.
 * ShouldUseAcousticTfDiagnosticWording is the gate, and its result is the flag FilterAdvisorHints
 * takes.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MineLix.Models;
using MineLix.Services.Measurement;

namespace MineLix.Services.Ui;

public static class AcousticTfDiagnosticsDisplayHelper
{
    public const string DiagnosticOnlyNote =
        "Diagnostic only — not pass/fail gate for Acoustic TF.";

    public const string MicVsGeneratedDiagnosticLine =
        "Mic-vs-generated thấp chỉ là diagnostic. Acoustic TF dùng captured REF IN1 làm reference chính.";

    /// <summary>
    /// Returns true only when every check passes: the TF path was used and analysis succeeded, the
    /// plot status starts with "Acoustic TF updated", delay trust is "Trusted", HF coherence is
    /// finite and at least 0.03, and diagnostics are present with Success set. The prefix check
    /// also accepts the "· Warning" and "· Untrusted" statuses from ClassifyAcousticPlotStatus. A
    /// coherence of 0.02 or NaN returns false.
    /// </summary>
    public static bool ShouldUseAcousticTfDiagnosticWording(
        bool usedAcousticTfPath,
        bool analysisSuccess,
        string? plotStatus,
        string? delayTrustLabel,
        double? hfCoherenceMean,
        SweepCorrelationDiagnostics? diagnostics)
    {
        if (!usedAcousticTfPath || !analysisSuccess)
        {
            return false;
        }

        if (plotStatus is null || !plotStatus.StartsWith("Acoustic TF updated", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!string.Equals(delayTrustLabel, "Trusted", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (hfCoherenceMean is not { } coh || !double.IsFinite(coh) || coh < 0.03)
        {
            return false;
        }

        return diagnostics is { Success: true };
    }

    /// <summary>
    /// Matching is by substring. The first and third phrases are case-sensitive, while the English
    /// phrase ignores case.
    /// </summary>
    public static bool IsMisleadingMicVsGeneratedHint(string hint) =>
        hint.Contains("không thu rõ sweep", StringComparison.Ordinal)
        || hint.Contains("MIC level OK but sweep correlation low", StringComparison.OrdinalIgnoreCase)
        || hint.Contains("Kiểm loa có phát đúng output", StringComparison.Ordinal);

    /// <summary>
    /// With the flag off, the hints pass through unchanged. With it on, filtering is deferred until
    /// the result is enumerated.
    /// </summary>
    public static IEnumerable<string> FilterAdvisorHints(IEnumerable<string> hints, bool useAcousticTfDiagnosticWording) =>
        useAcousticTfDiagnosticWording
            ? hints.Where(h => !IsMisleadingMicVsGeneratedHint(h))
            : hints;

    public static string FormatAcousticTfValidLine(ExternalTfAnalysisMetrics? metrics, SweepMeasurementResult? result)
    {
        // Each value is taken from metrics first and from result only when the metrics value is
        // missing. A missing or non-finite value prints as "—". For example, coherence 0.4567
        // gives "0.457" and delay 12.3456 gives "12.346".
        var coherence = metrics?.HfCoherenceMean ?? result?.HfMagnitudeCoherenceMean;
        var deltaMs = metrics?.IrPeakDelayMs ?? result?.TotalMeasuredDelayMs;
        return string.Create(
            CultureInfo.InvariantCulture,
            $"Acoustic TF valid: coherence {(coherence is { } c && double.IsFinite(c) ? c.ToString("0.000", CultureInfo.InvariantCulture) : "—")}, delay {(deltaMs is { } d && double.IsFinite(d) ? d.ToString("0.###", CultureInfo.InvariantCulture) : "—")} ms.");
    }

    /// <summary>
    /// Blank text and the "—" placeholder written by FormatAcousticTfValidLine both yield null.
    /// Parsing uses the invariant culture, so "0,5" fails. Parsed NaN or infinity is also rejected.
    /// </summary>
    public static double? TryParseHfCoherence(string? hfCoherenceText)
    {
        if (string.IsNullOrWhiteSpace(hfCoherenceText) || hfCoherenceText == "—")
        {
            return null;
        }

        return double.TryParse(
                hfCoherenceText,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var v)
            && double.IsFinite(v)
                ? v
                : null;
    }
}
