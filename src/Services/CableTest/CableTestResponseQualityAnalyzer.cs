/*
 * Grades a cable's measured frequency response from its ripple and the signal-to-noise ratio, and
 * turns that grade into pass, check and fail decisions. Analyze is the entry point: it measures
 * ripple in a 100 Hz–10 kHz midband and a 5–16 kHz high band, plus the overall spread and the
 * usable high-frequency limit. It then classifies the response, picks a reason string, logs both
 * and packs everything into a Metrics record. ResolveNoiseStatus, ShouldCheckOverall and
 * ShouldFailFromQuality read only that record, so Analyze must run first. Any measure that cannot
 * be computed becomes NaN, and each check skips NaN values.
 */
namespace MineLix.Services.CableTest;

using System;
using System.Collections.Generic;
using System.Linq;
using MineLix.Models;
using MineLix.Services.Diagnostics;

/// <summary>
/// Classifies cable test response quality (ripple / SNR).
/// </summary>
public static class CableTestResponseQualityAnalyzer
{
    public const double PassSnrDb = 25;
    public const double CheckSnrDb = 15;
    public const double PassRippleDb = 6;
    public const double CheckRippleDb = 9;
    public const double PassHfRippleDb = 8;
    public const double CheckHfRippleDb = 12;

    public static Metrics Analyze(
        double[] frequencyHz,
        double[] magnitudeDb,
        double snrDb,
        double noiseFloorDbFs)
    {
        // Midband ripple needs at least six finite points between 100 Hz and 10 kHz, otherwise it
        // is NaN.
        var ripple = ComputeBandRippleDb(frequencyHz, magnitudeDb, 100, 10000);
        var hfRipple = ComputeBandRippleDb(frequencyHz, magnitudeDb, 5000, 16000);
        var maxDev = ComputeMaxDeviationDb(frequencyHz, magnitudeDb, 100, 10000);
        // The usable limit is the highest-index point still within 12 dB of the mean magnitude.
        var usableHf = EstimateUsableHighFreqHz(frequencyHz, magnitudeDb, -12);

        var quality = ClassifyResponseQuality(snrDb, ripple, hfRipple);
        var verdict = BuildNoiseVerdictReason(snrDb, ripple, hfRipple, quality);

        // Infinite values are logged as NaN so the log shows one marker for every value that could
        // not be measured.
        DiagnosticLog.CableTest(
            $"response_quality ripple={(double.IsFinite(ripple) ? ripple : double.NaN):F1} " +
            $"hfRipple={(double.IsFinite(hfRipple) ? hfRipple : double.NaN):F1} " +
            $"snr={(double.IsFinite(snrDb) ? snrDb : double.NaN):F1}");
        DiagnosticLog.CableTest($"noise_verdict status={quality} reason={verdict}");

        return new Metrics(ripple, maxDev, hfRipple, snrDb, noiseFloorDbFs, usableHf, quality, verdict);
    }

    public static CableNoiseStatus ResolveNoiseStatus(Metrics metrics)
    {
        // A missing SNR counts as Noisy here, whereas ShouldFailFromQuality does not fail on a
        // missing SNR.
        if (!double.IsFinite(metrics.SnrDb) || metrics.SnrDb < CheckSnrDb)
            return CableNoiseStatus.Noisy;
        if (metrics.ResponseQuality is CableResponseQuality.Noisy or CableResponseQuality.Severe)
            return CableNoiseStatus.Noisy;
        return CableNoiseStatus.Good;
    }

    /// <summary>
    /// Returns true for Noisy quality or when either ripple exceeds its pass limit. Severe quality
    /// with finite ripple under both pass limits gives false; failing on Severe is left to
    /// ShouldFailFromQuality.
    /// </summary>
    public static bool ShouldCheckOverall(Metrics metrics)
    {
        if (metrics.ResponseQuality == CableResponseQuality.Noisy)
            return true;
        if (double.IsFinite(metrics.ResponseRippleDb) && metrics.ResponseRippleDb > PassRippleDb)
            return true;
        return double.IsFinite(metrics.HighFreqRippleDb) && metrics.HighFreqRippleDb > PassHfRippleDb;
    }

