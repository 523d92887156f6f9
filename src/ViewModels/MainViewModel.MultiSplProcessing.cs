/*
 * Runs the multi-channel SPL monitors and their per-microphone RTA overlay traces inside the main
 * view model. Each interleaved audio block goes first to `_multiSpl` and, if any RTA processor is
 * running, to `_multiRta`. A UI refresh is then throttled and marshalled to the dispatcher, where
 * it rebuilds the monitor cards and redraws the overlay series. Monitor definitions go into user
 * settings from `_multiSpl` with trace colours taken from `_multiRta`, and are restored by
 * rebuilding both services, the plot series and the cards. The file also exposes the noise TF
 * auto-complete state as bindable properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using MineLix.Services.Diagnostics;
using MineLix.Models;
using MineLix.Services.Analysis;
using MineLix.Services.Audio;
using MineLix.Services.Spl;
using MineLix.Services.Ui;
using OxyPlot;
using OxyPlot.Series;

namespace MineLix.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
{
    /// <summary>
    /// Free channel slots are the device channel limit minus the monitors already added, clamped at
    /// zero. For example, a limit of 8 with 3 monitors gives 5, and a limit of 4 with 6 monitors
    /// gives 0.
    /// </summary>
    private int ResolveMultiSplAvailableCount()
    {
        var maxCh = ResolveMultiSplMaxChannels();
        // An unknown or zero channel limit reports no free inputs at all.
        if (maxCh <= 0)
        {
            return 0;
        }

        return Math.Max(0, maxCh - _multiSpl.Count);
    }

    /// <summary>
    /// The FFT size falls back in three steps: the analyzer size if it is at least 64, else the
    /// selected profile's size if it is at least 64, else MinCableCaptureInterleavedSamples. For
    /// example, an analyzer size of 0 with a profile of 8192 yields 8192.
    /// </summary>
    private int ResolveMultiMicRtaFftSize()
    {
        if (_fftAnalyzerSize >= 64)
        {
            return _fftAnalyzerSize;
        }

        var profileSpec = RtaAnalysisProfileHelper.GetSpec(SelectedRtaAnalysisProfile);
        return profileSpec.FftSize >= 64
            ? profileSpec.FftSize
            : MinCableCaptureInterleavedSamples;
    }

    private void EnsureMultiSplCaptureActive()
    {
        // The SPL consumer is registered before the reuse check, so it is recorded even when
        // another activity already owns the capture.
        AddMicCaptureConsumer(Models.Audio.MicCaptureConsumer.Spl, "multi_channel_rta");
        // If any measurement, noise TF, input monitor or run gate already drives the capture, that
        // stream is reused and only logged.
        if (_audioEngine.IsCapturing || IsMeasuring || IsNoiseTfRunning || IsNoiseTfPipelineActive()
            || _inputMonitorActive || IsMeasureRunGateBusy)
        {
            Services.Diagnostics.DiagnosticLog.LiveRta(
                "[MultiRTA] reuse_existing_capture capturing=" + _audioEngine.IsCapturing
                + " measuring=" + IsMeasuring + " noiseTf=" + IsNoiseTfRunning
                + " monitor=" + _inputMonitorActive);
            return;
        }

        // Otherwise capture is requested by raising LiveRtaMonitorRequested. This only happens
        // when a mic is selected and operator sweep mode is off, and capture is not started here
        // directly.
        if (!LiveRtaMonitorRequested && SelectedMic is not null && !IsOperatorSweepMode())
        {
            LiveRtaMonitorRequested = true;
        }
    }

    private void EnsureMultiMicRtaSeries(Guid id, string name, OxyColor color)
    {
        // Without an analysis plot there is nothing to attach a series to.
        if (AnalysisPlot is not { } plot)
        {
            return;
        }

        MultiMicRtaOverlayHelper.EnsureSeries(plot, id, name, color, _multiMicRtaDisplayMode);
    }

    private void SyncMultiMicRtaSeriesVisibility()
    {
        if (AnalysisPlot is not { } plot)
        {
            return;
        }

        // EnsureSeries creates any series that is missing, so after this loop every RTA processor
        // has a series whose visibility matches its flag.
        foreach (var proc in _multiRta.SnapshotProcessors())
        {
            var series = MultiMicRtaOverlayHelper.EnsureSeries(
                plot,
                proc.Id,
                proc.DisplayName,
                proc.TraceColor,
                _multiMicRtaDisplayMode);
            series.IsVisible = proc.IsRtaTraceVisible;
        }
    }

    private void ProcessMultiSplFromInterleaved(
        ReadOnlySpan<float> interleaved,
        int channels,
        double sampleRateHz)
    {
        // With no SPL monitors the block is ignored entirely, including the RTA processing and the
        // UI refresh.
        if (_multiSpl.Count == 0)
        {
            return;
        }

        // Calibration is reapplied on every block, so a changed offset or toggle affects the very
        // next block.
        _multiSpl.ApplyCalibration(SplOffsetDb, MicSplCalibrationEnabled);
        _multiSpl.ProcessInterleaved(interleaved, channels, sampleRateHz);

        if (_multiRta.RunningCount > 0)
        {
            // The FFT size is resolved per block, so a change to the analyzer or profile takes
            // effect without restarting.
            _multiRta.ProcessInterleaved(
                interleaved,
                channels,
                sampleRateHz,
                ResolveMultiMicRtaFftSize(),
                SelectedRtaDisplayResolution,
                SelectedLiveRtaSpectrumAverage);
        }

        var tick = Environment.TickCount64;
        // UI refreshes are limited to one per 70 ms. With the last refresh at tick 1000, a block
        // at 1050 is skipped and one at 1075 passes. A stored value of 0 means no refresh has
        // happened yet.
        if (_lastMultiSplUiTicks > 0 && tick - _lastMultiSplUiTicks < 70)
        {
            return;
        }

        // The timestamp is advanced before the pending check, so a block turned away by the
        // pending flag still restarts the 70 ms window.
        _lastMultiSplUiTicks = tick;
        // The pending flag goes from 0 to 1 atomically, so at most one refresh is queued at a
        // time. Every path below resets it to 0.
        if (Interlocked.CompareExchange(ref _multiSplUiRefreshPending, 1, 0) != 0)
        {
            return;
        }

        var app = Application.Current;
        if (app is null)
        {
            // With no application there is no dispatcher, so the flag is released and nothing is
            // queued.
            Interlocked.Exchange(ref _multiSplUiRefreshPending, 0);
            return;
        }

        if (!app.Dispatcher.CheckAccess())
        {
            // Off the UI thread the refresh is queued at Background priority. The flag is cleared
            // before refreshing, so a later block can queue the next refresh while this one runs.
            app.Dispatcher.BeginInvoke(() =>
            {
                Interlocked.Exchange(ref _multiSplUiRefreshPending, 0);
                RefreshMultiSplUiAndRtaTraces();
            }, DispatcherPriority.Background);
            return;
        }

        Interlocked.Exchange(ref _multiSplUiRefreshPending, 0);
        RefreshMultiSplUiAndRtaTraces();
    }

    private void RefreshMultiSplUiAndRtaTraces()
    {
        // The cards are updated before the chart traces.
        RefreshMultiSplCardsFromService();
        ApplyMultiMicRtaTracesToChart();
    }

    private void ApplyMultiMicRtaTracesToChart()
    {
        if (AnalysisPlot is not { } plot)
        {
            return;
        }

        var procs = _multiRta.SnapshotProcessors();
        var splProcs = _multiSpl.SnapshotProcessors();

        // The array is sized for every processor, but only the first visibleCount entries are
        // filled. Each entry tells whether the matching SPL monitor is calibrated for display, and
        // a missing monitor counts as uncalibrated.
        var visibleForScale = new bool[procs.Count];
        var visibleCount = 0;
        for (var i = 0; i < procs.Count; i++)
        {
            if (!procs[i].IsRtaTraceVisible)
            {
                continue;
            }

            var sp = FindSplProcessor(splProcs, procs[i].Id);
            visibleForScale[visibleCount++] = sp?.IsCalibratedForDisplay(
                SplOffsetDb,
                MicSplCalibrationEnabled) ?? false;
        }

        var mode = MultiMicRtaDisplayPolicy.ResolveForActiveMonitors(
            ShouldOverlayMultiMicRtaAsRelative(),
            visibleForScale.AsSpan(0, visibleCount));
        // The resolved mode is stored so that series created elsewhere later use the same axis
        // mode.
        _multiMicRtaDisplayMode = mode;
        MultiMicRtaOverlayHelper.EnsureDisplayAxis(plot, mode);
        // The reference level stays NaN unless the mode is RelativeCommon. In that mode it comes
        // from the first visible processor with a spectrum available, taken over 200 to 4000 Hz.
        var refDb = double.NaN;
        if (mode == MultiMicRtaDisplayMode.RelativeCommon)
        {
            foreach (var proc in procs)
            {
                if (!proc.IsRtaTraceVisible)
                {
                    continue;
                }

                if (!proc.TryCopyLatestAbsoluteDbfsInto(
                        ref _multiMicRtaHzScratch,
                        ref _multiMicRtaDbScratch))
                {
                    continue;
                }

                refDb = MultiMicRtaDisplayPolicy.ComputeCommonReferenceDb(
                    _multiMicRtaHzScratch!,
                    _multiMicRtaDbScratch!,
                    200,
                    4000);
                break;
            }
        }

        // The first two displayed traces are cloned because the scratch buffers are overwritten on
        // the next loop iteration.
        double[]? firstHz = null
            ;
        double[]? firstDisplay = null;
        double[]? secondDisplay = null;
        var anyChartChange = false;

        for (var i = 0; i < procs.Count; i++)
        {
            var proc = procs[i];
            var series = MultiMicRtaOverlayHelper.EnsureSeries(
                plot,
                proc.Id,
                proc.DisplayName,
                proc.TraceColor,
                mode);

            if (!proc.IsRtaTraceVisible)
            {
                // A hidden trace only marks the chart as changed if it was visible before, so an
                // idle chart is not redrawn.
                if (series.IsVisible)
                {
                    series.IsVisible = false;
                    anyChartChange = true;
                }

                continue;
            }

            if (!proc.TryCopyLatestAbsoluteDbfsInto(
                    ref _multiMicRtaHzScratch,
                    ref _multiMicRtaDbScratch))
            {
                // With no new spectrum the previous points are kept and shown. This does not count
                // as a chart change.
                if (series.Points.Count > 0)
                {
                    series.IsVisible = true;
                }

                continue;
            }

            // The display buffer is reused across processors and only reallocated when the
            // spectrum length changes.
            if (_multiMicRtaDisplayScratch!.Length != _multiMicRtaDbScratch!.Length)
            {
                _multiMicRtaDisplayScratch = new double[_multiMicRtaDbScratch.Length];
            }

            var procSpl = FindSplProcessor(splProcs, proc.Id);
            // The calibration offset is NaN when no SPL monitor has this id. In RelativeCommon
            // mode a non-finite offset becomes 0, so conversion still yields a curve relative to
            // refDb.
            var postDsp = procSpl?.ResolveCalibrationOffsetDb(
                SplOffsetDb,
                MicSplCalibrationEnabled) ?? double.NaN;
            if (mode == MultiMicRtaDisplayMode.RelativeCommon && !double.IsFinite(postDsp))
            {
                postDsp = 0;
            }

            MultiMicRtaDisplayPolicy.ConvertAbsoluteDbfsToDisplay(
                _multiMicRtaDbScratch!,
                _multiMicRtaDisplayScratch,
                mode,
                postDsp,
                refDb);
            LiveRtaLinePlotHelper.UpdateSeriesInPlace(series, _multiMicRtaHzScratch!, _multiMicRtaDisplayScratch);
            // A series is shown only once it has points.
            series.IsVisible = series.Points.Count > 0;

            anyChartChange = true;

            if (firstDisplay is null)
            {
                firstDisplay = (double[])_multiMicRtaDisplayScratch.Clone();
                firstHz = (double[])_multiMicRtaHzScratch!.Clone();
            }
            else if (secondDisplay is null)
            {
                secondDisplay = (double[])_multiMicRtaDisplayScratch.Clone();
            }
        }

        // This runs only when at least two visible traces produced fresh data during this pass.
        if (firstDisplay is not null && secondDisplay is not null && firstHz is not null)
        {
            var diff = MultiMicRtaDisplayPolicy.MeanDifferenceDb(
                firstDisplay,
                secondDisplay,
                firstHz,
                AutoEqPreflightRampMs,
                10000);
            if (double.IsFinite(diff))
            {
                _ = Math.Abs(diff);
            }
        }

        if (anyChartChange)
        {
            // Passing false redraws without asking OxyPlot to reload series data, since the points
            // were already written in place.
            plot.InvalidatePlot(false);
        }
    }

    private bool ShouldOverlayMultiMicRtaAsRelative()
    {
        // Any noise TF activity or any live RTA monitoring state selects relative overlay.
        // Otherwise traces are drawn on the absolute scale.
        if (IsNoiseTfOperatorMode() || IsNoiseTfPipelineActive() || IsNoiseTfRunning)
        {
            return true;
        }

        if (IsLiveRtaSplPipelineActive() || IsSidebarLiveRtaMonitorActive() || LiveRtaMonitorRequested)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// A linear search by id returns null when no SPL monitor matches. Callers treat null as
    /// uncalibrated or as having no offset.
    /// </summary>
    private static SplMonitorProcessor? FindSplProcessor(
        IReadOnlyList<SplMonitorProcessor> procs,
        Guid id)
    {
        for (var i = 0; i < procs.Count; i++)
        {
            if (procs[i].Id == id)
            {
                return procs[i];
            }
        }

        return null;
    }

    private void RefreshMultiSplCardsFromService()
    {
        var maxCh = ResolveMultiSplMaxChannels();
        var procs = _multiSpl.SnapshotProcessors();
        // Existing card objects are kept by position and only the count is adjusted, so bindings
        // to the surviving cards stay intact.
        EnsureMultiSplCardCount(procs.Count);
        for (var i = 0; i < procs.Count && i < MultiSplMonitors.Count; i++)
        {
            var proc = procs[i];
            // When the channel limit is unknown every input is treated as valid. Otherwise the
            // index must lie in [0, maxCh). For example, with maxCh 2, index 2 is invalid and is
            // labelled as input 3 because the label adds 1.
            var inputValid = maxCh <= 0 || (proc.InputChannelIndex >= 0 && proc.InputChannelIndex < maxCh);
            var snap = proc.ToSnapshot(
                Loc.T(BandSplMeasureModePolicy.LocalizationKey(proc.Mode)),
                string.Format(Loc.T("MultiSpl_InputN"), proc.InputChannelIndex + 1),
                MicSplCalibrationEnabled,
                SplOffsetDb,
                inputValid);
            // A stored palette index is used when it is non-negative. Otherwise the index is
            // recovered from the stored ARGB value.
            var colorIndex = proc.TraceColorIndex >= 0
                ? proc.TraceColorIndex
                : MultiMicRtaTracePalette.ResolveIndex(-1, proc.TraceColorArgb);
            // The live RTA processor's colour wins over the palette colour. Without an RTA
            // processor, the RTA trace is reported as hidden.
            var traceColor = _multiRta.Find(proc.Id)?.TraceColor
                ?? MultiMicRtaTracePalette.ForIndex(colorIndex);
            var rtaVisible = _multiRta.Find(proc.Id)?.IsRtaTraceVisible ?? false;
            MultiSplMonitors[i].Apply(snap, traceColor, colorIndex, rtaVisible);
        }

        OnPropertyChanged(nameof(MultiSplAvailableInputsText));
    }

    /// <summary>
    /// Unlike the refresh above, this discards every card and creates new ones, then raises change
    /// notifications for all localized labels.
    /// </summary>
    private void RebuildMultiSplCards()
    {
        var procs = _multiSpl.SnapshotProcessors();
        MultiSplMonitors.Clear();
        var maxCh = ResolveMultiSplMaxChannels();
        foreach (var proc in procs)
        {
            var inputValid = maxCh <= 0 || (proc.InputChannelIndex >= 0 && proc.InputChannelIndex < maxCh);
            var snap = proc.ToSnapshot(
                Loc.T(BandSplMeasureModePolicy.LocalizationKey(proc.Mode)),
                string.Format(Loc.T("MultiSpl_InputN"), proc.InputChannelIndex + 1),
                MicSplCalibrationEnabled,
                SplOffsetDb,
                inputValid);
            var colorIndex = proc.TraceColorIndex >= 0
                ? proc.TraceColorIndex
                : MultiMicRtaTracePalette.ResolveIndex(-1, proc.TraceColorArgb);
            var traceColor = _multiRta.Find(proc.Id)?.TraceColor
                ?? MultiMicRtaTracePalette.ForIndex(colorIndex);
            var rtaVisible = _multiRta.Find(proc.Id)?.IsRtaTraceVisible ?? false;
            var card = new MultiSplMonitorCardViewModel();
            card.Apply(snap, traceColor, colorIndex, rtaVisible);
            MultiSplMonitors.Add(card);
        }

        OnPropertyChanged(nameof(MultiSplAvailableInputsText));
        OnPropertyChanged(nameof(MultiSplTitle));
        OnPropertyChanged(nameof(MultiSplAddButtonText));
        OnPropertyChanged(nameof(MultiSplStartAllText));
        OnPropertyChanged(nameof(MultiSplStopAllText));
        OnPropertyChanged(nameof(MultiSplMenuRename));
        OnPropertyChanged(nameof(MultiSplMenuChangeInput));
        OnPropertyChanged(nameof(MultiSplMenuChangeMode));
        OnPropertyChanged(nameof(MultiSplMenuSelectColor));
        OnPropertyChanged(nameof(MultiSplMenuRemove));
        OnPropertyChanged(nameof(MultiSplResetPeakTip));
    }

    private void EnsureMultiSplCardCount(int count)
    {
        // Cards are trimmed from the end and blank cards are appended. The following refresh fills
        // them in.
        while (MultiSplMonitors.Count > count)
        {
            MultiSplMonitors.RemoveAt(MultiSplMonitors.Count - 1);
        }

        while (MultiSplMonitors.Count < count)
        {
            MultiSplMonitors.Add(new MultiSplMonitorCardViewModel());
        }
    }

    private void PersistMultiSplSettings()
    {
        // No save is scheduled while settings persistence is suppressed, while the view model is
        // initializing, or while user settings are being applied.
        if (_suppressAppSettingsPersist || _mainViewModelInitializing || _applyingUserAppSettings)
        {
            return;
        }

        SchedulePersistUserAppSettings();
    }

    private void CaptureMultiSplToSettings(UserAppSettings settings)
    {
        var mic = SelectedMic?.DeviceId;
        // When no ASIO driver is selected, the mic display name is stored in its place.
        var asio = SelectedAsioDriverName ?? SelectedMic?.DisplayName;
        var defs = _multiSpl.CaptureDefinitions(mic, asio).ToList();
        foreach (var split in defs)
        {
            // A definition without a matching RTA processor keeps whatever colour the SPL monitor
            // reported.
            var proc = _multiRta.Find(split.Id);
            if (proc is null)
            {
                continue;
            }

            // The colour index is reconciled against the RTA processor's current colour, and its
            // ARGB value is stored as well.
            split.TraceColorIndex = MultiMicRtaTracePalette.ResolveIndex(
                split.TraceColorIndex,
                MultiMicRtaTracePalette.ToArgb(proc.TraceColor));
            split.TraceColorArgb = MultiMicRtaTracePalette.ToArgb(proc.TraceColor);
        }

        settings.MultiSplMonitors = defs;
    }

    private void ApplyMultiSplFromUserApp(UserAppSettings s)
    {
        // A missing or empty list leaves the current monitors unchanged, but the pending list is
        // still overwritten.
        _pendingMultiSplDefs = s.MultiSplMonitors?.ToList();
        if (_pendingMultiSplDefs is { Count: > 0 })
        {
            var maxCh = ResolveMultiSplMaxChannels();
            // When the device channel limit is unknown, the ASIO channel option count is used as
            // the cap.
            _multiSpl.ReplaceFromDefinitions(
                _pendingMultiSplDefs,
                maxCh > 0 ? maxCh : AsioChannelOptionCount);
            // The RTA processors are rebuilt from the SPL definitions, so both services share the
            // same ids.
            _multiRta.ClearAndReplace(_multiSpl.CaptureDefinitions(null, null));
            if (AnalysisPlot is { } plotRta)
            {
                // Old overlay series are removed before new ones are created for the restored
                // processors in the current display mode.
                MultiMicRtaOverlayHelper.RemoveAll(plotRta);
                foreach (var proc in _multiRta.SnapshotProcessors())
                {
                    _ = MultiMicRtaOverlayHelper.EnsureSeries(
                        plotRta,
                        proc.Id,
                        proc.DisplayName,
                        proc.TraceColor,
                        _multiMicRtaDisplayMode);
                }
            }

            RebuildMultiSplCards();
        }
    }

    private void RefreshMultiSplLocalizedUi()
    {
        OnPropertyChanged(nameof(MultiSplTitle));
        OnPropertyChanged(nameof(MultiSplAddButtonText));
        OnPropertyChanged(nameof(MultiSplStartAllText));
        OnPropertyChanged(nameof(MultiSplStopAllText));
        OnPropertyChanged(nameof(MultiSplResetPeakTip));
        OnPropertyChanged(nameof(MultiSplMenuRename));
        OnPropertyChanged(nameof(MultiSplMenuChangeInput));
        OnPropertyChanged(nameof(MultiSplMenuChangeMode));
        OnPropertyChanged(nameof(MultiSplMenuSelectColor));
        OnPropertyChanged(nameof(MultiSplMenuRemove));
        OnPropertyChanged(nameof(MultiSplAvailableInputsText));
        // The cards are rebuilt so that mode and input labels are re-translated. The rebuild
        // raises most of these notifications a second time.
        RebuildMultiSplCards();
    }

    /// <summary>
    /// These properties pass the noise TF auto-complete state straight through for binding.
    /// </summary>
    public bool ShowNoiseTfAutoComplete => _noiseTfAutoComplete.IsVisible;

    public bool IsNoiseTfAutoReady => _noiseTfAutoComplete.IsReady;

    public string NoiseTfAutoCompleteTitle => _noiseTfAutoComplete.Title;

    public string NoiseTfAutoCompleteDelayText => _noiseTfAutoComplete.DelayText;

    public string NoiseTfAutoCompleteFineText => _noiseTfAutoComplete.FineText;

    public string NoiseTfAutoCompleteResidualText => _noiseTfAutoComplete.ResidualText;

    public string NoiseTfAutoCompleteConfidenceText => _noiseTfAutoComplete.ConfidenceText;

    public string NoiseTfAutoCompleteReadyText => _noiseTfAutoComplete.ReadyText;

    public string NoiseTfAutoCompleteStatusDetail => _noiseTfAutoComplete.StatusDetail;

    public bool CanAutoNoiseTfDelay
    {
        get
        {
            // Until the latch is initialized, the value is computed on every read. After that, the
            // latched value is returned.
            if (!_latchedCanAutoInitialized)
            {
                return ComputeStructuralCanAutoNoiseTf();
            }

            return _latchedCanAutoNoiseTf;
        }
    }
}
