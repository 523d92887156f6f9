/*
 * Judges a noise-only measurement capture from its metrics and returns a Pass, Warning or Fail
 * evaluation carrying a measurement snapshot. Evaluate first asks
 * AutoEqMeasurementFailReasonResolver for a fail reason and, if one is found, returns Fail with a
 * review snapshot that keeps the spectrum only when enough bins are usable. Otherwise it builds a
 * snapshot and returns Warning when stability is under the pass threshold. It then optionally runs
 * AutoEqStepResponseSanityGate, which can turn the capture into a Fail or attach an advisory
 * warning to a Pass. Every snapshot is stamped with the current UTC time and a short fingerprint
 * hashed from step, time, averaging length and a sample of the spectrum.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MineLix.Models.AutoEq;

namespace MineLix.Services.Analysis.AutoEq;

/// <summary>Pass/fail rules for Noise-only measurement capture.</summary>
public static class AutoEqNoiseMeasurementGate
{
    public const double DefaultMinRmsDbFs = -52.0;
    /// <summary>Strict Pass threshold (Windows live spectrum noise-only captures).</summary>
    public const double DefaultMinStabilityPass = 70.0;
    public const double DefaultMinStabilityWarning = 50.0;
    /// <summary>
    /// Minimum number of frequency points, and of finite magnitudes, a failed capture needs for its
    /// review snapshot to keep the spectrum arrays; with fewer, only metadata is kept.
    /// </summary>
    public const int MinValidBins = 32;

    public static AutoEqNoiseCaptureEvaluation Evaluate(
        AutoEqNoiseCaptureRequest request,
        AutoEqMeasurementCaptureMetrics metrics,
        bool applyResponseSanity = true)
    {
        var frequenciesHz = metrics.FrequenciesHz;
        var magnitudeDb = metrics.MagnitudeDb;
        var smoothedDb = metrics.SmoothedDb;
        _ = metrics.FrameCount;
        var averageSeconds = metrics.AverageSeconds;
        var peakDbFs = metrics.PeakDbFs;
        var rmsDbFs = metrics.RmsDbFs;
        var stability = metrics.NoiseStabilityScore;
        var clipping = metrics.ClippingDetected;
        // Recorded in the snapshot but not used to pick the outcome here: true only when RMS is
        // finite, above -58 dBFS and no clipping was seen, so an RMS of -60 dBFS gives false.
        var noiseFloorOk = double.IsFinite(rmsDbFs)
            && rmsDbFs > -58.0
            && !clipping;

        // The resolver runs before any stability or sanity check, so any non-null reason ends the
        // evaluation as Fail; metrics are passed on so the detail text can draw on them.
        var failReason = AutoEqMeasurementFailReasonResolver.Resolve(metrics);
        if (failReason is { } resolvedFailReason)
        {
            return Fail(
                resolvedFailReason,
                TryBuildFailReviewSnapshot(
                    request,
                    resolvedFailReason,
                    frequenciesHz,
                    magnitudeDb,
                    smoothedDb,
                    averageSeconds,
                    request.AverageSeconds,
                    peakDbFs,
                    rmsDbFs,
                    stability,
                    clipping,
                    noiseFloorOk,
                    metrics.PinkNoiseDetected),
                metrics);
        }

        // Counts only finite magnitudes and is used solely in the pass summaries.
        var validBins = CountFinite(magnitudeDb);
        // The base snapshot starts as sanity Pass when sanity checking is on and NotApplied when
        // it is off; the branches below derive their snapshots from it with `with` copies.
        var snapshot = BuildSnapshot(
            request,
            frequenciesHz,
            magnitudeDb,
            smoothedDb,
            averageSeconds,
            request.AverageSeconds,
            peakDbFs,
            rmsDbFs,
            stability,
            clipping,
            noiseFloorOk,
            metrics.PinkNoiseDetected,
            applyResponseSanity ? AutoEqResponseSanityStatus.Pass : AutoEqResponseSanityStatus.NotApplied,
            warningAccepted: false);

        // The tiny epsilon lets a score a hair under 70 count as passing: 69.9999995 becomes
        // 70.0000005 and passes, while 69.9 becomes 69.900001 and gives Warning. This branch
        // returns before the sanity gate, so its snapshot is marked NotApplied.
        if (stability + 0.000001 < DefaultMinStabilityPass)
        {
            return new AutoEqNoiseCaptureEvaluation
            {
                Outcome = AutoEqNoiseCaptureOutcome.Warning,
                Snapshot = snapshot with { ResponseSanityStatus = AutoEqResponseSanityStatus.NotApplied },
                Summary = $"Captured with warning — stability {stability:0}/100.",
                Detail = "Noise stability borderline — review before Auto EQ.",
            };
        }

        // When response sanity is off, the snapshot stays NotApplied and the capture passes on
        // stability alone.
        if (applyResponseSanity)
        {
            // A false result fails the capture as NoValidSpectrum; the gate's own message becomes
            // the summary when it supplies one, else the generic NoValidSpectrum summary is used.
            if (!AutoEqStepResponseSanityGate.TryEvaluate(frequenciesHz, smoothedDb, out var sanityFail, out var sanityWarning))
            {
                return Fail(
                    AutoEqMeasurementFailReason.NoValidSpectrum,
                    snapshot with
                    {
                        FailReason = AutoEqMeasurementFailReason.NoValidSpectrum,
                        ResponseSanityStatus = AutoEqResponseSanityStatus.Fail,
                    },
                    summaryOverride: sanityFail
                    ?? AutoEqMeasurementFailMessageHelper.BuildSummary(AutoEqMeasurementFailReason.NoValidSpectrum, null));
            }

            // A non-blank warning keeps the outcome Pass but marks the snapshot's sanity status
            // Warning and exposes the text both as Detail and as AdvisoryWarning.
            if (!string.IsNullOrWhiteSpace(sanityWarning))
            {
                var warned = snapshot with { ResponseSanityStatus = AutoEqResponseSanityStatus.Warning };
                return new AutoEqNoiseCaptureEvaluation
                {
                    Outcome = AutoEqNoiseCaptureOutcome.Pass,
                    Snapshot = warned,
                    Summary = $"Pass — {averageSeconds:0.0} s, {validBins} bins, stability {stability:0}/100.",
                    Detail = sanityWarning,
                    AdvisoryWarning = sanityWarning,
                };
            }
        }

        // Reached when stability passes and either sanity is off or the gate returned neither
        // failure nor warning.
        return new AutoEqNoiseCaptureEvaluation
        {
            Outcome = AutoEqNoiseCaptureOutcome.Pass,
            Snapshot = snapshot,
            Summary = $"Pass — {averageSeconds:0.0} s, {validBins} bins, stability {stability:0}/100.",
        };
    }

    /// <summary>
    /// Summary and Detail get the same text, taken from the override when given, else from
    /// BuildDetail; the sanity-failure path passes no metrics, so BuildDetail would receive null
    /// there.
    /// </summary>
    private static AutoEqNoiseCaptureEvaluation Fail(
        AutoEqMeasurementFailReason reason,
        AutoEqMeasurementSnapshot snapshot,
        AutoEqMeasurementCaptureMetrics? metrics = null,
        string? summaryOverride = null)
    {
        var summary = summaryOverride ?? AutoEqMeasurementFailMessageHelper.BuildDetail(reason, metrics);
        return new AutoEqNoiseCaptureEvaluation
        {
            Outcome = AutoEqNoiseCaptureOutcome.Fail,
            FailReason = reason,
            Snapshot = snapshot,
            Summary = summary,
            Detail = summary,
        };
    }

    /// <summary>
    /// Keeps the spectrum for review only when there are at least 32 frequencies and at least 32
    /// finite magnitudes; smoothed data falls back to the raw magnitudes when the two arrays differ
    /// in length. Either way the snapshot carries the fail reason and sanity status Fail.
    /// </summary>
    private static AutoEqMeasurementSnapshot TryBuildFailReviewSnapshot(
        AutoEqNoiseCaptureRequest request,
        AutoEqMeasurementFailReason failReason,
        double[] frequenciesHz,
        double[] magnitudeDb,
        double[] smoothedDb,
        double averageSeconds,
        double requiredAverageSeconds,
        double peakDbFs,
        double rmsDbFs,
        double noiseStabilityScore,
        bool clippingDetected,
        bool noiseFloorOk,
        bool pinkNoiseDetected)
    {
        if (frequenciesHz.Length < MinValidBins || CountFinite(magnitudeDb) < MinValidBins)
        {
            return BuildMetadataSnapshot(
                request,
                failReason,
                averageSeconds,
                requiredAverageSeconds,
                peakDbFs,
                rmsDbFs,
                noiseStabilityScore,
                clippingDetected,
                noiseFloorOk,
                pinkNoiseDetected);
        }

        return BuildSnapshot(
            request,
            frequenciesHz,
            magnitudeDb,
            smoothedDb.Length == magnitudeDb.Length ? smoothedDb : magnitudeDb,
            averageSeconds,
            requiredAverageSeconds,
            peakDbFs,
            rmsDbFs,
            noiseStabilityScore,
            clippingDetected,
            noiseFloorOk,
            pinkNoiseDetected,
            AutoEqResponseSanityStatus.Fail,
            warningAccepted: false,
            failReason: failReason);
    }

    /// <summary>
    /// Used when the spectrum is too sparse to review: all three arrays are empty and the
    /// fingerprint hashes an empty spectrum, so only step, time and averaging length tell such
    /// snapshots apart.
    /// </summary>
    private static AutoEqMeasurementSnapshot BuildMetadataSnapshot(
        AutoEqNoiseCaptureRequest request,
        AutoEqMeasurementFailReason failReason,
        double averageSeconds,
        double requiredAverageSeconds,
        double peakDbFs,
        double rmsDbFs,
        double noiseStabilityScore,
        bool clippingDetected,
        bool noiseFloorOk,
        bool pinkNoiseDetected)
    {
        var capturedAtUtc = DateTime.UtcNow;
        return new AutoEqMeasurementSnapshot
        {
            Step = request.Step,
            CapturedAtUtc = capturedAtUtc,
            FrequencyHz = [],
            MagnitudeDb = [],
            SmoothedMagnitudeDb = [],
            AverageSeconds = averageSeconds,
            RequiredAverageSeconds = requiredAverageSeconds,
            Smoothing = request.Smoothing,
            PeakDbFs = peakDbFs,
            RmsDbFs = rmsDbFs,
            NoiseStabilityScore = noiseStabilityScore,
            ClippingDetected = clippingDetected,
            NoiseFloorOk = noiseFloorOk,
            PinkNoiseDetected = pinkNoiseDetected,
            FailReason = failReason,
            ResponseSanityStatus = AutoEqResponseSanityStatus.Fail,
            Fingerprint = BuildFingerprint(request.Step, capturedAtUtc, Array.Empty<double>(), averageSeconds),
        };
    }

    private static AutoEqMeasurementSnapshot BuildSnapshot(
        AutoEqNoiseCaptureRequest request,
        double[] frequenciesHz,
        double[] magnitudeDb,
        double[] smoothedDb,
        double averageSeconds,
        double requiredAverageSeconds,
        double peakDbFs,
        double rmsDbFs,
        double noiseStabilityScore,
        bool clippingDetected,
        bool noiseFloorOk,
        bool pinkNoiseDetected,
        AutoEqResponseSanityStatus responseSanityStatus,
        bool warningAccepted = false,
        AutoEqMeasurementFailReason failReason = AutoEqMeasurementFailReason.None)
    {
        // The timestamp is taken at build time and feeds the fingerprint, so two snapshots of
        // identical data still get different fingerprints.
        var capturedAtUtc = DateTime.UtcNow;
        // Arrays are cloned so later changes to the metrics arrays do not reach the stored
        // snapshot; the fingerprint reads the uncloned magnitudes, which hold the same values.
        return new AutoEqMeasurementSnapshot
        {
            Step = request.Step,
            CapturedAtUtc = capturedAtUtc,
            FrequencyHz = (double[])frequenciesHz.Clone(),
            MagnitudeDb = (double[])magnitudeDb.Clone(),
            SmoothedMagnitudeDb = (double[])smoothedDb.Clone(),
            AverageSeconds = averageSeconds,
            RequiredAverageSeconds = requiredAverageSeconds,
            Smoothing = request.Smoothing,
            PeakDbFs = peakDbFs,
            RmsDbFs = rmsDbFs,
            NoiseStabilityScore = noiseStabilityScore,
            ClippingDetected = clippingDetected,
            NoiseFloorOk = noiseFloorOk,
            PinkNoiseDetected = pinkNoiseDetected,
            FailReason = failReason,
            ResponseSanityStatus = responseSanityStatus,
            WarningAccepted = warningAccepted,
            Fingerprint = BuildFingerprint(request.Step, capturedAtUtc, magnitudeDb, averageSeconds),
        };
    }

    public static string BuildFingerprint(
        AutoEqWizardStep step,
        DateTime capturedAtUtc,
        IReadOnlyList<double> magnitudeDb,
        double averageSeconds)
    {
        // Combines the step name, the round-trip ("O") timestamp, the averaging length to at most
        // three decimals and the sampled spectrum string into one text to hash.
        var raw = $"{step}|{capturedAtUtc:O}|{averageSeconds:0.###}|{HashSpectrum(magnitudeDb)}";
        var bytes = System.Text.Encoding.UTF8.GetBytes(raw);
        var hash = System.Security.Cryptography.SHA256.HashData(bytes);
        // Keeps the first 8 of the 32 SHA-256 bytes, giving 16 uppercase hex characters.
        return Convert.ToHexString(hash.AsSpan(0, 8));
    }

    private static string HashSpectrum(IReadOnlyList<double> magnitudeDb)
    {
        var sb = new System.Text.StringBuilder(magnitudeDb.Count * 6);
        // Samples about 24 to 25 points across the spectrum: with 512 bins the stride is 21,
        // reading indices 0, 21, … 504 (25 values); below 48 bins the stride is 1 and every value
        // is read; an empty list yields an empty string.
        var stride = Math.Max(1, magnitudeDb.Count / 24);
        for (var i = 0; i < magnitudeDb.Count; i += stride)
        {
            var v = magnitudeDb[i];
            // Values are written with two decimals in invariant culture so the string does not
            // depend on locale; NaN and infinities become "x".
            sb.Append(double.IsFinite(v) ? v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) : "x");
            sb.Append(';');
        }

        return sb.ToString();
    }

    /// <summary>
    /// Counts entries that are neither NaN nor infinite; an empty list gives 0.
    /// </summary>
    private static int CountFinite(IReadOnlyList<double> values)
    {
        var n = 0;
        for (var i = 0; i < values.Count; i++)
        {
            if (double.IsFinite(values[i]))
            {
                n++;
            }
        }

        return n;
    }
}
