/*
 * Turns a delay-compensated phase trace into display degrees that sit around the angle implied by
 * the measured polarity. Apply unwraps the input, smooths it on the unit circle, and unwraps it
 * again. It then takes a circular mean over a reference band, after dropping low-coherence points
 * and folding each value near the target. If normalization is requested and a center was found,
 * every finite point is shifted so the center lands on the target. Each point is then folded and
 * wrapped for the chart. The helpers are static and hold no state, and the only side effect is
 * diagnostic logging.
 */
using MineLix.Services.Audio;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MineLix.Models;

namespace MineLix.Services.Analysis;

/// <summary>
/// Normal / Inverted Phase(Delay補正後)の表示極性を、測定で解釈した
/// PolarityDetectionResult に合わせる。
/// 参照帯（OB は 700-1300Hz 既定、SUB は 15-110 / 10-300Hz）の連続位相
/// 中心を求め、正規化が有効なら中心が target に来るよう一定オフセットで平行移動する。
/// 技術的極性 (normalDelayComp) 以外の分岐は持たない。
/// </summary>
public static class PhaseDisplayPolarityNormalizer
{
    /// <summary>
    /// Used only in the diagnostic text for non-SUB runs; the center itself is computed over the
    /// band returned by PhaseDisplaySubModePolicy.
    /// </summary>
    public const double MedianBandLowHz = 700;
    public const double MedianBandHighHz = 1300;

    /// <summary>低コヒーレンス点は帯域中心の計算から除外する。</summary>
    public const double MinCoherenceForMedian = 0.35;

    /// <summary>
    /// FrequenciesHz and DelayCompensatedPhaseDegrees must have the same, non-zero count, or Apply
    /// returns an empty result. CoherenceGamma2 may be empty or shorter, and points without a
    /// coherence value are kept. A SubMode that is null or not in SUB mode is treated as NotSub.
    /// </summary>
    public sealed record Input(
        IReadOnlyList<double> FrequenciesHz,
        IReadOnlyList<double> DelayCompensatedPhaseDegrees,
        MeasuredPolarityKind Polarity,
        IReadOnlyList<double> CoherenceGamma2,
        double SmoothingHalfWidthOct,
        bool ApplyPolarityNormalization,
        PhaseDisplaySubModePolicy.Context? SubMode = null);

    /// <summary>
    /// MedianDeg and OffsetDeg are NaN when they could not be computed or normalization did not
    /// run; TargetDeg is always resolved from the polarity.
    /// </summary>
    public sealed record Result(
        double[] DisplayPhaseDegrees,
        bool NormalizationApplied,
        double MedianDeg,
        double OffsetDeg,
        double TargetDeg);

    public static Result Apply(Input input)
    {
        // An empty or length-mismatched input gives no display points, but the result still
        // reports the target.
        if (input.DelayCompensatedPhaseDegrees.Count == 0
            || input.DelayCompensatedPhaseDegrees.Count != input.FrequenciesHz.Count)
        {
            return new Result(
                Array.Empty<double>(),
                false,
                double.NaN,
                double.NaN,
                ResolveTargetDegrees(input.Polarity));
        }

        // Smoothing returns atan2 values in (-180, 180], which brings the 360° jumps back, so the
        // second unwrap restores a continuous trace for the band center and the shift.
        var unwrapped = UnwrapContinuousDegrees(input.FrequenciesHz, input.DelayCompensatedPhaseDegrees);
        unwrapped = SmoothUnwrappedDegrees(unwrapped, input.SmoothingHalfWidthOct);
        unwrapped = UnwrapContinuousDegrees(input.FrequenciesHz, unwrapped);
        // Inverted は -180 付近を折り畳み位置にする（0 度付近へ折ると +180 様に見えうる。要件⑤⑥）
        var target = ResolveTargetDegrees(input.Polarity);

        // Only a context that is explicitly in SUB mode is kept; anything else falls back to
        // NotSub.
        PhaseDisplaySubModePolicy.Context subMode = input.SubMode is { IsSubMode: true } ? input.SubMode : PhaseDisplaySubModePolicy.Context.NotSub;
        var (refLow, refHigh) = PhaseDisplaySubModePolicy.ResolveReferenceBand(subMode);

        // 中心の計算帯域（SUB 時はポリシーの参照帯、OB は 700-1,300 Hz）
        var medianDeg = ComputeBandCenterDegrees(
            input.FrequenciesHz,
            unwrapped,
            input.CoherenceGamma2,
            refLow,
            refHigh,
            target);

        // SUB で参照帯から中心が得られない場合はフォールバック帯で再計算する
        if (subMode.IsSubMode && !double.IsFinite(medianDeg))
        {
            // The fallback band is tried only for SUB, and only when the primary band gave NaN,
            // for example when every point was out of band or low-coherence.
            var fb = PhaseDisplaySubModePolicy.ResolveReferenceBandFallback(subMode);
            medianDeg = ComputeBandCenterDegrees(
                input.FrequenciesHz,
                unwrapped,
                input.CoherenceGamma2,
                fb.LowHz,
                fb.HighHz,
                target);
        }

        var offset = double.NaN;
        var applied = false;

        if (input.ApplyPolarityNormalization && double.IsFinite(medianDeg))
        {
            // For example, a center of -170 with a target of -180 gives an offset of 10, so every
            // finite point drops by 10 and the center lands on -180. NaN points are skipped and
            // stay NaN.
            offset = medianDeg - target;
            for (var i = 0; i < unwrapped.Length; i++)
            {
                if (!double.IsFinite(unwrapped[i])) continue;
                unwrapped[i] -= offset;
            }

            applied = true;
        }

        var display = new double[unwrapped.Length];
        for (var i = 0; i < unwrapped.Length; i++)
        {
            // Wrapping happens only here, once, after the shift, so the band center and offset
            // always work on continuous phase.
            display[i] = double.IsFinite(unwrapped[i])
                ? ChartPhaseDegreesNearTarget(unwrapped[i], target)
                : double.NaN;
        }

        LogDiagnostics(input.Polarity, target, medianDeg, offset, subMode, refLow, refHigh);
        ZenveTecDiag.Log("[PhaseDisplay] smoothing=unwrap-first wrap=final-only");
        return new Result(display, applied, medianDeg, offset, target);
    }

