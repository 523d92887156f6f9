/*
 * Defines the band SPL result records, the rules behind each measurement mode, and two time
 * integrators of level. BandSplMeasureModePolicy maps a mode to resource keys, a frequency
 * weighting, its family (fast, slow, Leq, exposure, digital peak), its need for mic calibration
 * and its Leq window. ExposureAccumulator builds a noise dose over time from A-weighted levels.
 * LeqAccumulator keeps a sliding window of linear power and reports the equivalent level. Each
 * accumulator carries running state that changes only through Update, Reset and, for Leq,
 * WindowSeconds, so one instance serves one continuous measurement.
 */
using System;
using System.Collections.Generic;
using MathNet.Numerics.LinearAlgebra;
using MineLix.Models;
using MineLix.Services.Analysis;
using MineLix.Services.Measurement;

namespace MineLix.Services.Spl;

/// <summary>One band slot computed from an RTA spectrum (absolute dBFS or mic dB SPL).</summary>
public readonly record struct BandSplTileReading(
    double CenterHz,
    string DisplayName,
    double LowHz,
    double HighHz,
    double LevelDbFs,
    double LevelSplDb,
    double PeakDbFs,
    double PeakSplDb,
    BandSplLevelKind LevelKind);

/// <summary>Complete tile set for one RTA frame, including broadband totals.</summary>
public readonly record struct BandSplFrame(
    IReadOnlyList<BandSplTileReading> Tiles,
    double TotalDbFs,
    double TotalSplDb,
    double TotalPeakDbFs,
    double TotalPeakSplDb,
    bool IsCalibrated,
    BandSplMeasureMode Mode);

/// <summary>
/// Maps measure modes to capture windows, ballistics and weighting identifiers.
/// </summary>
public static class BandSplMeasureModePolicy
{
    /// <summary>
    /// The sixteen modes the policy handles, listed in a fixed order.
    /// </summary>
    public static IReadOnlyList<BandSplMeasureMode> AllModes { get; } = new[]
    {
        BandSplMeasureMode.FsPeak, BandSplMeasureMode.PeakC,
        BandSplMeasureMode.SplFast, BandSplMeasureMode.SplAFast, BandSplMeasureMode.SplCFast,
        BandSplMeasureMode.SplSlow, BandSplMeasureMode.SplASlow, BandSplMeasureMode.SplCSlow,
        BandSplMeasureMode.Leq1, BandSplMeasureMode.LAeq1, BandSplMeasureMode.LCeq1,
        BandSplMeasureMode.Leq10, BandSplMeasureMode.LAeq10, BandSplMeasureMode.LCeq10,
        BandSplMeasureMode.ExposureO, BandSplMeasureMode.ExposureN
    };

    /// <summary>
    /// Any value not listed falls back to the SplFast key.
    /// </summary>
    public static string LocalizationKey(BandSplMeasureMode mode) => mode switch
    {
        BandSplMeasureMode.FsPeak => "BandSpl_Mode_FsPeak",
        BandSplMeasureMode.PeakC => "BandSpl_Mode_PeakC",
        BandSplMeasureMode.SplFast => "BandSpl_Mode_SplFast",
        BandSplMeasureMode.SplAFast => "BandSpl_Mode_SplAFast",
        BandSplMeasureMode.SplCFast => "BandSpl_Mode_SplCFast",
        BandSplMeasureMode.SplSlow => "BandSpl_Mode_SplSlow",
        BandSplMeasureMode.SplASlow => "BandSpl_Mode_SplASlow",
        BandSplMeasureMode.SplCSlow => "BandSpl_Mode_SplCSlow",
        BandSplMeasureMode.Leq1 => "BandSpl_Mode_Leq1",
        BandSplMeasureMode.LAeq1 => "BandSpl_Mode_LAeq1",
        BandSplMeasureMode.LCeq1 => "BandSpl_Mode_LCeq1",
        BandSplMeasureMode.Leq10 => "BandSpl_Mode_Leq10",
        BandSplMeasureMode.LAeq10 => "BandSpl_Mode_LAeq10",
        BandSplMeasureMode.LCeq10 => "BandSpl_Mode_LCeq10",
        BandSplMeasureMode.ExposureO => "BandSpl_Mode_ExposureO",
        BandSplMeasureMode.ExposureN => "BandSpl_Mode_ExposureN",
        _ => "BandSpl_Mode_SplFast"
    };

    /// <summary>
    /// For example, PeakC gives "BandSpl_Mode_PeakC_Tip".
    /// </summary>
    public static string TooltipKey(BandSplMeasureMode mode) =>
        LocalizationKey(mode) + "_Tip";

