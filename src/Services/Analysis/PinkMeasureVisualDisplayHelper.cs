/*
 * Constants and blending helpers for a smoothed pink-noise RTA display: an FFT size, a chart
 * refresh interval and smoothing coefficients. BlendTowardTarget moves each bin of the previously
 * shown curve part of the way toward a new target. TryBlendMatchingGrids blends only when both
 * frequency grids have the same length and match bin by bin within 0.5 Hz.
 */
namespace MineLix.Services.Analysis;

public static class PinkMeasureVisualDisplayHelper
{
    public const string ModeSmoothFast = "SmoothFast";

    public const int DisplayFftSize = 8192;

    public const int ChartIntervalMs = 33;

    public const double TemporalAlpha = 0.38;

    public const double AccumulatorVisualBlendBeta = 0.3;

    /// <summary>Smooth + Fast 週期 RTA 的時域 IIR α（與 <see cref="TemporalAlpha"/> 分離，便於調校）。</summary>
    public const double PlayRtaSmoothTemporalAlpha = TemporalAlpha;

    /// <summary>
    /// 1000 / 33 ≈ 30.3, which rounds to 30 fps.
    /// </summary>
    public static int EffectiveChartFps => (int)Math.Round(1000.0 / ChartIntervalMs);

    /// <summary>
    /// Beta is clamped to [0.01, 1]. A null previous curve, or one of a different length, returns a
    /// plain copy of the target. Otherwise each bin becomes prev + b·(target − prev); for example,
    /// prev −20 dB, target −10 dB and beta 0.3 give −17 dB.
    /// </summary>
    public static double[] BlendTowardTarget(
        IReadOnlyList<double>? previousDisplayDb,
        IReadOnlyList<double> targetDb,
        double beta)
    {
        if (targetDb.Count == 0)
            return Array.Empty<double>();

        var b = Math.Clamp(beta, 0.01, 1.0);
        if (previousDisplayDb is null || previousDisplayDb.Count != targetDb.Count)
        {
            var copy = new double[targetDb.Count];
            for (var i = 0; i < targetDb.Count; i++)
                copy[i] = targetDb[i];
            return copy;
        }

        var blended = new double[targetDb.Count];
        for (var i = 0; i < targetDb.Count; i++)
        {
            var target = targetDb[i];
            // A non-finite target keeps the previous value, so a dropped bin does not blank the
            // curve. A non-finite previous value jumps straight to the target.
            if (!double.IsFinite(target))
            {
                blended[i] = previousDisplayDb[i];
                continue;
            }

            var prev = previousDisplayDb[i];
            blended[i] = !double.IsFinite(prev) ? target : prev + b * (target - prev);
        }

        return blended;
    }

    public static bool TryBlendMatchingGrids(
        IReadOnlyList<double>? previousDisplayDb,
        IReadOnlyList<double> targetFreqHz,
        IReadOnlyList<double> targetDb,
        IReadOnlyList<double> candidateFreqHz,
        IReadOnlyList<double> candidateDb,
        double beta,
        out double[] blendedDb)
    {
        blendedDb = Array.Empty<double>();
        // At least two bins are required, with all four lists the same length. On failure
        // blendedDb stays empty and the method returns false.
        if (targetDb.Count < 2 || targetFreqHz.Count != targetDb.Count || candidateFreqHz.Count != candidateDb.Count ||
            candidateDb.Count != targetDb.Count)
            return false;

        for (var i = 0; i < targetFreqHz.Count; i++)
        {
            if (Math.Abs(targetFreqHz[i] - candidateFreqHz[i]) > 0.5)
                return false;
        }

        // The blend itself uses targetDb against previousDisplayDb.
        blendedDb = BlendTowardTarget(previousDisplayDb, targetDb, beta);
        return true;
    }
}