    /// <summary>
    /// Only Negative maps to -180; Positive and any other kind use 0.
    /// </summary>
    internal static double ResolveTargetDegrees(MeasuredPolarityKind polarity)
        => polarity == MeasuredPolarityKind.Negative ? -180.0 : 0.0;

    internal static double[] UnwrapContinuousDegrees(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> phaseDegrees)
    {
        if (phaseDegrees.Count == 0)
        {
            return Array.Empty<double>();
        }

        // ±180° に折り畳んでからラジアンで unwrap し、連続位相に戻す
        var wrapped = new double[phaseDegrees.Count];
        for (var i = 0; i < phaseDegrees.Count; i++)
        {
            if (!double.IsFinite(phaseDegrees[i]))
            {
                wrapped[i] = double.NaN;
                continue;
            }

            // Each finite value is first brought into ±180 and converted to radians before
            // unwrapping; a non-finite value becomes NaN.
            wrapped[i] = PhaseDisplayNormalizer.WrapTo180Degrees(phaseDegrees[i]) * (Math.PI / 180);
        }

        var unwrapped = PhaseAnalysisTools.UnwrapRadians(wrapped);
        var result = new double[unwrapped.Length];
        for (var i = 0; i < unwrapped.Length; i++)
        {
            // Any non-finite value from the unwrap comes back as NaN.
            result[i] = double.IsFinite(unwrapped[i]) ? unwrapped[i] * (180.0 / Math.PI) : double.NaN;
        }

        return result;
    }

    internal static double[] SmoothUnwrappedDegrees(IReadOnlyList<double> unwrappedDegrees, double smoothingHalfWidthOct)
    {
        if (unwrappedDegrees.Count == 0)
        {
            return Array.Empty<double>();
        }

        // The octave half-width is converted to a sample half-window; zero or less means no
        // smoothing and returns a plain copy.
        var smoothingHalfWindow = OctaveSmoothingHelper.ResolveHalfWindowSamples(smoothingHalfWidthOct);
        if (smoothingHalfWindow <= 0)
        {
            return unwrappedDegrees.ToArray();
        }

        // unwrap 済みを円周 (cos/sin) にして平均 → atan2 で滑らかな位相に戻す。
        // こうすると L/R の折り返しジャンプ跡が平滑化で溶ける。
        var cosSum = new double[unwrappedDegrees.Count];
        var sinSum = new double[unwrappedDegrees.Count];
        // Averaging cos and sin instead of degrees keeps a wrap from skewing the mean. For
        // example, 179 and -179 average to 0 arithmetically, but their circular mean is 180.
        for (var i = 0; i < unwrappedDegrees.Count; i++)
        {
            if (!double.IsFinite(unwrappedDegrees[i]))
            {
                cosSum[i] = double.NaN;
                sinSum[i] = double.NaN;
                continue;
            }

            var r = unwrappedDegrees[i] * (Math.PI / 180.0);
            cosSum[i] = Math.Cos(r);
            sinSum[i] = Math.Sin(r);
        }

        var smoothedCos = PhaseAnalysisTools.Smooth(cosSum, smoothingHalfWindow);
        var smoothedSin = PhaseAnalysisTools.Smooth(sinSum, smoothingHalfWindow);

        var result = new double[unwrappedDegrees.Count];
        for (var i = 0; i < result.Length; i++)
        {
            // Where the smoothed components are not finite, the unsmoothed value is kept.
            if (!double.IsFinite(smoothedCos[i]) || !double.IsFinite(smoothedSin[i]))
            {
                result[i] = unwrappedDegrees[i];
                continue;
            }

            result[i] = Math.Atan2(smoothedSin[i], smoothedCos[i]) * (180.0 / Math.PI);
        }

        return result;
    }

