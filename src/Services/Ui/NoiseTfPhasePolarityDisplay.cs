/*
 * Decides whether to show delay-compensated phase in an inverted presentation centred on −180°.
 * The decision uses the median wrapped phase of coherent bins between 300 Hz and 8 kHz, with
 * hysteresis kept in a PhaseDisplayState. When inverted, values go through
 * PhaseDisplayPolarityNormalizer.PreferNegative180Chart and the viewport is centred on −180°. The
 * span widens when at least half the points sit near ±180°. Otherwise the input is returned as a
 * copy with the default viewport. Hysteresis only works if the caller passes the same
 * PhaseDisplayState on every call.
 */
using MineLix.Models;
using MineLix.Services.Analysis;

namespace MineLix.Services.Ui;

/// <summary>
/// Presentation-only phase polarity + viewport policy (DelayComp + Coherence only).
/// Band median: 300–8 kHz, gamma ≥ 0.35, wrapped ±180° median.
/// </summary>
public static class NoiseTfPhasePolarityDisplay
{
    /// <summary>Entry threshold used when no display state is given (prefer <see cref="InvertEnterDeg"/>).</summary>
    public const double InvertMedianThresholdDeg = 90.0;

    /// <summary>Hysteresis: enter inverted latch when |median| ≥ this.</summary>
    public const double InvertEnterDeg = 100.0;

    /// <summary>Hysteresis: leave inverted latch when |median| &lt; this.</summary>
    public const double InvertExitDeg = 80.0;

    /// <summary>Edge stickiness threshold applied AFTER normalization.</summary>
    public const double EdgeStickinessDeg = 25.0;

    /// <summary>
    /// The default span used in auto mode. AutoExpandedSpanDeg applies for Span540 or when
    /// auto-expansion triggers.
    /// </summary>
    public const double AutoViewSpanDeg = 360.0;
    public const double AutoExpandedSpanDeg = 540.0;

    /// <summary>
    /// BandMedianDeg is NaN wherever no median was computed. AutoViewBadge is only filled for the
    /// inverted presentation.
    /// </summary>
    public sealed record Result(
        double[] DisplayPhaseDegrees,
        bool InvertedPresentation,
        double BandMedianDeg,
        NoiseTfPhaseViewportState SuggestedViewport,
        string AutoViewBadge = "");

    /// <param name="frequenciesHz">Measurement-domain bin centers (parallel to wrapped phase).</param>
    /// <param name="delayCompensatedWrappedPhaseDeg">Already delay/fine compensated, then wrapped ±180°.</param>
    /// <param name="coherenceGamma2">Per-bin γ² in [0,1]; used for band median only.</param>
    /// <param name="isDelayCompensated">Gate: no polarity inversion when false.</param>
    /// <param name="spanMode">User viewport width preference.</param>
    /// <param name="autoExpand">When true and phase sticks near ±180°, expand span.</param>
    /// <param name="displayState">Optional hysteresis latch state.</param>
    public static Result Apply(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> delayCompensatedWrappedPhaseDeg,
        IReadOnlyList<double> coherenceGamma2,
        bool isDelayCompensated,
        NoiseTfPhaseViewSpanMode spanMode = NoiseTfPhaseViewSpanMode.Span360,
        bool autoExpand = true,
        PhaseDisplayState? displayState = null)
    {
        // On invalid input the latch is left untouched.
        if (delayCompensatedWrappedPhaseDeg.Count == 0 ||
            frequenciesHz.Count != delayCompensatedWrappedPhaseDeg.Count)
        {
            return new Result(
                delayCompensatedWrappedPhaseDeg.Count == 0
                    ? Array.Empty<double>()
                    : delayCompensatedWrappedPhaseDeg.ToArray(),
                false,
                double.NaN,
                NoiseTfPhaseViewportState.Default);
        }

        // Clearing the latch here means a later compensated pass starts from the non-inverted
        // state.
        if (!isDelayCompensated)
        {
            if (displayState is not null)
            {
                displayState.PolarityInvertedLatched = false;
            }

            return new Result(
                delayCompensatedWrappedPhaseDeg.ToArray(),
                false,
                double.NaN,
                NoiseTfPhaseViewportState.Default);
        }

        var medianBefore = ComputeBandMedianDegrees(
            frequenciesHz,
            delayCompensatedWrappedPhaseDeg,
            coherenceGamma2);

        var latch = ResolveInvertedLatch(medianBefore, displayState);
        if (!latch)
        {
            return new Result(
                delayCompensatedWrappedPhaseDeg.ToArray(),
                false,
                medianBefore,
                NoiseTfPhaseViewportState.Default);
        }

        // Non-finite samples become NaN so they stay out of the normalizer.
        var display = new double[delayCompensatedWrappedPhaseDeg.Count];
        for (var index = 0; index < display.Length; index++)
        {
            var deg = delayCompensatedWrappedPhaseDeg[index];
            display[index] = double.IsFinite(deg)
                ? PhaseDisplayPolarityNormalizer.PreferNegative180Chart(deg)
                : double.NaN;
        }

        var sticky = IsStickyNear180(display);
        var span = ResolveSpanDeg(spanMode, autoExpand && sticky);
        // A 360° span gives a viewport of −360..0; a 540° span gives −450..90.
        var viewport = BuildCenteredViewport(-180.0, span);
        return new Result(
            display,
            true,
            medianBefore,
            viewport,
            "Phase View Auto: centered on −180°");
    }

