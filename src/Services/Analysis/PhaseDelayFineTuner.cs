/*
 * Estimates an acoustic delay in milliseconds by adding 2π·f·delay back onto measured phase and
 * finding the delay that leaves the treble phase flattest against log10 of frequency. Both public
 * entry points pick frequency-bin indices in a treble band, widening the band's lower edge to 500
 * Hz when too few bins fall inside it. TryFindCore then scores a grid of candidate delays with
 * ComputeTrebleFlatnessCost and sharpens the winner with a three-point parabola. The cost combines
 * the least-squares slope, the mean and the residual RMSE of the unwrapped, compensated phase in
 * degrees. TryFindWithHints runs that core once per distinct start and keeps the lowest cost.
 */
using System.Globalization;
using MathNet.Numerics;

namespace MineLix.Services.Analysis;

/// <summary>
/// Refines the 1D acoustic delay (ms) so measured XY phase matches EQ static phase.
/// Search window centres on the coarse start — large lab AVR delays (~18 ms) are supported.
/// </summary>
public static class PhaseDelayFineTuner
{
    /// <summary>
    /// Default treble band limits; only bins with a finite frequency inside this inclusive range
    /// take part in the fit.
    /// </summary>
    public const double DefaultHfMinHz = 2000;
    public const double DefaultHfMaxHz = 12000;
    /// <summary>
    /// Half width of the delay window around each start; TryFindCore clamps it to 0.5–50 ms.
    /// </summary>
    public const double DefaultSearchHalfRangeMs = 8.0;
    /// <summary>
    /// Grid step for the scan; TryFindCore clamps it to 0.005–0.5 ms and may widen it to respect
    /// MaxDelayScanSteps.
    /// </summary>
    public const double DefaultStepMs = 0.025;
    /// <summary>
    /// Caps the number of grid steps. For example, a 16 ms window at 0.025 ms would need 640 steps,
    /// so the step widens to 16 / 400 = 0.04 ms.
    /// </summary>
    private const int MaxDelayScanSteps = 400;
    private const int MaxHintStarts = 6;

    /// <summary>Fine search from a single coarse start (±<paramref name="searchHalfRangeMs"/>).</summary>
    public static Result TryFind(
        IReadOnlyList<double> phaseRadians,
        IReadOnlyList<double> frequenciesHz,
        double startDelayMs,
        double searchHalfRangeMs = DefaultSearchHalfRangeMs,
        double stepMs = DefaultStepMs,
        double hfMinHz = DefaultHfMinHz,
        double hfMaxHz = DefaultHfMaxHz)
    {
        // Requires at least 32 bins and equal-length phase and frequency lists. On failure DelayMs
        // echoes the start and Success is false.
        if (phaseRadians.Count < 32 || phaseRadians.Count != frequenciesHz.Count || !double.IsFinite(startDelayMs))
        {
            return new Result(startDelayMs, double.NaN, false, "Không đủ dữ liệu phase để Fine delay.", double.NaN, false, double.NaN);
        }

        // Needs at least 8 usable bins. The fallback only lowers the minimum to 500 Hz and keeps
        // hfMaxHz, so data lying entirely above hfMaxHz still fails.
        if (!TryCollectHfIndices(frequenciesHz, hfMinHz, hfMaxHz, out var hfIndices)
            || hfIndices.Count < 8)
        {
            // Lab TIMEDELAY files often only have mid/treble (e.g. 4 kHz–20 kHz).
            if (!TryCollectHfIndices(frequenciesHz, 500, hfMaxHz, out hfIndices) || hfIndices.Count < 8)
            {
                return new Result(startDelayMs, double.NaN, false, "Dải treble quá ít điểm — cần đo có HF.", double.NaN, false, double.NaN);
            }
        }

        return TryFindCore(phaseRadians, frequenciesHz, hfIndices, startDelayMs, searchHalfRangeMs, stepMs);
    }