    /// <summary>帯域内の値を target 付近へ折り畳んだ位相の円平均。</summary>
    internal static double ComputeBandCenterDegrees(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> unwrappedPhaseDeg,
        IReadOnlyList<double>? coherenceGamma2,
        double bandLowHz,
        double bandHighHz,
        double targetDeg)
    {
        var band = CollectBandValues(frequenciesHz, unwrappedPhaseDeg, coherenceGamma2, bandLowHz, bandHighHz, targetDeg);
        if (band.Count == 0)
        {
            return double.NaN;
        }

        double sumSin = 0;
        double sumCos = 0;
        foreach (var v in band)
        {
            var r = v * (Math.PI / 180.0);
            sumSin += Math.Sin(r);
            sumCos += Math.Cos(r);
        }

        // The sums cancel when the points are spread evenly around the circle. For example, 0 and
        // -180 folded near target 0 become 0 and 180: the sin sum is 0 and the cos sum is 0, so
        // the median (0+180)/2 = 90 is returned.
        if (Math.Abs(sumSin) < 1e-12 && Math.Abs(sumCos) < 1e-12)
        {
            // 対消去時は中央値へフォールバック（帯域は非空なので非 NaN）
            return ComputeMedianInBand(band);
        }

        var meanRad = Math.Atan2(sumSin, sumCos);
        // The mean is folded back near the target, so the center lies in (target-180, target+180].
        return FoldDegreesNearTarget(meanRad * (180.0 / Math.PI), targetDeg);
    }

    /// <summary>互換用: 折り畳み位相の帯域中央値。</summary>
    internal static double ComputeMedianInBand(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> unwrappedPhaseDeg,
        IReadOnlyList<double>? coherenceGamma2,
        double bandLowHz,
        double bandHighHz,
        double targetDeg)
    {
        var band = CollectBandValues(frequenciesHz, unwrappedPhaseDeg, coherenceGamma2, bandLowHz, bandHighHz, targetDeg);
        return band.Count == 0 ? double.NaN : ComputeMedianInBand(band);
    }

    private static List<double> CollectBandValues(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> unwrappedPhaseDeg,
        IReadOnlyList<double>? coherenceGamma2,
        double bandLowHz,
        double bandHighHz,
        double targetDeg)
    {
        var band = new List<double>();
        // Iterates only over the shorter of the two lists.
        for (var i = 0; i < unwrappedPhaseDeg.Count && i < frequenciesHz.Count; i++)
        {
            var f = frequenciesHz[i];
            var v = unwrappedPhaseDeg[i];
            // Band limits are inclusive. A point is dropped for low coherence only when it has a
            // finite γ² below MinCoherenceForMedian.
            if (!double.IsFinite(f) || !double.IsFinite(v) || f < bandLowHz || f > bandHighHz)
            {
                continue;
            }

            // 低コヒーレンス点は重心から外す
            if (coherenceGamma2 is { Count: > 0 } && i < coherenceGamma2.Count
                && double.IsFinite(coherenceGamma2[i]) && coherenceGamma2[i] < MinCoherenceForMedian)
            {
                continue;
            }

            // 帯域内の値を target (0 / -180) の最近傍へ折り畳んでから重心をとる。
            band.Add(FoldDegreesNearTarget(v, targetDeg));
        }

        return band;
    }

    private static double ComputeMedianInBand(IReadOnlyList<double> bandValues)
    {
        if (bandValues.Count == 0)
        {
            return double.NaN;
        }

        // The values are sorted into a copy, so the caller's list is not reordered.
        var ordered = bandValues.OrderBy(v => v).ToArray();
        if (ordered.Length % 2 == 1)
        {
            return ordered[ordered.Length / 2];
        }

        // 偶数個のときは中央2値の平均
        return (ordered[ordered.Length / 2 - 1] + ordered[ordered.Length / 2]) * 0.5;
    }

