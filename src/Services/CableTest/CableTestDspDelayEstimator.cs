/*
 * Estimates how much delay a cable path adds on top of a known baseline by running up to three
 * estimators on a reference signal and its capture, then fusing them with the raw correlation
 * delay. Compute normalises the baseline, runs incremental GCC-PHAT through a helper, then cuts
 * the capture at the baseline offset. That aligned slice feeds both a weighted phase-slope fit and
 * a lag-domain correlation peak search. SelectBest takes every raw result, filters each by its own
 * score threshold, prefers GCC-PHAT, and applies range and near-zero checks before packing all
 * intermediates into an Estimate. With no positive baseline the code runs in absolute mode, where
 * only the raw delay can become a candidate.
 */
using MineLix.Models;
using MineLix.Services.Diagnostics;

namespace MineLix.Services.CableTest;

/// <summary>DSP delay estimate fusing incremental GCC-PHAT, phase slope and impulse peak.</summary>
public static class CableTestDspDelayEstimator
{
    /// <summary>
    /// MaxGccSearchMs bounds the relative-mode raw-delta candidate, the phase-slope result, the
    /// impulse lag search and the final range check. MinTrustedDelayMs is the smallest delay that
    /// counts as real. Results below DisplayClampMs are treated as zero.
    /// </summary>
    public const double MaxGccSearchMs = 50;
    public const double PreferredGccSearchMs = 25;
    public const double MinTrustedDelayMs = 0.2;
    public const double DisplayClampMs = 0.05;
    public const double MaxPlausibleDelayMs = 50;
    public const double PhaseBandLoHz = 300;
    public const double PhaseBandHiHz = 8000;

    /// <summary>
    /// Carries the chosen delay together with every intermediate value, so a caller can see why a
    /// method won. ZeroSuspectReason is set only when ZeroSuspect is true.
    /// </summary>
    public sealed record Estimate(
        double SelectedDelayMs,
        string SelectedMethod,
        string ConfidenceLabel,
        double RawDelayMs,
        double RawDeltaMs,
        double GccIncrementalMs,
        double GccScore,
        double PhaseSlopeDelayMs,
        double PhaseSlopeConfidence,
        double ImpulseDeltaMs,
        double ImpulseScore,
        int TotalDelaySamples,
        double Correlation,
        bool ZeroSuspect,
        string? ZeroSuspectReason);

