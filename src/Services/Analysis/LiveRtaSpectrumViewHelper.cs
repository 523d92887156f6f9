/*
 * Stateless policy for the Live RTA spectrum view. It holds the option lists offered to the
 * operator and maps view kind and average depth to chart and smoothing settings. It also computes
 * fractional-octave band power, snaps a cursor frequency to the nearest band, and formats the Live
 * RTA log and status lines. The depth mappings are used by LiveRtaSpectrumRenderProcessor for
 * every frame.
 */
using System;
using System.Collections.Generic;
using MineLix.Models;

namespace MineLix.Services.Analysis;

/// <summary>
/// Operator Live RTA spectrum view, banding, averaging, and cursor policy.
/// </summary>
public static class LiveRtaSpectrumViewHelper
{
    /// <summary>
    /// The default depth of 4 appears in OperatorAverageDepths and maps to an alpha of 0.35.
    /// </summary>
    public const int DefaultAverageDepth = 4;

    /// <summary>
    /// Operator Live RTA default presentation (Bar view).
    /// </summary>
    public static LiveRtaSpectrumViewKind DefaultViewKind => LiveRtaSpectrumViewKind.Bar;

    public static RtaDisplayResolution DefaultBandResolution => RtaDisplayResolutionHelper.DefaultFractionalOctave;

    public static IReadOnlyList<LiveRtaSpectrumViewKind> OperatorViewKinds { get; } =
    [
        LiveRtaSpectrumViewKind.Bar,
        LiveRtaSpectrumViewKind.Line,
    ];

    public static IReadOnlyList<RtaDisplayResolution> OperatorBandResolutions { get; } =
    [
        RtaDisplayResolution.Octave1,
        RtaDisplayResolution.Octave3,
        RtaDisplayResolution.Octave6,
        RtaDisplayResolution.Octave12,
        RtaDisplayResolution.Octave24,
        RtaDisplayResolution.Octave48,
    ];

    public static IReadOnlyList<int> OperatorAverageDepths { get; } = [1, 2, 4, 8, 16];

    /// <summary>
    /// Only Bar uses banded points; every other view kind is drawn as a smooth line.
    /// </summary>
    public static RtaDisplayLineMode ToLineMode(LiveRtaSpectrumViewKind view) =>
        view == LiveRtaSpectrumViewKind.Bar
            ? RtaDisplayLineMode.BandedPoints
            : RtaDisplayLineMode.SmoothLine;

    public static RtaChartDisplayStyle ToChartDisplayStyle(LiveRtaSpectrumViewKind view) =>
        view switch
        {
            LiveRtaSpectrumViewKind.Bar => RtaChartDisplayStyle.Bars,
            LiveRtaSpectrumViewKind.Line => RtaChartDisplayStyle.Line,
            _ => RtaChartDisplayStyle.Line,
        };

    /// <summary>
    /// Only the depths in OperatorAverageDepths have their own alpha. Any other value, such as 3 or
    /// 0, falls back to 0.52, the same as depth 2.
    /// </summary>
    public static double MapAverageDepthToAlpha(int depth) =>
        depth switch
        {
            1 => 1.0,
            2 => 0.52,
            4 => 0.35,
            8 => 0.22,
            16 => 0.12,
            _ => 0.52,
        };

    /// <summary>
    /// Zero and negative depths also select no averaging.
    /// </summary>
    public static RtaDisplayAveragingKind MapAverageDepthToKind(int depth) =>
        depth <= 1 ? RtaDisplayAveragingKind.None : RtaDisplayAveragingKind.Exponential;

    /// <summary>Band power in dB for chart display (linear-sum per band, dB = 10·log10(Σ10^(dB/10))).</summary>
    public static bool TryBandPowerSpectrum(
        IReadOnlyList<double> fftFreqHz,
        IReadOnlyList<double> fftDb,
        RtaDisplayResolution bandResolution,
        double nyquistHz,
        out double[] bandCenterHz,
        out double[] bandDb)
    {
        bandCenterHz = [];
        bandDb = [];
        if (fftFreqHz.Count == 0 || fftFreqHz.Count != fftDb.Count)
        {
            return false;
        }

        // A resolution whose fraction is not positive cannot be banded, so the method reports
        // failure.
        var fraction = RtaDisplayResolutionHelper.ToFraction(bandResolution);
        if (fraction <= 0)
        {
            return false;
        }

        // The top band edge is capped at 20 kHz and stays just below Nyquist. For example, a
        // Nyquist of 24000 Hz gives 20000 Hz, while a Nyquist of 16000 Hz gives 15999 Hz. Bands
        // start at 31.5 Hz.
        var maxHz = Math.Min(20000, nyquistHz > 1 ? nyquistHz - 1 : nyquistHz);
        var options = new RtaFractionalOctaveBanding.Options(
            fraction,
            31.5,
            maxHz,
            RtaBandPowerMode.EnergySum);
        return RtaFractionalOctaveBanding.TryBand(fftFreqHz, fftDb, options, out bandCenterHz, out _, out bandDb);
    }