    /// <summary>
    /// Tries Fine from several coarse hints and keeps the best flatness (fixes wrong lock on lab-style XY).
    /// </summary>
    public static Result TryFindWithHints(
        IReadOnlyList<double> phaseRadians,
        IReadOnlyList<double> frequenciesHz,
        IEnumerable<double> startDelayCandidatesMs,
        double searchHalfRangeMs = DefaultSearchHalfRangeMs,
        double stepMs = DefaultStepMs)
    {
        // Unlike TryFind, this always uses the default 2–12 kHz band with the same 500 Hz
        // fallback, and it reports failure with DelayMs 0.
        if (phaseRadians.Count < 32 || phaseRadians.Count != frequenciesHz.Count)
        {
            return new Result(0, double.NaN, false, "Không đủ dữ liệu phase để Fine delay.", double.NaN, false, double.NaN);
        }

        if (!TryCollectHfIndices(frequenciesHz, DefaultHfMinHz, DefaultHfMaxHz, out var hfIndices) || hfIndices.Count < 8)
        {
            if (!TryCollectHfIndices(frequenciesHz, 500, DefaultHfMaxHz, out hfIndices) || hfIndices.Count < 8)
            {
                return new Result(0, double.NaN, false, "Dải treble quá ít điểm — cần đo có HF.", double.NaN, false, double.NaN);
            }
        }

        // Never empty, because CollectDistinctHintStarts supplies 4 ms when no usable hint
        // remains.
        var starts = CollectDistinctHintStarts(startDelayCandidatesMs);
        Result? best = null;
        var bestCost = double.PositiveInfinity;

        foreach (var start in starts)
        {
            // Coarse-only (~0–6 ms) must reach tens of ms — widen search when hint is tiny.
            var halfRange = start < 1.0 ? Math.Max(searchHalfRangeMs, 12.0) : searchHalfRangeMs;

            var result = TryFindCore(phaseRadians, frequenciesHz, hfIndices, start, halfRange, stepMs);
            if (!result.Success || !double.IsFinite(result.FlatnessCost))
            {
                continue;
            }

            // The strict comparison keeps the earliest start when two costs tie.
            if (best is null || result.FlatnessCost < bestCost)
            {
                best = result;
                bestCost = result.FlatnessCost;
            }
        }

        if (best is not null)
        {
            return best;
        }

        // Runs only when every hint failed: one more search from 4 ms with at least a 12 ms half
        // range, returned whether or not it succeeds.
        return TryFindCore(phaseRadians, frequenciesHz, hfIndices, startDelayMs: 4, searchHalfRangeMs: Math.Max(searchHalfRangeMs, 12.0), stepMs);
    }

    /// <summary>
    /// Drops non-finite and negative hints and rounds the rest to 3 decimals. It skips any value
    /// within 0.05 ms of one already kept, in input order, and stops at MaxHintStarts. Example:
    /// 3.2, 3.24, 3.3 yields 3.2 and 3.3.
    /// </summary>
    private static List<double> CollectDistinctHintStarts(IEnumerable<double> candidates)
    {
        var list = new List<double>();
        foreach (var c in candidates)
        {
            if (!double.IsFinite(c) || c < 0)
            {
                continue;
            }

            var rounded = Math.Round(c, 3);
            if (list.Any(s => Math.Abs(s - rounded) < 0.05))
            {
                continue;
            }

            list.Add(rounded);
            if (list.Count >= MaxHintStarts)
            {
                break;
            }
        }

        if (list.Count == 0)
        {
            list.Add(4.0);
        }

        return list;
    }

