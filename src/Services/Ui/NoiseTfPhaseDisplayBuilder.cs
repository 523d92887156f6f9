/*
 * Turns raw noise transfer function phase into the degrees drawn on the chart. When a finite
 * inserted delay is known, the phase is delay-compensated through PhaseDelayCompensationHelper and
 * then wrapped into [-180, 180]. ResolveConvention chooses the compensation sign by compensating
 * both ways, unwrapping, and fitting a least-squares line over a band; the sign that leaves the
 * flatter phase wins. The class also formats the chart label and the locked-sign text. Everything
 * is static and stateless.
 */
using System.Globalization;
using MineLix.Models;
using MineLix.Services.Analysis;

namespace MineLix.Services.Ui;

public static class NoiseTfPhaseDisplayBuilder
{
    public const double WrapMinDeg = -180.0;
    public const double WrapMaxDeg = 180.0;

    public static double[] BuildDisplayedPhaseDegrees(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> rawPhaseDegrees,
        double? effectiveInsertedDelayMs,
        PhaseCompensationConvention convention)
    {
        // With no frequencies or mismatched lengths, the raw values come back copied but not
        // wrapped. An empty raw list gives an empty array.
        if (frequenciesHz.Count == 0 || rawPhaseDegrees.Count != frequenciesHz.Count)
        {
            return rawPhaseDegrees.Count == 0 ? Array.Empty<double>() : Copy(rawPhaseDegrees);
        }

        // A missing or non-finite delay skips compensation. Copy comes first because WrapDegrees
        // rewrites its array in place, and the caller's list must stay untouched.
        if (!effectiveInsertedDelayMs.HasValue || !double.IsFinite(effectiveInsertedDelayMs.Value))
        {
            return WrapDegrees(Copy(rawPhaseDegrees));
        }

        var compensated = PhaseDelayCompensationHelper.ApplyDelayCompensationDegrees(
            frequenciesHz,
            rawPhaseDegrees,
            effectiveInsertedDelayMs.Value,
            convention);
        // Wraps the helper's returned array in place and hands that same array back.
        return WrapDegrees(compensated.PhaseDegrees);
    }

    public static PhaseCompensationConvention ResolveConvention(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> rawPhaseDegrees,
        double delayMs,
        double bandLowHz = 300.0,
        double bandHighHz = 8000.0)
    {
        // Invalid input falls back to AddDelayPhase.
        if (frequenciesHz.Count == 0 || rawPhaseDegrees.Count != frequenciesHz.Count || !double.IsFinite(delayMs))
        {
            return PhaseCompensationConvention.AddDelayPhase;
        }

        var addSlope = MeasureCompensatedAbsSlopeDegPerHz(
            frequenciesHz,
            rawPhaseDegrees,
            delayMs,
            PhaseCompensationConvention.AddDelayPhase,
            bandLowHz,
            bandHighHz);
        var subSlope = MeasureCompensatedAbsSlopeDegPerHz(
            frequenciesHz,
            rawPhaseDegrees,
            delayMs,
            PhaseCompensationConvention.SubtractDelayPhase,
            bandLowHz,
            bandHighHz);

        // A non-finite slope means fewer than 8 usable in-band points for that sign. If both signs
        // fail, AddDelayPhase is the default.
        if (!double.IsFinite(addSlope))
        {
            return double.IsFinite(subSlope)
                ? PhaseCompensationConvention.SubtractDelayPhase
                : PhaseCompensationConvention.AddDelayPhase;
        }

        if (!double.IsFinite(subSlope))
        {
            return PhaseCompensationConvention.AddDelayPhase;
        }

        // A tie goes to AddDelayPhase. For example, addSlope 0.002 and subSlope 0.05 deg/Hz
        // selects AddDelayPhase.
        return addSlope <= subSlope
            ? PhaseCompensationConvention.AddDelayPhase
            : PhaseCompensationConvention.SubtractDelayPhase;
    }

    public static string FormatLockedSign(PhaseCompensationConvention? convention)
    {
        return convention switch
        {
            PhaseCompensationConvention.SubtractDelayPhase => "sign − (Sub)",
            PhaseCompensationConvention.AddDelayPhase => "sign + (Add)",
            _ => "sign --"
        };
    }

