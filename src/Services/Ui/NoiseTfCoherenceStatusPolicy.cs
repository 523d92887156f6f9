/*
 * Maps a mean coherence (gamma squared) onto quality labels, brush hex strings, percent text and
 * status lines, and resolves fine-delay warnings and phase smoothing widths for the noise
 * transfer-function UI. The label and brush resolvers share one banding rule. A non-finite value
 * falls into the unavailable case. Otherwise the value is clamped to 0..1, and a value at or above
 * ExcellentThreshold or ModerateThreshold falls into the higher band. The formatters build their
 * text from those resolvers, so changing a threshold changes labels, colours and status lines
 * together.
 */
using System;
using System.Globalization;
using System.Windows.Media;
using MineLix.Models;
using MineLix.Services.Analysis;

namespace MineLix.Services.Ui;

public static class NoiseTfCoherenceStatusPolicy
{
    public const double ExcellentThreshold = 0.85;
    public const double ModerateThreshold = 0.6;
    public const double HideTrustBelowCoherence = 0.15;
    public const double PhaseSmoothHalfWidthOct = 1d / 24d;

    public const string QualityExcellent = "Rất tốt";
    public const string QualityModerate = "Trung bình";
    public const string QualityLow = "Kém";
    public const string QualityUnavailable = "Chưa có";

    public const string QualityPoorUnstableEn = "Poor / Unstable";
    public const string QualityModerateEn = "Moderate";
    public const string QualityGoodEn = "Good";
    public const string QualityExcellentEn = "Excellent";
    public const string QualityUnavailableEn = "—";

    public const string BrushExcellent = "#22C55E";
    public const string BrushModerate = "#F59E0B";
    public const string BrushLow = "#EF4444";
    public const string BrushUnavailable = "#9FA8B8";

    public const string BrushOverlayOff = "#9FA8B8";
    public const string BrushOverlayOn = "#DDE3EA";

    public const double LargeFineCorrectionMs = 0.5;
    public const string LargeFineCorrectionWarning = "Fine lớn — kiểm tra lại pha";
    public const string BrushLargeFineWarning = "#F59E0B";

    /// <summary>
    /// Clamping keeps out-of-range input in a band: 1.2 becomes 1 and counts as excellent, -0.1
    /// becomes 0 and counts as low. Exactly 0.6 is moderate because the comparisons use &gt;=.
    /// </summary>
    public static string ResolveQualityLabel(double coherenceMeanGamma2)
    {
        if (!double.IsFinite(coherenceMeanGamma2))
        {
            return QualityUnavailable;
        }

        double g = Math.Clamp(coherenceMeanGamma2, 0, 1);
        if (g >= ExcellentThreshold)
        {
            return QualityExcellent;
        }

        if (g >= ModerateThreshold)
        {
            return QualityModerate;
        }

        return QualityLow;
    }

    /// <summary>Live measurement bar labels (English, measurement semantics).</summary>
    public static string ResolveQualityLabelEn(double coherenceMeanGamma2)
    {
        if (!double.IsFinite(coherenceMeanGamma2))
        {
            return QualityUnavailableEn;
        }

        double g = Math.Clamp(coherenceMeanGamma2, 0, 1);
        if (g >= ExcellentThreshold)
        {
            return QualityExcellentEn;
        }

        if (g >= ModerateThreshold)
        {
            return QualityModerateEn;
        }

        return QualityPoorUnstableEn;
    }

    /// <summary>
    /// For 0.734 this gives "Signal Quality: 73% — Moderate"; for NaN both parts are dashes.
    /// </summary>
    public static string FormatSignalQualityStatusLine(double coherenceMeanGamma2)
    {
        string pct = FormatPercent(coherenceMeanGamma2);
        string label = ResolveQualityLabelEn(coherenceMeanGamma2);
        return $"Signal Quality: {pct} — {label}";
    }

    /// <summary>
    /// The band order must match ResolveQualityLabel so that a label and its colour agree.
    /// </summary>
    public static string ResolveQualityBrushHex(double coherenceMeanGamma2)
    {
        if (!double.IsFinite(coherenceMeanGamma2))
        {
            return BrushUnavailable;
        }

        double g = Math.Clamp(coherenceMeanGamma2, 0, 1);
        if (g >= ExcellentThreshold)
        {
            return BrushExcellent;
        }

        if (g >= ModerateThreshold)
        {
            return BrushModerate;
        }

        return BrushLow;
    }

