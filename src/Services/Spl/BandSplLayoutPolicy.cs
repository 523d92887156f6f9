/*
 * Holds the fixed 1/3-octave center list, named subsets of it, and static helpers for the band
 * tile view: band edges, labels, Nyquist filtering, level kinds, column count, and matching a
 * selection back to a preset. Every member is static and keeps no state, so the helpers can be
 * called in any order. The measurement service uses ResolveEdges and FilterCentersBelowNyquist to
 * decide which FFT bins feed each band. GetPreset and InferPresetKind both scan Presets, and a
 * selection gets a named kind only when it matches a preset list center by center.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MineLix.Models;

namespace MineLix.Services.Spl;

/// <summary>1/3-oct center grid and layout rules for the multiband SPL tile view.</summary>
public static class BandSplLayoutPolicy
{
    /// <summary>
    /// Bands per octave. HalfBandRatio below is written for this value of 3 and does not read it.
    /// </summary>
    public const int Fraction = 3;

    /// <summary>Real-time tiles range-limited to the shipped 1/3-oct analysis set ([31.5, 16000] Hz).</summary>
    public static IReadOnlyList<double> StandardCentersHz { get; } = new double[]
    {
        31.5, 40, 50, 63, 80, 100, 125, 160, 200, 250, 315, 400,
        500, 630, 800, 1000, 1250, 1600, 2000, 2500, 3150, 4000,
        5000, 6300, 8000, 10000, 12500, 16000
    };

    /// <summary>
    /// Sub/Low, Low/Mid and Mid/High share one edge center each (125, 500 and 4000 Hz), so
    /// neighbouring presets overlap by one band. Custom has no centers and stands for any other
    /// selection.
    /// </summary>
    public static IReadOnlyList<BandSplPreset> Presets { get; } = new[]
    {
        new BandSplPreset(BandSplPresetKind.All, "BandSpl_Preset_All", StandardCentersHz),
        new BandSplPreset(BandSplPresetKind.Sub, "BandSpl_Preset_Sub",
        [
            31.5, 40, 50, 63, 80, 100, 125, 160
        ]),
        new BandSplPreset(BandSplPresetKind.Low, "BandSpl_Preset_Low",
        [
            125, 160, 200, 250, 315, 400, 500
        ]),
        new BandSplPreset(BandSplPresetKind.Mid, "BandSpl_Preset_Mid",
        [
            500, 630, 800, 1000, 1250, 1600, 2000, 2500, 3150, 4000
        ]),
        new BandSplPreset(BandSplPresetKind.High, "BandSpl_Preset_High",
        [
            4000, 5000, 6300, 8000, 10000, 12500, 16000
        ]),
        new BandSplPreset(BandSplPresetKind.Custom, "BandSpl_Preset_Custom", Array.Empty<double>())
    };

    public static BandSplPreset GetPreset(BandSplPresetKind kind)
    {
        // First throws InvalidOperationException when no preset has the requested kind.
        return Presets.First(p => p.Kind == kind);
    }

    /// <summary>Half-band factor for 1/3-octave: x 2^(±1/6).</summary>
    public static double HalfBandRatio => Math.Pow(2, 1.0 / 6.0);

    /// <summary>
    /// Edges are geometric around the center, so center = sqrt(low * high). For example, 1000 Hz
    /// gives about 890.9 to 1122.5 Hz.
    /// </summary>
    public static (double LowHz, double HighHz) ResolveEdges(double centerHz)
    {
        var r = HalfBandRatio;
        return (centerHz / r, centerHz * r);
    }

    public static string FormatBandName(double centerHz)
    {
        // Non-finite or non-positive centers get a dash instead of a number.
        if (!double.IsFinite(centerHz) || centerHz <= 0)
        {
            return "—";
        }

        // Whole kHz values print without decimals (1000 gives "1 kHz"), and others print with up
        // to two (1250 gives "1.25 kHz", 12500 gives "12.5 kHz").
        if (centerHz >= 1000)
        {
            var k = centerHz / 1000.0;
            return Math.Abs(k - Math.Round(k)) < 1e-9
                ? $"{k:0} kHz"
                : $"{k:0.##} kHz";
        }

        // Below 1 kHz, 63 gives "63 Hz" and 31.5 gives "31.5 Hz".
        return Math.Abs(centerHz - Math.Round(centerHz)) < 1e-9
            ? $"{centerHz:0} Hz"
            : $"{centerHz:0.#} Hz";
    }

    /// <summary>Drop 1/3-oct centers whose upper half-band edge reaches Nyquist (FFT spectrum rolloff above fs/2).</summary>
    public static IReadOnlyList<double> FilterCentersBelowNyquist(IReadOnlyList<double> centersHz, double sampleRateHz)
    {
        // An empty list or an unusable sample rate yields an empty list.
        if (centersHz.Count == 0 || !double.IsFinite(sampleRateHz) || sampleRateHz <= 0)
        {
            return Array.Empty<double>();
        }

        var nyquist = sampleRateHz * 0.5;
        var ratio = HalfBandRatio;
        var result = new List<double>(centersHz.Count);
        // The upper edge must sit more than 1 Hz below Nyquist, and input order is kept. At 32 kHz
        // (Nyquist 16000), 12500 is kept because its edge is about 14031, and 16000 is dropped
        // because its edge is about 17959. At 48 kHz every standard center passes.
        const double edgeSlackHz = 1.0;
        foreach (var center in centersHz)
        {
            if (!double.IsFinite(center) || center <= 0)
            {
                continue;
            }

            var high = center * ratio;
            if (high >= nyquist - edgeSlackHz)
            {
                continue;
            }

            result.Add(center);
        }

        return result;
    }

    public static BandSplLevelKind ResolveLevelKind(
        double displayDb,
        bool isCalibrated,
        double warnThresholdDb,
        double dangerThresholdDb)
    {
        if (!isCalibrated) return BandSplLevelKind.NotCalibrated;
        if (!double.IsFinite(displayDb)) return BandSplLevelKind.NoSignal;
        // The danger threshold is tested first. With the defaults of 90 and 100, a level of 95 dB
        // returns High and 105 dB returns Warn.
        if (displayDb >= dangerThresholdDb) return BandSplLevelKind.Warn;
        if (displayDb >= warnThresholdDb) return BandSplLevelKind.High;
        return BandSplLevelKind.Normal;
    }

    public static int ResolveColumnCount(double viewportWidth, int tileCount)
    {
        // With no tiles or a width below 1, the result is one column.
        if (tileCount <= 0 || viewportWidth < 1)
        {
            return 1;
        }

        int columns;
        if (viewportWidth >= 1400) columns = 6;
        else if (viewportWidth >= 1100) columns = 5;
        else if (viewportWidth >= 900) columns = 4;
        else if (viewportWidth >= 700) columns = 3;
        else if (viewportWidth >= 480) columns = 2;
        else columns = 1;

        // Columns never exceed the tile count. For example, a width of 1200 with 3 tiles picks 5,
        // then clamps to 3.
        return Math.Clamp(columns, 1, Math.Max(1, tileCount));
    }
    /// <summary>
    /// The comparison is order-sensitive and pairwise, so the same centers in another order do not
    /// match. Each pair may differ by up to tolHz.
    /// </summary>
    public static bool CentersEqual(IReadOnlyList<double> a, IReadOnlyList<double> b, double tolHz = 0.05)
    {
        if (a.Count != b.Count) return false;
        for (var i = 0; i < a.Count; i++)
        {
            if (Math.Abs(a[i] - b[i]) > tolHz) return false;
        }

        return true;
    }

    public static BandSplPresetKind InferPresetKind(IReadOnlyList<double> selectedCentersHz)
    {
        // Preset order decides which kind wins. Custom is skipped here, so it is returned only by
        // the final fallback, including for an empty selection.
        foreach (var preset in Presets)
        {
            if (preset.Kind == BandSplPresetKind.Custom)
            {
                continue;
            }

            if (CentersEqual(selectedCentersHz, preset.CenterHz))
            {
                return preset.Kind;
            }
        }

        return BandSplPresetKind.Custom;
    }

    public static bool TryParsePresetName(string? name, out BandSplPresetKind kind)
    {
        // kind starts as Sub and stays that way for a null or whitespace name. Otherwise
        // Enum.TryParse sets it and accepts the name in any letter case.
        kind = BandSplPresetKind.Sub;
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        return Enum.TryParse(name, ignoreCase: true, out kind);
    }
}