    public static bool ShouldFailFromQuality(Metrics metrics)
    {
        return metrics.ResponseQuality == CableResponseQuality.Severe
            || (double.IsFinite(metrics.SnrDb) && metrics.SnrDb < CheckSnrDb);
    }

    /// <summary>
    /// Checks run from worst to mildest, and the first match wins. A low SNR gives Severe, ripple
    /// above a check limit gives Severe, ripple above a pass limit gives Noisy, and anything else
    /// is Good. For example, SNR 30, midband ripple 7 and high-band ripple 5 passes the first two
    /// steps and returns Noisy, because 7 &gt; 6.
    /// </summary>
    private static CableResponseQuality ClassifyResponseQuality(
        double snrDb,
        double midRipple,
        double hfRipple)
    {
        if (double.IsFinite(snrDb) && snrDb < CheckSnrDb)
            return CableResponseQuality.Severe;

        var severeHfRipple = double.IsFinite(midRipple) && midRipple > CheckRippleDb;
        var severeHfRippleHigh = double.IsFinite(hfRipple) && hfRipple > CheckHfRippleDb;
        var highMidRipple = double.IsFinite(midRipple) && midRipple > PassRippleDb;
        var highHfRipple = double.IsFinite(hfRipple) && hfRipple > PassHfRippleDb;

        var severeOrFail = severeHfRipple || severeHfRippleHigh
            || (double.IsFinite(hfRipple) && hfRipple > 14.0);
        if (severeOrFail)
            return CableResponseQuality.Severe;

        if (highMidRipple || highHfRipple)
            return CableResponseQuality.Noisy;

        return CableResponseQuality.Good;
    }

    /// <summary>
    /// Switch arms are tried in order, so the first true guard names the reason. With the example
    /// above (Noisy, high-band 5, SNR 30) neither the high-frequency nor the SNR guard matches, and
    /// the reason is "MidbandRipple".
    /// </summary>
    private static string BuildNoiseVerdictReason(
        double snrDb,
        double midRipple,
        double hfRipple,
        CableResponseQuality quality)
    {
        return quality switch
        {
            CableResponseQuality.Severe when double.IsFinite(snrDb) && snrDb < CheckSnrDb => "LowSnr",
            CableResponseQuality.Severe when double.IsFinite(hfRipple) && hfRipple > CheckHfRippleDb => "HighFreqRipple",
            CableResponseQuality.Severe => "ResponseRipple",
            CableResponseQuality.Noisy when double.IsFinite(hfRipple) && hfRipple > PassHfRippleDb => "HighFreqRipple",
            CableResponseQuality.Noisy when double.IsFinite(snrDb) && snrDb < PassSnrDb => "ModerateSnr",
            CableResponseQuality.Noisy => "MidbandRipple",
            _ => "Clean"
        };
    }

    /// <summary>
    /// Fits a straight line of dB against log10 frequency across the band and doubles the largest
    /// absolute residual, which turns a ± deviation into a peak-to-peak figure. If the worst point
    /// lies 2.5 dB off the fitted line, the ripple is 5 dB. Removing the fit keeps a steady
    /// roll-off from counting as ripple.
    /// </summary>
    private static double ComputeBandRippleDb(double[] freq, double[] mag, double fLo, double fHi)
    {
        if (!TryCollectBand(freq, mag, fLo, fHi, out var logFreq, out var magDb) || magDb.Count < 6)
            return double.NaN;

        LinearRegression(logFreq, magDb, out var slope, out var intercept);
        var maxResidual = 0.0;
        for (var i = 0; i < magDb.Count; i++)
        {
            var expected = slope * logFreq[i] + intercept;
            var residual = Math.Abs(magDb[i] - expected);
            if (residual > maxResidual)
                maxResidual = residual;
        }

        return maxResidual * 2.0;
    }

