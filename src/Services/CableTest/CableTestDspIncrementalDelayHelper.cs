/*
 * Finds delay between a reference signal and a captured signal with AcousticTfDelayFinder, refines
 * it to sub-sample precision and reports a normalized correlation at the result.
 * FindTotalDelaySamples searches only past a known interface baseline, so the result is baseline
 * plus a short incremental delay. TryMeasure searches directly between captured REF and MIC
 * channels and accepts only results between 0 and 50 ms. ToEstimate then packs a selected delay
 * and its correlation into an Estimate with a confidence label. The chain is always the same:
 * coarse search, then parabolic refinement when the window allows, then a correlation at the final
 * integer delay.
 */
using MineLix.Models;
using MineLix.Services.Measurement;

namespace MineLix.Services.CableTest;

/// <summary>v1.4.7 — GCC on captured MIC vs valid reference; delay stored without global dspDelayMs fallback.</summary>
public static class CableTestDspIncrementalDelayHelper
{
    /// <summary>
    /// Limits the search past the baseline, so only delays up to 25 ms beyond the interface latency
    /// can be found.
    /// </summary>
    public const double MaxIncrementalSearchMs = 25.0;

    /// <summary>
    /// Convenience overload that discards the raw finder result.
    /// </summary>
    public static int FindTotalDelaySamples(
        ReadOnlySpan<float> referenceMono,
        ReadOnlySpan<float> capturedMono,
        int sampleRate,
        double interfaceBaselineMs,
        out double correlation,
        out double incrementalMs) =>
        FindTotalDelaySamples(referenceMono, capturedMono, sampleRate, interfaceBaselineMs, out correlation, out incrementalMs, out _);

    public static int FindTotalDelaySamples(
        ReadOnlySpan<float> referenceMono,
        ReadOnlySpan<float> capturedMono,
        int sampleRate,
        double interfaceBaselineMs,
        out double correlation,
        out double incrementalMs,
        out AcousticTfDelayResult? gccResult)
    {
        correlation = 0.0;
        incrementalMs = 0.0;
        gccResult = null;
        // On invalid input the outputs stay at correlation 0, incremental 0 and a null finder
        // result, and -1 is returned.
        if (!double.IsFinite(interfaceBaselineMs) || interfaceBaselineMs <= 0
            || sampleRate <= 0)
        {
            return -1;
        }

        // Converts the baseline to samples, e.g. 10 ms at 48000 Hz gives round(480.0) = 480.
        var baselineStart = (int)Math.Round(interfaceBaselineMs * sampleRate / 1000.0);
        // At least 512 captured samples must remain after the baseline, and the reference must
        // hold 512 samples, or the search has too little data.
        if (baselineStart < 0 || baselineStart + 512 >= capturedMono.Length || referenceMono.Length < 512)
            return -1;

        // Slicing off the baseline makes the finder's delay relative to the baseline, so its small
        // search range covers only the incremental part.
        var capturedFromBaseline = capturedMono[baselineStart..];
        gccResult = AcousticTfDelayFinder.FindDelay(
            referenceMono,
            capturedFromBaseline,
            sampleRate,
            maxSearchMsOverride: MaxIncrementalSearchMs);
        incrementalMs = gccResult.ChosenDelayMs;
        var bestTotal = baselineStart + gccResult.ChosenDelaySamples;

        // Refinement runs on the full captured buffer around the absolute delay, using the shorter
        // length minus 256 as its window; short buffers (window ≤ 64) keep the integer result.
        var refinementWindow = Math.Min(referenceMono.Length, capturedMono.Length) - 256;
        if (refinementWindow > 64)
        {
            bestTotal = (int)Math.Round(
                SweepMeasurementService.RefineAlignmentDelaySamplesParabolic(
                    referenceMono,
                    capturedMono,
                    bestTotal,
                    refinementWindow));
            // Incremental ms is recomputed from the rounded total. For example, refined 1000.4
            // rounds to 1000; minus a baseline of 480 that leaves 520 samples, which is about
            // 10.833 ms at 48 kHz.
            incrementalMs = (bestTotal - baselineStart) * 1000.0 / sampleRate;
        }

        correlation = SweepMeasurementService.ComputeNormalizedCorrelationAtDelayForDiagnostics(
            referenceMono,
            capturedMono,
            bestTotal);
        return bestTotal;
    }
}

