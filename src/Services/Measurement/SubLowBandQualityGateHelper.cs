/*
 * Decides whether a sweep measurement should be judged as a low-frequency sub measurement, and if
 * so derives band-limited level, bin-count and coherence figures instead of broadband ones.
 * ResolveContext picks a sub context and its valid band edges. ComputeBandMetrics runs
 * AnalyzeSpectrumBand over that band and folds the result, with the broadband inputs, into a
 * BandLevelMetrics record. ClassifyMicBandForSub turns that record into a LiveSignalBand, and the
 * Log methods write the outcome as QualityGate diagnostic lines. The class keeps no mutable state;
 * metrics depend only on a context resolved first.
 */
using System;
using System.Collections.Generic;
using MineLix.Models;
using MineLix.Services.Analysis;
using MineLix.Services.Audio;

namespace MineLix.Services.Measurement;

/// <summary>
/// Sub 低频功放扫描质量门 2026-05-28。
/// Sub 低频不能使用全频段宽带 RMS，仅在选定/低频通带内评估。
/// </summary>
public static class SubLowBandQualityGateHelper
{
    /// <summary>
    /// Lower band edge used unless a selected region supplies one, or unless the sweep reaches 25
    /// Hz or below, in which case ExtendedValidBandLowHz is used (see ResolveValidLowHz).
    /// </summary>
    public const double DefaultValidBandLowHz = 30.0;
    public const double ExtendedValidBandLowHz = 20.0;
    public const double DefaultValidBandHighHz = 120.0;
    /// <summary>
    /// A bin whose gamma² is below this still counts toward MagnitudeValidBins, but not toward
    /// ValidBins or the coherence mean.
    /// </summary>
    public const double MinCoherenceForValidBin = 0.35;
    /// <summary>
    /// The one bin-count threshold shared by the evidence check, the crest-factor substitution, the
    /// alignment substitution and the coherent average.
    /// </summary>
    public const int MinValidBins = 3;
    /// <summary>
    /// Bins below this dB level, or non-finite, are ignored entirely by AnalyzeSpectrumBand.
    /// </summary>
    public const double MinBandMagnitudeDb = -55.0;
    /// <summary>Sub 扫描 mic 宽带 Peak→RMS 折算。</summary>
    public const double SubBandCrestFactorDb = 10.0;

    /// <summary>
    /// ValidBins counts coherent bins and MagnitudeValidBins counts every bin above the magnitude
    /// floor, so from ComputeBandMetrics ValidBins never exceeds MagnitudeValidBins.
    /// </summary>
    public sealed record BandLevelMetrics(
        double ValidLowHz,
        double ValidHighHz,
        double RefBandRmsDbfs,
        double MicBandRmsDbfs,
        double MicBandPeakDbfs,
        int ValidBins,
        int MagnitudeValidBins,
        double AverageMagnitudeDb,
        double SubBandCoherenceMean,
        double EffectiveAlignmentCorrelation);

    /// <summary>
    /// Coherence plays no part here: three bins above -55 dB and a finite average at or above that
    /// floor are enough.
    /// </summary>
    public static bool HasSubBandSpectrumEvidence(BandLevelMetrics metrics)
    {
        return metrics.MagnitudeValidBins >= MinValidBins
               && double.IsFinite(metrics.AverageMagnitudeDb)
               && metrics.AverageMagnitudeDb >= MinBandMagnitudeDb;
    }

