/*
 * Assembles one audit snapshot from a finished sweep analysis result and its options, for
 * comparing DSP implementations. It converts linear RMS and peak levels to dBFS, counts usable
 * bins and runs the polarity evaluator. Timing, delay, FFT size, polarity scores and median levels
 * are gathered into one record. The optional parameters override values taken from the result only
 * when they are positive, or non-null for polarity.
 */
using System;
using System.Numerics;
using MineLix.Models;
using MineLix.Services.Analysis;

namespace MineLix.Services.Measurement;

/// <summary>根据扫频分析结果组装 DSP 对比用的共用指标快照。</summary>
public static class SweepDspAuditSnapshotBuilder
{
    /// <summary>
    /// These two labels name the transfer path recorded in the snapshot, chosen by
    /// SkipDisplayMagnitudeNormalization.
    /// </summary>
    public const string TransferFormulaWienerIrGate = "H = Y*conj(X)/(|X|^2+eps) → IFFT → time-gate → FFT(mag/phase)";
    public const string TransferFormulaWienerDirectH1 = "H = Y*conj(X)/(|X|^2+eps) → |H|, atan2(Im,Re) (SkipDisplayMagnitudeNormalization)";

    public static SweepDspAuditSnapshot FromResult(
        SweepMeasurementResult result,
        SweepAnalyzeOptions options,
        double sweepStartHz = 20,
        double sweepEndHz = 20000,
        double sweepDurationSeconds = 0,
        int refSampleCount = 0,
        int micSampleCount = 0,
        int captureOffsetSamples = 0,
        bool? polarityInverted = null)
    {
        // This one flag sets the formula label and UsedDirectWienerSpectrum, and its inverse sets
        // DisplayMagnitudeNormalizationApplied.
        bool usedDirectH1 = options.SkipDisplayMagnitudeNormalization;
        double refRmsDb = LinearToDbfs(result.RefRmsLinear);
        double micRmsDb = LinearToDbfs(result.MicRmsLinear);
        double refPeakDb = LinearToDbfs(result.RefPeakLinear);
        // The mic peak comes from RecordedSweepPeak rather than a separate mic peak field.
        double micPeakDb = LinearToDbfs(result.RecordedSweepPeak);

        int validBins = 0;
        // A bin counts only if both its magnitude and its frequency are finite. FrequenciesHz must
        // be at least as long as MagnitudeDb, or the indexing throws.
        for (int i = 0; i < result.MagnitudeDb.Length; i++)
        {
            if (double.IsFinite(result.MagnitudeDb[i]) && double.IsFinite(result.FrequenciesHz[i]))
                validBins++;
        }

        // The polarity report is always computed, so its scores are recorded even when a
        // polarityInverted override decides IsPolarityInverted.
        var polarityReport = SweepPolarityEvaluator.EvaluateForAcousticTf(result, result.AlignmentCorrelation);

        // Fallback duration is UsedSampleCount / SampleRate: 96000 samples at 48000 Hz gives 2 s,
        // and the Max guard avoids dividing by zero. Fallback mic count adds the alignment delay
        // to the used count. Both medians use the 80–16000 Hz band.
        return new SweepDspAuditSnapshot
        {
            SampleRate = result.SampleRate,
            SweepStartHz = sweepStartHz,
            SweepEndHz = sweepEndHz,
            SweepDurationSeconds = sweepDurationSeconds > 0
                ? sweepDurationSeconds
                : result.UsedSampleCount / Math.Max(1.0, result.SampleRate),
            RefSampleCount = refSampleCount > 0 ? refSampleCount : result.UsedSampleCount,
            MicSampleCount = micSampleCount > 0 ? micSampleCount : result.UsedSampleCount + result.AlignmentDelaySamples,
            CaptureOffsetSamples = captureOffsetSamples,
            FftSize = result.DeconvolutionFftSize,
            WindowType = "rectangular_zero_pad",
            WindowCoherentGain = 1.0,
            RefPeakIndex = IndexOfAbsPeak(result.ImpulseResponse),
            MicPeakIndex = result.AlignmentDelaySamples,
            FoundDelaySamples = result.AlignmentDelaySamplesRefined,
            FoundDelayMs = result.TotalMeasuredDelayMs,
            InsertedDelayMs = null,
            FineDelayMs = 0,
            EffectiveDelayMs = result.TotalMeasuredDelayMs,
            TransferFormulaName = usedDirectH1 ? TransferFormulaWienerDirectH1 : TransferFormulaWienerIrGate,
            DelayCompensationSign = "AddDelayPhase",
            IsPolarityInverted = polarityInverted ?? (polarityReport.Kind == MeasuredPolarityKind.Negative),
            ValidBinCount = validBins,
            RefRmsDbfs = refRmsDb,
            MicRmsDbfs = micRmsDb,
            RefPeakDbfs = refPeakDb,
            MicPeakDbfs = micPeakDb,
            UsedExternalReference = result.UsedExternalReference,
            SoftRmsNormalizationApplied = options.ApplySoftRmsNormalization && options.MagnitudeDisplayMode == SweepMagnitudeDisplayMode.Relative,
            DisplayMagnitudeNormalizationApplied = !options.SkipDisplayMagnitudeNormalization,
            UsedDirectWienerSpectrum = usedDirectH1,
            AlignmentCorrelation = result.AlignmentCorrelation,
            IrPeakTimeMsInWindow = result.IrPeakTimeMsInWindow,
            MagnitudeDisplayMode = options.MagnitudeDisplayMode,
            DisplayOnlyOffsetDb = result.DisplayOnlyOffsetDb,
            AbsoluteMagnitudeMedianDb = SweepMagnitudeDisplayPolicy.MedianDb(result.AbsoluteMagnitudeDb, result.FrequenciesHz, 80.0, 16000.0),
            DisplayMagnitudeMedianDb = SweepMagnitudeDisplayPolicy.MedianDb(result.MagnitudeDb, result.FrequenciesHz, 80.0, 16000.0),
            SoftRmsReferenceDb = result.SoftRmsReferenceDb,
            PercentileReferenceDb = result.PercentileReferenceDb,
            NormalPolarityScore = polarityReport.NormalPolarityScore,
            InvertedPolarityScore = polarityReport.InvertedPolarityScore,
            PolarityBestScore = polarityReport.PolarityBestScore,
            PolarityScoreMargin = polarityReport.PolarityScoreMargin,
            PolarityDecisionThreshold = polarityReport.PolarityDecisionThreshold,
            PolarityAutoApplyThreshold = polarityReport.PolarityAutoApplyThreshold,
            DetectedPolarity = polarityReport.Kind,
            PolarityDecisionReason = polarityReport.PolarityDecisionReason
        };
    }

    /// <summary>
    /// Returns the first index of the largest absolute sample, so ties keep the earliest one. An
    /// empty or all-zero response gives 0.
    /// </summary>
    private static int IndexOfAbsPeak(System.Collections.Generic.IReadOnlyList<double> ir)
    {
        int best = 0;
        double bestAbs = 0;
        for (int i = 0; i < ir.Count; i++)
        {
            double a = Math.Abs(ir[i]);
            if (a > bestAbs)
            {
                bestAbs = a;
                best = i;
            }
        }

        return best;
    }

    private static double LinearToDbfs(double linear)
    {
        // Non-finite or non-positive levels map to a -200 dBFS floor. Otherwise 0.5 gives about
        // -6.02 dBFS.
        if (!double.IsFinite(linear) || linear <= 0)
            return -200.0;
        return 20.0 * Math.Log10(linear);
    }
}