    /// <summary>
    /// Grid-scans [lo, hi] for the lowest flatness cost, refines the winner parabolically and
    /// builds the Result. Success depends only on the slope at the refined delay being finite.
    /// </summary>
    private static Result TryFindCore(
        IReadOnlyList<double> phaseRadians,
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<int> hfIndices,
        double startDelayMs,
        double searchHalfRangeMs,
        double stepMs)
    {
        if (!double.IsFinite(startDelayMs))
        {
            return new Result(startDelayMs, double.NaN, false, "Không đủ dữ liệu phase để Fine delay.", double.NaN, false, double.NaN);
        }

        stepMs = Math.Clamp(stepMs, 0.005, 0.5);
        searchHalfRangeMs = Math.Clamp(searchHalfRangeMs, 0.5, 50.0);

        // The lower bound never goes below zero, so a negative start lies outside the window; the
        // refinement step clamps the result back into [lo, hi].
        var lo = Math.Max(0.0, startDelayMs - searchHalfRangeMs);
        var hi = startDelayMs + searchHalfRangeMs;
        // Near-zero starts get a window reaching 25–40 ms. Example: start 0 with a half range of
        // 12 gives hi = max(12, 25) = 25.
        if (startDelayMs < 1.0)
        {
            hi = Math.Min(Math.Max(hi, 25.0), 40.0);
        }
        var range = hi - lo;
        var scanStep = stepMs;
        if (range / scanStep > MaxDelayScanSteps)
        {
            scanStep = range / MaxDelayScanSteps;
        }

        var best = startDelayMs;
        var bestCost = double.PositiveInfinity;

        // The half-step tolerance lets hi itself be scanned despite floating-point accumulation in
        // t. If every cost is non-finite, best stays at the start.
        for (var t = lo; t <= hi + scanStep * 0.5; t += scanStep)
        {
            var cost = ComputeTrebleFlatnessCost(phaseRadians, frequenciesHz, hfIndices, t);
            if (!double.IsFinite(cost))
            {
                continue;
            }

            if (cost < bestCost)
            {
                bestCost = cost;
                best = t;
            }
        }

        // scanStep only ever grows from stepMs, so the parabola uses the original fine step, and
        // its result is clamped to [lo, hi].
        best = RefineParabolic(phaseRadians, frequenciesHz, hfIndices, best, Math.Min(stepMs, scanStep), lo, hi);
        var slopeAfter = ComputeTrebleSlopeDegPerDecade(phaseRadians, frequenciesHz, hfIndices, best);
        if (!double.IsFinite(slopeAfter))
        {
            return new Result(startDelayMs, double.NaN, false, "Fine delay không hội tụ — thử Measure lại.", double.NaN, false, double.NaN);
        }

        var finalCost = ComputeTrebleFlatnessCost(phaseRadians, frequenciesHz, hfIndices, best);
        var rmse = ComputeTrebleResidualRmseDeg(phaseRadians, frequenciesHz, hfIndices, best);
        // A residual scatter above 45° still counts as success but sets LowQuality and switches
        // the message to the preview wording.
        var lowQuality = double.IsFinite(rmse) && rmse > 45.0;

        // InvariantCulture keeps '.' as the decimal separator in the message regardless of the
        // user's locale.
        var message = lowQuality
            ? string.Create(
                CultureInfo.InvariantCulture,
                $"Fine delay {best:0.###} ms · preview (HF scatter {rmse:0}° · corr thấp)")
            : string.Create(
                CultureInfo.InvariantCulture,
                $"Fine delay {best:0.###} ms · treble slope {slopeAfter:0.0}°/oct");

        return new Result(best, slopeAfter, true, message, finalCost, lowQuality, rmse);
    }

    /// <summary>
    /// Example: slope 10, mean 20° and RMSE 30° give 100 + 0.02·400 + 0.002·900 = 109.8. Any
    /// non-finite component returns +∞, which the scan and the hint loop skip.
    /// </summary>
    internal static double ComputeTrebleFlatnessCost(
        IReadOnlyList<double> phaseRadians,
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<int> hfIndices,
        double delayMs)
    {
        var slopeAfter = ComputeTrebleSlopeDegPerDecade(phaseRadians, frequenciesHz, hfIndices, delayMs);
        if (!double.IsFinite(slopeAfter))
        {
            return double.PositiveInfinity;
        }

        var meanDeg = ComputeTrebleMeanDeg(phaseRadians, frequenciesHz, hfIndices, delayMs);
        if (!double.IsFinite(meanDeg))
        {
            return double.PositiveInfinity;
        }

        var residualRmse = ComputeTrebleResidualRmseDeg(phaseRadians, frequenciesHz, hfIndices, delayMs);
        if (!double.IsFinite(residualRmse))
        {
            return double.PositiveInfinity;
        }

        // Slope dominates; residual RMSE penalizes jagged noisy curves that a parabolic center can't fix.
        // Without the RMSE term, delay~0 with large jitter can "win" on accidentally low slope.
        return slopeAfter * slopeAfter
             + 0.02 * meanDeg * meanDeg
             + 0.002 * residualRmse * residualRmse;
    }