    public static Estimate Compute(
        ReadOnlySpan<float> referenceMono,
        ReadOnlySpan<float> capturedMono,
        int sampleRate,
        double baselineMs,
        double rawDelayMs)
    {
        DiagnosticLog.CableTest($"dsp_path_start baselineMs={baselineMs:F2}");
        DiagnosticLog.CableTest($"dsp_raw_delay rawMs={rawDelayMs:F2}");

        // A NaN, infinite, zero or negative baseline collapses to 0, which switches to absolute
        // mode. In that mode rawDelta equals the raw delay itself. Example: raw 14.3 ms with
        // baseline 11.8 ms gives rawDelta 2.5 ms.
        double baseline = double.IsFinite(baselineMs) && baselineMs > 0 ? baselineMs : 0;
        bool absoluteMode = baseline <= 0;
        double rawDelta = double.IsFinite(rawDelayMs) ? rawDelayMs - baseline : double.NaN;
        DiagnosticLog.CableTest($"dsp_raw_delta rawDeltaMs={rawDelta:F2} absoluteMode={absoluteMode}");

        // 1) Incremental GCC-PHAT (only relative mode)
        double gccInc = double.NaN;
        double gccScore = 0;
        int totalDelaySamples = -1;
        double corr = 0;

        if (!absoluteMode)
        {
            totalDelaySamples = CableTestDspIncrementalDelayHelper.FindTotalDelaySamples(
                referenceMono,
                capturedMono,
                sampleRate,
                baseline,
                out corr,
                out var incMs,
                out var rc);
            gccInc = incMs;
            // A null result object gives score 0, which is below SelectBest's 0.08 floor, so
            // GCC-PHAT then never becomes a candidate.
            gccScore = rc?.BandCoherenceMean ?? 0;
            DiagnosticLog.CableTest($"dsp_incremental_gcc baselineMs={baseline:F2} incrementalMs={gccInc:F2} score={gccScore:F3}");
        }

        // 2) Phase slope
        double phaseMs = double.NaN;
        double phaseConf = 0;
        double impulseMs = double.NaN;
        double impulseScore = 0;

        if (!absoluteMode && sampleRate > 0)
        {
            // Converts the baseline to a sample offset so the capture slice lines up with the
            // reference. Example: 10 ms at 48000 Hz is 480 samples.
            int baselineSamples = (int)Math.Round(baseline * sampleRate / 1000);
            var aligned = ExtractAligned(capturedMono, baselineSamples, referenceMono.Length);
            // ExtractAligned may return an empty array. Requiring 512 samples also matches the
            // minimum that EstimateImpulsePeakDelay accepts.
            if (aligned.Length >= 512)
            {
                var transfer = CableSweepTransferAnalyzer.AnalyzeTransfer(
                    referenceMono,
                    aligned,
                    sampleRate,
                    PhaseBandLoHz,
                    PhaseBandHiHz,
                    false,
                    false);
                (phaseMs, phaseConf) = EstimatePhaseSlopeGroupDelay(transfer.FrequencyHz, transfer.PhaseDeg, transfer.CoherenceOrConfidence);
                DiagnosticLog.CableTest($"dsp_phase_slope_delay ms={phaseMs:F2} confidence={phaseConf:F3}");

                (impulseMs, impulseScore) = EstimateImpulsePeakDelay(referenceMono, aligned, sampleRate);
                DiagnosticLog.CableTest($"dsp_impulse_delta ms={impulseMs:F2} score={impulseScore:F3}");
            }
        }

        // GCC did not run (absolute mode) or gave no sample count, so the count is derived from
        // the raw delay. Example: 12.5 ms at 48000 Hz gives 600 samples.
        if (totalDelaySamples < 0 && double.IsFinite(rawDelayMs))
            totalDelaySamples = (int)Math.Round(rawDelayMs * sampleRate / 1000);

        return SelectBest(
            baseline,
            rawDelayMs,
            rawDelta,
            gccInc,
            gccScore,
            phaseMs,
            phaseConf,
            impulseMs,
            impulseScore,
            totalDelaySamples,
            corr,
            absoluteMode);
    }