    /// <summary>
    /// Unlike the ripple measure, this is the raw max−min spread with no trend removed, and it
    /// needs only four points.
    /// </summary>
    private static double ComputeMaxDeviationDb(double[] freq, double[] mag, double fLo, double fHi)
    {
        if (!TryCollectBand(freq, mag, fLo, fHi, out _, out var magDb) || magDb.Count < 4)
            return double.NaN;

        var minDb = magDb.Min();
        var maxDb = magDb.Max();
        return maxDb - minDb;
    }

    private static double EstimateUsableHighFreqHz(double[] freq, double[] mag, double lossDb)
    {
        if (freq.Length == 0)
            return double.NaN;

        // The reference level is the mean of all finite magnitudes across the whole sweep, not
        // just one band. When there are none, the result is NaN.
        var midlineDb = mag.Where(double.IsFinite).DefaultIfEmpty(double.NaN).Average();
        if (!double.IsFinite(midlineDb))
            return double.NaN;

        // Scans from the last index down and returns the first point whose level is at or above
        // the reference plus lossDb (a negative number). With a mean of −3 dB and lossDb −12, that
        // means the last point at or above −15 dB.
        for (var i = freq.Length - 1; i >= 0; i--)
        {
            if (!double.IsFinite(freq[i]) || !double.IsFinite(mag[i]))
                continue;
            if (mag[i] >= midlineDb + lossDb)
                return freq[i];
        }

        // If no point reaches the threshold, falls back to the first frequency in the sweep.
        return freq[0];
    }

    private static bool TryCollectBand(
        double[] freq,
        double[] mag,
        double fLo,
        double fHi,
        out List<double> logFreq,
        out List<double> magDb)
    {
        logFreq = new List<double>();
        magDb = new List<double>();
        // Points are paired by index up to the shorter array, and any pair with a non-finite value
        // is dropped.
        for (var i = 0; i < freq.Length && i < mag.Length; i++)
        {
            var hz = freq[i];
            if (!double.IsFinite(hz) || !double.IsFinite(mag[i]))
                continue;
            // Both band edges are inclusive.
            if (hz < fLo || hz > fHi)
                continue;

            logFreq.Add(Math.Log10(hz));
            magDb.Add(mag[i]);
        }

        return magDb.Count > 0;
    }

    /// <summary>
    /// Ordinary least-squares fit of y on x.
    /// </summary>
    private static void LinearRegression(
        IReadOnlyList<double> x,
        IReadOnlyList<double> y,
        out double slope,
        out double intercept)
    {
        var n = Math.Min(x.Count, y.Count);
        // With fewer than two points no slope exists, so the result is a flat line through the
        // only y value, or through 0.
        if (n < 2)
        {
            slope = 0;
            intercept = y.Count > 0 ? y[0] : 0;
            return;
        }

        double sumX = 0, sumY = 0, sumXY = 0, sumXX = 0;
        for (var i = 0; i < n; i++)
        {
            sumX += x[i];
            sumY += y[i];
            sumXY += x[i] * y[i];
            sumXX += x[i] * x[i];
        }

        var denom = n * sumXX - sumX * sumX;
        // A near-zero denominator means all x values are effectively equal, so the result is a
        // flat line at the mean of y.
        if (Math.Abs(denom) < 1e-12)
        {
            slope = 0;
            intercept = sumY / n;
            return;
        }

        slope = (n * sumXY - sumX * sumY) / denom;
        intercept = (sumY - slope * sumX) / n;
    }

    /// <summary>
    /// Results of one Analyze call. Any numeric field may be NaN when its band held too few valid
    /// points.
    /// </summary>
    public sealed record Metrics(
        double ResponseRippleDb,
        double ResponseMaxDeviationDb,
        double HighFreqRippleDb,
        double SnrDb,
        double NoiseFloorDbFs,
        double UsableHighFreqHz,
        CableResponseQuality ResponseQuality,
        string NoiseVerdictReason);
}
