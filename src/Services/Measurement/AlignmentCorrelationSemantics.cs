/*
 * Interprets a signed alignment correlation: its magnitude grades delay strength, and its sign
 * only reports polarity. Parse turns any non-finite input into NaN for both parts. Every pass
 * check and formatter builds on it or repeats the same finiteness test, so invalid values yield a
 * dash or an "unavailable" text rather than a number. Numbers are printed at two decimals in the
 * invariant culture, and ResolveAcousticTrustCorrelation picks among three correlation sources by
 * magnitude.
 */
using System.Globalization;
using MineLix.Models;

namespace MineLix.Services.Measurement;

public static class AlignmentCorrelationSemantics
{
    /// <summary>
    /// Parsed alignment correlation at a fixed delay: <see cref="Signed"/> may be negative (inverted polarity);
    /// <see cref="Abs"/> is delay/phase strength (pass uses abs &gt;= 0.75).
    /// </summary>
    public readonly record struct Parsed(double Signed, double Abs)
    {
        /// <summary>
        /// False for NaN or infinity; Parse has already turned those into NaN.
        /// </summary>
        public bool IsFinite => double.IsFinite(Signed);

        /// <summary>
        /// Zero counts as not inverted, and NaN compares false, so invalid values are never
        /// reported as inverted.
        /// </summary>
        public bool IsInvertedSign => Signed < 0;

        /// <summary>Delay-strength PASS uses absolute correlation (polarity-independent).</summary>
        public bool IsDelayStrengthPass(double threshold) => IsFinite && Abs >= threshold;
    }

    /// <summary>
    /// For example, −0.82 gives (−0.82, 0.82), and +∞ gives (NaN, NaN).
    /// </summary>
    public static Parsed Parse(double signed)
    {
        if (!double.IsFinite(signed))
            return new Parsed(double.NaN, double.NaN);

        return new Parsed(signed, Math.Abs(signed));
    }

    /// <summary>
    /// Returns NaN for non-finite input.
    /// </summary>
    public static double Abs(double signed) => Parse(signed).Abs;

    public static bool IsDelayStrengthPass(double signed, double threshold = 0.75)
        => Parse(signed).IsDelayStrengthPass(threshold);

    /// <summary>
    /// True for non-finite input, since such values never pass.
    /// </summary>
    public static bool IsDelayStrengthBelow(double signed, double threshold)
        => !IsDelayStrengthPass(signed, threshold);

    public static string FormatSigned(double signed)
    {
        if (!double.IsFinite(signed))
            return "—";
        // The invariant culture keeps a dot decimal separator in any locale; −0.8249 prints as
        // "-0.82".
        return signed.ToString("0.00", CultureInfo.InvariantCulture);
    }

    public static string FormatAbs(double signed)
    {
        if (!double.IsFinite(signed))
            return "—";
        return Math.Abs(signed).ToString("0.00", CultureInfo.InvariantCulture);
    }

    /// <summary>Primary quality line — absolute / delay-strength magnitude (inversion does not zero quality).</summary>
    public static string FormatCorrelationQualityLine(double signed)
    {
        if (!double.IsFinite(signed))
            return "Correlation: —";
        return "Correlation: " + FormatAbs(signed);
    }

    /// <summary>
    /// Overlay text is identical to the quality line and shows magnitude only.
    /// </summary>
    public static string FormatCorrelationOverlayLine(double signed) => FormatCorrelationQualityLine(signed);

    public static string FormatSignedCorrelationDiagnosticLine(double signed)
    {
        if (!double.IsFinite(signed))
            return "Signed correlation: —";
        return "Signed correlation: " + FormatSigned(signed);
    }

    public static string FormatPolarityCardLine(MeasuredPolarityKind kind) => kind switch
    {
        MeasuredPolarityKind.Positive => "Polarity (+)",
        MeasuredPolarityKind.Negative => "Polarity (-)",
        _ => "Polarity Unknown"
    };