    internal static Estimate SelectBest(
        double baselineMs,
        double rawDelayMs,
        double rawDeltaMs,
        double gccMs,
        double gccScore,
        double phaseMs,
        double phaseConf,
        double impulseMs,
        double impulseScore,
        int totalDelaySamples,
        double correlation,
        bool absoluteMode = false)
    {
        // Each candidate pairs a delay with a score. Phase slope and impulse scores are scaled by
        // 0.85 and 0.75, so at equal raw confidence GCC-PHAT ranks first, then phase slope, then
        // impulse.
        var candidates = new List<(double Ms, string Method, double Score)>();

        if (double.IsFinite(gccMs) && gccMs >= 0 && gccScore >= 0.08)
            candidates.Add((Math.Max(0, gccMs), "GCC-PHAT", gccScore));

        if (double.IsFinite(phaseMs) && phaseMs >= 0 && phaseConf >= 0.25)
            candidates.Add((phaseMs, "Phase slope", phaseConf * 0.85));

        if (double.IsFinite(impulseMs) && impulseMs >= 0 && impulseScore >= 0.15)
            candidates.Add((impulseMs, "Impulse peak", impulseScore * 0.75));

        // Fallback: trust non-zero raw delta when methods return 0.00 (digital/USB correlation maximum at 0).
        if (double.IsFinite(rawDeltaMs) && Math.Abs(rawDeltaMs) >= MinTrustedDelayMs &&
            (absoluteMode || Math.Abs(rawDeltaMs) <= MaxGccSearchMs))
            candidates.Add((Math.Max(0, rawDeltaMs), absoluteMode ? "Path delay" : "Raw delta", absoluteMode ? 0.55 : 0.15));

        double delay;
        string method;
        string confidence;
        bool zeroSuspect = false;
        string? zeroReason = null;

        // With no candidate, the GCC value is still used if it is finite and non-negative, even
        // with a poor score. Otherwise the raw delta is used, otherwise 0.
        if (candidates.Count == 0)
        {
            delay = double.IsFinite(gccMs) && gccMs >= 0 ? Math.Max(0, gccMs)
                : double.IsFinite(rawDeltaMs) ? Math.Max(0, rawDeltaMs) : 0;
            method = absoluteMode ? "Path delay" : "Fallback";
            confidence = absoluteMode && delay >= MinTrustedDelayMs ? "Fair" : "Low";
            if (delay < DisplayClampMs)
            {
                zeroSuspect = true;
                zeroReason = "low_confidence";
            }
        }
        else
        {
            var gccCand = candidates.FirstOrDefault(c => c.Method == "GCC-PHAT");
            var phaseCand = candidates.FirstOrDefault(c => c.Method == "Phase slope");

            // GCC-PHAT wins outright only at score 0.12 or more, although it joins the list from
            // 0.08. When the phase slope lies within 0.5 ms it is averaged in. Example: GCC 3.1 ms
            // at 0.2 and phase 3.4 ms give 3.25 ms with confidence Good.
            if (gccCand.Method == "GCC-PHAT" && gccCand.Score >= 0.12)
            {
                delay = gccCand.Ms;
                method = "GCC-PHAT";
                confidence = gccCand.Score >= 0.35 ? "Good" : "Fair";
                if (phaseCand.Method == "Phase slope" && Math.Abs(phaseCand.Ms - gccCand.Ms) <= 0.5)
                {
                    delay = (gccCand.Ms + phaseCand.Ms) * 0.5;
                    confidence = "Good";
                }
            }
            else
            {
                // In absolute mode the lone Path delay candidate scores 0.55, so it is reported as
                // Good.
                var best = candidates.OrderByDescending(c => c.Score).First();
                delay = best.Ms;
                method = best.Method;
                confidence = best.Score >= 0.35 ? "Good" : best.Score >= 0.18 ? "Fair" : "Low";
            }

            // A NaN raw delta counts as near zero. hasAlternate ignores the raw-derived
            // candidates, so it asks whether a real DSP estimator found a non-zero delay with
            // usable score.
            bool rawNearZero = !double.IsFinite(rawDeltaMs) || Math.Abs(rawDeltaMs) < MinTrustedDelayMs;
            bool hasAlternate = candidates.Any(c =>
                c.Method is not ("Raw delta" or "Path delay") && c.Ms >= MinTrustedDelayMs && c.Score >= 0.12);

            if (rawNearZero && hasAlternate && delay >= MinTrustedDelayMs)
            {
                DiagnosticLog.CableTest("dsp_delay_zero_suspect reason=raw_delta_near_zero_using_alternate_method");
            }
            else if (rawNearZero && delay < DisplayClampMs && hasAlternate)
            {
                var alt = candidates
                    .Where(c => c.Method is not ("Raw delta" or "Path delay") && c.Ms >= MinTrustedDelayMs)
                    .OrderByDescending(c => c.Score)
                    .FirstOrDefault();
                if (alt.Method != null)
                {
                    delay = alt.Ms;
                    method = alt.Method;
                    confidence = alt.Score >= 0.35 ? "Good" : "Fair";
                }
            }
        }

        // In relative mode a delay above 50 ms falls outside the searched window. It is kept but
        // flagged. In absolute mode a large value only loses its Good rating.
        if (!absoluteMode && delay > MaxGccSearchMs)
        {
            confidence = "Low";
            zeroSuspect = true;
            zeroReason = "delay_exceeds_range";
        }
        else if (absoluteMode && delay > MaxPlausibleDelayMs)
        {
            if (confidence == "Good")
                confidence = "Fair";
            DiagnosticLog.CableTest($"dsp_absolute_large_delay ms={delay:F2} hint=optional_baseline_to_subtract_interface");
        }

        // Last chance to avoid reporting zero. Any candidate of at least 0.2 ms with score 0.12 or
        // more is used, including the relative Raw delta candidate, whose score is 0.15.
        if (delay < DisplayClampMs)
        {
            bool rescued = false;
            if (candidates.Any(c => c.Ms >= MinTrustedDelayMs && c.Score >= 0.12))
            {
                var alt = candidates
                    .Where(c => c.Ms >= MinTrustedDelayMs && c.Score >= 0.12)
                    .OrderByDescending(c => c.Score)
                    .First();
                delay = alt.Ms;
                method = alt.Method;
                confidence = alt.Score >= 0.35 ? "Good" : "Fair";
                rescued = true;
            }

            // A NaN raw delta fails this test. When no candidate existed, this reason overwrites
            // the earlier low_confidence one.
            if (!rescued && Math.Abs(rawDeltaMs) < 0.01 && gccScore < 0.12)
            {
                zeroSuspect = true;
                zeroReason = "baseline_may_include_dsp";
                DiagnosticLog.CableTest($"dsp_delay_zero_suspect reason={zeroReason}");
            }
        }

        DiagnosticLog.CableTest($"dsp_delay_selected ms={delay:F2} method={method} confidence={confidence}");
        return new Estimate(
            delay,
            method,
            confidence,
            rawDelayMs,
            rawDeltaMs,
            gccMs,
            gccScore,
            phaseMs,
            phaseConf,
            impulseMs,
            impulseScore,
            totalDelaySamples,
            correlation,
            zeroSuspect,
            zeroReason);
    }