    public static PhaseDisplaySubModePolicy.Context ResolveContext(
        SweepMeasurementResult? result,
        PhaseRegionBounds? selectedRegion,
        LiveSignalBand micBroadbandBand)
    {
        // Without frequency and magnitude data nothing can be analysed, so the result is not sub.
        if (result is null || result.FrequenciesHz is not { Length: > 0 } || result.MagnitudeDb is not { Length: > 0 })
            return PhaseDisplaySubModePolicy.Context.NotSub;

        // The selected curve region is tried first; if the policy finds a sub passband there, only
        // the valid low edge may change.
        var analyzed = PhaseDisplaySubModePolicy.Analyze(result.FrequenciesHz, result.MagnitudeDb, selectedRegion);
        if (analyzed.IsSubMode)
            return AdjustValidLowFromRegion(analyzed, selectedRegion, result.FrequenciesHz);

        // The region-free fallback is considered only when the broadband mic level was NoSignal or
        // Low.
        if (micBroadbandBand is not (LiveSignalBand.NoSignal or LiveSignalBand.Low))
            return PhaseDisplaySubModePolicy.Context.NotSub;

        // Needs either a sub verdict without a region or at least three bins above -55 dB within
        // 30–120 Hz.
        if (!PhaseDisplaySubModePolicy.Analyze(result.FrequenciesHz, result.MagnitudeDb, null).IsSubMode
            && !InferSubPassbandFromSpectrum(result.FrequenciesHz, result.MagnitudeDb))
        {
            return PhaseDisplaySubModePolicy.Context.NotSub;
        }

        // 无曲线选区时用与 GetFrequencyIndexRange 一致的 30–120Hz 窗口评估（勿用全频带 MinMax 误当 Sub）。
        var fallback = PhaseDisplaySubModePolicy.Analyze(result.FrequenciesHz, result.MagnitudeDb, selectedRegion: null);
        // When only the bin-count inference succeeded, a sub context is built by hand, with 40 and
        // 90 in the policy's second and third slots, a valid band from ResolveValidLowHz to 120
        // Hz, and null last.
        if (!fallback.IsSubMode)
            fallback = new PhaseDisplaySubModePolicy.Context(
                true,
                40.0,
                90.0,
                ResolveValidLowHz(selectedRegion, result.FrequenciesHz),
                DefaultValidBandHighHz,
                null);

        return AdjustValidLowFromRegion(fallback, selectedRegion, result.FrequenciesHz);
    }

    public static BandLevelMetrics ComputeBandMetrics(
        SweepMeasurementResult result,
        PhaseDisplaySubModePolicy.Context subMode,
        double refBroadbandPeakDbfs,
        double refBroadbandRmsDbfs,
        double micBroadbandPeakDbfs,
        double micBroadbandRmsDbfs,
        double broadbandAlignmentCorrelation)
    {
        var analysis = AnalyzeSpectrumBand(
            result.FrequenciesHz,
            result.MagnitudeDb,
            result.MagnitudeCoherenceGamma2,
            subMode.ValidLowHz,
            subMode.ValidHighHz);

        var effectiveMicPeak = micBroadbandPeakDbfs;
        var effectiveMicRms = micBroadbandRmsDbfs;
        // With at least three coherent bins, mic RMS is raised to peak minus the 10 dB crest
        // factor when that is higher; for example, peak -20 and RMS -40 give -30, while RMS -25
        // stays -25.
        if (analysis.ValidBins >= MinValidBins && double.IsFinite(micBroadbandPeakDbfs))
        {
            effectiveMicRms = Math.Max(
                micBroadbandRmsDbfs,
                micBroadbandPeakDbfs - SubBandCrestFactorDb);
        }

        // Reference RMS and mic peak pass through as the broadband values.
        var effectiveRefRms = refBroadbandRmsDbfs;
        var effectiveAlignment = ResolveEffectiveAlignmentCorrelation(
            broadbandAlignmentCorrelation,
            analysis.SubBandCoherenceMean,
            analysis.ValidBins);

        return new BandLevelMetrics(
            subMode.ValidLowHz,
            subMode.ValidHighHz,
            effectiveRefRms,
            effectiveMicRms,
            effectiveMicPeak,
            analysis.ValidBins,
            analysis.MagnitudeValidBins,
            analysis.ResolveAverageMagnitudeDb(),
            analysis.SubBandCoherenceMean,
            effectiveAlignment);
    }

    public static LiveSignalBand ClassifyMicBandForSub(BandLevelMetrics metrics)
    {
        // Checks run in order, so spectral evidence yields Good even when the level figures are
        // non-finite.
        if (HasSubBandSpectrumEvidence(metrics))
            return LiveSignalBand.Good;

        if (!double.IsFinite(metrics.MicBandPeakDbfs) || !double.IsFinite(metrics.MicBandRmsDbfs))
            return LiveSignalBand.NoSignal;

        if (metrics.ValidBins < MinValidBins && metrics.MagnitudeValidBins < MinValidBins)
            return LiveSignalBand.NoSignal;

        // Reached only when a bin count is three or more but the evidence check failed. The second
        // argument is 10^(peak/20), the peak as a linear amplitude; for example, -20 dBFS gives
        // 0.1.
        return LiveSignalClassifier.ClassifyCold(
            metrics.MicBandRmsDbfs,
            (float)Math.Pow(SubBandCrestFactorDb, metrics.MicBandPeakDbfs / ExtendedValidBandLowHz));
    }

