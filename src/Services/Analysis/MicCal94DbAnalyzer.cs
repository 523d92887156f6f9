/*
 * Checks whether one live RTA frame from a 94 dB SPL, 1 kHz calibrator is usable, and turns the
 * measured level into a dB offset. AnalyzeFrame sorts the broadband RMS and peak into a level
 * state, looks for a 1 kHz tone in the band spectrum, and combines both with a caller-supplied
 * stability flag. From these it picks a single invalid reason and a save flag. Stability comes
 * from outside, and MicCal94StabilityTracker uses the window and variation constants declared
 * here. The reason codes are short upper-case strings for display or logging.
 */
using System.Collections.Generic;

namespace MineLix.Services.Analysis;

/// <summary>
/// Evaluates live RTA frames captured from a 94 dB SPL / 1 kHz acoustic calibrator.
/// </summary>
public static class MicCal94DbAnalyzer
{
    public const double ReferenceSplDb = 94d;
    public const double ReferenceFrequencyHz = 1000d;
    public const double ToneMinHz = 950d;
    public const double ToneMaxHz = 1050d;
    public const double ValidLevelMinDbfs = -36d;
    public const double ValidLevelMaxDbfs = -6d;
    public const double ClipPeakThresholdDbfs = -1d;
    public const double TonePeakAboveMedianDb = 12d;
    public const double StabilityVariationDb = 0.8;
    public const double StabilityWindowSec = 2d;
    public const double MedianBandMinHz = 100d;
    public const double MedianBandMaxHz = 10000d;

    public enum InvalidReason
    {
        None = 0,
        Low = 1,
        Hot = 2,
        Clip = 3,
        No1Khz = 4,
        Unstable = 5,
        InvalidReference = 6
    }

    public enum LevelState
    {
        Low = 0,
        Good = 1,
        Hot = 2,
        Clip = 3
    }

    public sealed record FrameAnalysis(
        LevelState Level,
        bool ToneValid,
        double DetectedHz,
        double RmsDbfs,
        double PeakDbfs,
        bool Stable,
        InvalidReason Reason,
        bool CanSave);

    /// <summary>
    /// Peak is checked first, so clipping wins over a low or hot RMS. For example, RMS -20 with
    /// peak -0.5 gives Clip. The range limits are inclusive: RMS exactly -36 or -6 counts as Good,
    /// -40 is Low and -3 is Hot.
    /// </summary>
    public static LevelState ResolveLevelState(double rmsDbfs, double peakDbfs)
    {
        if (double.IsFinite(peakDbfs) && peakDbfs > ClipPeakThresholdDbfs)
            return LevelState.Clip;
        // A non-finite peak is ignored, but a non-finite RMS counts as Low.
        if (!double.IsFinite(rmsDbfs))
            return LevelState.Low;
        if (rmsDbfs < ValidLevelMinDbfs)
            return LevelState.Low;
        if (rmsDbfs > ValidLevelMaxDbfs)
            return LevelState.Hot;
        return LevelState.Good;
    }

    public static bool TryDetect1kHzTone(
        IReadOnlyList<double> bandDbfs,
        IReadOnlyList<double> freqHz,
        out double detectedHz,
        out double tonePeakDb,
        out double surroundingMedianDb)
    {
        detectedHz = double.NaN;
        tonePeakDb = double.NegativeInfinity;
        surroundingMedianDb = double.NaN;
        // Mismatched list lengths are rejected before indexing, so the two lists must be
        // index-aligned.
        if (bandDbfs.Count == 0 || bandDbfs.Count != freqHz.Count)
            return false;

        var surrounding = new List<double>();
        for (var i = 0; i < freqHz.Count; i++)
        {
            var hz = freqHz[i];
            var db = bandDbfs[i];
            if (!double.IsFinite(hz) || !double.IsFinite(db))
                continue;

            // Bins from 950 to 1050 Hz compete for the tone peak. Bins from 100 Hz to 10 kHz
            // outside that band form the noise floor, and bins outside both ranges are ignored.
            if (hz >= ToneMinHz && hz <= ToneMaxHz)
            {
                if (db > tonePeakDb)
                {
                    tonePeakDb = db;
                    detectedHz = hz;
                }
            }
            else if (hz >= MedianBandMinHz && hz <= MedianBandMaxHz)
            {
                surrounding.Add(db);
            }
        }

        // At least three floor bins are needed for a median. When this returns false, detectedHz
        // may still hold the strongest in-band bin.
        if (!double.IsFinite(detectedHz) || surrounding.Count < 3)
            return false;

        surrounding.Sort();
        // For floor values [-80, -70, -65, -60], mid is 2 and the median is (-70 + -65) / 2 =
        // -67.5. A tone peak of -20 then sits 47.5 dB above it and passes the 12 dB test.
        var mid = surrounding.Count / 2;
        surroundingMedianDb = surrounding.Count % 2 == 1
            ? surrounding[mid]
            : (surrounding[mid - 1] + surrounding[mid]) * 0.5;
        return tonePeakDb - surroundingMedianDb >= TonePeakAboveMedianDb;
    }

    /// <summary>
    /// The order sets which failure is reported when several apply: level problems first, then a
    /// missing tone, then instability.
    /// </summary>
    public static InvalidReason ResolveInvalidReason(LevelState level, bool toneValid, bool stable)
    {
        if (level == LevelState.Clip)
            return InvalidReason.Clip;
        if (level == LevelState.Low)
            return InvalidReason.Low;
        if (level == LevelState.Hot)
            return InvalidReason.Hot;
        if (!toneValid)
            return InvalidReason.No1Khz;
        if (!stable)
            return InvalidReason.Unstable;
        return InvalidReason.None;
    }

    /// <summary>
    /// This is true exactly when ResolveInvalidReason returns None for the same inputs.
    /// </summary>
    public static bool CanAutoSave(LevelState level, bool toneValid, bool stable)
        => level == LevelState.Good & toneValid & stable;

    /// <summary>
    /// For example, a calibrator reading of -20 dBFS gives 94 - (-20) = 114 dB, which is added to
    /// dBFS to get SPL.
    /// </summary>
    public static double ComputeOffsetDb(double measuredRmsDbfs, double referenceSplDb = ReferenceSplDb)
        => referenceSplDb - measuredRmsDbfs;

    public static FrameAnalysis AnalyzeFrame(
        IReadOnlyList<double> bandDbfs,
        IReadOnlyList<double> freqHz,
        double rmsDbfs,
        double peakDbfs,
        bool stable)
    {
        var level = ResolveLevelState(rmsDbfs, peakDbfs);
        // detectedHz is stored in the result even when toneValid is false, so it can be a real
        // frequency or NaN in that case.
        var toneValid = TryDetect1kHzTone(bandDbfs, freqHz, out var detectedHz, out _, out _);
        var reason = ResolveInvalidReason(level, toneValid, stable);
        var canSave = CanAutoSave(level, toneValid, stable);
        return new FrameAnalysis(level, toneValid, detectedHz, rmsDbfs, peakDbfs, stable, reason, canSave);
    }

    /// <summary>
    /// None, and any value without a case here, formats as an empty string.
    /// </summary>
    public static string FormatInvalidReasonCode(InvalidReason reason) => reason switch
    {
        InvalidReason.Low => "LOW",
        InvalidReason.Hot => "HOT",
        InvalidReason.Clip => "CLIP",
        InvalidReason.No1Khz => "NO_1KHZ",
        InvalidReason.Unstable => "UNSTABLE",
        InvalidReason.InvalidReference => "INVALID_REFERENCE",
        _ => string.Empty
    };
}