    /// <summary>RMSE (deg) of unwrapped treble phase after LS slope + offset removal.</summary>
    internal static double ComputeTrebleResidualRmseDeg(
        IReadOnlyList<double> phaseRadians,
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<int> hfIndices,
        double delayMs)
    {
        // x holds log10(f) and y holds the unwrapped compensated phase in degrees for the
        // surviving treble bins.
        if (!TryBuildCompensatedUnwrappedHfDegrees(
                phaseRadians, frequenciesHz, hfIndices, delayMs,
                out var x, out var y))
        {
            return double.NaN;
        }

        // The offset is the least-squares intercept, mean(y − slope·x). If the slope is NaN, the
        // fit and the returned RMSE are NaN, which the cost treats as +∞.
        var slope = LinearSlope(x, y);
        var offset = 0.0;
        if (double.IsFinite(slope))
        {
            var sumResidual = 0.0;
            var n = 0;
            for (var i = 0; i < x.Length; i++)
            {
                if (!double.IsFinite(x[i]) || !double.IsFinite(y[i]))
                {
                    continue;
                }

                sumResidual += y[i] - slope * x[i];
                n++;
            }

            if (n > 0)
            {
                offset = sumResidual / n;
            }
        }

        var sse = 0.0;
        var count = 0;
        for (var i = 0; i < y.Length; i++)
        {
            if (!double.IsFinite(y[i]) || !double.IsFinite(x[i]))
            {
                continue;
            }

            var fit = slope * x[i] + offset;
            var e = y[i] - fit;
            sse += e * e;
            count++;
        }

        return count <= 0 ? double.NaN : Math.Sqrt(sse / count);
    }

    /// <summary>
    /// Returns degrees per unit of log10(f), that is, per decade of frequency. It is NaN when too
    /// few bins survive or all frequencies coincide.
    /// </summary>
    internal static double ComputeTrebleSlopeDegPerDecade(
        IReadOnlyList<double> phaseRadians,
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<int> hfIndices,
        double delayMs)
    {
        if (!TryBuildCompensatedUnwrappedHfDegrees(
                phaseRadians, frequenciesHz, hfIndices, delayMs,
                out var x, out var y))
        {
            return double.NaN;
        }

        return LinearSlope(x, y);
    }

    /// <summary>
    /// Mean of the unwrapped compensated phase in degrees; the cost uses it to penalize a constant
    /// offset from zero.
    /// </summary>
    private static double ComputeTrebleMeanDeg(
        IReadOnlyList<double> phaseRadians,
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<int> hfIndices,
        double delayMs)
    {
        if (!TryBuildCompensatedUnwrappedHfDegrees(phaseRadians, frequenciesHz, hfIndices, delayMs, out _, out var phaseDeg))
        {
            return double.NaN;
        }

        var sum = 0.0;
        var n = 0;
        for (var i = 0; i < phaseDeg.Length; i++)
        {
            if (!double.IsFinite(phaseDeg[i]))
            {
                continue;
            }

            sum += phaseDeg[i];
            n++;
        }

        return n <= 0 ? double.NaN : sum / n;
    }

    /// <summary>
    /// Returns false, with empty outputs, unless at least 4 bins have a positive finite frequency
    /// and a finite phase. Unwrapping runs after compensation, so each candidate delay gets its own
    /// unwrap.
    /// </summary>
    private static bool TryBuildCompensatedUnwrappedHfDegrees(
        IReadOnlyList<double> phaseRadians,
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<int> hfIndices,
        double delayMs,
        out double[] logF,
        out double[] phaseDeg)
    {
        logF = Array.Empty<double>();
        phaseDeg = Array.Empty<double>();

        if (hfIndices.Count < 4)
        {
            return false;
        }

        var delaySeconds = delayMs / 1000.0;
        var compensated = new double[hfIndices.Count];
        logF = new double[hfIndices.Count];
        var n = 0;

        for (var i = 0; i < hfIndices.Count; i++)
        {
            var idx = hfIndices[i];
            var f = frequenciesHz[idx];
            if (!double.IsFinite(f) || f <= 0)
            {
                continue;
            }

            var phase = phaseRadians[idx];
            if (!double.IsFinite(phase))
            {
                continue;
            }

            // Adds the phase a pure delay removes. Example: 1 ms at 1 kHz adds 2π rad (360°), and
            // at 10 kHz it adds 3600°.
            compensated[n] = phase + 2.0 * Math.PI * f * delaySeconds;
            logF[n] = Math.Log10(f);
            n++;
        }

        if (n < 4)
        {
            return false;
        }

        // Trims both arrays to the bins that survived, keeping x and y index-aligned.
        if (n != compensated.Length)
        {
            Array.Resize(ref compensated, n);
            Array.Resize(ref logF, n);
        }

        var unwrapped = PhaseAnalysisTools.UnwrapRadians(compensated);
        phaseDeg = new double[unwrapped.Length];
        for (var i = 0; i < unwrapped.Length; i++)
        {
            phaseDeg[i] = unwrapped[i] * 180.0 / Math.PI;
        }

        return true;
    }