/// <summary>v1.5.2 — ExternalDsp REF↔MIC loop; valid only when 0–50 ms and CCF ok.</summary>
public static class CableTestDspRefMicDelayHelper
{
    public const double MaxSearchMs = 50.0;
    /// <summary>Skip GCC when either channel is near silence.</summary>
    public const double MinChannelRmsDbFs = -55.0;

    /// <summary>
    /// Returns true only for a finite delay in [0, 50] ms. On false the outputs may still hold the
    /// measured values, or NaN if the call stopped before the search.
    /// </summary>
    public static bool TryMeasure(
        ReadOnlySpan<float> capturedRefMono,
        ReadOnlySpan<float> capturedMicMono,
        int sampleRate,
        out double delayMs,
        out double correlation,
        out string method)
    {
        delayMs = double.NaN;
        correlation = 0;
        method = string.Empty;
        if (sampleRate < 4000 || capturedRefMono.Length < 512 || capturedMicMono.Length < 512)
            return false;

        var refRms = CableSweepTestService.ComputeRmsDbFsPublic(capturedRefMono);
        var micRms = CableSweepTestService.ComputeRmsDbFsPublic(capturedMicMono);
        // A NaN RMS or either channel below -55 dBFS skips the search, because correlating
        // near-silence gives no meaningful peak.
        if (!double.IsFinite(refRms) || !double.IsFinite(micRms)
            || refRms < MinChannelRmsDbFs || micRms < MinChannelRmsDbFs)
        {
            Diagnostics.DiagnosticLog.CableTest(
                $"dsp_refmic_skip reason=low_rms refRms={refRms:F1} micRms={micRms:F1}");
            return false;
        }

        var r = AcousticTfDelayFinder.FindDelay(
            capturedRefMono,
            capturedMicMono,
            sampleRate,
            maxSearchMsOverride: MaxSearchMs);

        var bestDelay = r.ChosenDelaySamples;
        delayMs = r.ChosenDelayMs;
        correlation = r.ChosenPeakCorrelation;
        method = CableTestDspBaselineWorkflowHelper.SweepDspMethod;

        var refinementWindow = Math.Min(capturedRefMono.Length, capturedMicMono.Length) - 256;
        // A negative coarse delay is not refined and falls to the range check below.
        if (refinementWindow > 64 && bestDelay >= 0)
        {
            var refined = SweepMeasurementService.RefineAlignmentDelaySamplesParabolic(
                capturedRefMono,
                capturedMicMono,
                bestDelay,
                refinementWindow);
            bestDelay = (int)Math.Round(refined);
            // Delay is taken from the unrounded refined value for sub-sample precision, while the
            // correlation uses the rounded sample index.
            delayMs = refined * 1000.0 / sampleRate;
            correlation = SweepMeasurementService.ComputeNormalizedCorrelationAtDelayForDiagnostics(
                capturedRefMono,
                capturedMicMono,
                bestDelay);
        }

        if (!double.IsFinite(delayMs) || delayMs < 0.0 || delayMs > MaxSearchMs)
        {
            Diagnostics.DiagnosticLog.CableTest(
                $"dsp_refmic_reject ms={(double.IsFinite(delayMs) ? delayMs : double.NaN):F2}");
            return false;
        }

        Diagnostics.DiagnosticLog.CableTest(
            $"dsp_refmic_ok ms={delayMs:F3} corr={correlation:F3} method={method}");
        return true;
    }

    public static CableTestDspDelayEstimator.Estimate ToEstimate(
        double selectedDelayMs,
        double rawRoundtripMs,
        double correlation,
        string method)
    {
        // Confidence uses the correlation magnitude, so -0.5 gives "Fair" and 0.8 gives "Good".
        var confidence = Math.Abs(correlation) >= 0.75 ? "Good"
            : Math.Abs(correlation) >= 0.35 ? "Fair" : "Low";
        // Only the first delay field is clamped at zero; the others keep the raw value. Delays
        // under 0.05 ms are flagged with "near_zero".
        return new CableTestDspDelayEstimator.Estimate(
            Math.Max(0.0, selectedDelayMs),
            method,
            confidence,
            rawRoundtripMs,
            selectedDelayMs,
            selectedDelayMs,
            Math.Abs(correlation),
            double.NaN,
            0.0,
            double.NaN,
            0.0,
            -1,
            correlation,
            selectedDelayMs < 0.05,
            selectedDelayMs < 0.05 ? "near_zero" : null);
    }
}
