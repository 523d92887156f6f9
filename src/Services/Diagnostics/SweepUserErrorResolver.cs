/*
 * Turns the outcome of a sweep measurement (sample counts, alignment correlation, delay trust,
 * quality verdict and error message) into at most one user-facing error, and renders the same
 * inputs as a space-separated key=value detail string. TryResolve tests causes in a fixed
 * priority, and the first match wins. Structured fields are used where present. Keyword matching
 * on the message, in English and Vietnamese, covers cases where only text is available. The string
 * from FormatTechnicalDetail can be passed back in as technicalDetail.
 */
using System;
using System.Globalization;
using System.Linq;
using MineLix.Models;
using MineLix.Services.Measurement;
using MineLix.Services.Ui;

namespace MineLix.Services.Diagnostics;

public static class SweepUserErrorResolver
{
    /// <summary>
    /// Every field is optional. A null means unknown, so a check that needs that value skips it
    /// rather than treating it as a failure.
    /// </summary>
    public sealed record Context(
        string? ErrorMessage = null,
        double? Correlation = null,
        bool? DelayTrusted = null,
        double? RefDbfs = null,
        double? MicDbfs = null,
        int? CaptureSamples = null,
        int? ExpectedSamples = null,
        string? SmartMeasureMode = null,
        string? RoutingText = null,
        string? CheckIoState = null,
        bool? FingerprintMatch = null,
        LastMeasurementQualityKind? QualityKind = null,
        bool IsCaptureTimeout = false,
        bool AnalysisFailed = false,
        bool AnalysisTimedOut = false);

    /// <summary>
    /// Returns null when no rule matches. Because branches are tried in order, a short capture that
    /// also has low correlation is reported as an incomplete capture, not as low correlation.
    /// </summary>
    public static UserFacingError? TryResolve(Context context, string? technicalDetail = null)
    {
        if (context.IsCaptureTimeout || IsCaptureIncomplete(context))
        {
            return UserFacingErrorAdvisor.BuildSweepCaptureIncomplete(technicalDetail);
        }

        if (IsLowCorrelation(context) || IsCorrelationFailureMessage(context.ErrorMessage))
        {
            return UserFacingErrorAdvisor.BuildLowCorrelation(technicalDetail);
        }

        if (IsDelayUntrusted(context) || IsDelayUntrustedMessage(context.ErrorMessage))
        {
            return UserFacingErrorAdvisor.BuildDelayUntrusted(technicalDetail);
        }

        // A timeout gets the same analysis-failed advice as the general failure branch below.
        if (context.AnalysisTimedOut)
        {
            return UserFacingErrorAdvisor.BuildSweepAnalysisFailed(technicalDetail);
        }

        if (context.AnalysisFailed
            || context.QualityKind == LastMeasurementQualityKind.Fail
            || IsAnalysisFailureMessage(context.ErrorMessage))
        {
            return UserFacingErrorAdvisor.BuildSweepAnalysisFailed(technicalDetail);
        }

        if (context.QualityKind == LastMeasurementQualityKind.Warning)
        {
            if (IsLowCorrelation(context))
            {
                return UserFacingErrorAdvisor.BuildLowCorrelation(technicalDetail);
            }

            if (IsDelayUntrusted(context))
            {
                return UserFacingErrorAdvisor.BuildDelayUntrusted(technicalDetail);
            }
        }

        return null;
    }

    /// <summary>
    /// Fields appear in a fixed order and are left out when null, non-finite or blank. For example,
    /// Correlation 0.4123 and CaptureSamples 48000 yield "corr=0.412 captureSamples=48000".
    /// Booleans appear as True or False.
    /// </summary>
    public static string FormatTechnicalDetail(Context context)
    {
        const string separator = " ";
        var parts = new[]
        {
            FormatNullable("corr", context.Correlation, "0.000"),
            FormatNullable("refDbfs", context.RefDbfs, "0.0"),
            FormatNullable("micDbfs", context.MicDbfs, "0.0"),
            FormatText("mode", context.SmartMeasureMode),
            FormatText("routing", context.RoutingText),
            FormatText("checkIoState", context.CheckIoState),
            context.FingerprintMatch is { } match ? $"fingerprintMatch={match}" : null,
            context.CaptureSamples is { } captureSamples ? $"captureSamples={captureSamples}" : null,
            context.ExpectedSamples is { } expectedSamples ? $"expectedSamples={expectedSamples}" : null,
            string.IsNullOrWhiteSpace(context.ErrorMessage)
                ? null
                : "error=" + context.ErrorMessage!.Trim()
        };

        // Drops the null entries produced for absent fields, so no doubled separators appear.
        return string.Join(separator, parts.Where(part => !string.IsNullOrWhiteSpace(part)));
    }

