/*
 * Builds a copy of the EQ solver options with tighter high-frequency limits. The trusted HF region
 * scales with Nyquist. HF trust weights shrink as evidence of unreliable highs grows: suspected
 * reliability problems, a large difference between passes, low triple confidence or a low Nyquist.
 * The HF boost cap and the HF boost band count shrink in the same way, and every other option is
 * copied unchanged.
 */
using MineLix.Services.Analysis;

namespace MineLix.Services.Locked;

/// <summary>
/// LOCKED Hi-Fi solver bounds: trusted HF region, mic-cal weighting, HF boost budget (PEQ only).
/// </summary>
public static class GalbevelLockedEqHfTuning
{
    /// <summary>
    /// Applies the locked HF policy to a copy of <paramref name="o"/>.
    /// </summary>
    public static EqSolverOptions ApplyGalbevelLockedHfPolicy(
        EqSolverOptions o,
        double nyquistHz,
        bool hfReliabilitySuspected,
        bool hasMicCalibration,
        double interPassHfMeanAbsDiffDb,
        GalbevelLockedConfidenceLevel tripleConfidence)
    {
        // A Nyquist of 1 Hz or less falls back to 24000 Hz. The trust start and full points cap at
        // 5200 and 16000 Hz but scale down with a low Nyquist; for example, 8000 Hz gives 4160 and
        // 7040 Hz.
        var nyq = nyquistHz > 1 ? nyquistHz : 24000;
        var trustStart = Math.Min(5200d, nyq * 0.52);
        var trustFull = Math.Min(16000d, nyq * 0.88);

        var limitedHfData = hfReliabilitySuspected || interPassHfMeanAbsDiffDb > 2.8;
        var severeHfDivergence = hfReliabilitySuspected && (interPassHfMeanAbsDiffDb > 3.5 || tripleConfidence == GalbevelLockedConfidenceLevel.Low);

        // At most one HF boost band is allowed. None is allowed when HF data is limited, when
        // Nyquist is below 11000 Hz or when divergence is severe.
        var bands = 1;
        if (limitedHfData || nyq < 11000)
        {
            bands = 0;
        }

        if (severeHfDivergence)
        {
            bands = 0;
        }

        // The trust factors multiply. For example, with mic calibration, limited data and a
        // Nyquist below 10000 Hz, the with-cal weight is 0.8×0.65×0.55 ≈ 0.286 before the clamp.
        var trustWith = hasMicCalibration ? 0.8 : 0.35;
        var trustWithout = hasMicCalibration ? 0.35 : 0.22;
        if (limitedHfData)
        {
            trustWith *= 0.65;
            trustWithout *= 0.55;
        }

        if (nyq < 10000)
        {
            trustWith *= 0.55;
            trustWithout *= 0.45;
        }

        if (severeHfDivergence)
        {
            trustWith *= 0.5;
            trustWithout *= 0.5;
        }

        trustWith = Math.Clamp(trustWith, 0.08, 0.95);
        trustWithout = Math.Clamp(trustWithout, 0.05, 0.6);

        // The HF boost cap is the lower of the caller's value and either 1.75 dB (limited data) or
        // 2.5 dB, and the presence-region cap is held to it too.
        var hfCap = limitedHfData ? Math.Min(o.HfBoostMaxDb, 1.75) : Math.Min(o.HfBoostMaxDb, 2.5);

        return new EqSolverOptions
        {
            MaxBands = o.MaxBands,
            AbsoluteMaxBands = o.AbsoluteMaxBands,
            MaxBoostDb = o.MaxBoostDb,
            MaxCutDb = o.MaxCutDb,
            PreferCutPeaks = o.PreferCutPeaks,
            SampleRate = o.SampleRate,
            MinQ = o.MinQ,
            MaxQ = o.MaxQ,
            MaxQWideCap = o.MaxQWideCap,
            MaxQNarrowPeakCap = o.MaxQNarrowPeakCap,
            NarrowPeakErrorDb = o.NarrowPeakErrorDb,
            NarrowPeakBandwidthOctaves = o.NarrowPeakBandwidthOctaves,
            OctaveSmoothingWidth = o.OctaveSmoothingWidth,
            MinPeakDb = o.MinPeakDb,
            GainApplication = o.GainApplication,
            SuppressNeighborHalfOctaves = o.SuppressNeighborHalfOctaves,
            MergeIfWithinOctaves = o.MergeIfWithinOctaves,
            HasMicCalibration = o.HasMicCalibration,
            HfTrustStartHz = trustStart,
            HfTrustFullHz = trustFull,
            HfTrustWithMicCal = trustWith,
            HfTrustWithoutMicCal = trustWithout,
            HfBoostMaxDb = hfCap,
            MaxHfBoostBands = bands,
            HfPresenceRegionHz = o.HfPresenceRegionHz,
            HfPresenceBoostCapDb = Math.Min(o.HfPresenceBoostCapDb, hfCap)
        };
    }
}