    /// <summary>
    /// Compensates the phase with one convention and unwraps it. It then fits a least-squares line
    /// through the finite points inside [lo, hi] and returns the absolute slope in deg/Hz. It
    /// returns PositiveInfinity when fewer than 8 points qualify, and 0 when all frequencies are
    /// effectively equal.
    /// </summary>
    private static double MeasureCompensatedAbsSlopeDegPerHz(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> rawPhaseDegrees,
        double delayMs,
        PhaseCompensationConvention convention,
        double bandLowHz,
        double bandHighHz)
    {
        var compensated = PhaseDelayCompensationHelper.ApplyDelayCompensationDegrees(
            frequenciesHz,
            rawPhaseDegrees,
            delayMs,
            convention).PhaseDegrees;

        var unwrapped = PhaseDelayCompensationSignResolver.UnwrapPhaseDegreesForEvaluation(
            frequenciesHz,
            compensated);

        var xs = new List<double>();
        var ys = new List<double>();
        // A non-finite band edge, or hi not above lo, falls back to the 300–8000 Hz band.
        var lo = double.IsFinite(bandLowHz) ? bandLowHz : 300.0;
        var hi = double.IsFinite(bandHighHz) ? bandHighHz : 8000.0;
        if (hi <= lo)
        {
            lo = 300.0;
            hi = 8000.0;
        }

        for (var index = 0; index < frequenciesHz.Count; index++)
        {
            var f = frequenciesHz[index];
            var y = unwrapped[index];
            if (!double.IsFinite(f) || !double.IsFinite(y))
            {
                continue;
            }

            if (f < lo || f > hi)
            {
                continue;
            }

            xs.Add(f);
            ys.Add(y);
        }

        if (xs.Count < 8)
        {
            return double.PositiveInfinity;
        }

        var sx = 0.0;
        var sy = 0.0;
        var sxx = 0.0;
        var sxy = 0.0;
        var n = xs.Count;
        for (var index = 0; index < n; index++)
        {
            sx += xs[index];
            sy += ys[index];
            sxx += xs[index] * xs[index];
            sxy += xs[index] * ys[index];
        }

        // denom = n·Σx² − (Σx)². It is near zero only when the x values barely differ.
        var denom = n * sxx - sx * sx;
        if (Math.Abs(denom) < 1e-18)
        {
            return 0.0;
        }

        // Standard regression slope, (n·Σxy − Σx·Σy) / denom. Only its magnitude matters when
        // comparing the two signs.
        return Math.Abs((n * sxy - sx * sy) / denom);
    }

    public static string FormatPhaseChartLabel(NoiseTfDelayState state)
    {
        // Without an inserted delay the label reports raw phase with a fixed 0.00 ms.
        if (!state.IsInserted || state.EffectiveInsertedDelayMs is not { } delayMs)
        {
            return "Phase (Noise TF) — Raw — Delay 0.00 ms";
        }

        var fine = state.FineCorrectionMs;
        // The negated comparison also sends a NaN fine correction here, so only magnitudes of at
        // least 0.0005 ms get a Fine suffix.
        if (!(Math.Abs(fine) >= 0.0005))
        {
            return string.Create(
                CultureInfo.InvariantCulture,
                $"Phase (Noise TF) — Delay Comp {delayMs:0.00} ms");
        }

        // Negative values already carry a minus from formatting, so only positive ones get an
        // explicit plus.
        var sign = fine > 0 ? "+" : string.Empty;
        return string.Create(
            CultureInfo.InvariantCulture,
            $"Phase (Noise TF) — Delay Comp {delayMs:0.00} ms — Fine {sign}{fine:0.00} ms");
    }

    /// <summary>
    /// Non-finite input is returned as is, because the loops would never end on infinity. Both
    /// endpoints survive: 540 → 180, -540 → -180, 190 → -170.
    /// </summary>
    public static double WrapDegree(double deg)
    {
        if (!double.IsFinite(deg))
        {
            return deg;
        }

        var wrapped = deg;
        while (wrapped > WrapMaxDeg)
        {
            wrapped -= 360.0;
        }

        while (wrapped < WrapMinDeg)
        {
            wrapped += 360.0;
        }

        return wrapped;
    }

    private static double[] WrapDegrees(double[] degrees)
    {
        for (var index = 0; index < degrees.Length; index++)
        {
            degrees[index] = WrapDegree(degrees[index]);
        }

        return degrees;
    }

    private static double[] Copy(IReadOnlyList<double> source)
    {
        var result = new double[source.Count];
        for (var index = 0; index < source.Count; index++)
        {
            result[index] = source[index];
        }

        return result;
    }
}