    /// <summary>
    /// A NaN median keeps the previous latch, which is false when there is no state. Without state
    /// a single 90° threshold applies. With state the latch enters at |median| ≥ 100 and leaves
    /// below 80. Between those values it holds: a latched 85° stays inverted, while an unlatched
    /// 95° stays normal.
    /// </summary>
    private static bool ResolveInvertedLatch(double medianDeg, PhaseDisplayState? state)
    {
        if (!double.IsFinite(medianDeg))
        {
            return state?.PolarityInvertedLatched == true;
        }

        var absMed = Math.Abs(medianDeg);
        if (state is null)
        {
            return absMed >= InvertMedianThresholdDeg;
        }

        if (state.PolarityInvertedLatched)
        {
            if (absMed < InvertExitDeg)
            {
                state.PolarityInvertedLatched = false;
            }
        }
        else if (absMed >= InvertEnterDeg)
        {
            state.PolarityInvertedLatched = true;
        }

        return state.PolarityInvertedLatched;
    }

    /// <summary>
    /// Builds a span-wide window centred on centerDeg, marked as not user-zoomed.
    /// </summary>
    public static NoiseTfPhaseViewportState BuildCenteredViewport(double centerDeg, double spanDeg)
    {
        var half = 0.5 * spanDeg;
        return new NoiseTfPhaseViewportState(
            centerDeg - half,
            centerDeg + half,
            IsUserZoomed: false);
    }

    /// <summary>
    /// Span540 and Span720 are fixed widths. Any other mode uses 360, or 540 when expand is set.
    /// </summary>
    public static double ResolveSpanDeg(NoiseTfPhaseViewSpanMode mode, bool expand)
    {
        return mode switch
        {
            NoiseTfPhaseViewSpanMode.Span540 => AutoExpandedSpanDeg,
            NoiseTfPhaseViewSpanMode.Span720 => 720.0,
            _ => expand ? AutoExpandedSpanDeg : AutoViewSpanDeg
        };
    }

    /// <summary>
    /// Re-wraps each finite value and counts those within 25° of ±180, meaning |wrapped| &gt; 155.
    /// It needs at least 4 finite values, with at least half of them near the edge; for example, 5
    /// near out of 10 returns true.
    /// </summary>
    public static bool IsStickyNear180(IReadOnlyList<double> displayPhaseDeg)
    {
        var countNear = 0;
        var countTotal = 0;
        for (var index = 0; index < displayPhaseDeg.Count; index++)
        {
            var deg = displayPhaseDeg[index];
            if (!double.IsFinite(deg))
            {
                continue;
            }

            countTotal++;
            var wrapped = PhaseDisplayNormalizer.WrapTo180Degrees(deg);
            if (Math.Abs(Math.Abs(wrapped) - 180.0) < EdgeStickinessDeg)
            {
                countNear++;
            }
        }

        return countTotal >= 4 && countNear * 2 >= countTotal;
    }

    /// <summary>
    /// Skips bins that are non-finite, outside 300–8000 Hz, or have a finite γ² below 0.35. A bin
    /// with no γ² entry is kept. Indexing assumes phaseDeg is at least as long as frequenciesHz.
    /// Fewer than 4 samples returns NaN.
    /// </summary>
    public static double ComputeBandMedianDegrees(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> phaseDeg,
        IReadOnlyList<double> coherenceGamma2)
    {
        // Wide gamma gate (≥ 0.35); bins without a usable coherence value are kept.
        const double lo = 300.0;
        const double hi = 8000.0;
        const double gammaMin = 0.35;

        var samples = new List<double>();
        for (var index = 0; index < frequenciesHz.Count; index++)
        {
            var f = frequenciesHz[index];
            var deg = phaseDeg[index];
            if (!double.IsFinite(f) || !double.IsFinite(deg))
            {
                continue;
            }

            if (f < lo || f > hi)
            {
                continue;
            }

            if (coherenceGamma2 is not null && coherenceGamma2.Count > 0 && index < coherenceGamma2.Count)
            {
                var gamma = coherenceGamma2[index];
                if (double.IsFinite(gamma) && gamma < gammaMin)
                {
                    continue;
                }
            }

            samples.Add(PhaseDisplayNormalizer.WrapTo180Degrees(deg));
        }

        if (samples.Count < 4)
        {
            return double.NaN;
        }

        // With an odd count the middle value is used: [-170, -10, 20, 30, 175] → 20. With an even
        // count the two middle values are averaged.
        samples.Sort();
        var mid = samples.Count / 2;
        if ((samples.Count % 2) == 1)
        {
            return samples[mid];
        }

        return 0.5 * (samples[mid - 1] + samples[mid]);
    }
}
