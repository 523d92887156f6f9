/*
 * Measures an impulse response around a coarse direct-arrival sample without changing it. Analyze
 * first refines that sample to a polarity anchor through ResolvePolarityDirectCenter. It then
 * opens a window preWindowMs before and postWindowMs after the anchor. Inside that window it
 * records the first strong excursion's sign, the central lobe peak and energy, the extreme
 * positive and negative samples, and the largest opposite-sign sample after the lobe. It also
 * records energy before and after the anchor and ratios derived from these, and returns everything
 * in one Detail. The array must hold at least length samples.
 */
using MineLix.Models;

namespace MineLix.Services.Analysis;

/// <summary>Refine IR first-excursion timing and first-lobe sub-statistics without changing selection ranking.</summary>
public static class SweepDirectIrOnsetAnalyzer
{
    /// <summary>Width of |IR| search around coarse arrival for polarity refinement (ms).</summary>
    public const double PolarityCenterSearchRadiusMs = 0.25;

    /// <summary>Central excursion lobe half-width around refined peak for energy stats (ms).</summary>
    public const double CentralLobeHalfWidthMs = 0.12;

    /// <summary>Post-central ring starts this long after the central lobe peak (ms).</summary>
    public const double PostRingStartOffsetMs = 0.08;

    /// <summary>First excursion qualifies if |h| >= this fraction of window max (legacy side rule).</summary>
    public const double FirstExcursionFraction = 0.18;

    /// <summary>
    /// Sample fields are absolute indices into the IR unless named relative to the window.
    /// OppositePostRingPeakSample is −1 when no opposite-sign sample follows the lobe.
    /// </summary>
    public readonly struct Detail
    {
        public required int RawDirectArrivalSample { get; init; }
        public required int PolarityDirectArrivalSample { get; init; }
        public required int DirectCenterSampleOffset { get; init; }
        public required double DirectCenterOffsetMs { get; init; }
        public required MeasuredPolarityKind FirstExcursionSign { get; init; }
        public required double CentralLobeSignedPeak { get; init; }
        public required int CentralLobePeakSample { get; init; }
        public required double CentralLobeEnergy { get; init; }
        public required double PositivePeak { get; init; }
        public required int PositivePeakSample { get; init; }
        public required double NegativePeak { get; init; }
        public required int NegativePeakSample { get; init; }
        public required double OppositePostRingPeak { get; init; }
        public required int OppositePostRingPeakSample { get; init; }
        public required double PreArrivalEnergy { get; init; }
        public required double PostArrivalEnergy { get; init; }
        public required double DirectToOppositeRatio { get; init; }
        public required double DirectToLocalRmsRatio { get; init; }
        public required double PeakDominance { get; init; }
        public required int OnsetWindowStartSample { get; init; }
        public required int OnsetWindowEndSample { get; init; }
        public required int PeakIndexInWindow { get; init; }
        public required bool PeakNearEdge { get; init; }
    }

