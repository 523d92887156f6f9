/*
 * Scores an Auto EQ plan's predicted effect inside a frequency window and turns plan fields into
 * short warning lines. Compute needs the four curves to be index-aligned, as HasAlignedCurves
 * checks. At each in-window point it compares the target with before and after, giving median
 * absolute errors, their difference, and the largest predicted boost and cut. BuildSafetyWarnings
 * reads the plan's filters, messages and headroom separately from these metrics.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MineLix.Models.AutoEq;

namespace MineLix.Services.Analysis.AutoEq;

/// <summary>
/// ImprovementDb is positive when the after curve sits closer to the target. Boost is reported as
/// zero or more and cut as zero or less.
/// </summary>
public sealed record AutoEqPreviewQualityMetrics(
    double BeforeMedianAbsErrorDb,
    double AfterMedianAbsErrorDb,
    double ImprovementDb,
    double MaxPredictedBoostDb,
    double MaxPredictedCutDb);

public static class AutoEqPreviewQualityHelper
{
    /// <summary>
    /// The default scoring window is 80 Hz to 12 kHz, and both ends are inclusive.
    /// </summary>
    public const double DefaultMinHz = 80;
    public const double DefaultMaxHz = 12000;

    /// <summary>
    /// Requires at least two frequency points and identical lengths for all four curves.
    /// </summary>
    public static bool HasAlignedCurves(AutoEqPlan plan)
    {
        int count = plan.PredictedFrequencyHz.Length;
        return count >= 2 &&
               plan.PredictedBeforeDb.Length == count &&
               plan.TargetDb.Length == count &&
               plan.PredictedAfterDb.Length == count;
    }

    public static AutoEqPreviewQualityMetrics Compute(AutoEqPlan plan, double minHz = DefaultMinHz, double maxHz = DefaultMaxHz)
    {
        if (!HasAlignedCurves(plan))
        {
            // Misaligned curves give all-zero metrics, the same as a plan with nothing in the
            // window.
            return new AutoEqPreviewQualityMetrics(0, 0, 0, 0, 0);
        }

        List<double> beforeAbsError = new();
        List<double> afterAbsError = new();
        double maxBoost = double.NegativeInfinity;
        double maxCut = double.PositiveInfinity;

        for (int index = 0; index < plan.PredictedFrequencyHz.Length; index++)
        {
            double frequency = plan.PredictedFrequencyHz[index];
            if (frequency < minHz || frequency > maxHz)
            {
                continue;
            }

            double target = plan.TargetDb[index];
            double before = plan.PredictedBeforeDb[index];
            double after = plan.PredictedAfterDb[index];
            // For target 0, before -4 and after -1, the errors are 4 and 1 and the delta is a +3
            // dB boost.
            beforeAbsError.Add(Math.Abs(target - before));
            afterAbsError.Add(Math.Abs(target - after));

            double delta = after - before;
            if (delta > maxBoost)
            {
                maxBoost = delta;
            }

            if (delta < maxCut)
            {
                maxCut = delta;
            }
        }

        // No point inside the window also gives all-zero metrics.
        if (beforeAbsError.Count == 0)
        {
            return new AutoEqPreviewQualityMetrics(0, 0, 0, 0, 0);
        }

        beforeAbsError.Sort();
        afterAbsError.Sort();
        double beforeMedian = Median(beforeAbsError);
        double afterMedian = Median(afterAbsError);
        return new AutoEqPreviewQualityMetrics(
            beforeMedian,
            afterMedian,
            beforeMedian - afterMedian,
            double.IsFinite(maxBoost) ? Math.Max(0, maxBoost) : 0,
            double.IsFinite(maxCut) ? Math.Min(0, maxCut) : 0);
    }

    public static IReadOnlyList<string> BuildSafetyWarnings(AutoEqPlan plan, AutoEqSolverOptions? options = null)
    {
        // Null options fall back to the solver defaults for the boost limit.
        options ??= new AutoEqSolverOptions();
        List<string> lines = new();

        // A boost filter counts as limited when its gain is within 0.25 dB of MaxBoostDb; with a
        // limit of 6, that means 5.75 dB or more.
        bool boostLimited = plan.Filters.Any(f => f.IsBoost && f.GainDb >= options.MaxBoostDb - 0.25);
        if (boostLimited)
        {
            lines.Add("Boost limited for safety.");
        }

        // Detected by case-insensitive substring matching on the plan's warning text.
        bool narrowDipIgnored = plan.WarningMessages.Any(m =>
            m.Contains("deep narrow dip", StringComparison.OrdinalIgnoreCase) ||
            m.Contains("Deep narrow dips", StringComparison.OrdinalIgnoreCase));
        if (narrowDipIgnored)
        {
            lines.Add("Deep narrow dip ignored — likely cancellation.");
        }

        // Exactly 3 dB of required headroom does not trigger this warning.
        if (plan.RequiredHeadroomDb > 3)
        {
            lines.Add("Reduce output gain / add headroom before applying EQ.");
        }

        return lines;
    }

    /// <summary>
    /// Expects a sorted list. An even count averages the two middle values, so [1, 2, 4, 7] gives
    /// 3, and an empty list gives 0.
    /// </summary>
    private static double Median(List<double> sorted)
    {
        if (sorted.Count == 0)
        {
            return 0;
        }

        int mid = sorted.Count / 2;
        return sorted.Count % 2 == 1
            ? sorted[mid]
            : (sorted[mid - 1] + sorted[mid]) * 0.5;
    }
}