    /// <summary>CHỈ SỐ GỐC / grading — PASS when |correlation| &gt;= <paramref name="passThreshold"/>.</summary>
    public static string FormatDelayStrengthLine(double signed, double passThreshold = 0.75)
    {
        var p = Parse(signed);
        if (!p.IsFinite)
            return "Delay strength: —";
        // For example, −0.80 with the default 0.75 threshold gives "Delay strength: 0.80 PASS".
        string verdict = p.IsDelayStrengthPass(passThreshold) ? "PASS" : "FAIL";
        return "Delay strength: " + FormatAbs(signed) + " " + verdict;
    }

    public static string FormatDelayStrengthWithPolarityNote(double signed, bool polarityInverted, double passThreshold = 0.75)
    {
        string line = FormatDelayStrengthLine(signed, passThreshold);
        // The polarity note is appended only when the caller reports an inversion and the value is
        // finite.
        if (!polarityInverted || !Parse(signed).IsFinite)
            return line;
        return line + "; polarity inverted (signed corr " + FormatSigned(signed) + ")";
    }

    /// <summary>Quality-gate status copy — does not imply failure when |correlation| &gt;= threshold.</summary>
    public static string FormatBelowThresholdMessage(double signed, double threshold = 0.75)
    {
        var p = Parse(signed);
        if (!p.IsFinite)
            return "Delay strength unavailable — correlation invalid.";

        // A passing value returns the delay-strength line, with the polarity note when the sign is
        // negative, so no failure is reported.
        if (p.IsDelayStrengthPass(threshold))
            return FormatDelayStrengthWithPolarityNote(signed, p.IsInvertedSign, threshold);

        // For example, 0.40 with threshold 0.75 gives "Delay strength 0.40 FAIL — need >= 0.75
        // (signed corr 0.40).".
        return $"Delay strength {FormatAbs(signed)} FAIL — need >= {threshold:0.00} (signed corr {FormatSigned(signed)}).";
    }

    public static string FormatLabPassStatusMessage(double? delayMs, double signedCorr, MeasuredPolarityKind polarity)
    {
        string corrText = FormatAbs(signedCorr);
        string delayText = delayMs is { } d && double.IsFinite(d) ? $"{d:0.##} ms" : "—";
        // Negative polarity drops the delay from the message; every other polarity, including
        // unknown, gets the delay text.
        if (polarity == MeasuredPolarityKind.Negative)
            return $"DSP path LAB PASS — inverted polarity detected; delay strength {corrText}. Official locked until DALVEVO Invert confirmed.";
        return $"DSP path LAB PASS — delay {delayText}, delay strength {corrText}; REF/MIC level warning. Official FIR locked.";
    }

    /// <summary>Pick comparable correlation magnitude for acoustic trust (broadband first, stronger alternatives override).</summary>
    public static double ResolveAcousticTrustCorrelation(
        double broadbandAtForcedDelay,
        double bandLimitedAtChosenPeak,
        double? diagnosticRefMicAtBestDelay)
    {
        // Primary: broadband correlation at the forced delay.
        double best = broadbandAtForcedDelay;

        // Fallbacks replace it only when clearly stronger.
        if (double.IsFinite(bandLimitedAtChosenPeak)
            && (!double.IsFinite(best) || Math.Abs(bandLimitedAtChosenPeak) > Math.Abs(best) + 0.03))
            best = bandLimitedAtChosenPeak;

        // The diagnostic value is compared with the possibly updated best, so it must beat both
        // earlier sources by more than 0.03. For example, broadband 0.60 stays ahead of
        // band-limited 0.62 (not above 0.63), then a diagnostic −0.70 wins.
        if (diagnosticRefMicAtBestDelay is { } diagRaw && double.IsFinite(diagRaw)
            && (!double.IsFinite(best) || Math.Abs(diagRaw) > Math.Abs(best) + 0.03))
            best = diagRaw;

        // The winner keeps its sign; the result is non-finite only when no input is finite.
        return best;
    }
}