    public static Detail Analyze(
        double[] ir,
        int length,
        double sampleRate,
        int rawDirectSample,
        double preWindowMs,
        double postWindowMs)
    {
        // Clamped into [0, length−1] so the anchor search starts inside the data.
        var raw = Math.Clamp(rawDirectSample, 0, Math.Max(0, length - 1));
        var polarityDirect = ResolvePolarityDirectCenter(raw, ir, length, sampleRate, out var offset);
        // Example: a 6-sample shift at 48 kHz gives 0.125 ms.
        var offMs = (polarityDirect - raw) / sampleRate * 1000.0;

        // Each side spans at least one sample. For example, 1 ms at 48 kHz is 48 samples.
        var preS = Math.Max(1, (int)Math.Round(preWindowMs * 0.001 * sampleRate));
        var postS = Math.Max(1, (int)Math.Round(postWindowMs * 0.001 * sampleRate));
        var winStart = Math.Max(0, polarityDirect - preS);
        var winEnd = Math.Min(length - 1, polarityDirect + postS);

        double windowMax = 0;
        for (var i = winStart; i <= winEnd; i++)
        {
            windowMax = Math.Max(windowMax, Math.Abs(ir[i]));
        }

        // An excursion needs 18% of the window's largest magnitude. The 1e-12 floor leaves the
        // sign Unknown for an all-zero window.
        var excursionThreshold = Math.Max(1e-12, windowMax * FirstExcursionFraction);
        var firstSign = MeasuredPolarityKind.Unknown;
        for (var i = winStart; i <= winEnd; i++)
        {
            var v = ir[i];
            if (Math.Abs(v) < excursionThreshold)
            {
                continue;
            }

            firstSign = v > 0 ? MeasuredPolarityKind.Positive : MeasuredPolarityKind.Negative;
            break;
        }

        // At 48 kHz, 0.12 ms rounds to 6 samples. The lobe is also clipped to the window.
        var lobeSamples = Math.Max(1, (int)Math.Round(CentralLobeHalfWidthMs * 1e-3 * sampleRate));
        var lobeStart = Math.Max(winStart, polarityDirect - lobeSamples);
        var lobeEnd = Math.Min(winEnd, polarityDirect + lobeSamples);
        // Strict comparison keeps the earliest maximum. An all-zero lobe reports lobeStart with a
        // signed peak of 0.
        var peakIdx = lobeStart;
        double peakAbs = 0;
        double lobeE = 0;
        for (var i = lobeStart; i <= lobeEnd; i++)
        {
            var v = ir[i];
            lobeE += v * v;
            var a = Math.Abs(v);
            if (a > peakAbs)
            {
                peakAbs = a;
                peakIdx = i;
            }
        }

        var signedPeak = ir[peakIdx];
        // Both extremes start at 0 and winStart, so a window with no positive or negative samples
        // reports 0 at the window start.
        double posPeak = 0;
        var posIdx = winStart;
        double negPeak = 0;
        var negIdx = winStart;
        for (var i = winStart; i <= winEnd; i++)
        {
            var v = ir[i];
            if (v > posPeak)
            {
                posPeak = v;
                posIdx = i;
            }

            if (v < negPeak)
            {
                negPeak = v;
                negIdx = i;
            }
        }

        // The ring search starts 0.08 ms after the lobe peak (4 samples at 48 kHz), capped at
        // winEnd.
        var ringStart = Math.Min(
            winEnd,
            peakIdx + Math.Max(1, (int)Math.Round(PostRingStartOffsetMs * 1e-3 * sampleRate)));
        double oppositePostPeak = 0;
        var oppositePostIdx = -1;
        for (var i = ringStart; i <= winEnd; i++)
        {
            var v = ir[i];
            // A zero central peak counts as positive, so only negative samples are then treated as
            // opposite.
            bool opposite = signedPeak >= 0 ? v < 0 : v > 0;
            if (!opposite)
            {
                continue;
            }

            var a = Math.Abs(v);
            if (a > oppositePostPeak)
            {
                oppositePostPeak = a;
                oppositePostIdx = i;
            }
        }

        // The anchor sample itself is excluded from both the pre-arrival and post-arrival energy
        // sums.
        double preE = 0;
        for (var i = 0; i < polarityDirect && i < length; i++)
        {
            preE += ir[i] * ir[i];
        }

        double postE = 0;
        for (var i = polarityDirect + 1; i < length; i++)
        {
            postE += ir[i] * ir[i];
        }

        // A ratio is infinite when its denominator is negligible but the peak is not, and 0 when
        // both are negligible.
        var dirOppRatio = oppositePostPeak > 1e-18
            ? peakAbs / oppositePostPeak
            : peakAbs > 1e-18 ? double.PositiveInfinity : 0.0;
        double localRmsSum = 0;
        var localRmsCount = 0;
        for (var i = winStart; i <= winEnd; i++)
        {
            localRmsSum += ir[i] * ir[i];
            localRmsCount++;
        }

        var winRms = localRmsCount > 0 ? Math.Sqrt(localRmsSum / localRmsCount) : 0.0;
        var dirRmsRatio = winRms > 1e-18
            ? peakAbs / winRms
            : peakAbs > 1e-18 ? double.PositiveInfinity : 0.0;
        // Example: a lobe peak of 1 with an opposite ring of 0.25 gives 0.8. With no opposite ring
        // the result is 1.
        var dom = peakAbs > 1e-18
            ? peakAbs / (peakAbs + Math.Max(oppositePostPeak, 0.0))
            : 0.0;
        dom = Math.Clamp(dom, 0.0, 1.0);

        var windowLen = Math.Max(1, winEnd - winStart);
        var edgeBand = Math.Max(1, (int)Math.Round(windowLen * CentralLobeHalfWidthMs));
        // True when the lobe peak lies within edgeBand samples of the window's end.
        var peakNearEdge = peakIdx >= winEnd - edgeBand;

        // OppositePostRingPeak is reported with its real sign: negative when the central peak is
        // non-negative.
        return new Detail
        {
            RawDirectArrivalSample = raw,
            PolarityDirectArrivalSample = polarityDirect,
            DirectCenterSampleOffset = offset,
            DirectCenterOffsetMs = offMs,
            FirstExcursionSign = firstSign,
            CentralLobeSignedPeak = signedPeak,
            CentralLobePeakSample = peakIdx,
            CentralLobeEnergy = lobeE,
            PositivePeak = posPeak,
            PositivePeakSample = posIdx,
            NegativePeak = negPeak,
            NegativePeakSample = negIdx,
            OppositePostRingPeak = signedPeak >= 0 ? -oppositePostPeak : oppositePostPeak,
            OppositePostRingPeakSample = oppositePostIdx,
            PreArrivalEnergy = preE,
            PostArrivalEnergy = postE,
            DirectToOppositeRatio = dirOppRatio,
            DirectToLocalRmsRatio = dirRmsRatio,
            PeakDominance = dom,
            OnsetWindowStartSample = winStart,
            OnsetWindowEndSample = winEnd,
            PeakIndexInWindow = peakIdx - winStart,
            PeakNearEdge = peakNearEdge,
        };
    }

