/*
 * Turns raw band levels into the dB values the RTA chart draws and reads back under the cursor.
 * BuildDisplayedRtaDb copies the input and applies optional relative normalization over 125 to
 * 4000 Hz. It then adds the SPL calibration offset and a scalar display offset, applies an
 * optional Smaart-style level mapping, and records offsets and medians in a Context.
 * TryQueryCursorLevelAtFrequency picks the nearest plotted band on a log scale from that output.
 * FormatDiagnosticsLog writes a Context as one log line.
 */
using System;
using System.Collections.Generic;
using MineLix.Services.Ui;

namespace MineLix.Services.Analysis;

/// <summary>
/// Single display-level contract used by the RTA Spectrum chart and hover readout.
/// Does not feed PEQ design or offline measurement paths.
/// </summary>
public static class RtaDisplayedLevelPipeline
{
    /// <param name="MicRmsDbfs">Mic path RMS in dBFS (diagnostics / chart mid zone only).</param>
    /// <param name="BandLevelDbfs">Raw 1/6-octave band-summed dBFS after PSD + fractional binning.</param>
    public sealed record Context(
        double MicRmsDbfs,
        double BandLevelDbfs,
        double SplCalibrationOffsetDb,
        double RtaDisplayOffsetDb,
        double DisplayOffsetDb,
        double DisplayedMedianDb,
        bool NormalizationApplied,
        bool PlotCursorConsistent)
    {
        /// <summary>
        /// NaN marks levels not yet computed; callers also get this Empty value when the build
        /// rejects its input.
        /// </summary>
        public static Context Empty { get; } = new(
            double.NaN,
            double.NaN,
            0d,
            0d,
            0d,
            double.NaN,
            false,
            true);
    }

    public static double[] BuildDisplayedRtaDb(
        IReadOnlyList<double> bandLevelDbfs,
        IReadOnlyList<double> freqHz,
        double splCalibrationOffsetDb,
        double rtaDisplayOffsetDb,
        bool applyRelativeNormalization,
        bool applySmaartVisualScale,
        double micRmsDbfs,
        out Context context)
    {
        context = Context.Empty;
        // Empty or mismatched inputs return an empty array with the Empty context rather than
        // throwing.
        if (bandLevelDbfs.Count == 0 || bandLevelDbfs.Count != freqHz.Count)
            return Array.Empty<double>();

        // The steps below work on their own array instead of the caller's list.
        var displayed = Clone(bandLevelDbfs);
        var relativeNormalized = false;
        var normOffset = 0d;

        // normOffset stays 0 when normalization is not requested, because the call is
        // short-circuited. A successful call swaps in the normalized array and flags it for the
        // Smaart mapping below.
        if (applyRelativeNormalization
            && RtaRelativeDisplayNormalizer.TryNormalize(freqHz, displayed, out var normalized, out normOffset, out _, 125d, 4000d))
        {
            displayed = normalized;
            relativeNormalized = true;
        }

        displayed = RtaChartSplDisplayHelper.ApplySplOffsetForChartDisplay(displayed, splCalibrationOffsetDb);

        // Offsets of effectively zero skip the copy. Otherwise finite values shift, and non-finite
        // ones become NaN.
        if (Math.Abs(rtaDisplayOffsetDb) > 1e-9)
        {
            displayed = ApplyScalarOffset(displayed, rtaDisplayOffsetDb);
        }

        if (applySmaartVisualScale)
            displayed = RtaSmaartVisualLevelMapper.MapLevels(displayed, relativeNormalized);

        var displayedMedian = RtaMicAmplitudeDisplayHelper.ComputeSpectrumMedianDb(displayed);
        // BandLevelDbfs stores the median of the untouched input. DisplayOffsetDb holds the
        // normalization offset, while the user display offset goes into RtaDisplayOffsetDb.
        context = new Context(
            micRmsDbfs,
            RtaMicAmplitudeDisplayHelper.ComputeSpectrumMedianDb(bandLevelDbfs),
            splCalibrationOffsetDb,
            rtaDisplayOffsetDb,
            normOffset,
            displayedMedian,
            relativeNormalized,
            PlotCursorConsistent: true);
        return displayed;
    }

    /// <summary>Nearest band on the log-frequency plot grid — same values the spectrum plot draws.</summary>
    public static bool TryQueryCursorLevelAtFrequency(
        IReadOnlyList<double> plotFreqHz,
        IReadOnlyList<double> displayedRtaDb,
        double frequencyHz,
        out double levelDb,
        out int nearestIndex)
    {
        levelDb = double.NaN;
        nearestIndex = -1;
        if (plotFreqHz.Count == 0 || plotFreqHz.Count != displayedRtaDb.Count || !double.IsFinite(frequencyHz) || frequencyHz <= 0)
            return false;

        // Distances are compared in log frequency. For example, 1000 Hz between bands at 891 and
        // 1122 Hz gives deltas of 0.1154 and 0.1151, so 1122 wins. Ties keep the earlier index,
        // and bands with a non-finite level are skipped, so the next nearest drawn band answers.
        var bestLogDelta = double.PositiveInfinity;
        for (var index = 0; index < plotFreqHz.Count; index++)
        {
            var freq = plotFreqHz[index];
            var level = displayedRtaDb[index];
            if (!double.IsFinite(freq) || freq <= 0 || !double.IsFinite(level))
                continue;

            var logDelta = Math.Abs(Math.Log(frequencyHz) - Math.Log(freq));
            if (logDelta >= bestLogDelta)
                continue;

            bestLogDelta = logDelta;
            nearestIndex = index;
            levelDb = level;
        }

        return nearestIndex >= 0 && double.IsFinite(levelDb);
    }

    /// <summary>
    /// Numbers print with up to two decimals and NaN fields print as NaN. The field labelled
    /// displayOffsetDb carries the normalization offset, and booleans are lowercased.
    /// </summary>
    public static string FormatDiagnosticsLog(Context context) =>
        $"[RTA] micRmsDbfs={context.MicRmsDbfs:0.##} " +
        $"bandLevelDbfs={context.BandLevelDbfs:0.##} " +
        $"calibrationOffsetDb={context.SplCalibrationOffsetDb:0.##} " +
        $"displayOffsetDb={context.DisplayOffsetDb:0.##} " +
        $"displayedMedianDb={context.DisplayedMedianDb:0.##} " +
        $"normalization={context.NormalizationApplied.ToString().ToLowerInvariant()} " +
        $"plotCursorConsistent={context.PlotCursorConsistent.ToString().ToLowerInvariant()}";

    private static double[] ApplyScalarOffset(IReadOnlyList<double> db, double offsetDb)
    {
        var result = new double[db.Count];
        for (var index = 0; index < db.Count; index++)
        {
            var value = db[index];
            result[index] = double.IsFinite(value) ? value + offsetDb : double.NaN;
        }

        return result;
    }

    private static double[] Clone(IReadOnlyList<double> src)
    {
        var dest = new double[src.Count];
        for (var index = 0; index < src.Count; index++)
            dest[index] = src[index];

        return dest;
    }
}
