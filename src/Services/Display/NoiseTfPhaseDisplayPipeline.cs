/*
 * Turns one frame of noise transfer-function phase into what the plot should draw, editing the
 * caller's phase array in place and returning an opacity, a status text and the mean bin quality.
 * Apply scores each eligible bin against a magnitude peak and its coherence, then feeds the score
 * into per-bin hysteresis and hold logic kept in the shared PhaseDisplayState. After that it
 * bridges short NaN gaps, optionally smooths, and masks again to the active band. The state object
 * carries over from frame to frame, so calls should come in time order with nowTicks advancing.
 * The opacity and status are written both to the state and to the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MineLix.Models;
using MineLix.Services.Ui;

namespace MineLix.Services.Display;

public static class NoiseTfPhaseDisplayPipeline
{
    /// <summary>
    /// Mean quality is NaN only for rejected input, and 0 when clipping or when no bin was scored.
    /// </summary>
    public sealed record Result(
        double SeriesOpacity,
        string StatusLine,
        double MeanInBandQuality);

    public static Result Apply(
        PhaseDisplayState state,
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> magnitudeDb,
        IReadOnlyList<double> coherenceGamma2,
        double[] phaseDegreesInOut,
        NoiseTfPhaseDisplayComfort comfort,
        bool preferActiveBand,
        double activeBandLoHz,
        double activeBandHiHz,
        bool clipping,
        long nowTicks,
        bool applyVisualSmoothing,
        bool subFindBandMode = false)
    {
        var n = phaseDegreesInOut.Length;
        // A length mismatch leaves the phase array untouched and returns full opacity with an
        // empty status.
        if (n == 0 || frequenciesHz.Count != n || magnitudeDb.Count != n || coherenceGamma2.Count != n)
        {
            return new Result(1d, string.Empty, double.NaN);
        }

        var profile = subFindBandMode
            ? PhaseDisplayComfortProfile.ForSub(comfort)
            : PhaseDisplayComfortProfile.For(comfort);
        // Must run before the loop, because hysteresis and hold index per-bin state up to n.
        state.EnsureCapacity(n);

        // Clipping blanks every bin and returns early, so hysteresis and hold state do not advance
        // on this frame.
        if (clipping)
        {
            for (var i = 0; i < n; i++)
            {
                phaseDegreesInOut[i] = double.NaN;
            }

            state.SeriesOpacity = 0d;
            state.StatusLine = "Phase hidden — clipping";
            return new Result(0d, state.StatusLine, 0d);
        }

        // The in-band peak is NaN when no finite bin lies in the band. The fallback then uses the
        // peak of the whole spectrum, so scoring still has a reference.
        var magPeak = preferActiveBand
            ? FindFinitePeakInBand(frequenciesHz, magnitudeDb, activeBandLoHz, activeBandHiHz)
            : NoiseTfCoherenceDisplayPolicy.FindFiniteMagnitudePeakDb(magnitudeDb);
        if (!double.IsFinite(magPeak))
        {
            magPeak = NoiseTfCoherenceDisplayPolicy.FindFiniteMagnitudePeakDb(magnitudeDb);
        }

        var qualitySum = 0d;
        var qualityCount = 0;
        var painted = 0;

        for (var i = 0; i < n; i++)
        {
            var f = frequenciesHz[i];
            // Without active-band preference every bin counts as in band. Out-of-band bins are
            // blanked and skipped, so they add nothing to the mean quality and their state is not
            // updated.
            var inBand = !preferActiveBand || double.IsFinite(f) && f >= activeBandLoHz && f <= activeBandHiHz;
            if (preferActiveBand && !inBand)
            {
                phaseDegreesInOut[i] = double.NaN;
                continue;
            }

            var q = PhaseDisplayValidityService.ScoreBin(
                f,
                magnitudeDb[i],
                magPeak,
                coherenceGamma2[i],
                preferActiveBand,
                activeBandLoHz,
                activeBandHiHz,
                clipping: false,
                subFindBandMode);
            qualitySum += q;
            qualityCount++;

            // Hysteresis updates state.Visible[i] from the score. The hold step then reads that
            // flag, together with the time and the profile's hold duration, to decide the
            // displayed phase.
            PhaseDisplayHysteresisService.Update(state, i, q, profile);
            var held = PhaseDisplayHoldService.ResolveDisplayedPhase(
                state, i, phaseDegreesInOut[i], state.Visible[i], nowTicks, profile.HoldMs);
            phaseDegreesInOut[i] = held;
            if (double.IsFinite(held))
            {
                painted++;
            }
        }

        // Sub find-band mode bridges gaps of up to 4 bins instead of 2.
        var bridgeGap = subFindBandMode ? 4 : 2;
        PhaseDisplayGapBridgeService.BridgeShortGaps(phaseDegreesInOut, bridgeGap);
        // Counted again after bridging, which can fill NaN bins, so the count from the loop is
        // discarded.
        painted = 0;
        for (var i = 0; i < n; i++)
        {
            if (double.IsFinite(phaseDegreesInOut[i]))
            {
                painted++;
            }
        }

        // Example: three scored bins with q of 0.9, 0.6 and 0.3 give a meanQ of 0.6.
        var meanQ = qualityCount > 0 ? qualitySum / qualityCount : 0d;

        if (applyVisualSmoothing)
        {
            var halfWidth = PhaseVisualSmoothingService.ResolveVisualHalfWidthOct(meanQ, preferActiveBand);
            if (halfWidth > 0d)
            {
                var smoothed = PhaseVisualSmoothingService.Apply(
                    frequenciesHz,
                    magnitudeDb,
                    phaseDegreesInOut,
                    halfWidth);
                // Copying the smoothed values back keeps the in-place contract for the caller.
                Array.Copy(smoothed, phaseDegreesInOut, n);
            }
        }

        // Masked again after smoothing and bridging, since both can put values back into
        // out-of-band bins.
        if (preferActiveBand)
        {
            MaskOutsideActiveBand(frequenciesHz, phaseDegreesInOut, activeBandLoHz, activeBandHiHz);
        }

        // This final count drives opacity and status, so it reflects only bins that will actually
        // be painted.
        painted = 0;
        for (var i = 0; i < n; i++)
        {
            if (double.IsFinite(phaseDegreesInOut[i]))
            {
                painted++;
            }
        }

        var opacity = PhaseDisplayValidityService.MapOpacity(meanQ, profile, subFindBandMode, painted);
        // With nothing painted, the mapped opacity is overridden: 0 in normal mode, 0.45 in sub
        // find-band mode.
        if (painted == 0 && !subFindBandMode)
        {
            opacity = 0d;
        }
        else if (painted == 0 && subFindBandMode)
        {
            opacity = 0.45d;
        }

        state.SeriesOpacity = opacity;
        state.StatusLine = BuildStatus(meanQ, painted, preferActiveBand, activeBandLoHz, activeBandHiHz, subFindBandMode);
        return new Result(opacity, state.StatusLine, meanQ);
    }

    /// <summary>
    /// Band bounds print rounded to whole hertz and Q to at most two decimals, so 0.456 shows as
    /// 0.46.
    /// </summary>
    private static string BuildStatus(
        double meanQ,
        int painted,
        bool preferActiveBand,
        double loHz,
        double hiHz,
        bool subFindBandMode)
    {
        if (painted <= 0)
        {
            return subFindBandMode
                ? $"Phase Sub hold ({loHz:0}-{hiHz:0} Hz)"
                : "Phase hidden";
        }

        return preferActiveBand
            ? subFindBandMode
                ? $"Phase Sub visible {loHz:0}-{hiHz:0} Hz · Q={meanQ:0.##} · painted={painted}"
                : $"Phase Sub band {loHz:0}-{hiHz:0} Hz · Q={meanQ:0.##}"
            : $"Phase visible · Q={meanQ:0.##}";
    }

    /// <summary>
    /// Returns the highest finite magnitude among bins whose finite frequency lies inside [loHz,
    /// hiHz] inclusive, or NaN when none qualifies. Lists of different lengths are cut to the
    /// shorter one.
    /// </summary>
    private static double FindFinitePeakInBand(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> magnitudeDb,
        double loHz,
        double hiHz)
    {
        var best = double.NegativeInfinity;
        var n = Math.Min(frequenciesHz.Count, magnitudeDb.Count);
        for (var i = 0; i < n; i++)
        {
            var f = frequenciesHz[i];
            var g = magnitudeDb[i];
            if (!double.IsFinite(f) || !double.IsFinite(g) || f < loHz || f > hiHz)
            {
                continue;
            }

            if (g > best)
            {
                best = g;
            }
        }

        return double.IsFinite(best) ? best : double.NaN;
    }

    /// <summary>
    /// Bounds are inclusive, and bins with a non-finite frequency are blanked too. Entries past the
    /// end of the frequency list are left alone.
    /// </summary>
    private static void MaskOutsideActiveBand(
        IReadOnlyList<double> frequenciesHz,
        double[] phaseDegreesInOut,
        double loHz,
        double hiHz)
    {
        var n = Math.Min(frequenciesHz.Count, phaseDegreesInOut.Length);
        for (var i = 0; i < n; i++)
        {
            var f = frequenciesHz[i];
            if (!double.IsFinite(f) || f < loHz || f > hiHz)
            {
                phaseDegreesInOut[i] = double.NaN;
            }
        }
    }
}