    public static bool TrySnapCursorToNearestBand(
        double frequencyHz,
        IReadOnlyList<double> bandCenterHz,
        IReadOnlyList<double> bandLevelDb,
        RtaDisplayResolution bandResolution,
        out double snappedCenterHz,
        out double snappedLevelDb,
        out string bandLabel)
    {
        snappedCenterHz = double.NaN;
        snappedLevelDb = double.NaN;
        bandLabel = string.Empty;

        if (bandCenterHz.Count == 0 || bandCenterHz.Count != bandLevelDb.Count || !double.IsFinite(frequencyHz) || frequencyHz <= 0)
        {
            return false;
        }

        // Finds the closest band on a log-frequency scale, so closeness is a frequency ratio. For
        // example, 740 Hz snaps to a 1000 Hz band rather than a 500 Hz band, because 1000/740 is
        // about 1.35 and 740/500 is 1.48. Band centres that are not positive or not finite are
        // skipped. On a tie, the lower index wins because the comparison uses >=.
        var bestDistance = double.PositiveInfinity;
        var bestIndex = -1;
        for (var i = 0; i < bandCenterHz.Count; i++)
        {
            var center = bandCenterHz[i];
            if (!double.IsFinite(center) || center <= 0)
            {
                continue;
            }

            var distance = Math.Abs(Math.Log(frequencyHz) - Math.Log(center));
            if (distance >= bestDistance)
            {
                continue;
            }

            bestDistance = distance;
            bestIndex = i;
        }

        if (bestIndex < 0)
        {
            return false;
        }

        // The out values are filled even when the level is not finite; in that case the method
        // still returns false.
        snappedCenterHz = bandCenterHz[bestIndex];
        snappedLevelDb = bandLevelDb[bestIndex];
        bandLabel = RtaDisplayResolutionHelper.ToChartCornerLabel(bandResolution) + " Oct";
        return double.IsFinite(snappedLevelDb);
    }

    /// <summary>
    /// The booleans are lower-cased so the log reads true/false instead of True/False.
    /// </summary>
    public static string FormatViewLogLine(
        LiveRtaSpectrumViewKind view,
        RtaDisplayResolution band,
        int averageDepth,
        bool peakHold,
        bool maxHold) =>
        $"[LiveRTA] view={view} band={RtaDisplayResolutionHelper.ToLogLabel(band)} " +
        $"avg={averageDepth} peakHold={peakHold.ToString().ToLowerInvariant()} " +
        $"maxHold={maxHold.ToString().ToLowerInvariant()}";

    public static string FormatBarRenderLogLine(int bandCount, double axisMin, double axisMax) =>
        $"[LiveRTA] barRender bands={bandCount} axisMin={axisMin:0} axisMax={axisMax:0}";

    public static string FormatPublishLogLine(double micRmsDbfs, int bins, int bands, bool published) =>
        $"[LiveRTA] micRmsDbfs={micRmsDbfs:0.1} bins={bins} bands={bands} publishedToChart={published.ToString().ToLowerInvariant()}";

    /// <summary>
    /// The level prints as "--" whenever the display band level policy rejects it as a cursor
    /// level.
    /// </summary>
    public static string FormatCursorLogLine(double bandCenterHz, double levelDb, string sourceBuffer = "display_band_db") =>
        $"[LiveRTA.Cursor] source={sourceBuffer} bandCenter={bandCenterHz:0.#} " +
        $"level={(LiveRtaDisplayBandLevelPolicy.IsValidCursorLevel(levelDb) ? levelDb.ToString("0.1") : "--")}";

    public static string FormatPerformanceModeStatusLine(
        UiPerformanceMode mode,
        int averageDepth,
        int configuredRenderFps) =>
        mode == UiPerformanceMode.Lite
            ? $"Live RTA Lite: {configuredRenderFps} FPS, Avg {averageDepth}"
            : $"Live RTA: {configuredRenderFps} FPS, Avg {averageDepth}";
}