    /// <summary>
    /// Fits phase against angular frequency. For a pure delay τ the phase is −2πfτ, so the slope in
    /// radians per rad/s is −τ seconds. Example: a slope of −0.002 gives 2 ms.
    /// </summary>
    internal static (double DelayMs, double Confidence) EstimatePhaseSlopeGroupDelay(
        double[] freqHz,
        double[] phaseDeg,
        double[] coherence)
    {
        if (freqHz.Length < 4 || phaseDeg.Length != freqHz.Length)
            return (double.NaN, 0);

        var fitX = new List<double>();
        var fitY = new List<double>();
        var fitW = new List<double>();

        for (int i = 0; i < freqHz.Length; i++)
        {
            double f = freqHz[i];
            if (f < PhaseBandLoHz || f > PhaseBandHiHz)
                continue;
            if (!double.IsFinite(phaseDeg[i]))
                continue;
            // A missing or non-finite coherence defaults to weight 0.5. Bins weighted below 0.12
            // are dropped.
            double w = i < coherence.Length && double.IsFinite(coherence[i]) ? Math.Clamp(coherence[i], 0, 1) : 0.5;
            if (w < 0.12)
                continue;
            fitX.Add(2 * Math.PI * f);
            fitY.Add(phaseDeg[i] * Math.PI / 180.0);
            fitW.Add(w);
        }

        if (fitX.Count < 4)
            return (double.NaN, 0);

        var (slope, _) = WeightedLinearRegression(fitX, fitY, fitW);
        double delayMs = -slope * 1000.0;
        // Slightly negative fits, down to −1 ms, are accepted and then clamped to 0 on return.
        // Anything lower, or above 50 ms, is rejected.
        if (!double.IsFinite(delayMs) || delayMs < -1 || delayMs > MaxGccSearchMs)
            return (double.NaN, 0);

        double meanW = fitW.Average();
        double cohRange = fitX.Max() - fitX.Min();
        // Confidence is the mean weight scaled by how much of a 5000 Hz span the bins cover,
        // clamped to 0.2–1. Example: bins from 300 to 8000 Hz cover 7700 Hz, so the factor is 1.
        // With a mean weight of 0.6 the confidence is 0.6, which SelectBest scores as 0.51.
        double conf = meanW * Math.Clamp(cohRange / (2 * Math.PI * 5000), 0.2, 1.0);
        return (Math.Max(0, delayMs), conf);
    }