    /// <summary>
    /// Formats with the invariant culture and no decimals, so 0.734 gives 73.4 and then "73%"
    /// whatever the UI culture is.
    /// </summary>
    public static string FormatPercent(double coherenceMeanGamma2)
    {
        if (!double.IsFinite(coherenceMeanGamma2))
        {
            return "—";
        }

        double pct = Math.Clamp(coherenceMeanGamma2, 0, 1) * 100d;
        return string.Create(CultureInfo.InvariantCulture, $"{pct:0}%");
    }

    /// <summary>
    /// The non-finite branch builds the dash text itself, giving the same result as passing the
    /// dash from FormatPercent.
    /// </summary>
    public static string FormatReliabilityLine(double coherenceMeanGamma2)
    {
        if (!double.IsFinite(coherenceMeanGamma2))
        {
            return "Độ tin cậy: —";
        }

        return $"Độ tin cậy: {FormatPercent(coherenceMeanGamma2)}";
    }

    public static string FormatQualityLine(double coherenceMeanGamma2)
    {
        return $"Chất lượng: {ResolveQualityLabel(coherenceMeanGamma2)}";
    }

    public static string FormatOverlayValue(bool overlayVisible)
    {
        return overlayVisible ? "Bật" : "Tắt";
    }

    public static string FormatOverlayToggleLine(bool overlayVisible)
    {
        return $"Overlay: {FormatOverlayValue(overlayVisible)}";
    }

    /// <summary>
    /// Returns the same on/off word as FormatOverlayValue.
    /// </summary>
    public static string FormatOverlayStatusLine(bool overlayVisible, double coherenceMeanGamma2)
    {
        return FormatOverlayValue(overlayVisible);
    }

    public static string ResolveOverlayStatusBrushHex(bool overlayVisible, double coherenceMeanGamma2)
    {
        if (!overlayVisible)
        {
            return BrushOverlayOff;
        }

        return BrushOverlayOn;
    }

    /// <summary>
    /// Builds a new brush from the hex string on every call.
    /// </summary>
    public static Brush ResolveOverlayStatusBrush(bool overlayVisible, double coherenceMeanGamma2)
    {
        return ParseBrush(ResolveOverlayStatusBrushHex(overlayVisible, coherenceMeanGamma2));
    }

    /// <summary>
    /// The test uses the magnitude, so -0.5 ms counts as large and 0.49 ms does not. NaN and
    /// infinities are never large.
    /// </summary>
    public static bool IsLargeFineCorrection(double fineCorrectionMs)
    {
        return double.IsFinite(fineCorrectionMs) && Math.Abs(fineCorrectionMs) >= LargeFineCorrectionMs;
    }

    /// <summary>
    /// Returns null below the limit, so a caller can treat null as "show no warning".
    /// </summary>
    public static string? FormatLargeFineWarning(double fineCorrectionMs)
    {
        return IsLargeFineCorrection(fineCorrectionMs) ? LargeFineCorrectionWarning : null;
    }

    public static double ResolvePhaseSmoothingHalfWidthOct(NoiseTfPhaseChartReadabilityMode mode)
    {
        return NoiseTfPhaseSmoothingPolicy.ResolveHalfWidthOct(mode);
    }

    /// <summary>
    /// Preview mượt riêng cho live measurement.
    /// Trả về 0 nếu lựa chọn yêu cầu smoothing chưa hợp lệ.
    /// </summary>
    public static double ResolvePhaseSmoothingHalfWidthOct(bool smoothDisplay, double magnitudeSmoothingHalfWidthOct)
    {
        // Passes the magnitude half-width through only when smoothing is on and the width is
        // positive and finite. For example (true, 1/6) gives 1/6, while (true, NaN) or (false,
        // 1/6) gives 0.
        if (!smoothDisplay
            || !double.IsFinite(magnitudeSmoothingHalfWidthOct)
            || magnitudeSmoothingHalfWidthOct <= 0d)
        {
            return 0d;
        }

        return magnitudeSmoothingHalfWidthOct;
    }

    /// <summary>
    /// Passes a half-width of 0, which fails the positive check, so this overload returns 0
    /// whatever smoothDisplay is.
    /// </summary>
    public static double ResolvePhaseSmoothingHalfWidthOct(bool smoothDisplay)
    {
        return ResolvePhaseSmoothingHalfWidthOct(smoothDisplay, 0d);
    }

    /// <summary>
    /// Expects a string that the WPF ColorConverter accepts, such as the #RRGGBB constants in this
    /// class.
    /// </summary>
    public static Brush ParseBrush(string hex)
    {
        return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
    }
}
