/*
 * Produces target magnitude curves in dB, either on a log-spaced grid (BuildLogSpaced) or on
 * caller-supplied frequencies (SampleDb). Both routes go through EvaluateDb, which picks a
 * per-preset shape built from smooth low shelves, high shelves and Gaussian bells on a log10
 * frequency axis. It then subtracts the shape's value at 1000 Hz, so every shaped curve reads 0 dB
 * at 1 kHz. Flat, Custom and any non-positive or non-finite frequency yield 0 dB. The service has
 * no mutable state.
 */
using System;
using System.Collections.Generic;

namespace MineLix.Services.Analysis;

/// <summary>
/// Paired arrays: MagnitudeDb[i] is the target level at FrequenciesHz[i], and both have the same
/// length.
/// </summary>
public sealed class TargetSpectrumResult
{
    public required double[] FrequenciesHz { get; init; }

    public required double[] MagnitudeDb { get; init; }
}

public sealed class TargetCurveService
{
    /// <summary>
    /// The selectable list keeps this fixed order, and the same static array instance is handed out
    /// on every call, typed as read-only.
    /// </summary>
    private static readonly TargetCurvePresetItem[] Presets =
    {
        new(TargetCurvePreset.Flat, "Flat Reference"),
        new(TargetCurvePreset.House, "House Curve"),
        new(TargetCurvePreset.Vocal, "Vocal Clear"),
        new(TargetCurvePreset.Galbevel, "Galbevel Curve"),
        new(TargetCurvePreset.Custom, "Custom Curve"),
    };

    public IReadOnlyList<TargetCurvePresetItem> GetSelectablePresets() => Presets;

    /// <summary>Giá trị mục tiêu; custom thì luôn 0 dB ở mọi f.</summary>
    public TargetSpectrumResult BuildLogSpaced(
        TargetCurvePreset preset,
        double fMinHz = 20,
        double fMaxHz = 20_000,
        int pointCount = 180)
    {
        // At least two points are needed because the grid step divides by pointCount - 1.
        if (pointCount < 2)
        {
            throw new ArgumentOutOfRangeException(nameof(pointCount));
        }

        // Zero or negative limits have no log10, and an empty or reversed range is refused; both
        // cases report fMaxHz as the bad argument.
        if (fMinHz <= 0 || fMaxHz <= fMinHz)
        {
            throw new ArgumentOutOfRangeException(nameof(fMaxHz));
        }

        var freqs = new double[pointCount];
        var db = new double[pointCount];
        var logLow = Math.Log10(fMinHz);
        var logHigh = Math.Log10(fMaxHz);
        for (var i = 0; i < pointCount; i++)
        {
            // t runs from 0 to 1, so points are evenly spaced in log10 f and land exactly on
            // fMinHz and fMaxHz; e.g. 3 points over 20..20000 Hz give 20, about 632.5 and 20000
            // Hz.
            var t = i / (double)(pointCount - 1);
            var f = Math.Pow(10, logLow + (logHigh - logLow) * t);
            freqs[i] = f;
            db[i] = EvaluateDb(preset, f);
        }

        return new TargetSpectrumResult
        {
            FrequenciesHz = freqs,
            MagnitudeDb = db,
        };
    }

    public double[] SampleDb(TargetCurvePreset preset, IReadOnlyList<double> frequenciesHz)
    {
        var n = frequenciesHz.Count;
        var db = new double[n];
        for (var i = 0; i < n; i++)
        {
            db[i] = EvaluateDb(preset, frequenciesHz[i]);
        }

        return db;
    }

    public double EvaluateDb(TargetCurvePreset preset, double fHz)
    {
        // Keeps Math.Log10 in the shape functions away from zero, negative, NaN or infinite input
        // by reporting 0 dB instead.
        if (fHz <= 0 || double.IsNaN(fHz) || double.IsInfinity(fHz))
        {
            return 0;
        }

        if (preset == TargetCurvePreset.Flat || preset == TargetCurvePreset.Custom)
        {
            return 0;
        }

        // Subtracting the 1 kHz value anchors each curve at 0 dB there, so the gains in the shape
        // functions act as relative levels, not absolute ones.
        return RawShapeDb(preset, fHz) - RawShapeDb(preset, 1000);
    }

    private static double RawShapeDb(TargetCurvePreset preset, double f) =>
        preset switch
        {
            TargetCurvePreset.Flat => 0,
            TargetCurvePreset.Custom => 0,
            TargetCurvePreset.House => HouseDb(f),
            TargetCurvePreset.Vocal => VocalDb(f),
            TargetCurvePreset.Galbevel => GalbevelDb(f),
            _ => 0,
        };

    /// <summary>Đường cong gọn, dễ nghe.</summary>
    private static double HouseDb(double f) =>
        ShelfLowDb(f, cornerHz: 95, gainDb: 2.4, steepnessLog: 0.22)
        + ShelfHighDb(f, cornerHz: 9800, gainDb: -1.1, steepnessLog: 0.28)
        + BellDb(f, centerHz: 2800, gainDb: 0.35, sigmaLog: 0.14);

    private static double VocalDb(double f) =>
        ShelfHighDb(f, cornerHz: 85, gainDb: -0.9, steepnessLog: 0.20)
        + BellDb(f, centerHz: 300, gainDb: -2.0, sigmaLog: 0.16)
        + BellDb(f, centerHz: 3200, gainDb: 2.3, sigmaLog: 0.11)
        + BellDb(f, centerHz: 7800, gainDb: -1.4, sigmaLog: 0.09);

    private static double GalbevelDb(double f) =>
        ShelfLowDb(f, cornerHz: 78, gainDb: 1.5, steepnessLog: 0.20)
        + BellDb(f, centerHz: 2100, gainDb: 0.65, sigmaLog: 0.10)
        + ShelfHighDb(f, cornerHz: 11200, gainDb: 1.0, steepnessLog: 0.32);

    /// <summary>
    /// Tanh step on log10 f: it gives the full gainDb far below cornerHz, half of it at cornerHz
    /// and falls to 0 far above, with a smaller steepnessLog making the transition narrower. For
    /// House at 95 Hz it adds 1.2 dB before normalisation.
    /// </summary>
    private static double ShelfLowDb(
        double f,
        double cornerHz,
        double gainDb,
        double steepnessLog)
    {
        var logF = Math.Log10(f);
        var logC = Math.Log10(cornerHz);
        var t = 0.5 * (1 - Math.Tanh((logF - logC) / steepnessLog));
        return gainDb * t;
    }

    /// <summary>
    /// Mirror of ShelfLowDb: 0 far below cornerHz, half of gainDb at cornerHz and the full gainDb
    /// far above, so a negative gainDb tilts the top end down.
    /// </summary>
    private static double ShelfHighDb(
        double f,
        double cornerHz,
        double gainDb,
        double steepnessLog)
    {
        var logF = Math.Log10(f);
        var logC = Math.Log10(cornerHz);
        var t = 0.5 * (1 + Math.Tanh((logF - logC) / steepnessLog));
        return gainDb * t;
    }

    /// <summary>
    /// Gaussian in log10 f: it peaks at gainDb at centerHz and falls to about 0.61 of that one
    /// sigmaLog decade away, e.g. a factor of about 1.38 in frequency for the House bell with 0.14.
    /// </summary>
    private static double BellDb(
        double f,
        double centerHz,
        double gainDb,
        double sigmaLog)
    {
        var u = Math.Log10(f / centerHz);
        return gainDb * Math.Exp(-0.5 * (u / sigmaLog) * (u / sigmaLog));
    }
}
