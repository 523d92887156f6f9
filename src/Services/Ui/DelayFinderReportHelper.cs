/*
 * Turns delay-finder results into pass/fail and copied-report text. It picks the required
 * correlation threshold from the reference source, recovers the correlation and threshold numbers
 * from a free-text failure reason, renders the correlation cell, and builds two optional warning
 * sentences. The parse method's out values have the same shape as the format method's correlation
 * and threshold inputs, so one can feed the other. All members are static, and the compiled
 * regexes are built once and shared.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using MineLix.Models;
using MineLix.Services.Measurement;

namespace MineLix.Services.Ui;

/// <summary>
/// Central formatting for pass/fail and copied text — delay-finder / official-delay-lock path only.
/// </summary>
public static class DelayFinderReportHelper
{
    /// <summary>Fixed left label for pass/fail row (no mode prefix).</summary>
    public const string PassFailSourceLabel = "Delay finder";

    /// <summary>
    /// Delay-finder and diagnostic correlations that differ by less than this count as agreeing.
    /// For example, 0.82 against 0.79 gives no warning, but 0.82 against 0.70 does.
    /// </summary>
    private const double DiagnosticDiffWarningThreshold = 0.05;

    /// <summary>
    /// Captures the number after "(corr", so "(corr 0.412" yields 0.412. Only unsigned digits with
    /// an optional dot-decimal part match, with no exponent.
    /// </summary>
    private static readonly Regex CorrInFailureRegex =
        new(@"\(corr\s+([0-9]+(?:\.[0-9]+)?)", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Captures the number after the first ≥ sign, with an optional word in front of it, so "≥
    /// 0.60" yields 0.60.
    /// </summary>
    private static readonly Regex ThresholdInFailureRegex =
        new(@"(?:cần\s*)?≥\s*([0-9]+(?:\.[0-9]+)?)", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Fallback correlation pattern, tried only when the parenthesised "(corr" form is absent.
    /// </summary>
    private static readonly Regex PlainCorrRegex =
        new(@"tương quan\s+([0-9]+(?:\.[0-9]+)?)", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// The value comes from the preset options, so changing MinAlignmentCorrelation there changes
    /// the threshold reported here.
    /// </summary>
    public static double GetRequiredThreshold(SweepReferenceSourceKind referenceSource)
    {
        // Any source other than InternalSoftware uses the external-reference preset.
        return referenceSource == SweepReferenceSourceKind.InternalSoftware
            ? SweepAnalyzeOptions.ForInternalReference().MinAlignmentCorrelation
            : SweepAnalyzeOptions.ForExternalReference().MinAlignmentCorrelation;
    }

    public static bool TryParseDelayFinderCorrelationFromFailure(
        string? failureReason,
        out double correlation,
        out double? requiredThreshold)
    {
        // The out values are set before any check, so every false return leaves the correlation as
        // NaN and the threshold as null.
        correlation = double.NaN;
        requiredThreshold = null;
        if (string.IsNullOrWhiteSpace(failureReason))
            return false;

        // The parenthesised form takes priority over the plain form.
        var m = CorrInFailureRegex.Match(failureReason);
        if (!m.Success)
            m = PlainCorrRegex.Match(failureReason);
        // Invariant culture keeps "0.412" parsing the same under locales that use a comma decimal
        // separator.
        if (!m.Success || !double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out correlation))
            return false;

        // The threshold is optional. If it is missing or unparsable, it stays null and the method
        // can still return true.
        var th = ThresholdInFailureRegex.Match(failureReason);
        if (th.Success && double.TryParse(th.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var t))
            requiredThreshold = t;

        // Rejects a correlation that parses to infinity, such as one from an extremely long run of
        // digits.
        return double.IsFinite(correlation);
    }

    /// <summary>
    /// Delay-finder correlation value shown on the ✅/❌ row — number only when pass path has corr.
    /// </summary>
    public static string FormatDelayFinderCorrelationLine(
        double? correlation,
        double? requiredThreshold,
        bool analysisSucceeded)
    {
        // On success the threshold is not shown. For example, 0.8123 renders as "0.812".
        if (analysisSucceeded && correlation.HasValue)
            return correlation.Value.ToString("0.000", CultureInfo.InvariantCulture);

        if (correlation is { } cv && double.IsFinite(cv))
        {
            // For example, a correlation of 0.412 with a threshold of 0.6 renders as "0.412
            // (required ≥ 0.60)".
            if (requiredThreshold is { } th)
                return $"{cv:0.000} (required ≥ {th:0.00})";
            return cv.ToString("0.000", CultureInfo.InvariantCulture);
        }

        // A missing or non-finite correlation on the failure path shows a dash.
        return "—";
    }

    public static string? BuildDiagnosticCorrelationDiffWarning(double? delayFinderCorrelation, double? diagnosticBestDelayCorrelation)
    {
        // Returns null when either value is missing.
        if (delayFinderCorrelation is not { } dfc || diagnosticBestDelayCorrelation is not { } diag)
            return null;
        if (!double.IsFinite(dfc) || !double.IsFinite(diag))
            return null;
        // The comparison is strict, so a difference of exactly 0.05 produces the warning.
        if (Math.Abs(dfc - diag) < DiagnosticDiffWarningThreshold)
            return null;
        return
            "Diagnostic corr differs from delay-finder corr. This may be due to different window/filter/gating. Do not treat diagnostic corr as measurement pass.";
    }

    public static string? BuildRefOkMicSweepLowSummary(
        SweepCorrelationDiagnostics? diag,
        bool delayFinderFailed)
    {
        // Applies only when the delay finder failed and the diagnostic run itself succeeded.
        if (!delayFinderFailed || diag == null || !diag.Success)
            return null;
        // An internal reference always counts as OK. An external one needs a ref-vs-generated
        // correlation of at least 0.9, and a missing value fails.
        var refOk = diag.IsInternalReference
                    || (diag.RefVsGeneratedSweepCorrelation is { } rc && rc >= 0.9);
        // The mic level must be strictly above -50 dBFS and not flagged as low, so exactly -50
        // fails.
        var micLevelOk = !diag.PossibleLowMic && diag.MicRmsDbfs > -50;
        var micLow = diag.MicSweepCorrelationLow;
        // All three conditions must hold; if any one fails, no summary is produced.
        if (!refOk || !micLevelOk || !micLow)
            return null;
        return
            "REF loopback OK. MIC level OK, but MIC does not correlate with sweep enough for trusted delay/phase.";
    }
}
