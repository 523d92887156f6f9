/*
 * Turns FFT frames into a per-band level dashboard. IngestFftFrame drops frames while paused and
 * copies the selected band centers under _gate. It has BandSplMeasurementService integrate and
 * build a display frame, limits UI updates to one per 70 ms, and sends ApplyFrame to the
 * dispatcher thread when called from another thread. The selected centers list is the shared
 * state: presets, the band picker and saved settings replace it, and each replacement rebuilds the
 * tiles and preset options and calls the host's persist callback. Call Configure before
 * InitializeFromSettings so the callbacks that run at the end of initialization reach the host.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MineLix.Models;
using MineLix.Services.Spl;
using MineLix.Services.Ui;

namespace MineLix.ViewModels;

public sealed partial class BandSplDashboardViewModel : ObservableObject
{
    /// <summary>
    /// Owns the mode, the thresholds, the peak-hold flag and the per-band peaks. This view model
    /// pushes settings into it and reads back the frames it builds.
    /// </summary>
    private readonly BandSplMeasurementService _measurement = new();
    /// <summary>
    /// Starts with the Sub preset's centers, so a frame that arrives before InitializeFromSettings
    /// still has bands. The constructor copies the preset's sequence, so later Clear and AddRange
    /// calls leave the preset itself untouched.
    /// </summary>
    private readonly List<double> _selectedCentersHz = new(BandSplLayoutPolicy.GetPreset(BandSplPresetKind.Sub).CenterHz);
    /// <summary>
    /// Lock held around copies and replacements of _selectedCentersHz, because IngestFftFrame can
    /// run off the UI thread, as its dispatcher check shows.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Last positive sample rate received. A frame with a zero or negative rate keeps this value.
    /// </summary>
    private double _sampleRateHz = 48000;
    /// <summary>
    /// Last width passed to OnViewportWidthChanged. It is reused whenever the tile count changes,
    /// to recompute ColumnCount.
    /// </summary>
    private double _viewportWidth = 1200;
    /// <summary>
    /// Environment.TickCount64 value of the last frame published to the UI. Zero means nothing has
    /// been published yet, which lets the first frame bypass the throttle.
    /// </summary>
    private long _lastUiPublishTicks;
    /// <summary>
    /// Plain field read by IngestFftFrame and mirrored into the bindable IsPaused by TogglePause.
    /// </summary>
    private bool _paused;
    /// <summary>
    /// Host callbacks set by Configure. Each one is null-checked when invoked, so skipping
    /// Configure only silences them.
    /// </summary>
    private Action? _requestPersist;
    private Action? _requestClose;
    private Action? _requestEnsureMicMonitor;

    /// <summary>
    /// Kept in the same order as the centers in the frames. ApplyFrame and EnsureTileCount pair
    /// tiles with readings by index.
    /// </summary>
    public ObservableCollection<BandSplTileViewModel> VisibleTiles { get; } = new();
    public ObservableCollection<BandSplPresetOption> PresetOptions { get; } = new();
    public ObservableCollection<BandSplPickerGroupViewModel> PickerGroups { get; } = new();
    public ObservableCollection<BandSplMeasureModeOption> MeasureModeOptions { get; } = new();

    /// <summary>
    /// The toolkit generates a public property for each [ObservableProperty] field, such as Title,
    /// that raises change notifications when it is set.
    /// </summary>
    [ObservableProperty] private string _title = string.Empty;
    [ObservableProperty] private string _micStatusText = string.Empty;
    [ObservableProperty] private string _modeText = string.Empty;
    [ObservableProperty] private string _resolutionText = string.Empty;
    [ObservableProperty] private string _totalSplLabel = string.Empty;
    /// <summary>
    /// The em dash is shown until the first frame sets a value.
    /// </summary>
    [ObservableProperty] private string _totalSplValueText = "—";
    [ObservableProperty] private string _totalPeakText = string.Empty;
    [ObservableProperty] private string _unitHintText = string.Empty;
    [ObservableProperty] private string _measureModeLabel = string.Empty;
    [ObservableProperty] private bool _isCalibrated;
    /// <summary>
    /// This default is overwritten by InitializeFromSettings.
    /// </summary>
    [ObservableProperty] private bool _peakHoldEnabled = true;
    [ObservableProperty] private bool _isPaused;
    [ObservableProperty] private bool _isPickerOpen;
    [ObservableProperty] private bool _isDetailOpen;
    [ObservableProperty] private BandSplTileViewModel? _selectedTile;
    [ObservableProperty] private BandSplPresetKind _activePreset = BandSplPresetKind.Sub;
    [ObservableProperty] private BandSplMeasureModeOption? _selectedMeasureMode;
    [ObservableProperty] private string _pauseButtonText = string.Empty;
    /// <summary>
    /// Only a starting value. BandSplLayoutPolicy.ResolveColumnCount replaces it whenever the tiles
    /// or the width change.
    /// </summary>
    [ObservableProperty] private int _columnCount = 4;
    [ObservableProperty] private string _selectedModeTooltip = string.Empty;
    [ObservableProperty] private string _weightingLineText = string.Empty;
    [ObservableProperty] private string _timeLineText = string.Empty;
    [ObservableProperty] private string _liveMicHintText = string.Empty;
    [ObservableProperty] private string _presetBarLabel = string.Empty;
    [ObservableProperty] private string _unitLineText = string.Empty;

    /// <summary>
    /// These label properties have no backing field. RefreshLocalizedChrome raises PropertyChanged
    /// for each one so that bindings read them again.
    /// </summary>
    public string BackButtonText => MineLix.Services.Ui.Loc.T("BandSpl_Back");
    public string SelectBandsButtonText => MineLix.Services.Ui.Loc.T("BandSpl_SelectBands");
    public string PeakHoldButtonText => MineLix.Services.Ui.Loc.T("BandSpl_PeakHold");
    public string ResetPeaksButtonText => MineLix.Services.Ui.Loc.T("BandSpl_ResetPeaks");
    public string SettingsButtonText => MineLix.Services.Ui.Loc.T("BandSpl_Settings");
    public string DetailTitleText => MineLix.Services.Ui.Loc.T("BandSpl_BandDetails");
    public string CloseDetailButtonText => MineLix.Services.Ui.Loc.T("BandSpl_CloseDetail");
    public string ResetBandPeakButtonText => MineLix.Services.Ui.Loc.T("BandSpl_ResetBandPeak");
    public string ApplyPickerText => MineLix.Services.Ui.Loc.T("BandSpl_Apply");
    public string CancelPickerText => MineLix.Services.Ui.Loc.T("BandSpl_Cancel");
    public string SelectAllText => MineLix.Services.Ui.Loc.T("BandSpl_SelectAll");
    public string ClearSelectionText => MineLix.Services.Ui.Loc.T("BandSpl_ClearSelection");
    public string SelectSubText => MineLix.Services.Ui.Loc.T("BandSpl_SelectSub");
    public string SelectFullText => MineLix.Services.Ui.Loc.T("BandSpl_SelectFull");
    public string ThresholdHintText => MineLix.Services.Ui.Loc.T("BandSpl_DisplayThresholdHint");

    /// <summary>
    /// Only stores the callbacks and invokes none of them.
    /// </summary>
    public void Configure(Action? requestPersist, Action? requestClose, Action? requestEnsureMicMonitor)
    {
        _requestPersist = requestPersist;
        _requestClose = requestClose;
        _requestEnsureMicMonitor = requestEnsureMicMonitor;
    }

    /// <summary>
    /// Pushes thresholds, peak hold and mode into the measurement service first, then resolves the
    /// band list, then rebuilds every collection and label.
    /// </summary>
    public void InitializeFromSettings(
        IReadOnlyList<double>? selectedCentersHz,
        string? presetName,
        bool peakHoldEnabled,
        double warnThresholdDb,
        double dangerThresholdDb,
        string? measureModeName = null)
    {
        _measurement.PeakHoldEnabled = peakHoldEnabled;
        PeakHoldEnabled = peakHoldEnabled;
        _measurement.WarnThresholdDb = warnThresholdDb;
        _measurement.DangerThresholdDb = dangerThresholdDb;

        // The mode name is parsed case-insensitively. An empty or unparseable name falls back to
        // SplFast.
        if (!string.IsNullOrWhiteSpace(measureModeName)
            && Enum.TryParse(measureModeName, ignoreCase: true, out BandSplMeasureMode parsedMode))
            _measurement.Mode = parsedMode;
        else
            _measurement.Mode = BandSplMeasureMode.SplFast;

        // Order of precedence: an explicit centers list, then a named preset other than Custom,
        // then Sub. For example, [63, NaN, 63, -5] becomes [63].
        _selectedCentersHz.Clear();
        if (selectedCentersHz is { Count: > 0 })
        {
            _selectedCentersHz.AddRange(
                selectedCentersHz.Where(c => double.IsFinite(c) && c > 0).Distinct());
        }
        else if (BandSplLayoutPolicy.TryParsePresetName(presetName, out BandSplPresetKind preset)
                 && preset != BandSplPresetKind.Custom)
        {
            _selectedCentersHz.AddRange(BandSplLayoutPolicy.GetPreset(preset).CenterHz);
            ActivePreset = preset;
        }
        else
        {
            _selectedCentersHz.AddRange(BandSplLayoutPolicy.GetPreset(BandSplPresetKind.Sub).CenterHz);
            ActivePreset = BandSplPresetKind.Sub;
        }

        // Catches an explicit list in which every value was filtered out as non-finite or
        // non-positive.
        if (_selectedCentersHz.Count == 0)
            _selectedCentersHz.AddRange(BandSplLayoutPolicy.GetPreset(BandSplPresetKind.Sub).CenterHz);

        // Re-derives the preset from the final centers, overwriting the values set above. A saved
        // preset name therefore only decides which centers are loaded.
        ActivePreset = BandSplLayoutPolicy.InferPresetKind(_selectedCentersHz);
        RebuildMeasureModeOptions();
        RebuildPresetOptions();
        RebuildVisibleTiles();
        RefreshLocalizedChrome();
        // Called last, so the host sees the final bands and mode.
        _requestEnsureMicMonitor?.Invoke();
    }

    /// <summary>
    /// Snapshot for saving. The preset and mode are written as enum names, which
    /// InitializeFromSettings parses back. The centers are copied under _gate.
    /// </summary>
    public (double[] SelectedCentersHz, string PresetName, bool PeakHold, double WarnDb, double DangerDb, string MeasureModeName) CaptureSettings()
    {
        lock (_gate)
        {
            return (
                _selectedCentersHz.ToArray(),
                ActivePreset.ToString(),
                PeakHoldEnabled,
                _measurement.WarnThresholdDb,
                _measurement.DangerThresholdDb,
                _measurement.Mode.ToString());
        }
    }

    /// <summary>
    /// Reassigns every label-style property and rebuilds the option lists, because the option
    /// objects keep the display text they were constructed with.
    /// </summary>
    public void RefreshLocalizedChrome()
    {
        Title = MineLix.Services.Ui.Loc.T("BandSpl_Title");
        ModeText = MineLix.Services.Ui.Loc.T("BandSpl_ModeLive");
        ResolutionText = MineLix.Services.Ui.Loc.T("BandSpl_ResolutionThirdOct");
        TotalSplLabel = MineLix.Services.Ui.Loc.T("");
        MeasureModeLabel = MineLix.Services.Ui.Loc.T("BandSpl_MeasureMode");
        UnitHintText = ResolveUnitHint(_measurement.Mode, IsCalibrated);
        // Digital-peak modes show the FS-peak text whatever the calibration. Other modes show
        // calibrated or not calibrated.
        MicStatusText = IsCalibrated || BandSplMeasureModePolicy.IsDigitalPeak(_measurement.Mode)
            ? (BandSplMeasureModePolicy.IsDigitalPeak(_measurement.Mode)
                ? MineLix.Services.Ui.Loc.T("BandSpl_Unit_FsPeak")
                : MineLix.Services.Ui.Loc.T("BandSpl_Calibrated"))
            : MineLix.Services.Ui.Loc.T("BandSpl_NotCalibrated");
        PauseButtonText = IsPaused
            ? MineLix.Services.Ui.Loc.T("BandSpl_Resume")
            : MineLix.Services.Ui.Loc.T("BandSpl_Pause");
        RebuildMeasureModeOptions();
        RebuildPresetOptions();
        SelectedModeTooltip = MineLix.Services.Ui.Loc.T(
            BandSplMeasureModePolicy.TooltipKey(_measurement.Mode));
        RefreshModeSummaryChrome();
        OnPropertyChanged(nameof(BackButtonText));
        OnPropertyChanged(nameof(SelectBandsButtonText));
        OnPropertyChanged(nameof(PeakHoldButtonText));
        OnPropertyChanged(nameof(ResetPeaksButtonText));
        OnPropertyChanged(nameof(SettingsButtonText));
        OnPropertyChanged(nameof(DetailTitleText));
        OnPropertyChanged(nameof(CloseDetailButtonText));
        OnPropertyChanged(nameof(ResetBandPeakButtonText));
        OnPropertyChanged(nameof(ApplyPickerText));
        OnPropertyChanged(nameof(CancelPickerText));
        OnPropertyChanged(nameof(SelectAllText));
        OnPropertyChanged(nameof(ClearSelectionText));
        OnPropertyChanged(nameof(SelectSubText));
        OnPropertyChanged(nameof(SelectFullText));
        OnPropertyChanged(nameof(ThresholdHintText));

        // Each tile refreshes its own texts for the current mode.
        foreach (var tile in VisibleTiles)
            tile.RefreshLocalized(_measurement.Mode);
    }

    /// <summary>
    /// Builds three summary lines from the current mode: the weighting letter, the time behaviour
    /// and the unit.
    /// </summary>
    private void RefreshModeSummaryChrome()
    {
        var mode = _measurement.Mode;
        var weighting = BandSplMeasureModePolicy.ResolveWeighting(mode);
        // Any weighting other than A or C is labelled Z.
        var weightingLabel = weighting switch
        {
            MineLix.Services.Measurement.AcousticWeightingKind.A => "A",
            MineLix.Services.Measurement.AcousticWeightingKind.C => "C",
            _ => "Z"
        };
        WeightingLineText = string.Format(
            MineLix.Services.Ui.Loc.T("BandSpl_WeightingLine"),
            weightingLabel);

        // Tested in order: fast, slow, Leq, exposure, peak. The first match wins, and a mode
        // matching none shows a dash.
        var timeLabel = BandSplMeasureModePolicy.IsFast(mode)
            ? MineLix.Services.Ui.Loc.T("BandSpl_Time_Fast")
            : BandSplMeasureModePolicy.IsSlow(mode)
                ? MineLix.Services.Ui.Loc.T("BandSpl_Time_Slow")
                : BandSplMeasureModePolicy.IsLeq(mode)
                    ? (BandSplMeasureModePolicy.ResolveLeqWindowSeconds(mode) >= 9.5
                        ? MineLix.Services.Ui.Loc.T("BandSpl_Time_Leq10")
                        : MineLix.Services.Ui.Loc.T("BandSpl_Time_Leq1"))
                    : BandSplMeasureModePolicy.IsExposure(mode)
                        ? MineLix.Services.Ui.Loc.T("BandSpl_Time_Dose")
                        : BandSplMeasureModePolicy.IsDigitalPeak(mode) || mode == BandSplMeasureMode.PeakC
                            ? MineLix.Services.Ui.Loc.T("BandSpl_Time_Peak")
                            : "—";
        TimeLineText = string.Format(MineLix.Services.Ui.Loc.T("BandSpl_TimeLine"), timeLabel);
        UnitLineText = string.Format(
            MineLix.Services.Ui.Loc.T("BandSpl_UnitLine"),
            ResolveUnitHint(mode, IsCalibrated));
        LiveMicHintText = MineLix.Services.Ui.Loc.T("BandSpl_LiveMicHint");
        PresetBarLabel = MineLix.Services.Ui.Loc.T("BandSpl_PresetLabel");
    }

    /// <summary>
    /// Recreates one option per entry in AllModes and reselects the one whose mode equals the
    /// service's current mode.
    /// </summary>
    private void RebuildMeasureModeOptions()
    {
        var current = _measurement.Mode;
        MeasureModeOptions.Clear();
        BandSplMeasureModeOption? match = null;
        foreach (var mode in BandSplMeasureModePolicy.AllModes)
        {
            var option = new BandSplMeasureModeOption(
                mode,
                MineLix.Services.Ui.Loc.T(BandSplMeasureModePolicy.LocalizationKey(mode)),
                MineLix.Services.Ui.Loc.T(BandSplMeasureModePolicy.TooltipKey(mode)));
            MeasureModeOptions.Add(option);
            if (mode == current)
                match = option;
        }

        // Setting this runs OnSelectedMeasureModeChanged. A matching option carries the same mode,
        // so the handler returns early and nothing is saved. If no option matches, the first
        // option's mode is applied to the service and saved. An empty AllModes yields null, which
        // the handler ignores.
        SelectedMeasureMode = match ?? MeasureModeOptions.FirstOrDefault();
    }

    /// <summary>
    /// Priority: digital peak, then exposure, then a mode that needs mic calibration while
    /// uncalibrated, which gets the uncalibrated-dBFS hint instead of its own unit, then the mode's
    /// unit suffix.
    /// </summary>
    private static string ResolveUnitHint(BandSplMeasureMode mode, bool calibrated)
    {
        if (BandSplMeasureModePolicy.IsDigitalPeak(mode))
            return MineLix.Services.Ui.Loc.T("BandSpl_Unit_FsPeak");
        if (BandSplMeasureModePolicy.IsExposure(mode))
            return MineLix.Services.Ui.Loc.T("BandSpl_Unit_Dose");
        if (!calibrated && BandSplMeasureModePolicy.RequiresMicCalibration(mode))
            return MineLix.Services.Ui.Loc.T("BandSpl_UnitDbFsUncalibrated");
        return MineLix.Services.Ui.Loc.T(BandSplMeasureModePolicy.UnitSuffixKey(mode));
    }

    /// <summary>
    /// Pipeline: pause check, snapshot of the centers, band integration, frame build, throttle,
    /// then a direct or dispatched ApplyFrame.
    /// </summary>
    public void IngestFftFrame(
        IReadOnlyList<double> fftFreqHz,
        IReadOnlyList<double> fftDb,
        double sampleRateHz,
        double broadbandMicRmsDbfs,
        double broadbandPeakDbfs,
        bool micCalibrated,
        double splOffsetDb,
        bool micTrusted)
    {
        // Paused frames are dropped before integration, so the measurement service receives no
        // audio while paused.
        if (_paused)
            return;

        // Integration works on this copy, so a preset change on the UI thread cannot alter the
        // list mid-frame.
        double[] centers;
        lock (_gate)
            centers = _selectedCentersHz.ToArray();

        _sampleRateHz = sampleRateHz > 0 ? sampleRateHz : _sampleRateHz;
        // When integration fails, the frame is dropped and the UI keeps its previous values.
        if (!_measurement.TryIntegrateBands(
                fftFreqHz,
                fftDb,
                centers,
                _sampleRateHz,
                broadbandMicRmsDbfs,
                out var rawMagDb,
                out var aWeightedDb,
                out var fftAggBandPassDb,
                out _))
        {
            return;
        }

        // Built before the throttle check, so every frame that is not paused and integrates
        // successfully reaches BuildDisplayFrame even when it is not published.
        var frame = _measurement.BuildDisplayFrame(
            rawMagDb,
            aWeightedDb,
            fftAggBandPassDb,
            broadbandMicRmsDbfs,
            broadbandPeakDbfs,
            micCalibrated,
            splOffsetDb,
            micTrusted);

        // Publishes at most one frame per 70 ms. For example, after a publish at tick 1000, a
        // frame at 1050 is dropped and a frame at 1075 is published.
        var nowTicks = Environment.TickCount64;
        if (_lastUiPublishTicks > 0 && nowTicks - _lastUiPublishTicks < 70)
            return;
        _lastUiPublishTicks = nowTicks;

        // From a non-UI thread, ApplyFrame is queued at Background priority and this call returns.
        // When Application.Current is null, the comparison with false fails and ApplyFrame runs
        // directly on the calling thread.
        if (Application.Current?.Dispatcher.CheckAccess() == false)
        {
            Application.Current?.Dispatcher.BeginInvoke(
                DispatcherPriority.Background,
                () => ApplyFrame(frame));
            return;
        }

        ApplyFrame(frame);
    }

    /// <summary>
    /// Overload for callers without a broadband peak. It passes NaN as the peak.
    /// </summary>
    public void IngestFftFrame(
        IReadOnlyList<double> fftFreqHz,
        IReadOnlyList<double> fftDb,
        double sampleRateHz,
        double broadbandMicRmsDbfs,
        bool micCalibrated,
        double splOffsetDb,
        bool micTrusted)
    {
        IngestFftFrame(fftFreqHz, fftDb, sampleRateHz, broadbandMicRmsDbfs, double.NaN, micCalibrated, splOffsetDb, micTrusted);
    }

    /// <summary>
    /// Runs on the UI thread. It updates the calibration status, the totals and each tile, then
    /// re-points the detail selection.
    /// </summary>
    private void ApplyFrame(BandSplFrame frame)
    {
        IsCalibrated = frame.IsCalibrated;
        var requiresMic = BandSplMeasureModePolicy.RequiresMicCalibration(frame.Mode);
        // Modes that do not need mic calibration always show the FS-peak text.
        MicStatusText = !requiresMic
            ? MineLix.Services.Ui.Loc.T("BandSpl_Unit_FsPeak")
            : frame.IsCalibrated
                ? MineLix.Services.Ui.Loc.T("BandSpl_Calibrated")
                : MineLix.Services.Ui.Loc.T("BandSpl_NotCalibrated");
        UnitHintText = ResolveUnitHint(frame.Mode, frame.IsCalibrated);
        UnitLineText = string.Format(
            MineLix.Services.Ui.Loc.T("BandSpl_UnitLine"),
            UnitHintText);

        var modeSpl = frame.TotalSplDb;
        var modePeak = frame.TotalPeakSplDb;

        // Exposure modes show the value with one decimal, or a dash when it is not finite, and
        // replace the peak line with the dose unit text.
        if (BandSplMeasureModePolicy.IsExposure(frame.Mode))
        {
            TotalSplValueText = double.IsFinite(modeSpl) ? $"{modeSpl:0.0}" : "—";
            TotalPeakText = MineLix.Services.Ui.Loc.T("BandSpl_Unit_Dose");
        }
        else
        {
            // The flag is true when calibrated or when the mode needs no mic. A non-finite level
            // then reads as no signal rather than as not calibrated.
            TotalSplValueText = FormatPrimary(modeSpl, frame.IsCalibrated || !requiresMic);
            TotalPeakText = string.Format(
                MineLix.Services.Ui.Loc.T("BandSpl_PeakLine"),
                FormatPrimary(modePeak, frame.IsCalibrated || !requiresMic));
        }

        // Aligns the count and centers of the tiles with the frame first, so the index pairing
        // below matches readings to the right bands.
        EnsureTileCount(frame.Tiles);
        for (var i = 0; i < frame.Tiles.Count && i < VisibleTiles.Count; i++)
            VisibleTiles[i].ApplyReading(frame.Tiles[i], frame.IsCalibrated, frame.Mode);

        // Points SelectedTile at the tile whose center is within 0.05 Hz of it, so the detail view
        // follows a tile that EnsureTileCount replaced. With no match, the old object stays
        // selected.
        if (SelectedTile is not null)
        {
            var match = VisibleTiles.FirstOrDefault(t => Math.Abs(t.CenterHz - SelectedTile.CenterHz) < 0.05);
            if (match is not null)
                SelectedTile = match;
        }
    }

    public void OnViewportWidthChanged(double width)
    {
        _viewportWidth = width;
        // Uses the current tile count, so a width change alone can change the number of columns.
        ColumnCount = BandSplLayoutPolicy.ResolveColumnCount(width, VisibleTiles.Count);
    }

    /// <summary>
    /// Trims surplus tiles from the end, appends missing ones, and replaces any tile whose center
    /// differs from the reading at its index by more than 0.05 Hz. For example, tiles [31.5, 63]
    /// with a frame [31.5, 63, 125] gain a 125 tile.
    /// </summary>
    private void EnsureTileCount(IReadOnlyList<BandSplTileReading> tiles)
    {
        while (VisibleTiles.Count > tiles.Count)
            VisibleTiles.RemoveAt(VisibleTiles.Count - 1);
        while (VisibleTiles.Count < tiles.Count)
        {
            var index = VisibleTiles.Count;
            var reading = tiles[index];
            var tile = new BandSplTileViewModel(reading.CenterHz);
            // Appended tiles get their reading here. Replaced tiles get theirs from ApplyFrame's
            // loop right after this call.
            tile.ApplyReading(reading, IsCalibrated, _measurement.Mode);
            VisibleTiles.Add(tile);
        }

        for (var i = 0; i < tiles.Count && i < VisibleTiles.Count; i++)
        {
            if (Math.Abs(VisibleTiles[i].CenterHz - tiles[i].CenterHz) > 0.05)
                VisibleTiles[i] = new BandSplTileViewModel(tiles[i].CenterHz);
        }

        ColumnCount = BandSplLayoutPolicy.ResolveColumnCount(_viewportWidth, VisibleTiles.Count);
    }

    /// <summary>
    /// Creates one placeholder tile per selected center, with NaN levels and NoSignal, so band
    /// names and edges show before any frame arrives.
    /// </summary>
    private void RebuildVisibleTiles()
    {
        VisibleTiles.Clear();
        foreach (var center in _selectedCentersHz)
        {
            var (lower, upper) = BandSplLayoutPolicy.ResolveEdges(center);
            var tile = new BandSplTileViewModel(center);
            tile.ApplyReading(
                new BandSplTileReading(
                    center,
                    BandSplLayoutPolicy.FormatBandName(center),
                    lower,
                    upper,
                    double.NaN,
                    double.NaN,
                    double.NaN,
                    double.NaN,
                    BandSplLevelKind.NoSignal),
                IsCalibrated,
                _measurement.Mode);
            VisibleTiles.Add(tile);
        }

        ColumnCount = BandSplLayoutPolicy.ResolveColumnCount(_viewportWidth, VisibleTiles.Count);
    }

    /// <summary>
    /// One option per preset, flagged active when its kind equals ActivePreset. Rebuilt whenever
    /// ActivePreset changes.
    /// </summary>
    private void RebuildPresetOptions()
    {
        PresetOptions.Clear();
        foreach (var preset in BandSplLayoutPolicy.Presets)
        {
            PresetOptions.Add(new BandSplPresetOption(
                preset.Kind,
                MineLix.Services.Ui.Loc.T(preset.LocalizationKey),
                preset.Kind == ActivePreset));
        }
    }

    /// <summary>
    /// Accepts a preset kind, a preset option or a preset name, case-insensitively. Any other
    /// parameter is ignored, and Custom opens the picker without changing the bands.
    /// </summary>
    [RelayCommand]
    private void SelectPreset(object? parameter)
    {
        BandSplPresetKind kind;
        if (parameter is BandSplPresetKind pk)
            kind = pk;
        else if (parameter is BandSplPresetOption option)
            kind = option.Kind;
        else if (parameter is string text && Enum.TryParse(text, ignoreCase: true, out BandSplPresetKind parsed))
            kind = parsed;
        else
            return;

        if (kind == BandSplPresetKind.Custom)
        {
            OpenPicker();
            return;
        }

        // Replacing the list under the lock means an ingest copy never sees it half filled.
        lock (_gate)
        {
            _selectedCentersHz.Clear();
            _selectedCentersHz.AddRange(BandSplLayoutPolicy.GetPreset(kind).CenterHz);
            ActivePreset = kind;
        }

        // Rebuilds the tiles before the options, then saves and asks the host to check the mic
        // monitor.
        RebuildVisibleTiles();
        RebuildPresetOptions();
        _requestPersist?.Invoke();
        _requestEnsureMicMonitor?.Invoke();
    }

    /// <summary>
    /// Groups are rebuilt from the current selection on each opening, so checkbox changes from a
    /// cancelled session are discarded.
    /// </summary>
    [RelayCommand]
    private void OpenPicker()
    {
        BuildPickerGroups();
        IsPickerOpen = true;
    }

    [RelayCommand]
    private void CancelPicker()
    {
        // Leaves the selection untouched. The next OpenPicker rebuilds the checkboxes from it.
        IsPickerOpen = false;
    }

    /// <summary>
    /// Collects checked centers from all groups, removes duplicates and sorts ascending. For
    /// example, checked 125, 63 and 63 become [63, 125].
    /// </summary>
    [RelayCommand]
    private void ApplyPicker()
    {
        var selected = PickerGroups
            .SelectMany(g => g.Bands)
            .Where(b => b.IsChecked)
            .Select(b => b.CenterHz)
            .Distinct()
            .OrderBy(c => c)
            .ToList();

        lock (_gate)
        {
            _selectedCentersHz.Clear();
            // Nothing checked falls back to the Sub preset rather than leaving the dashboard with
            // no bands.
            if (selected.Count == 0)
                _selectedCentersHz.AddRange(BandSplLayoutPolicy.GetPreset(BandSplPresetKind.Sub).CenterHz);
            else
                _selectedCentersHz.AddRange(selected);

            // The preset is inferred, so picking exactly a preset's bands marks that preset
            // active.
            ActivePreset = BandSplLayoutPolicy.InferPresetKind(_selectedCentersHz);
        }

        IsPickerOpen = false;
        RebuildVisibleTiles();
        RebuildPresetOptions();
        _requestPersist?.Invoke();
    }

    [RelayCommand]
    private void PickerSelectAll()
    {
        foreach (var band in PickerGroups.SelectMany(g => g.Bands))
            band.IsChecked = true;
    }

    [RelayCommand]
    private void PickerClearAll()
    {
        foreach (var band in PickerGroups.SelectMany(g => g.Bands))
            band.IsChecked = false;
    }

    [RelayCommand]
    private void PickerSelectSub()
    {
        // Checks a band when it is within 0.05 Hz of any Sub center and unchecks every other band.
        var subCenters = BandSplLayoutPolicy.GetPreset(BandSplPresetKind.Sub).CenterHz;
        foreach (var band in PickerGroups.SelectMany(g => g.Bands))
            band.IsChecked = subCenters.Any(c => Math.Abs(c - band.CenterHz) < 0.05);
    }

    /// <summary>
    /// In this code it has the same effect as PickerSelectAll.
    /// </summary>
    [RelayCommand]
    private void PickerSelectFull()
    {
        foreach (var band in PickerGroups.SelectMany(g => g.Bands))
            band.IsChecked = true;
    }

    /// <summary>
    /// Offers the centers of the Sub, Low, Mid and High presets, grouped. Apply reads only these
    /// checkboxes, so it keeps only centers that appear in one of those four presets.
    /// </summary>
    private void BuildPickerGroups()
    {
        PickerGroups.Clear();
        HashSet<double> selected;
        lock (_gate)
            selected = _selectedCentersHz.ToHashSet();

        void AddGroup(string key, IReadOnlyList<double> centers)
        {
            var group = new BandSplPickerGroupViewModel(MineLix.Services.Ui.Loc.T(key));
            foreach (var fc in centers)
            {
                group.Bands.Add(new BandSplPickerBandViewModel(
                    fc,
                    BandSplLayoutPolicy.FormatBandName(fc),
                    selected.Contains(fc) || selected.Any(s => Math.Abs(s - fc) < 0.05)));
            }

            PickerGroups.Add(group);
        }

        AddGroup("BandSpl_Preset_Sub", BandSplLayoutPolicy.GetPreset(BandSplPresetKind.Sub).CenterHz);
        AddGroup("BandSpl_Preset_Low", BandSplLayoutPolicy.GetPreset(BandSplPresetKind.Low).CenterHz);
        AddGroup("BandSpl_Preset_Mid", BandSplLayoutPolicy.GetPreset(BandSplPresetKind.Mid).CenterHz);
        AddGroup("BandSpl_Preset_High", BandSplLayoutPolicy.GetPreset(BandSplPresetKind.High).CenterHz);
    }

    /// <summary>
    /// Switching peak hold off also clears all peaks in the service. Switching it on leaves
    /// existing peaks as they are. Either way the new state is saved.
    /// </summary>
    [RelayCommand]
    private void TogglePeakHold()
    {
        PeakHoldEnabled = !PeakHoldEnabled;
        _measurement.PeakHoldEnabled = PeakHoldEnabled;
        if (!PeakHoldEnabled)
            _measurement.ResetAllPeaks();
        _requestPersist?.Invoke();
    }

    /// <summary>
    /// Clears the peaks in the service and on every tile. The total peak line shows a dash until
    /// the next published frame replaces it.
    /// </summary>
    [RelayCommand]
    private void ResetAllPeaks()
    {
        _measurement.ResetAllPeaks();
        foreach (var tile in VisibleTiles)
            tile.ClearPeakDisplay();
        TotalPeakText = string.Format(
            MineLix.Services.Ui.Loc.T("BandSpl_PeakLine"),
            "—");
    }

    /// <summary>
    /// Only the local state and the button text change. Nothing is saved, and frames are dropped in
    /// IngestFftFrame while paused.
    /// </summary>
    [RelayCommand]
    private void TogglePause()
    {
        _paused = !_paused;
        IsPaused = _paused;
        PauseButtonText = IsPaused
            ? MineLix.Services.Ui.Loc.T("BandSpl_Resume")
            : MineLix.Services.Ui.Loc.T("BandSpl_Pause");
    }

    /// <summary>
    /// A null tile is ignored, so the detail panel opens only with a selection.
    /// </summary>
    [RelayCommand]
    private void OpenTileDetail(BandSplTileViewModel? tile)
    {
        if (tile is null)
            return;
        SelectedTile = tile;
        IsDetailOpen = true;
    }

    /// <summary>
    /// Clearing SelectedTile also stops ApplyFrame from re-matching it on each frame.
    /// </summary>
    [RelayCommand]
    private void CloseDetail()
    {
        IsDetailOpen = false;
        SelectedTile = null;
    }

    /// <summary>
    /// Resets the peak of one band by its center in the service, and clears that tile's peak
    /// display.
    /// </summary>
    [RelayCommand]
    private void ResetSelectedBandPeak()
    {
        if (SelectedTile is null)
            return;
        _measurement.ResetPeak(SelectedTile.CenterHz);
        SelectedTile.ClearPeakDisplay();
    }

    [RelayCommand]
    private void Close()
    {
        // Closing is left to the host through the Configure callback. Nothing happens if none was
        // given.
        _requestClose?.Invoke();
    }

    /// <summary>
    /// Returns early on null or an unchanged mode, so rebuilding the options never saves anything
    /// by itself. Tiles and the mic status text pick up the new mode only on the next frame or
    /// label refresh.
    /// </summary>
    partial void OnSelectedMeasureModeChanged(BandSplMeasureModeOption? value)
    {
        if (value is null)
            return;
        if (_measurement.Mode == value.Mode)
            return;

        _measurement.Mode = value.Mode;
        SelectedModeTooltip = MineLix.Services.Ui.Loc.T(
            BandSplMeasureModePolicy.TooltipKey(value.Mode));
        UnitHintText = ResolveUnitHint(value.Mode, IsCalibrated);
        RefreshModeSummaryChrome();
        _requestPersist?.Invoke();
        _requestEnsureMicMonitor?.Invoke();
    }

    /// <summary>
    /// A non-finite value shows no signal when the flag is set and not calibrated otherwise. A
    /// finite value is rounded to one decimal in the current culture, for example 72.349 becomes
    /// 72.3.
    /// </summary>
    private static string FormatPrimary(double value, bool calibrated)
    {
        if (!double.IsFinite(value))
        {
            return calibrated
                ? MineLix.Services.Ui.Loc.T("BandSpl_NoSignal")
                : MineLix.Services.Ui.Loc.T("BandSpl_NotCalibrated");
        }

        return value.ToString("0.0");
    }
}
