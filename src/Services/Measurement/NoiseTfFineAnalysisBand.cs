using System;
using System.Collections.Generic;
using MineLix.Models;
using MineLix.Services.Display;

namespace MineLix.Services.Measurement;

/// <summary>
/// Band over which Fine and the Insert convention read the residual phase. A broadband magnitude
/// uses the default 300–8000 Hz; an LF-limited one (sub) uses the band of the LF find modes, or the
/// detected LF energy band in Normal mode.
/// </summary>
public static class NoiseTfFineAnalysisBand
{
    public readonly record struct Resolution(double LowHz, double HighHz, bool IsLfLimited, string Source);

    /// <summary>
    /// Without usable arrays the find mode alone decides: Normal gives the default band, the LF
    /// modes their find band.
    /// </summary>
    public static Resolution Resolve(
        IReadOnlyList<double>? frequenciesHz,
        IReadOnlyList<double>? magnitudeDb,
        NoiseTfFindMode findMode,
        double findBandLowHz,
        double findBandHighHz)
    {
        var (findLo, findHi) = ResolveFindBand(findMode, findBandLowHz, findBandHighHz);
        if (frequenciesHz is null || magnitudeDb is null || frequenciesHz.Count == 0
            || frequenciesHz.Count != magnitudeDb.Count)
        {
            return findMode == NoiseTfFindMode.Normal
                ? DefaultBand("default")
                : new Resolution(findLo, findHi, false, "find-band");
        }

        var detection = PhaseDisplayActiveBandDetector.Detect(frequenciesHz, magnitudeDb);
        if (detection.Kind != PhaseDisplaySourceKind.LfLimited)
            return DefaultBand(detection.Kind == PhaseDisplaySourceKind.Broadband ? "broadband" : "unknown");

        return findMode == NoiseTfFindMode.Normal
            ? new Resolution(detection.LoHz, detection.HiHz, true, "lf-detected")
            : new Resolution(findLo, findHi, true, "find-band");
    }

    private static Resolution DefaultBand(string source) => new(
        NoiseTfResidualPhaseDiagnostics.DefaultBandLowHz,
        NoiseTfResidualPhaseDiagnostics.DefaultBandHighHz,
        false,
        source);

    /// <summary>
    /// Robust always searches the estimator's fixed 30–150 Hz; Expert and Sub use the entered band,
    /// with reversed edges swapped.
    /// </summary>
    private static (double Lo, double Hi) ResolveFindBand(NoiseTfFindMode findMode, double lo, double hi)
    {
        if (findMode == NoiseTfFindMode.Robust)
            return (NoiseTfDelayEstimator.RobustDefaultBandLoHz, NoiseTfDelayEstimator.RobustDefaultBandHiHz);
        return hi < lo ? (hi, lo) : (lo, hi);
    }
}