    /// <summary>Rise-aware slightly-late polarity anchor near coarse arrival (|IR| local max).</summary>
    public static int ResolvePolarityDirectCenter(
        int rawDirectSample,
        double[] ir,
        int length,
        double sampleRate,
        out int offsetSamples)
    {
        // An empty IR yields sample 0 with no offset.
        offsetSamples = 0;
        if (length < 1)
        {
            return 0;
        }

        var coarse = Math.Clamp(rawDirectSample, 0, length - 1);
        // Search radius is at least 8 samples. At 48 kHz, 0.25 ms is 12.
        var searchS = Math.Max(8, (int)Math.Round(PolarityCenterSearchRadiusMs * 1e-3 * sampleRate));
        var lobeHalf = Math.Max(1, (int)Math.Round(CentralLobeHalfWidthMs * 1e-3 * sampleRate));
        var searchStart = Math.Max(0, coarse - searchS);
        var searchEnd = Math.Min(length - 1, coarse + searchS);

        double maxAbs = 0;
        for (var i = searchStart; i <= searchEnd; i++)
        {
            maxAbs = Math.Max(maxAbs, Math.Abs(ir[i]));
        }

        // A silent search region returns the coarse sample unchanged.
        if (maxAbs < 1e-12)
        {
            offsetSamples = 0;
            return coarse;
        }

        // If the largest |IR| within a lobe half-width of the coarse sample reaches 35% of the
        // search maximum, that local peak is the anchor. Example: with a maximum of 1.0, a snapped
        // value of 0.2 fails this test, and the earliest sample at 0.7 or above is snapped
        // instead.
        var snappedCoarse = SnapToLocalAbsMax(ir, coarse, searchStart, searchEnd, lobeHalf);
        if (Math.Abs(ir[snappedCoarse]) >= maxAbs * 0.35)
        {
            offsetSamples = snappedCoarse - coarse;
            return snappedCoarse;
        }

        var threshold = Math.Max(1e-12, maxAbs * 0.7);
        var firstQualifying = -1;
        for (var i = searchStart; i <= searchEnd; i++)
        {
            if (Math.Abs(ir[i]) < threshold)
            {
                continue;
            }

            firstQualifying = i;
            break;
        }

        var center = firstQualifying >= 0
            ? SnapToLocalAbsMax(ir, firstQualifying, searchStart, searchEnd, lobeHalf)
            : snappedCoarse;
        offsetSamples = center - coarse;
        return center;
    }

    /// <summary>
    /// The snap window is clipped to the search range. Strict comparison keeps the starting sample
    /// on ties, then the earliest larger one.
    /// </summary>
    private static int SnapToLocalAbsMax(double[] ir, int center, int searchStart, int searchEnd, int lobeHalf)
    {
        var lo = Math.Max(searchStart, center - lobeHalf);
        var hi = Math.Min(searchEnd, center + lobeHalf);
        var best = Math.Clamp(center, lo, hi);
        var bestA = Math.Abs(ir[best]);
        for (var i = lo; i <= hi; i++)
        {
            var a = Math.Abs(ir[i]);
            if (a > bestA)
            {
                bestA = a;
                best = i;
            }
        }

        return best;
    }
}