    /// <summary>
    /// The unweighted modes SplFast, SplSlow, Leq1 and Leq10 reach the default and get Z weighting.
    /// Both exposure modes are A-weighted, which matches the A-weighted level that
    /// ExposureAccumulator.Update expects.
    /// </summary>
    public static AcousticWeightingKind ResolveWeighting(BandSplMeasureMode mode) => mode switch
    {
        BandSplMeasureMode.FsPeak => AcousticWeightingKind.Z,
        BandSplMeasureMode.PeakC => AcousticWeightingKind.C,
        BandSplMeasureMode.SplAFast or BandSplMeasureMode.SplASlow or BandSplMeasureMode.LAeq1
            or BandSplMeasureMode.LAeq10 or BandSplMeasureMode.ExposureO or BandSplMeasureMode.ExposureN
            => AcousticWeightingKind.A,
        BandSplMeasureMode.SplCFast or BandSplMeasureMode.SplCSlow or BandSplMeasureMode.LCeq1 or BandSplMeasureMode.LCeq10
            => AcousticWeightingKind.C,
        _ => AcousticWeightingKind.Z
    };

    /// <summary>
    /// The four family tests do not overlap. FsPeak and PeakC fall into none of them.
    /// </summary>
    public static bool IsFast(BandSplMeasureMode mode) => mode is
        BandSplMeasureMode.SplFast or BandSplMeasureMode.SplAFast or BandSplMeasureMode.SplCFast;

    public static bool IsSlow(BandSplMeasureMode mode) => mode is
        BandSplMeasureMode.SplSlow or BandSplMeasureMode.SplASlow or BandSplMeasureMode.SplCSlow;

    public static bool IsLeq(BandSplMeasureMode mode) => mode is
        BandSplMeasureMode.Leq1 or BandSplMeasureMode.LAeq1 or BandSplMeasureMode.LCeq1
        or BandSplMeasureMode.Leq10 or BandSplMeasureMode.LAeq10 or BandSplMeasureMode.LCeq10;

    public static bool IsExposure(BandSplMeasureMode mode) =>
        mode is BandSplMeasureMode.ExposureO or BandSplMeasureMode.ExposureN;

    /// <summary>
    /// Only FsPeak counts as digital, so every other mode requires mic calibration, PeakC included.
    /// </summary>
    public static bool IsDigitalPeak(BandSplMeasureMode mode) => mode == BandSplMeasureMode.FsPeak;

    /// <summary>True when microphone calibration (M, Offset) is required for the mode.</summary>
    public static bool RequiresMicCalibration(BandSplMeasureMode mode) => !IsDigitalPeak(mode);

    /// <summary>Leq integration window (seconds) for the selected Leq mode.</summary>
    public static double ResolveLeqWindowSeconds(BandSplMeasureMode mode) => mode switch
    {
        BandSplMeasureMode.Leq1 or BandSplMeasureMode.LAeq1 or BandSplMeasureMode.LCeq1 => 1.0,
        BandSplMeasureMode.Leq10 or BandSplMeasureMode.LAeq10 or BandSplMeasureMode.LCeq10 => 10.0,
        _ => 1.0
    };

    /// <summary>
    /// Both exposure modes share the dose unit key; every mode except FsPeak and PeakC gets the dB
    /// SPL key.
    /// </summary>
    public static string UnitSuffixKey(BandSplMeasureMode mode) => mode switch
    {
        BandSplMeasureMode.FsPeak => "BandSpl_Unit_FsPeak",
        BandSplMeasureMode.PeakC => "BandSpl_Unit_PeakC",
        BandSplMeasureMode.ExposureO or BandSplMeasureMode.ExposureN => "BandSpl_Unit_Dose",
        _ => "BandSpl_UnitDbSpl"
    };
}

/// <summary>
/// Noise-dose accumulator. Dose is integrated as
/// <c>Dp += 100 · (Δt / Tc) · 2^((L − Lc) / Q)</c> with Lc/Q per <see cref="Kind"/>.
/// DosePercent grows monotonically; reset only through <see cref="Reset"/>.
/// </summary>
public sealed class ExposureAccumulator
{
    /// <summary>
    /// Osha uses a 90 dB criterion with a 5 dB exchange rate. Niosh, and any other value, uses 85
    /// dB with 3 dB.
    /// </summary>
    public enum Kind
    {
        Osha,
        Niosh
    }

    /// <summary>
    /// The running sum of percent contributions. _elapsedHours counts only the time from accepted
    /// updates.
    /// </summary>
    private double _dosePercent;
    private double _elapsedHours;

    public Kind DoseKind { get; }
    public double CriterionDb { get; }
    public double ExchangeRateDb { get; }
    public double DosePercent => _dosePercent;
    public double ElapsedHours => _elapsedHours;

    public ExposureAccumulator(Kind kind)
    {
        DoseKind = kind;
        switch (kind)
        {
            case Kind.Osha:
                CriterionDb = 90.0;
                ExchangeRateDb = 5.0;
                break;
            default:
                CriterionDb = 85.0;
                ExchangeRateDb = 3.0;
                break;
        }
    }