    internal static double FoldDegreesNearTarget(double degrees, double targetDeg)
    {
        if (!double.IsFinite(degrees))
        {
            return double.NaN;
        }

        // The result falls in (target-180, target+180]. For example, 200 with target 0 gives -160,
        // and 10 with target -180 gives a folded value of 190, then -170, and returns -350.
        var folded = degrees - targetDeg;
        while (folded > 180.0)
        {
            folded -= 360.0;
        }

        while (folded <= -180.0)
        {
            folded += 360.0;
        }

        return targetDeg + folded;
    }

    /// <summary>
    /// 表示用: target が -180 のときは -180° 基準の表示を使う。target=0 は
    /// target 付近へ折り畳んでから ±180° に wrap する。
    /// </summary>
    internal static double ChartPhaseDegreesNearTarget(double degrees, double targetDeg)
    {
        if (!double.IsFinite(degrees))
        {
            return double.NaN;
        }

        // The target is compared with a tolerance rather than exactly against -180.
        if (Math.Abs(targetDeg + 180.0) < 1e-6)
        {
            return PreferNegative180Chart(degrees);
        }

        return PhaseDisplayNormalizer.WrapTo180Degrees(FoldDegreesNearTarget(degrees, targetDeg));
    }

    /// <summary>
    /// -180 付近へ折り畳んで ±180° に wrap し、+90° を超える値は符号を反転して
    /// −180 側に置く。
    /// </summary>
    internal static double PreferNegative180Chart(double degrees)
    {
        var wrapped = PhaseDisplayNormalizer.WrapTo180Degrees(FoldDegreesNearTarget(degrees, -180.0));
        // For wrapped values above +90, the returned value equals -wrapped; for example, 120
        // becomes -120. Values up to +90 pass through unchanged.
        if (wrapped > 90.0)
        {
            return -180.0 + (180.0 - wrapped);
        }

        return wrapped;
    }

    /// <summary>
    /// -180° 基準の表示列: 有限値それぞれに PreferNegative180Chart を適用する。
    /// </summary>
    internal static double[] ContinuizeOnNegative180Rail(IReadOnlyList<double> phaseDeg)
    {
        if (phaseDeg.Count == 0)
        {
            return Array.Empty<double>();
        }

        var outDeg = new double[phaseDeg.Count];
        for (var i = 0; i < phaseDeg.Count; i++)
        {
            var deg = phaseDeg[i];
            // Non-finite entries are copied through as they are, not converted to NaN.
            outDeg[i] = double.IsFinite(deg) ? PreferNegative180Chart(deg) : deg;
        }

        return outDeg;
    }

    internal static double WrapNearTargetDegrees(double degrees, double targetDeg)
    {
        // Gives the same result as ChartPhaseDegreesNearTarget.
        return ChartPhaseDegreesNearTarget(degrees, targetDeg);
    }

    private static void LogDiagnostics(
        MeasuredPolarityKind polarity,
        double targetDeg,
        double medianDeg,
        double offsetDeg,
        PhaseDisplaySubModePolicy.Context? subMode,
        double refLowHz,
        double refHighHz)
    {
        // Positive maps to Normal and Negative to Inverted; any other kind is logged as Unknown.
        var pol = polarity switch
        {
            MeasuredPolarityKind.Positive => "Normal",
            MeasuredPolarityKind.Negative => "Inverted",
            _ => "Unknown",
        };

        // Values use invariant culture so the log reads the same in every locale, and a dash
        // stands for a NaN value.
        var medianText = double.IsFinite(medianDeg) ? medianDeg.ToString("0.###", CultureInfo.InvariantCulture) : "—";
        var offsetText = double.IsFinite(offsetDeg) ? offsetDeg.ToString("0.###", CultureInfo.InvariantCulture) : "—";
        var targetText = targetDeg.ToString("0.###", CultureInfo.InvariantCulture);
        // SUB runs log the band actually used for the center; for other runs, the constant band is
        // shown.
        var bandText = subMode is { IsSubMode: true }
            ? $"medianBand={refLowHz:0}-{refHighHz:0}Hz"
            : $"medianBand={MedianBandLowHz:0}-{MedianBandHighHz:0}Hz";
        ZenveTecDiag.Log($"[PhaseDisplay] polarity={pol} target={targetText} {bandText} medianDeg={medianText} offsetDeg={offsetText}");
    }
}