    /// <summary>Secondary TF-style estimate: impulse envelope peak on aligned capture.</summary>
    internal static (double DelayMs, double Confidence) EstimateImpulsePeakDelay(
        ReadOnlySpan<float> referenceMono,
        ReadOnlySpan<float> alignedCaptured,
        int sampleRate)
    {
        int n = Math.Min(referenceMono.Length, alignedCaptured.Length);
        if (n < 512 || sampleRate <= 0)
            return (double.NaN, 0);

        // The lag search is capped at 50 ms and leaves at least 64 overlapping samples. The floor
        // of 64 only matters at very low sample rates. Cost grows as n times maxLag.
        int maxLag = (int)Math.Min(n - 64, sampleRate * MaxGccSearchMs / 1000);
        maxLag = Math.Max(64, maxLag);

        // Cross-correlation of reference and aligned capture per lag — find the lag of maximum
        // magnitude.
        var corrEnv = new double[maxLag + 1];
        for (int lag = 0; lag <= maxLag; lag++)
        {
            double s = 0;
            // Each lag sums reference × capture products over the whole overlap, with the capture
            // window starting at that lag. A shorter window holds only the sweep's first few Hz.
            int cnt = n - lag;
            for (int i = 0; i < cnt; i++)
            {
                float a = alignedCaptured[lag + i];
                s += referenceMono[i] * a;
            }
            corrEnv[lag] = Math.Abs(s);
        }

        int peakLag = 0;
        double peakVal = 0;
        for (int lag = 0; lag <= maxLag; lag++)
        {
            if (corrEnv[lag] > peakVal)
            {
                peakVal = corrEnv[lag];
                peakLag = lag;
            }
        }

        if (peakVal < 1e-12)
            return (double.NaN, 0);

        // The noise reference is the mean of the upper half of the lag range. The score is the
        // peak's prominence over it, near 1 for a sharp isolated peak.
        double median = corrEnv.Skip(Math.Min(maxLag / 2, maxLag)).DefaultIfEmpty(0).Average();
        double score = Math.Clamp((peakVal - median) / (peakVal + 1e-12), 0, 1);
        double delayMs = peakLag * 1000.0 / sampleRate;
        return (delayMs, score);
    }

    /// <summary>
    /// Standard weighted least squares. When all x are equal or all weights are zero the
    /// denominator vanishes and the slope is 0, which the phase-slope fit turns into a 0 ms delay.
    /// </summary>
    private static (double Slope, double Intercept) WeightedLinearRegression(
        IReadOnlyList<double> x,
        IReadOnlyList<double> y,
        IReadOnlyList<double> w)
    {
        double sw = 0, sx = 0, sy = 0, sxx = 0, sxy = 0;
        for (int i = 0; i < x.Count; i++)
        {
            double wi = w[i];
            sw += wi;
            sx += wi * x[i];
            sy += wi * y[i];
            sxx += wi * x[i] * x[i];
            sxy += wi * x[i] * y[i];
        }

        double den = sw * sxx - sx * sx;
        if (Math.Abs(den) < 1e-18)
            return (0, 0);

        double slope = (sw * sxy - sx * sy) / den;
        double intercept = (sy - slope * sx) / sw;
        return (slope, intercept);
    }

    private static float[] ExtractAligned(ReadOnlySpan<float> captured, int delay, int length)
    {
        // Returns an empty array for a negative offset or when fewer than 257 samples remain after
        // it. The slice is copied into a new buffer.
        if (delay < 0 || delay + 256 >= captured.Length)
            return Array.Empty<float>();
        int len = Math.Min(length, captured.Length - delay);
        if (len < 256)
            return Array.Empty<float>();
        var buf = new float[len];
        captured.Slice(delay, len).CopyTo(buf);
        return buf;
    }
}