    public static void LogFullRangeResult(
        LastMeasurementQualityKind kind,
        double micBroadbandRmsDbfs,
        string reason)
    {
        // Non-finite RMS prints as a dash; otherwise one decimal in invariant culture.
        var micRms = double.IsFinite(micBroadbandRmsDbfs) ? micBroadbandRmsDbfs.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) : "—";
        ZenveTecDiag.Log(FormattableString.Invariant(
            $"[QualityGate] mode=FullRange result={kind} micBroadbandRms={micRms} reason={reason}"));
    }

    public static void LogSubLowBandEvaluation(
        BandLevelMetrics metrics,
        double micBroadbandRmsDbfs,
        LastMeasurementQualityKind kind,
        string reason)
    {
        // avgMag and subBandCoherence are formatted directly, so NaN prints as NaN rather than the
        // dash that FormatDb gives the RMS fields.
        ZenveTecDiag.Log(FormattableString.Invariant(
            $"[QualityGate] mode=SubLowBand band={metrics.ValidLowHz:0}-{metrics.ValidHighHz:0}Hz refBandRms={FormatDb(metrics.RefBandRmsDbfs)} micBandRms={FormatDb(metrics.MicBandRmsDbfs)} validBins={metrics.ValidBins} magBins={metrics.MagnitudeValidBins} avgMag={metrics.AverageMagnitudeDb:0.#} subBandCoherence={metrics.SubBandCoherenceMean:0.###}"));

        // The broadband mic RMS is logged only to record that the sub decision did not use it.
        var micRms = double.IsFinite(micBroadbandRmsDbfs) ? micBroadbandRmsDbfs.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) : "—";
        ZenveTecDiag.Log(FormattableString.Invariant(
            $"[QualityGate] broadbandMicRms={micRms} ignored=true reason=SubLowBand"));
        ZenveTecDiag.Log(FormattableString.Invariant(
            $"[QualityGate] result={kind} reason={reason}"));
    }

    /// <summary>
    /// Can only raise the correlation's magnitude, never lower it, and it keeps the broadband sign.
    /// </summary>
    internal static double ResolveEffectiveAlignmentCorrelation(
        double broadbandAlignmentCorrelation,
        double subBandCoherenceMean,
        int validBins)
    {
        // Too few coherent bins or no coherence mean leaves the broadband value untouched.
        if (validBins < MinValidBins || !double.IsFinite(subBandCoherenceMean))
            return broadbandAlignmentCorrelation;

        // A broadband correlation of at least 0.55 in magnitude is trusted as is.
        if (Math.Abs(broadbandAlignmentCorrelation) >= 0.55)
            return broadbandAlignmentCorrelation;

        // A zero correlation takes a positive sign, so the band coherence is used as a positive
        // value.
        var sign = Math.Sign(broadbandAlignmentCorrelation);
        if (sign == 0)
            sign = 1;

        var fromBand = subBandCoherenceMean * sign;
        // For example, broadband -0.3 with coherence 0.7 gives -0.7, while coherence 0.2 keeps
        // -0.3.
        if (Math.Abs(fromBand) <= Math.Abs(broadbandAlignmentCorrelation))
            return broadbandAlignmentCorrelation;

        return fromBand;
    }

    /// <summary>
    /// Only sub contexts are touched; a copy is made only when the low edge really changes.
    /// </summary>
    private static PhaseDisplaySubModePolicy.Context AdjustValidLowFromRegion(
        PhaseDisplaySubModePolicy.Context ctx,
        PhaseRegionBounds? selectedRegion,
        IReadOnlyList<double> frequenciesHz)
    {
        if (!ctx.IsSubMode)
            return ctx;

        var validLow = ResolveValidLowHz(selectedRegion, frequenciesHz);
        // A difference below 1e-6 counts as equal and returns the same instance.
        if (Math.Abs(validLow - ctx.ValidLowHz) < 1e-6)
            return ctx;

        return ctx with { ValidLowHz = validLow };
    }

    private static double ResolveValidLowHz(PhaseRegionBounds? selectedRegion, IReadOnlyList<double> frequenciesHz)
    {
        // A valid selected region whose low edge lies from 20 to 35 Hz is used directly.
        if (selectedRegion is { IsValid: true } region && region.LowHz >= ExtendedValidBandLowHz && region.LowHz <= 35.0)
            return region.LowHz;

        // Smallest finite positive frequency; empty or all-invalid data leaves it infinite and
        // falls to 30 Hz.
        var minFreq = double.PositiveInfinity;
        for (var i = 0; i < frequenciesHz.Count; i++)
        {
            var hz = frequenciesHz[i];
            if (double.IsFinite(hz) && hz > 0 && hz < minFreq)
                minFreq = hz;
        }

        // For example, a sweep starting at 22 Hz gives 20, and one starting at 28 Hz gives 30.
        if (double.IsFinite(minFreq) && minFreq <= 25.0)
            return ExtendedValidBandLowHz;

        return DefaultValidBandLowHz;
    }

    private static bool InferSubPassbandFromSpectrum(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> magnitudeDb)
    {
        var lowEdge = PhaseDisplaySubModePolicy.Analyze(frequenciesHz, magnitudeDb, null);
        if (lowEdge.IsSubMode)
            return true;

        // With no coherence passed, every bin above the magnitude floor counts as valid.
        var band = AnalyzeSpectrumBand(frequenciesHz, magnitudeDb, null, DefaultValidBandLowHz, DefaultValidBandHighHz);
        return band.ValidBins >= MinValidBins;
    }

    /// <summary>
    /// Sums over the index range from GetFrequencyIndexRange, so band edges match the plot
    /// pipeline.
    /// </summary>
    private static SpectrumBandAnalysis AnalyzeSpectrumBand(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> magnitudeDb,
        IReadOnlyList<double>? coherenceGamma2,
        double validLowHz,
        double validHighHz)
    {
        double coherentMagSum = 0;
        double anyMagSum = 0;
        double cohSum = 0;
        var coherentBins = 0;
        var anyBins = 0;
        var cohBins = 0;

        var (startIndex, endExclusive) = SpectrumPlotDisplayPipeline.GetFrequencyIndexRange(frequenciesHz, validLowHz, validHighHz);
        // Also bounded by the magnitude count, in case the range runs past that array.
        for (var i = startIndex; i < endExclusive && i < magnitudeDb.Count; i++)
        {
            var mag = magnitudeDb[i];
            if (!double.IsFinite(mag) || mag < MinBandMagnitudeDb)
                continue;

            anyBins++;
            anyMagSum += mag;

            // A bin is rejected as incoherent only when a finite coherence below 0.35 exists for
            // it.
            if (coherenceGamma2 is { Count: > 0 }
                && i < coherenceGamma2.Count
                && double.IsFinite(coherenceGamma2[i])
                && coherenceGamma2[i] < MinCoherenceForValidBin)
            {
                continue;
            }

            coherentBins++;
            coherentMagSum += mag;
            // Bins without a finite coherence count as coherent but do not enter the coherence
            // mean.
            if (coherenceGamma2 is { Count: > 0 } && i < coherenceGamma2.Count && double.IsFinite(coherenceGamma2[i]))
            {
                cohSum += coherenceGamma2[i];
                cohBins++;
            }
        }

        // Averages are plain means of dB values; zero bins give NaN.
        var coherentAvg = coherentBins > 0 ? coherentMagSum / coherentBins : double.NaN;
        var anyAvg = anyBins > 0 ? anyMagSum / anyBins : double.NaN;
        var cohMean = cohBins > 0 ? cohSum / cohBins : double.NaN;

        return new SpectrumBandAnalysis(coherentBins, anyBins, coherentAvg, anyAvg, cohMean);
    }

    private sealed record SpectrumBandAnalysis(
        int ValidBins,
        int MagnitudeValidBins,
        double CoherentAverageMagnitudeDb,
        double MagnitudeOnlyAverageDb,
        double SubBandCoherenceMean)
    {
        /// <summary>
        /// Prefers the coherent average when three coherent bins exist; otherwise uses the average
        /// over all bins above the floor.
        /// </summary>
        public double ResolveAverageMagnitudeDb()
        {
            if (ValidBins >= MinValidBins && double.IsFinite(CoherentAverageMagnitudeDb))
                return CoherentAverageMagnitudeDb;

            return MagnitudeOnlyAverageDb;
        }
    }

    /// <summary>
    /// Non-finite values print as a dash; finite ones print with one decimal in invariant culture.
    /// </summary>
    private static string FormatDb(double dbfs)
    {
        if (!double.IsFinite(dbfs))
            return "—";
        return dbfs.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
    }
}
