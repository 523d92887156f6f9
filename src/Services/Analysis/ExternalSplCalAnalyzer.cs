/*
 * Classifies one frame of an external-reference calibration capture. It checks that the entered
 * reference SPL is in range, maps RMS and peak dBFS to a level state, picks the loudest band, and
 * derives the invalid reason and whether auto-save is allowed. It returns all of this in
 * MicCal94DbAnalyzer's frame record.
 */
using System.Collections.Generic;

namespace MineLix.Services.Analysis;

/// <summary>Analiză offline pentru CAL EXTERN — același MicCal state machine, reference din SPL extern.</summary>
public static class ExternalSplCalAnalyzer
{
    /// <summary>
    /// The reference must lie within 40–140 dB inclusive and be finite, or the frame is invalid
    /// whatever its level.
    /// </summary>
    public const double MinExternalReferenceSplDb = 40.0;
    public const double MaxExternalReferenceSplDb = 140.0;
    public const double MinRmsDbfs = -80.0;

    public static bool IsValidReferenceSpl(double referenceSplDb) =>
        double.IsFinite(referenceSplDb) && referenceSplDb >= MinExternalReferenceSplDb
                                        && referenceSplDb <= MaxExternalReferenceSplDb;

    /// <summary>
    /// Clipping is checked first. For example, RMS -4 with peak -0.5 is Clip, while RMS -4 with
    /// peak -2 is Hot. A NaN peak skips the clip test, and a NaN RMS or one below -80 dBFS gives
    /// Low.
    /// </summary>
    public static MicCal94DbAnalyzer.LevelState ResolveLevelState(double rmsDbfs, double peakDbfs)
    {
        if (double.IsFinite(peakDbfs) && peakDbfs > -1.0)
            return MicCal94DbAnalyzer.LevelState.Clip;
        if (!double.IsFinite(rmsDbfs) || rmsDbfs < MinRmsDbfs)
            return MicCal94DbAnalyzer.LevelState.Low;
        if (rmsDbfs > -6.0)
            return MicCal94DbAnalyzer.LevelState.Hot;
        return MicCal94DbAnalyzer.LevelState.Good;
    }

    /// <summary>
    /// Only the highest-priority reason is reported: an invalid reference, then Clip, then Low,
    /// then instability. A Hot level is not treated as a reason.
    /// </summary>
    public static MicCal94DbAnalyzer.InvalidReason ResolveInvalidReason(
        MicCal94DbAnalyzer.LevelState level,
        bool stable,
        bool validReference)
    {
        if (!validReference)
            return MicCal94DbAnalyzer.InvalidReason.InvalidReference;
        if (level == MicCal94DbAnalyzer.LevelState.Clip)
            return MicCal94DbAnalyzer.InvalidReason.Clip;
        if (level == MicCal94DbAnalyzer.LevelState.Low)
            return MicCal94DbAnalyzer.InvalidReason.Low;
        if (!stable)
            return MicCal94DbAnalyzer.InvalidReason.Unstable;
        return MicCal94DbAnalyzer.InvalidReason.None;
    }

    /// <summary>
    /// The pattern binds to level alone, so this means valid reference, stable, and level Good or
    /// Hot. Hot frames can therefore auto-save.
    /// </summary>
    public static bool CanAutoSave(
        MicCal94DbAnalyzer.LevelState level,
        bool stable,
        bool validReference) =>
        validReference && stable && level is MicCal94DbAnalyzer.LevelState.Good or MicCal94DbAnalyzer.LevelState.Hot;

    /// <summary>
    /// Returns 0 when the lists are empty or differ in length, or when no bin has a finite,
    /// positive frequency. On equal levels the first band is kept.
    /// </summary>
    public static double DetectDominantFrequencyHz(
        IReadOnlyList<double> bandDbfs,
        IReadOnlyList<double> freqHz)
    {
        if (bandDbfs.Count == 0 || bandDbfs.Count != freqHz.Count)
            return 0;

        var bestHz = 0.0;
        var bestDb = double.NegativeInfinity;
        for (var i = 0; i < freqHz.Count; i++)
        {
            var f = freqHz[i];
            var v = bandDbfs[i];
            if (!double.IsFinite(f) || !double.IsFinite(v) || f <= 0)
                continue;
            if (v > bestDb)
            {
                bestDb = v;
                bestHz = f;
            }
        }

        return bestHz;
    }

    public static MicCal94DbAnalyzer.FrameAnalysis AnalyzeFrame(
        IReadOnlyList<double> bandDbfs,
        IReadOnlyList<double> freqHz,
        double rmsDbfs,
        double peakDbfs,
        bool stable,
        double referenceSplDb)
    {
        var validReference = IsValidReferenceSpl(referenceSplDb);
        var level = ResolveLevelState(rmsDbfs, peakDbfs);
        var dominant = DetectDominantFrequencyHz(bandDbfs, freqHz);
        var invalid = ResolveInvalidReason(level, stable, validReference);
        var canSave = CanAutoSave(level, stable, validReference);
        // ToneValid is always true here, even for a Low frame.
        return new MicCal94DbAnalyzer.FrameAnalysis(
            level,
            ToneValid: true,
            dominant,
            rmsDbfs,
            peakDbfs,
            stable,
            invalid,
            canSave);
    }
}