    /// <summary>
    /// Fits a parabola through the costs at center−step, center and center+step, then moves to its
    /// vertex in units of step. Example: costs 4, 1, 2 give denom 4 and offset 0.5·2/4 = 0.25, so
    /// the result is center + 0.25·step.
    /// </summary>
    private static double RefineParabolic(
        IReadOnlyList<double> phaseRadians,
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<int> hfIndices,
        double centerMs,
        double stepMs,
        double loMs,
        double hiMs)
    {
        var a = Math.Clamp(centerMs - stepMs, loMs, hiMs);
        var b = Math.Clamp(centerMs, loMs, hiMs);
        var c = Math.Clamp(centerMs + stepMs, loMs, hiMs);

        var ya = ComputeTrebleFlatnessCost(phaseRadians, frequenciesHz, hfIndices, a);
        var yb = ComputeTrebleFlatnessCost(phaseRadians, frequenciesHz, hfIndices, b);
        var yc = ComputeTrebleFlatnessCost(phaseRadians, frequenciesHz, hfIndices, c);

        var denom = ya - 2.0 * yb + yc;
        // Any infinite cost makes denom non-finite, and a flat triple makes it zero; both keep the
        // grid result.
        if (!double.IsFinite(denom) || Math.Abs(denom) < 1e-18)
        {
            return centerMs;
        }

        var offset = 0.5 * (ya - yc) / denom;
        var refined = b + offset * stepMs;
        if (!double.IsFinite(refined))
        {
            return centerMs;
        }

        return Math.Clamp(refined, loMs, hiMs);
    }

    /// <summary>
    /// Collects indices of finite frequencies inside the inclusive band in list order. It returns
    /// whether any were found; callers separately require at least 8.
    /// </summary>
    private static bool TryCollectHfIndices(
        IReadOnlyList<double> frequenciesHz,
        double hfMinHz,
        double hfMaxHz,
        out List<int> indices)
    {
        indices = new List<int>();
        for (var i = 0; i < frequenciesHz.Count; i++)
        {
            var f = frequenciesHz[i];
            if (!double.IsFinite(f) || f < hfMinHz || f > hfMaxHz)
            {
                continue;
            }

            indices.Add(i);
        }

        return indices.Count > 0;
    }

    /// <summary>
    /// Ordinary least-squares slope over finite pairs. It returns NaN for mismatched lengths, fewer
    /// than 2 usable points or zero spread in x.
    /// </summary>
    private static double LinearSlope(IReadOnlyList<double> x, IReadOnlyList<double> y)
    {
        if (x.Count != y.Count || x.Count < 2)
        {
            return double.NaN;
        }

        var n = 0;
        var sumX = 0.0;
        var sumY = 0.0;
        var sumXY = 0.0;
        var sumXX = 0.0;
        for (var i = 0; i < x.Count; i++)
        {
            if (!double.IsFinite(x[i]) || !double.IsFinite(y[i]))
            {
                continue;
            }

            sumX += x[i];
            sumY += y[i];
            sumXY += x[i] * y[i];
            sumXX += x[i] * x[i];
            n++;
        }

        if (n < 2)
        {
            return double.NaN;
        }

        var denom = n * sumXX - sumX * sumX;
        if (Math.Abs(denom) < 1e-18)
        {
            return double.NaN;
        }

        return (n * sumXY - sumX * sumY) / denom;
    }

    /// <summary>
    /// On failure DelayMs carries the start (or 0 from TryFindWithHints) and the numeric fields are
    /// NaN. TrebleSlopeDegPerOctave receives the value from ComputeTrebleSlopeDegPerDecade.
    /// </summary>
    public sealed record Result(
        double DelayMs,
        double TrebleSlopeDegPerOctave,
        bool Success,
        string Message,
        double FlatnessCost = double.NaN,
        bool LowQuality = false,
        double TrebleRmseDeg = double.NaN);
}