    public void Reset()
    {
        _dosePercent = 0.0;
        _elapsedHours = 0.0;
    }

    /// <summary>Integrates <c>dt</c> seconds at the supplied A-weighted SPL (dBSPL). Returns the updated dose percent.</summary>
    public double Update(double aWeightedSplDb, double dtSeconds)
    {
        // A non-finite level or a non-positive duration is ignored entirely, so neither the dose
        // nor the elapsed time advances.
        if (!double.IsFinite(aWeightedSplDb) || dtSeconds <= 0.0)
            return _dosePercent;

        double dtHours = dtSeconds / 3600.0;
        _elapsedHours += dtHours;

        double exponent = (aWeightedSplDb - CriterionDb) / ExchangeRateDb;
        // The 8 is the reference duration in hours. Example: Osha at 95 dB for 1 h gives exponent
        // (95−90)/5 = 1, so 100·1/8·2 = 25%. Niosh at 85 dB for 8 h gives exactly 100%.
        double instantPercent = 100.0 * dtHours / 8.0 * Math.Pow(2.0, exponent);
        // A term that overflows to infinity is dropped instead of added.
        if (double.IsFinite(instantPercent) && instantPercent > 0.0)
            _dosePercent += instantPercent;

        return _dosePercent;
    }

    /// <summary>
    /// Formats with one decimal place, and shows a dash if the sum is not finite.
    /// </summary>
    public string FormatDose() =>
        double.IsFinite(_dosePercent) ? $"{_dosePercent:0.0} %" : "—";
}

/// <summary>
/// Fixed-length sliding window that integrates linear power to deliver Leq(dt) in
/// dB. Window length equals the integration parameter (1 s or 10 s per the selected mode),
/// so the displayed Leq reflects the full window once the buffer is primed after one window period.
/// </summary>
public sealed class LeqAccumulator
{
    /// <summary>
    /// Each entry keeps its own power and duration, so Trim can subtract exactly what that entry
    /// added.
    /// </summary>
    private readonly Queue<(double power, double dt)> _window = new();
    /// <summary>
    /// Running sums of power·dt and dt over the queued entries. CurrentLeqDb divides the first by
    /// the second.
    /// </summary>
    private double _sumPowerDt;
    private double _sumDt;
    private double _windowSeconds;

    public LeqAccumulator(double windowSeconds)
    {
        // A non-positive window falls back to 1 s. The setter applies the same rule.
        _windowSeconds = windowSeconds > 0.0 ? windowSeconds : 1.0;
    }

    public double WindowSeconds
    {
        get => _windowSeconds;
        set
        {
            _windowSeconds = value > 0.0 ? value : 1.0;
            // Trims at once, so shrinking the window takes effect without waiting for the next
            // sample.
            Trim();
        }
    }

    /// <summary>
    /// Clears the samples but keeps the window length.
    /// </summary>
    public void Reset()
    {
        _window.Clear();
        _sumPowerDt = 0.0;
        _sumDt = 0.0;
    }

    /// <summary>Pushes one linear-power sample. Returns the current Leq in dB (NaN until the first sample).</summary>
    public double Update(double linearPower, double dtSeconds)
    {
        // A rejected sample leaves all state unchanged; the current Leq is still returned.
        if (!double.IsFinite(linearPower) || linearPower < 0.0 || dtSeconds <= 0.0)
            return CurrentLeqDb();

        // Weights the power by its duration so that samples of unequal length average correctly.
        double power = linearPower * dtSeconds;
        _window.Enqueue((linearPower, dtSeconds));
        _sumPowerDt += power;
        _sumDt += dtSeconds;
        Trim();

        return CurrentLeqDb();
    }

    public double CurrentLeqDb()
    {
        // Also returns NaN when every sample in the window has zero power.
        if (_sumDt <= 0.0 || _sumPowerDt <= 0.0)
            return double.NaN;
        // A power-weighted time average: 0.5 s at power 1 plus 0.5 s at power 4 gives mean 2.5,
        // which is about 3.98 dB.
        return 10.0 * Math.Log10(_sumPowerDt / _sumDt);
    }

    private void Trim()
    {
        // The tolerance keeps rounding in the dt sum from evicting a sample when the window is
        // exactly full.
        const double tol = 1e-9;
        // Whole entries are dropped from the front, so the window can end up shorter than
        // WindowSeconds. With 0.7 s samples and a 1 s window, the second sample makes the sum 1.4
        // s, and evicting the first leaves 0.7 s.
        while (_window.Count > 0 && _sumDt > _windowSeconds + tol)
        {
            var (power, dt) = _window.Dequeue();
            _sumPowerDt -= power * dt;
            _sumDt -= dt;
        }
        // Clamps small negative drift left by repeated subtraction.
        if (_sumPowerDt < 0.0)
            _sumPowerDt = 0.0;
        if (_sumDt < 0.0)
            _sumDt = 0.0;
    }
}
