/*
 * Turns an FFT spectrum in dB into 1/3-octave band levels, and then into display values for the
 * tile view. TryIntegrateBands aligns a copy of the spectrum to the broadband RMS, applies the
 * mode's frequency weighting and sums bin power per band. BuildDisplayFrame takes such band levels
 * and applies per-band time weighting or Leq, calibration, peak hold and level kinds. It copies
 * the align values from the latest TryIntegrateBands into LastDiagnostics, so calling the two in
 * that order keeps the diagnostics matched. Averagers, exposure totals, held peaks and the last
 * frame tick persist between frames, and changing Mode or calling ResetDynamics clears them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MineLix.Models;
using MineLix.Services.Measurement;
using MineLix.Services.Ui;

namespace MineLix.Services.Spl;

public sealed class BandSplMeasurementService
{
    /// <summary>
    /// Per-band averaging state, keyed by the center rounded to 3 decimals. Entries are created on
    /// first use and stay across ResetDynamics.
    /// </summary>
    private readonly Dictionary<double, BandChannelState> _channels = new();
    /// <summary>
    /// Averagers for the total level: one time-weighted, two Leq with 1 s and 10 s windows, and
    /// OSHA and NIOSH exposure. ProcessTotal picks among them by mode.
    /// </summary>
    private readonly TimeWeightingService _totalTime = new();
    private readonly LeqAccumulator _totalLeq1 = new(1.0);
    private readonly LeqAccumulator _totalLeq10 = new(10.0);
    private readonly ExposureAccumulator _osha = new(ExposureAccumulator.Kind.Osha);
    private readonly ExposureAccumulator _niosh = new(ExposureAccumulator.Kind.Niosh);
    /// <summary>
    /// Highest display value seen per snapped center while peak hold is on. Values are in dB SPL
    /// when calibrated and in dBFS otherwise.
    /// </summary>
    private readonly Dictionary<double, double> _peakDisplayByCenter = new();
    private double _totalPeakDisplay = double.NegativeInfinity;
    private BandSplMeasureMode _mode = BandSplMeasureMode.SplFast;
    /// <summary>
    /// Set at construction, so the first frame's dt runs from creation and is clamped like any
    /// other.
    /// </summary>
    private long _lastTicks = Environment.TickCount64;
    /// <summary>
    /// Reused buffer for the aligned, weighted spectrum. It only grows, and each use reads just the
    /// first fftDb.Count entries.
    /// </summary>
    private double[] _weightedScratch = Array.Empty<double>();

    /// <summary>
    /// Filled in two steps. TryIntegrateBands sets the align and spectrum fields with the display
    /// fields as NaN, and BuildDisplayFrame fills the display fields while carrying the align
    /// values over.
    /// </summary>
    public BandSplConsistencyDiagnostics LastDiagnostics { get; private set; }

    public bool PeakHoldEnabled { get; set; } = true;
    public double WarnThresholdDb { get; set; } = 90;
    public double DangerThresholdDb { get; set; } = 100;

    public BandSplMeasureMode Mode
    {
        get => _mode;
        set
        {
            // Setting the same mode does nothing. A real change clears averages and peaks, so
            // values from the old weighting or window do not mix in.
            if (_mode == value)
            {
                return;
            }

            _mode = value;
            ResetDynamics();
        }
    }

    public void ResetAllPeaks()
    {
        _peakDisplayByCenter.Clear();
        _totalPeakDisplay = double.NegativeInfinity;
    }

    public void ResetPeak(double centerHz)
        => _peakDisplayByCenter.Remove(SnapCenterKey(centerHz));

    public double GetPeakDbFs(double centerHz)
        => _peakDisplayByCenter.TryGetValue(SnapCenterKey(centerHz), out var v)
            ? v
            : double.NaN;

    public void ResetDynamics()
    {
        // Channel entries stay in the dictionary but start over. ConfigureTimeForMode then sets
        // fast or slow constants and Leq windows for the current mode.
        foreach (var ch in _channels.Values)
        {
            ch.Reset();
        }

        _totalTime.Reset();
        _totalLeq1.Reset();
        _totalLeq10.Reset();
        _osha.Reset();
        _niosh.Reset();
        ResetAllPeaks();
        ConfigureTimeForMode();
    }

    public bool TryIntegrateBands(
        IReadOnlyList<double> fftFreqHz,
        IReadOnlyList<double> fftDb,
        IReadOnlyList<double> selectedCentersHz,
        double sampleRateHz,
        out double[] centersHz,
        out double[] bandDbFs)
    {
        // Passes NaN as the broadband RMS and discards both totals.
        return TryIntegrateBands(
            fftFreqHz,
            fftDb,
            selectedCentersHz,
            sampleRateHz,
            double.NaN,
            out centersHz,
            out bandDbFs,
            out _,
            out _);
    }

    public bool TryIntegrateBands(
        IReadOnlyList<double> fftFreqHz,
        IReadOnlyList<double> fftDb,
        IReadOnlyList<double> selectedCentersHz,
        double sampleRateHz,
        double broadbandMicRmsDbfs,
        out double[] centersHz,
        out double[] bandDbFs,
        out double totalAllBandsDbFs,
        out double visibleBandsSumDbFs)
    {
        centersHz = Array.Empty<double>();
        bandDbFs = Array.Empty<double>();
        totalAllBandsDbFs = double.NaN;
        visibleBandsSumDbFs = double.NaN;

        // The frequency and level lists must match in length. Otherwise nothing is computed and
        // the outputs stay empty or NaN.
        if (fftFreqHz.Count == 0 || fftFreqHz.Count != fftDb.Count || selectedCentersHz.Count == 0)
        {
            return false;
        }

        // Tiles whose upper edge reaches Nyquist are dropped, so the returned arrays can be
        // shorter than the selection. Pair levels with the returned centersHz, not with the
        // selection.
        var tileCenters = BandSplLayoutPolicy.FilterCentersBelowNyquist(selectedCentersHz, sampleRateHz);
        if (tileCenters.Count == 0)
        {
            return false;
        }

        // The input is copied because alignment and weighting work in place, and this leaves the
        // caller's list unchanged.
        EnsureWeightedScratch(fftDb.Count);
        for (var k = 0; k < fftDb.Count; k++)
        {
            _weightedScratch[k] = fftDb[k];
        }

        var spectrumHighHz = BandSplFftLevelAdapter.ResolveHighHz(sampleRateHz);
        // Spectrum power from 31.5 Hz up to the adapter's high limit is summed before alignment.
        // ResolveAlignDb compares that sum with the broadband RMS to get one dB offset, which is
        // then added to every bin.
        var spectrumSumDbFsBeforeAlign =
            BandSplFftLevelAdapter.SumSpectrumPowerDb(fftFreqHz, _weightedScratch.AsSpan(0, fftDb.Count), 31.5, spectrumHighHz);
        var fftAlignDb = BandSplFftLevelAdapter.ResolveAlignDb(spectrumSumDbFsBeforeAlign, broadbandMicRmsDbfs);
        BandSplFftLevelAdapter.ApplyOffsetInPlace(_weightedScratch.AsSpan(0, fftDb.Count), fftAlignDb);

        // Weighting is applied after the offset is found from the unweighted spectrum, so the
        // offset does not depend on the weighting the mode chooses.
        var weighting = BandSplMeasureModePolicy.ResolveWeighting(_mode);
        WeightingFilterService.ApplyWeightingInPlace(fftFreqHz, _weightedScratch.AsSpan(0, fftDb.Count), weighting);

        // The total covers every standard center below Nyquist, whichever tiles are selected.
        // Hiding tiles therefore leaves totalAllBandsDbFs unchanged, while visibleBandsSumDbFs
        // sums only the tiles.
        var powerCentersArr = BandSplLayoutPolicy.FilterCentersBelowNyquist(BandSplLayoutPolicy.StandardCentersHz, sampleRateHz);
        var allPowerDb = new double[powerCentersArr.Count];
        for (var i = 0; i < powerCentersArr.Count; i++)
        {
            var center = powerCentersArr[i];
            var (low, high) = BandSplLayoutPolicy.ResolveEdges(center);
            allPowerDb[i] = IntegrateBandPowerDb(fftFreqHz, _weightedScratch, low, high, fftDb.Count);
        }
        totalAllBandsDbFs = SumBandPowersToDb(allPowerDb);

        var centersOut = new double[tileCenters.Count];
        var bandsOut = new double[tileCenters.Count];
        for (var i = 0; i < tileCenters.Count; i++)
        {
            var center = tileCenters[i];
            var (low, high) = BandSplLayoutPolicy.ResolveEdges(center);
            centersOut[i] = center;
            bandsOut[i] = IntegrateBandPowerDb(fftFreqHz, _weightedScratch, low, high, fftDb.Count);
        }

        centersHz = centersOut;
        bandDbFs = bandsOut;
        visibleBandsSumDbFs = SumBandPowersToDb(bandsOut);
        // The display fields are NaN here. The fifth and sixth values are linear powers: the band
        // sum, and the spectrum sum raised by the align offset.
        LastDiagnostics = new BandSplConsistencyDiagnostics(
            double.NaN,
            double.NaN,
            double.NaN,
            double.NaN,
            LinearPowerFromDb(totalAllBandsDbFs),
            LinearPowerFromDb(spectrumSumDbFsBeforeAlign) * Math.Pow(10.0, fftAlignDb / 10.0),
            fftAlignDb,
            spectrumSumDbFsBeforeAlign);
        return true;
    }

    public static double IntegrateBandPowerDb(IReadOnlyList<double> fftFreqHz, IReadOnlyList<double> fftDb, double lowHz, double highHz)
    {
        // Any list is accepted, and a list that is not already an array is copied to one first.
        return IntegrateBandPowerDb(
            fftFreqHz,
            (fftDb as double[] ?? fftDb.ToArray()).AsSpan(),
            lowHz,
            highHz,
            fftDb.Count);
    }

    private static double IntegrateBandPowerDb(
        IReadOnlyList<double> fftFreqHz,
        ReadOnlySpan<double> fftDb,
        double lowHz,
        double highHz,
        int dbLen)
    {
        // A bin counts when low <= f < high, so a bin on a shared edge goes only to the upper
        // band. For example, two bins at -20 dB add 0.01 + 0.01 = 0.02, which gives about -17.0
        // dB.
        if (fftFreqHz.Count == 0 || highHz <= lowHz)
        {
            return double.NaN;
        }

        double sumPower = 0;
        var n = 0;
        // Only the shorter length is read, which lets the scratch buffer be longer than the
        // spectrum.
        var len = Math.Min(fftFreqHz.Count, dbLen);
        for (var i = 0; i < len; i++)
        {
            var f = fftFreqHz[i];
            if (!double.IsFinite(f) || f <= 0 || f < lowHz || f >= highHz)
            {
                continue;
            }

            var db = fftDb[i];
            if (!double.IsFinite(db))
            {
                continue;
            }

            var power = Math.Pow(10.0, db / 10.0);
            if (!double.IsFinite(power) || power <= 0)
            {
                continue;
            }

            sumPower += power;
            n++;
        }

        // A band with no usable bin gives NaN rather than -infinity, so it shows as no signal.
        if (n == 0 || sumPower <= 0 || !double.IsFinite(sumPower))
        {
            return double.NaN;
        }

        return 10.0 * Math.Log10(sumPower);
    }

    public static double SumBandPowersToDb(IReadOnlyList<double> bandDb)
    {
        // Band powers are added linearly and non-finite entries are skipped. For example, two
        // bands at 80 dB give about 83.0 dB, and an all-NaN list gives NaN.
        double sum = 0;
        var n = 0;
        for (var i = 0; i < bandDb.Count; i++)
        {
            var db = bandDb[i];
            if (!double.IsFinite(db))
            {
                continue;
            }

            var power = Math.Pow(10.0, db / 10.0);
            if (!double.IsFinite(power) || power <= 0)
            {
                continue;
            }

            sum += power;
            n++;
        }

        if (n == 0 || sum <= 0)
        {
            return double.NaN;
        }

        return 10.0 * Math.Log10(sum);
    }

    public BandSplFrame BuildDisplayFrame(
        IReadOnlyList<double> centersHz,
        IReadOnlyList<double> bandDbFsWeighted,
        double broadbandMicRmsDbfs,
        double broadbandPeakDbfs,
        bool micCalibrated,
        double splOffsetDb,
        bool micTrusted)
    {
        return BuildDisplayFrame(
            centersHz,
            bandDbFsWeighted,
            double.NaN,
            broadbandMicRmsDbfs,
            broadbandPeakDbfs,
            micCalibrated,
            splOffsetDb,
            micTrusted);
    }

    public BandSplFrame BuildDisplayFrame(
        IReadOnlyList<double> centersHz,
        IReadOnlyList<double> bandDbFsWeighted,
        double totalAllBandsDbFsWeighted,
        double broadbandMicRmsDbfs,
        double broadbandPeakDbfs,
        bool micCalibrated,
        double splOffsetDb,
        bool micTrusted)
    {
        var now = Environment.TickCount64;
        // dt is the time since the previous frame in seconds, clamped to 0.01 to 0.5. A 66 ms gap
        // gives 0.066, and a 2 s stall counts as 0.5, which limits how far the averages move after
        // a pause.
        var dt = _lastTicks > 0
            ? Math.Clamp((now - _lastTicks) / 1000.0, 0.01, 0.5)
            : 1.0 / 15.0;
        _lastTicks = now;

        // This runs every frame. For an unchanged mode, each channel keeps its Leq accumulator,
        // because ConfigureForMode replaces one only when the window changes.
        ConfigureTimeForMode();
        var requiresCal = BandSplMeasureModePolicy.RequiresMicCalibration(_mode);
        // This is true only for modes that need calibration, and then only when the mic is
        // calibrated, trusted and has a reasonable offset. Other modes never receive the offset,
        // yet the frame still reports them as usable.
        var calibrated = requiresCal && micCalibrated
                         && LiveSplDisplayHelper.IsReasonableOffset(splOffsetDb)
                         && micTrusted;

        var tiles = new List<BandSplTileReading>(centersHz.Count);
        for (var i = 0; i < centersHz.Count; i++)
        {
            var center = centersHz[i];
            var (low, high) = BandSplLayoutPolicy.ResolveEdges(center);
            // A missing band level becomes NaN, so that tile shows no signal.
            var dbFs = i < bandDbFsWeighted.Count ? bandDbFsWeighted[i] : double.NaN;
            var display = ProcessChannel(center, dbFs, dt, calibrated, splOffsetDb);
            var key = SnapCenterKey(center);
            // Peaks only rise while hold is on. With hold off, the stored peak is still shown but
            // no longer updated.
            if (PeakHoldEnabled && double.IsFinite(display))
            {
                if (!_peakDisplayByCenter.TryGetValue(key, out var prevPeak) || display > prevPeak)
                {
                    _peakDisplayByCenter[key] = display;
                }
            }

            var peak = _peakDisplayByCenter.TryGetValue(key, out var storedPeak)
                ? storedPeak
                : double.NaN;
            var level = ResolveKind(display, calibrated, requiresCal);
            tiles.Add(new BandSplTileReading(
                center,
                BandSplLayoutPolicy.FormatBandName(center),
                low,
                high,
                dbFs,
                display,
                peak,
                peak,
                level));
        }

        // The all-band total from TryIntegrateBands is preferred. Without it, the total is the
        // power sum of the visible bands only.
        var atomTotal = double.IsFinite(totalAllBandsDbFsWeighted)
            ? totalAllBandsDbFsWeighted
            : SumBandPowersToDb(bandDbFsWeighted);
        var sumDisplayTotal = ProcessTotal(atomTotal, bandDbFsWeighted, broadbandPeakDbfs, dt, calibrated, splOffsetDb);
        if (PeakHoldEnabled && double.IsFinite(sumDisplayTotal))
        {
            if (!double.IsFinite(_totalPeakDisplay) || sumDisplayTotal > _totalPeakDisplay)
            {
                _totalPeakDisplay = sumDisplayTotal;
            }
        }

        // The diagnostics compare the time-weighted display total with the instantaneous all-band
        // and visible-band totals. delta is the display total minus the calibrated all-band total.
        var sumDb = SumBandPowersToDb(bandDbFsWeighted);
        var sumCal = ApplyCalToDb(sumDb, calibrated, splOffsetDb);
        var atomCal = ApplyCalToDb(atomTotal, calibrated, splOffsetDb);
        var delta = double.IsFinite(sumDisplayTotal) && double.IsFinite(atomCal)
            ? sumDisplayTotal - atomCal
            : double.NaN;
        LastDiagnostics = new BandSplConsistencyDiagnostics(
            sumDisplayTotal,
            atomCal,
            sumCal,
            delta,
            LinearPowerFromDb(atomTotal),
            LinearPowerFromDb(atomTotal),
            LastDiagnostics.FftAlignDb,
            LastDiagnostics.SpectrumSumDbFsBeforeAlign);

        return new BandSplFrame(
            tiles,
            sumDisplayTotal,
            sumDisplayTotal,
            _totalPeakDisplay,
            _totalPeakDisplay,
            calibrated || !requiresCal,
            _mode);
    }

    /// <summary>
    /// FsPeak passes the band level through and PeakC applies only calibration. Leq and
    /// time-weighted modes average in power, and calibration is added after averaging.
    /// </summary>
    private double ProcessChannel(
        double centerHz,
        double bandDb,
        double dt,
        bool calibrated,
        double splOffsetDb)
    {
        // A channel is created the first time its center is seen and is set up for the current
        // mode.
        var key = SnapCenterKey(centerHz);
        if (!_channels.TryGetValue(key, out var state))
        {
            state = new BandChannelState();
            _channels[key] = state;
            state.ConfigureForMode(_mode);
        }

        if (_mode == BandSplMeasureMode.FsPeak)
        {
            return bandDb;
        }

        if (_mode == BandSplMeasureMode.PeakC)
        {
            if (!calibrated || !double.IsFinite(bandDb))
            {
                return bandDb;
            }

            return LiveSplDisplayHelper.ComputeSplFromMicDbfs(bandDb, splOffsetDb);
        }

        // Non-finite input returns NaN without updating the averager, so gaps do not pull the
        // average down.
        if (!double.IsFinite(bandDb))
        {
            return double.NaN;
        }

        // Averaging works on linear power, not dB. For example, 60 and 70 dB held for equal times
        // average to about 67.4 dB, not 65.
        var power = Math.Pow(10.0, bandDb / 10.0);
        double displayDb;
        if (BandSplMeasureModePolicy.IsLeq(_mode))
        {
            displayDb = state.Leq.Update(power, dt);
        }
        else if (BandSplMeasureModePolicy.IsExposure(_mode)
                 || BandSplMeasureModePolicy.IsFast(_mode)
                 || BandSplMeasureModePolicy.IsSlow(_mode))
        {
            displayDb = TimeWeightingService.MeanSquareToDb(state.Time.UpdateMeanSquare(power, dt));
        }
        else
        {
            // Modes outside Leq, exposure, fast and slow pass the band level straight on to
            // calibration.
            displayDb = bandDb;
        }

        if (!double.IsFinite(displayDb))
        {
            return double.NaN;
        }

        return calibrated
            ? LiveSplDisplayHelper.ComputeSplFromMicDbfs(displayDb, splOffsetDb)
            : displayDb;
    }

    private double ProcessTotal(
        double totalAllBandsDbFs,
        IReadOnlyList<double> visibleBandDbFsWeighted,
        double broadbandPeakDbfs,
        double dt,
        bool calibrated,
        double splOffsetDb)
    {
        if (_mode == BandSplMeasureMode.FsPeak)
        {
            // In FsPeak the total shows the broadband peak when it is available.
            return double.IsFinite(broadbandPeakDbfs) ? broadbandPeakDbfs : totalAllBandsDbFs;
        }

        if (_mode == BandSplMeasureMode.PeakC)
        {
            // PeakC uses the instantaneous total with no averaging, and falls back to the
            // visible-band sum.
            var peakSum = double.IsFinite(totalAllBandsDbFs)
                ? totalAllBandsDbFs
                : SumBandPowersToDb(visibleBandDbFsWeighted);
            if (!calibrated || !double.IsFinite(peakSum))
            {
                return peakSum;
            }

            return LiveSplDisplayHelper.ComputeSplFromMicDbfs(peakSum, splOffsetDb);
        }

        if (BandSplMeasureModePolicy.IsExposure(_mode))
        {
            // Exposure needs a calibrated SPL. An uncalibrated frame returns NaN and does not feed
            // the accumulator. ExposureO uses the OSHA accumulator, and every other exposure mode
            // uses NIOSH.
            var dbFs = double.IsFinite(totalAllBandsDbFs)
                ? totalAllBandsDbFs
                : SumBandPowersToDb(visibleBandDbFsWeighted);
            var micDb = calibrated && double.IsFinite(dbFs)
                ? LiveSplDisplayHelper.ComputeSplFromMicDbfs(dbFs, splOffsetDb)
                : dbFs;
            if (!calibrated || !double.IsFinite(micDb))
            {
                return double.NaN;
            }

            return _mode == BandSplMeasureMode.ExposureO
                ? _osha.Update(micDb, dt)
                : _niosh.Update(micDb, dt);
        }

        // The remaining modes use only the all-band total, with no fallback to the visible sum.
        var totalDb = totalAllBandsDbFs;
        if (!double.IsFinite(totalDb))
        {
            return double.NaN;
        }

        var totalPower = Math.Pow(10.0, totalDb / 10.0);
        double sum;
        if (BandSplMeasureModePolicy.IsLeq(_mode))
        {
            var window = BandSplMeasureModePolicy.ResolveLeqWindowSeconds(_mode);
            // Windows of 9.5 s or more use the 10 s accumulator, and shorter ones use the 1 s
            // accumulator.
            var leq = window >= 9.5 ? _totalLeq10 : _totalLeq1;
            sum = leq.Update(totalPower, dt);
        }
        else
        {
            sum = TimeWeightingService.MeanSquareToDb(_totalTime.UpdateMeanSquare(totalPower, dt));
        }

        if (!double.IsFinite(sum))
        {
            return double.NaN;
        }

        return calibrated
            ? LiveSplDisplayHelper.ComputeSplFromMicDbfs(sum, splOffsetDb)
            : sum;
    }

    /// <summary>
    /// Modes that need calibration report NotCalibrated when uncalibrated. Other modes are
    /// classified as if calibrated, so their raw dBFS values are compared with WarnThresholdDb and
    /// DangerThresholdDb.
    /// </summary>
    private BandSplLevelKind ResolveKind(double displayDb, bool calibrated, bool requiresCal)
    {
        if (requiresCal && !calibrated)
        {
            return BandSplLevelKind.NotCalibrated;
        }

        if (!double.IsFinite(displayDb))
        {
            return BandSplLevelKind.NoSignal;
        }

        return BandSplLayoutPolicy.ResolveLevelKind(
            displayDb,
            calibrated || !requiresCal,
            WarnThresholdDb,
            DangerThresholdDb);
    }

    private void ConfigureTimeForMode()
    {
        // Slow modes get slow time constants for the total and for each channel, and all other
        // modes get fast ones.
        if (BandSplMeasureModePolicy.IsSlow(_mode))
        {
            _totalTime.ConfigureSlow();
        }
        else
        {
            _totalTime.ConfigureFast();
        }

        foreach (var ch in _channels.Values)
        {
            ch.ConfigureForMode(_mode);
        }
    }

    private void EnsureWeightedScratch(int len)
    {
        if (_weightedScratch.Length < len)
        {
            _weightedScratch = new double[len];
        }
    }

    /// <summary>
    /// Rounding to 3 decimals stops tiny floating-point differences in a center from creating
    /// separate channels or peaks.
    /// </summary>
    private static double SnapCenterKey(double centerHz) => Math.Round(centerHz, 3);

    private static double LinearPowerFromDb(double db)
        => !double.IsFinite(db) ? double.NaN : Math.Pow(10.0, db / 10.0);

    /// <summary>
    /// NaN stays NaN, and a finite value gets the offset only when calibrated.
    /// </summary>
    private static double ApplyCalToDb(double dbFs, bool calibrated, double splOffsetDb)
        => double.IsFinite(dbFs)
            ? calibrated
                ? LiveSplDisplayHelper.ComputeSplFromMicDbfs(dbFs, splOffsetDb)
                : dbFs
            : double.NaN;

    /// <summary>
    /// One instance per band center, holding that band's time-weighted mean square and its Leq
    /// accumulator.
    /// </summary>
    private sealed class BandChannelState
    {
        public TimeWeightingService Time { get; } = new();
        public LeqAccumulator Leq { get; private set; } = new(1.0);

        public void Reset()
        {
            Time.Reset();
            Leq.Reset();
        }

        public void ConfigureForMode(BandSplMeasureMode mode)
        {
            if (BandSplMeasureModePolicy.IsSlow(mode))
            {
                Time.ConfigureSlow();
            }
            else
            {
                Time.ConfigureFast();
            }

            var window = BandSplMeasureModePolicy.ResolveLeqWindowSeconds(mode);
            // The Leq accumulator is replaced only when its window differs by more than 0.01 s, so
            // reconfiguring for the same window keeps its running average. A replacement starts
            // empty.
            if (Math.Abs(Leq.WindowSeconds - window) > 0.01)
            {
                Leq = new LeqAccumulator(window);
            }
        }
    }
}