    private static bool IsCaptureIncomplete(Context context)
    {
        // Example: 24000 captured against 48000 expected counts as incomplete. A missing or zero
        // expected count skips this comparison and falls back to the message.
        if (context.CaptureSamples is { } captured
            && context.ExpectedSamples is { } expected
            && expected > 0
            && captured < expected)
        {
            return true;
        }

        return IsCaptureIncompleteMessage(context.ErrorMessage);
    }

    private static bool IsCaptureIncompleteMessage(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return false;
        }

        // The classifier's stage name is compared case-insensitively, and both a capture stage and
        // a timed-out stage count as an incomplete capture.
        var stage = AnalysisFailureStageClassifier.Classify(message);
        if (string.Equals(stage, "Capture", StringComparison.OrdinalIgnoreCase)
            || string.Equals(stage, "Timed out", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // The message is lowercased with invariant rules and the keywords are written in
        // lowercase, so this match ignores the case of the message.
        var lower = message.ToLowerInvariant();
        return lower.Contains("chưa đủ dữ liệu thu", StringComparison.Ordinal)
            || lower.Contains("buffer_timeout", StringComparison.Ordinal)
            || lower.Contains("capture too short", StringComparison.Ordinal)
            || lower.Contains("quá dài hoặc thiết bị phản hồi chậm", StringComparison.Ordinal);
    }

    private static bool IsLowCorrelation(Context context)
    {
        // NaN or infinite correlation is ignored and the message decides instead. The fixed 0.55
        // threshold here is separate from the delay-trust policy used below.
        if (context.Correlation is { } correlation && double.IsFinite(correlation))
        {
            return AlignmentCorrelationSemantics.IsDelayStrengthBelow(correlation, 0.55);
        }

        return IsCorrelationFailureMessage(context.ErrorMessage);
    }

    private static bool IsDelayUntrusted(Context context)
    {
        // Only an explicit false counts as untrusted. A null falls through to the correlation
        // check.
        if (context.DelayTrusted == false)
        {
            return true;
        }

        if (context.Correlation is { } correlation
            && double.IsFinite(correlation)
            && !DelayTrustPolicy.IsDelayTrustedForTf(correlation))
        {
            return true;
        }

        return false;
    }

    private static bool IsCorrelationFailureMessage(string? message)
    {
        return AnalysisFailureStageClassifier.IsCorrelationQualityFailure(message);
    }

    private static bool IsDelayUntrustedMessage(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return false;
        }

        var lower = message.ToLowerInvariant();
        // A plain "not trusted" matches only when "delay" also appears somewhere in the message.
        return lower.Contains("delay untrusted", StringComparison.Ordinal)
            || lower.Contains("delay warning", StringComparison.Ordinal)
            || lower.Contains("delay chưa", StringComparison.Ordinal)
            || (lower.Contains("not trusted", StringComparison.Ordinal)
                && lower.Contains("delay", StringComparison.Ordinal));
    }

    private static bool IsAnalysisFailureMessage(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return false;
        }

        // Messages already claimed by the capture, correlation or delay matchers are excluded, so
        // the broad keywords below cannot reclassify them as a generic analysis failure.
        if (IsCaptureIncompleteMessage(message)
            || IsCorrelationFailureMessage(message)
            || IsDelayUntrustedMessage(message))
        {
            return false;
        }

        var lower = message.ToLowerInvariant();
        // These keywords are broad. Any message containing "failed" or "invalid" counts, once the
        // more specific categories above have been ruled out.
        return lower.Contains("analysis", StringComparison.Ordinal)
            || lower.Contains("deconv", StringComparison.Ordinal)
            || lower.Contains("phân tích", StringComparison.Ordinal)
            || lower.Contains("failed", StringComparison.Ordinal)
            || lower.Contains("thất bại", StringComparison.Ordinal)
            || lower.Contains("invalid", StringComparison.Ordinal);
    }

    private static string? FormatNullable(string key, double? value, string format)
    {
        // Missing or non-finite values return null so that they drop out of the joined detail
        // string. Invariant culture keeps a dot as the decimal separator.
        if (value is not { } nonNull || !double.IsFinite(nonNull))
        {
            return null;
        }

        return key + "=" + nonNull.ToString(format, CultureInfo.InvariantCulture);
    }

    private static string? FormatText(string key, string? value)
    {
        // Blank text is omitted. Other text is trimmed so that stray whitespace cannot break the
        // space-separated layout.
        return string.IsNullOrWhiteSpace(value)
            ? null
            : key + "=" + value!.Trim();
    }
}
