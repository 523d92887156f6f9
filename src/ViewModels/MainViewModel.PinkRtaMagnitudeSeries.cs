/*
 * Resolves the pink-noise RTA magnitude spectrum, bands it at the selected display resolution, and
 * feeds it to the live chart, snapshot capture and snapshot overlays. Raw data comes from three
 * sources in order: a stored averaged capture, the live measure accumulator, then the last
 * measured raw arrays. It is then banded, or passed through in Raw mode. The same partial class
 * also holds the selected-region lab FIR commands, the session reset, and the compare-view display
 * state. Session reset captures the IO-ready and device/routing state before reloading
 * preferences, then restores it, so routing survives the reset.
 */
using System.Collections.Concurrent;

using System.Runtime.InteropServices;
using System.Threading.Channels;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using NAudio.Wave;
using OxyPlot;
using MineLix.Models;
using MineLix.Services;
using MineLix.Services.Audio.Backends;
using MineLix.Services.Analysis;
using MineLix.Services.Audio;
using MineLix.Services.Export;
using MineLix.Services.Ui;
using MineLix.Services.CableTest;
using MineLix.Services.Diagnostics;
using MineLix.Services.Display;

namespace MineLix.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
{
    /// <summary>
    /// Chooses the curve drawn during a pink measure: the live EMA, the running average, or a blend
    /// of the average with the previous display. _pinkMeasureVisualDisplayDb carries the last drawn
    /// magnitudes between calls, so each frame's result seeds the next blend.
    /// </summary>
    internal bool TryResolvePinkMeasureDisplayMagnitudes(
        double[] liveEmaFreqHz,
        double[] liveEmaDb,
        out double[] drawFreqHz,
        out double[] drawDb,
        out string displaySource)
    {
        // The outputs default to the live EMA, so even a false return leaves usable arrays and a
        // source label.
        drawFreqHz = liveEmaFreqHz;
        drawDb = liveEmaDb;
        displaySource = "LiveEmaDuringMeasure";
        // Fewer than two points, or mismatched lengths, cannot form a curve.
        if (liveEmaFreqHz.Length < 2 ||
            liveEmaDb.Length != liveEmaFreqHz.Length)
        {
            return false;
        }

        if (!TryGetPinkRtaMeasureProgressChartSpectrum(out var avgFreqHz, out var avgDb))
        {
            // No averaged spectrum is available yet, so the live curve is drawn. A copy of it
            // becomes the seed for the next blend.
            _pinkMeasureVisualDisplayDb = (double[])liveEmaDb.Clone();
            return true;
        }

        // The blend uses the stored display state, the average and the live EMA with a fixed
        // weight of 0.3, which the log below reports as beta.
        if (!PinkMeasureVisualDisplayHelper.TryBlendMatchingGrids(
                _pinkMeasureVisualDisplayDb,
                avgFreqHz,
                avgDb,
                liveEmaFreqHz,
                liveEmaDb,
                0.3,
                out var blendedDb))
        {
            // If the blend is refused, the plain average is drawn and becomes the new seed, so the
            // next call blends against the average.
            _pinkMeasureVisualDisplayDb = (double[])avgDb.Clone();
            drawFreqHz = avgFreqHz;
            drawDb = avgDb;
            displaySource = "MeasureAvg";
            return true;
        }

        // The blended curve is drawn on the average's frequency grid, not the live grid.
        drawFreqHz = avgFreqHz;
        drawDb = blendedDb;
        _pinkMeasureVisualDisplayDb = (double[])blendedDb.Clone();
        displaySource = "MeasureAvgBlend";
        ZenveTecDiag.Log($"[PinkRTA] measure_visual_blend points={blendedDb.Length} " +
                           $"beta={0.3:0.00}");
        LogPinkRtaDiag500ms("[PinkRTA] display_source=MeasureAvgBlend");
        return true;
    }

    internal void LogPinkMeasureFinalCurveSource()
    {
        ZenveTecDiag.Log("[PinkRTA] final_curve_source=Accumulator");
        ZenveTecDiag.Log("[PinkRTA] display_source=FinalAccumulator");
    }

    /// <summary>
    /// With the averaged capture cleared, TryResolvePinkRtaRawMagnitudeSource falls through to the
    /// accumulator or to the last measured raw arrays.
    /// </summary>
    internal void ClearPinkRtaAveragedRawCapture()
    {
        _pinkRtaAveragedRawFreq = null;
        _pinkRtaAveragedRawDb = null;
    }

    /// <summary>
    /// Input with fewer than two points or mismatched lengths is ignored, and the previous capture
    /// is kept.
    /// </summary>
    internal void StorePinkRtaAveragedRawCapture(double[] freqHz, double[] db)
    {
        if (freqHz.Length < 2 || freqHz.Length != db.Length)
            return;

        _pinkRtaAveragedRawFreq = (double[])freqHz.Clone();
        _pinkRtaAveragedRawDb = (double[])db.Clone();
        // The last-measured raw fields share the same copied arrays. They stay set after
        // ClearPinkRtaAveragedRawCapture, which leaves them as the third fallback source.
        _lastMeasuredRawFreq = _pinkRtaAveragedRawFreq;
        _lastMeasuredRawDb = _pinkRtaAveragedRawDb;
    }

    /// <summary>
    /// Converts a raw spectrum to the selected display resolution. The outputs default to the
    /// source arrays, so Raw mode and early failures return the source itself.
    /// </summary>
    internal bool TryBandPinkRtaSpectrumAtSelectedResolution(
        double[] sourceFreqHz,
        double[] sourceDb,
        out double[] bandFreqHz,
        out double[] bandDb)
    {
        bandFreqHz = sourceFreqHz;
        bandDb = sourceDb;
        if (sourceFreqHz.Length < 2 || sourceFreqHz.Length != sourceDb.Length)
            return false;

        // In Raw mode the source is passed through unbanded. Success depends only on its point
        // count compared with AsioChannelOptionCount.
        if (SelectedRtaDisplayResolution == RtaDisplayResolution.Raw)
        {
            return sourceFreqHz.Length >= AsioChannelOptionCount;
        }

        // Nyquist is half the accumulator's last sample rate, for example 96000 gives 48000. It is
        // 24000 when no rate has been recorded (zero or below).
        var octaveMode = ResolveOperatorRtaOctaveResolution();
        var nyquist = _rtaAccumulatorLastSampleRate > 0
            ? _rtaAccumulatorLastSampleRate * 0.5
            : 24000d;
        return ApplyRtaFractionalOctaveBanding(
            sourceFreqHz,
            sourceDb,
            octaveMode,
            nyquist,
            out bandFreqHz,
            out bandDb,
            out _);
    }

    /// <summary>
    /// Priority order is: the averaged capture, which only needs non-empty equal-length arrays;
    /// then the accumulator's best-effort average, only while a pink measure is active and only
    /// with at least two points; then the last measured raw arrays, which need at least
    /// AsioChannelOptionCount points each. The stored arrays are returned without copying.
    /// </summary>
    internal bool TryResolvePinkRtaRawMagnitudeSource(out double[] rawFreqHz, out double[] rawDb)
    {
        rawFreqHz = [];
        rawDb = [];

        var avgFreq = _pinkRtaAveragedRawFreq;
        if (avgFreq is { Length: > 0 } && _pinkRtaAveragedRawDb is { Length: > 0 } avgDbPink &&
            avgFreq.Length == avgDbPink.Length)
        {
            rawFreqHz = avgFreq;
            rawDb = avgDbPink;
            return true;
        }

        if (IsPinkNoiseMeasureActive() &&
            _rtaMeasureAccumulator.TryGetBestEffortAverage(
                out var accFreq,
                out var accDb,
                out var accStable,
                out _) &&
            accFreq.Length >= 2 &&
            accFreq.Length == accDb.Length)
        {
            rawFreqHz = accFreq;
            rawDb = accDb;
            return true;
        }

        var lastFreq = _lastMeasuredRawFreq;
        if (lastFreq != null && lastFreq.Length >= AsioChannelOptionCount &&
            _lastMeasuredRawDb is { } lastDb && lastDb.Length >= AsioChannelOptionCount &&
            lastFreq.Length == lastDb.Length)
        {
            rawFreqHz = lastFreq;
            rawDb = lastDb;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Gives the pink RTA series at the current resolution. It only applies when the signal type is
    /// pink noise or the measured series came from the RTA.
    /// </summary>
    internal bool TryGetPinkRtaMagnitudeSeriesForSelectedResolution(
        out double[] frequenciesHz,
        out double[] magnitudeDb,
        out double[]? coherenceGamma2)
    {
        frequenciesHz = [];
        magnitudeDb = [];
        coherenceGamma2 = null;

        if (!IsPinkNoiseSignalType(SelectedSignalType) &&
            _measuredSeriesSource != MeasuredSeriesSourceKind.RtaMeasured)
        {
            return false;
        }

        // When a raw source exists, a banding failure ends the call with false. It does not fall
        // back to the stored chart data.
        if (TryResolvePinkRtaRawMagnitudeSource(out var rawFreq, out var rawDb))
        {
            if (!TryBandPinkRtaSpectrumAtSelectedResolution(
                    rawFreq,
                    rawDb,
                    out frequenciesHz,
                    out magnitudeDb))
            {
                return false;
            }
        }
        else if (_lastMeasuredFreq is { Length: > 0 } && _lastMeasuredDb is { Length: > 0 } fb &&
                 _lastMeasuredFreq.Length == fb.Length)
        {
            frequenciesHz = (double[])_lastMeasuredFreq.Clone();
            magnitudeDb = (double[])fb.Clone();
        }
        else
        {
            return false;
        }

        // Coherence is aligned to the stored chart grid, so it is attached only when its length,
        // the chart's length and the new series length all agree. For example, a 31-point chart
        // with 31 coherence values and a 61-point new series gives null coherence.
        if (_lastMeasuredCoherenceGamma2 is { Length: > 0 } coh &&
            _lastMeasuredFreq is { Length: > 0 } chartFreq &&
            coh.Length == chartFreq.Length &&
            frequenciesHz.Length == chartFreq.Length)
        {
            coherenceGamma2 = coh;
        }

        return frequenciesHz.Length >= 2 && frequenciesHz.Length == magnitudeDb.Length;
    }

    /// <summary>
    /// Redraws the RTA chart after a resolution change. When no series is available, it falls back
    /// to redrawing the stored bands.
    /// </summary>
    internal void ApplyPinkRtaOctaveDisplayImmediate()
    {
        if (!TryGetPinkRtaMagnitudeSeriesForSelectedResolution(
                out var freqHz,
                out var db,
                out var coherence))
        {
            RedrawRtaChartFromStoredBands();
            return;
        }

        // The new series is stored before the plot check. Later calls, including the coherence
        // length check, then compare against this grid even if nothing is drawn.
        _lastMeasuredFreq = freqHz;
        _lastMeasuredDb = db;

        if (AnalysisPlot == null) return;

        // When nothing is measuring, live or valid, there is no measured curve to redraw, so only
        // the snapshot overlays are refreshed.
        if (!IsPinkNoiseMeasureActive() &&
            !AmbientRtaLiveEnabled &&
            !LastRtaMeasurementValid)
        {
            ReapplyAllMeasurementSnapshotOverlays();
            return;
        }

        // SplOffsetDb is applied to produce display magnitudes, which are then turned into the
        // plot points used by every branch below.
        var chartDisplayDb = BuildRtaChartDisplayMagnitudes(
            db,
            freqHz,
            SplOffsetDb,
            out _);
        ApplyRtaChartPlotPoints(
            freqHz,
            chartDisplayDb,
            out var chartFreqPoints,
            out var plotDbPoints);
        ApplyRtaMagnitudeAxisForCurrentMode();

        // An active measure is hard-drawn immediately. A valid last measurement, or ambient live
        // data from the RTA, goes through the finalize path. Ambient live data from another source
        // only updates the measured series, without refitting the dB axis.
        if (IsPinkNoiseMeasureActive())
        {
            HardDrawPinkRtaChart(
                chartFreqPoints,
                plotDbPoints,
                coherence,
                SplOffsetDb,
                analyzerMs: 0,
                reason: "OctaveChange");
        }
        else if (LastRtaMeasurementValid ||
                 (AmbientRtaLiveEnabled &&
                  _measuredSeriesSource == MeasuredSeriesSourceKind.RtaMeasured))
        {
            TryPinkRtaFinalizeHardDraw(
                chartFreqPoints,
                plotDbPoints,
                coherence,
                freqHz);
        }
        else if (AmbientRtaLiveEnabled)
        {
            TryUpdateMeasuredSpectrumOnChart(
                chartFreqPoints,
                plotDbPoints,
                adjustDbAxisToFit: false,
                MeasuredSeriesSourceKind.RtaMeasured);
            ApplyRtaMagnitudeAxisForCurrentMode();
            RefreshRtaMeasuredChartStyle();
        }

        // Overlays are reapplied after every branch, so snapshots are re-banded at the new
        // resolution together with the main curve.
        ReapplyAllMeasurementSnapshotOverlays();
        ZenveTecDiag.Log(
            $"[Chart] pink rta octave immediate resolution={CurrentRtaResolutionLogLabel} " +
            $"bands={chartFreqPoints.Length} measuring={IsPinkNoiseMeasureActive()}");
    }

    /// <summary>
    /// Collects both the raw spectrum and its banded form for a snapshot. rawPointCount is set as
    /// soon as a raw source is found, even if banding then fails.
    /// </summary>
    internal bool TryBuildPinkRtaSnapshotCaptureData(
        out double[] bandFreqHz,
        out double[] bandDb,
        out double[] rawFreqHz,
        out double[] rawDb,
        out int rawPointCount)
    {
        bandFreqHz = [];
        bandDb = [];
        rawFreqHz = [];
        rawDb = [];
        rawPointCount = 0;

        if (!TryResolvePinkRtaRawMagnitudeSource(out rawFreqHz, out rawDb))
            return false;

        rawPointCount = rawFreqHz.Length;

        if (!TryBandPinkRtaSpectrumAtSelectedResolution(rawFreqHz, rawDb, out bandFreqHz, out bandDb))
            return false;

        return bandFreqHz.Length >= 2;
    }

    /// <summary>
    /// Picks the magnitudes to draw for a stored snapshot. Cable-transfer snapshots use their
    /// stored magnitude unchanged, and their lengths must match and be non-empty.
    /// </summary>
    internal bool TryResolveMeasurementSnapshotMagnitudeForOverlay(
        MeasurementSnapshot payload,
        out double[] frequenciesHz,
        out double[] magnitudeDb)
    {
        frequenciesHz = [];
        magnitudeDb = [];

        if (CableTestSnapshotCaptureHelper.IsCableTransferSnapshot(payload))
        {
            frequenciesHz = payload.MagnitudeFrequenciesHz;
            magnitudeDb = payload.MagnitudeDb;
            return frequenciesHz is { Length: > 0 } &&
                   magnitudeDb is { Length: > 0 } &&
                   frequenciesHz.Length == magnitudeDb.Length;
        }
        // The raw-presence check is one of the OR terms and is also required afterwards. So
        // re-banding at the current resolution is attempted whenever the snapshot carries
        // non-empty raw arrays of equal length.
        var isPinkRtaSnapshot =
            (payload.RtaCaptureResolution.HasValue ||
             payload.RawMagnitudeFrequenciesHz is { Length: > 0 } ||
             IsPinkNoiseSignalType(SelectedSignalType) ||
             _measuredSeriesSource == MeasuredSeriesSourceKind.RtaMeasured) &&
            payload.RawMagnitudeFrequenciesHz is { Length: > 0 } rawFreq &&
            payload.RawMagnitudeDb is { Length: > 0 } rawDb &&
            rawFreq.Length == rawDb.Length &&
            TryBandPinkRtaSpectrumAtSelectedResolution(rawFreq, rawDb, out frequenciesHz, out magnitudeDb);

        if (isPinkRtaSnapshot)
            return frequenciesHz.Length >= 2;

        // A snapshot without usable raw data, or whose re-banding failed, falls back to its stored
        // banded magnitude.
        if (payload.MagnitudeFrequenciesHz is { Length: > 0 } freq &&
            payload.MagnitudeDb is { Length: > 0 } db &&
            freq.Length == db.Length)
        {
            frequenciesHz = freq;
            magnitudeDb = db;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Recomputes the IO status shown in the shell. A restart is pending when the selected backend
    /// name does not match the kind of the running adapter.
    /// </summary>
    internal void RefreshSafeShellIoDisplay()
    {
        ActiveAudioBackendDisplay = _audioBackendAdapter.DisplayName;
        IsAudioBackendPendingRestart = !AudioBackendDisplayHelper.BackendKindsMatch(
            SelectedAudioBackendName,
            _audioBackendAdapter.Kind);
        ShowSafeShellAsioActiveWarning = _audioBackendAdapter.Kind == AudioBackendKind.AsioExperimental;
        UpdateBackendMismatchBanner();
        OnPropertyChanged(nameof(ShowAsioDriverSelector));
        OnPropertyChanged(nameof(ShowRestartApplyAsioPanel));
        OnPropertyChanged(nameof(ShowAsioApplyRequiredWarning));
        SafeShellRoutingSummaryLine = MeasurementSetupRoutingSummaryLine;
        // The external-reference warning needs all of these: SweepReferenceSelectionIndex is 1 or
        // 2, an external meter reads NoSignal or Low, the last sweep capture did not report the
        // reference OK, and the meter is not idle after a sweep.
        var usingExternalRefPath =
            SweepReferenceSelectionIndex is 1 or 2;
        var externalMeterNotLive = !RefMeterIsInternal &&
                                   RefLiveBand is LiveSignalBand.NoSignal or LiveSignalBand.Low;
        ShowSafeShellExternalRefWarning = usingExternalRefPath && externalMeterNotLive &&
                                          !HasLastSweepCaptureRefOk &&
                                          !IsLiveMeterIdleAfterSweep;
        ShowSafeShellRefDetailHint = usingExternalRefPath && !RefMeterIsInternal &&
                                     !IsLiveMeterIdleAfterSweep;
        UpdateSafeShellLevelLines();
        RefreshAsioChannelMapUi();
        RefreshMeasurementSetupUi();
        RefreshOperatorModeUi();
    }

    private string BuildSafeShellRoutingSummaryLine() => MeasurementSetupRoutingSummaryLine;

    public string AutoFirSelectedRegionButtonText => "Auto FIR Selected Region";

    public string AutoFirSelectedRegionTooltip =>
        "Use chart-selected region → Fine Phase → Auto FIR → Save Lab .fir. No step 1/2/3. Official stays locked.";

    public string ExportSelectedRegionLatencyTestButtonText => "Export Latency Test FIR";

    public string ExportSelectedRegionLatencyTestTooltip =>
        "Export centered identity impulse for DALVEVO latency test only — not phase correction.";

    /// <summary>
    /// This is a computed getter, so the UI only re-reads it when
    /// NotifySelectedRegionLabFirStateChanged raises the change. The export command checks the same
    /// conditions again when it runs.
    /// </summary>
    public bool CanExportSelectedRegionLatencyTest
    {
        get
        {
            var bounds = _phaseRegionBounds;
            return bounds is { IsValid: true }
                   && AutoFirPreviewActive
                   && _cachedPhaseZeroFirPlan != null;
        }
    }

    public string OperatorSelectedFirRegionLine
    {
        get
        {
            // Invalid bounds are passed as null, so the helper builds its no-region line.
            var bounds = _phaseRegionBounds;
            return SelectedRegionLabFirWorkflowHelper.BuildSelectedRegionLine(
                bounds is { IsValid: true } ? bounds : null);
        }
    }

    public bool ShowOperatorLabFirAdvancedStepButtons => IsTechnicianMode || IsTechnicianToolsActive;

    /// <summary>
    /// The gate is built and logged before anything runs. A blocked gate with no reason reports the
    /// LabPass message.
    /// </summary>
    [RelayCommand]
    private async Task AutoFirSelectedRegionAsync()
    {
        SmartAutoLabFirDiagnosticHelper.LogClick();
        SmartAutoLabFirDiagnosticHelper.LogStep("Selected region one-click click");
        var gate = BuildSmartAutoLabFirGateSnapshot();
        SmartAutoLabFirDiagnosticHelper.LogGate(gate);
        if (!gate.CanRun)
        {
            ReportSmartAutoLabFirBlocked(gate.BlockReason ?? "Auto Lab FIR blocked: DSP path not LabPass.");
            return;
        }

        await RunSelectedRegionDalvevoLabFirAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Both entry points run the same core, so they behave identically.
    /// </summary>
    internal async Task RunSelectedRegionOneClickFirAsync()
    {
        await RunSelectedRegionDalvevoLabFirCoreAsync().ConfigureAwait(true);
    }

    internal async Task RunSelectedRegionDalvevoLabFirAsync()
    {
        await RunSelectedRegionDalvevoLabFirCoreAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Validates the chosen region before the pipeline runs. A missing or rejected region reports a
    /// block and stops.
    /// </summary>
    private async Task RunSelectedRegionDalvevoLabFirCoreAsync()
    {
        var bounds = _phaseRegionBounds;
        if (bounds is not { IsValid: true })
        {
            ReportSmartAutoLabFirBlocked(
                "Select a FIR region first, or use Auto FIR Smart Region.");
            return;
        }

        var regionValidation = ValidateManualLabRegion(bounds);
        if (!regionValidation.Accepted)
        {
            ReportSmartAutoLabFirBlocked(
                regionValidation.BlockReason
                ?? "Select a FIR region first, or use Auto FIR Smart Region.");
            return;
        }

        // An accepted-with-warning region shows its message and stores it as pending.
        if (regionValidation.AcceptedWithWarning && !string.IsNullOrWhiteSpace(regionValidation.WarningMessage))
        {
            _pendingManualLabRegionWarning = regionValidation.WarningMessage;
            StatusMessage = regionValidation.WarningMessage;
            PushToast(regionValidation.WarningMessage);
        }

        // When this validation carries no warning, the warning left pending from an earlier run is
        // passed instead.
        await RunDalvevoLabFirPipelineAsync(
                bounds,
                FirLabRegionSource.SelectedRegionOneClick,
                regionValidation.WarningMessage ?? _pendingManualLabRegionWarning)
            .ConfigureAwait(true);
    }

    /// <summary>
    /// The command's CanExecute depends on CanExportSelectedRegionLatencyTest, whose conditions
    /// this method checks again before exporting.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanExportSelectedRegionLatencyTest))]
    private void ExportSelectedRegionLatencyTestFir()
    {
        var bounds = _phaseRegionBounds;
        if (bounds is not { IsValid: true })
        {
            ReportSmartAutoLabFirBlocked(
                "Select a FIR region first, or use Auto FIR Smart Region.");
            return;
        }

        if (_cachedPhaseZeroFirPlan == null || !AutoFirPreviewActive)
        {
            ReportSmartAutoLabFirBlocked("Run Auto FIR first. Export requires a predicted phase preview.");
            return;
        }

        // The fine-phase status label is built from the current fine-phase flags and goes into the
        // export.
        var finePhaseStatus = ManualLabFirWorkflowHelper.ResolveFinePhaseStatusLabel(
            IsFinePhaseActive,
            IsFinePhaseTrusted,
            FinePhaseWarningLine);
        // exportAsLatencyTestOnly exports the identity-impulse test filter described in the tooltip, not
        // the correction.
        if (!ExportLabFirForDalvevo(
                bounds,
                FirLabRegionSource.SelectedRegionOneClick,
                _pendingManualLabRegionWarning,
                finePhaseStatus,
                exportAsLatencyTestOnly: true))
        {
            ReportSmartAutoLabFirExportNotCompleted();
        }
    }

    /// <summary>
    /// Every property raised here is computed, so call this whenever the region bounds, the preview
    /// state, the cached plan or the mode change. Both commands also re-evaluate CanExecute.
    /// </summary>
    internal void NotifySelectedRegionLabFirStateChanged()
    {
        OnPropertyChanged(nameof(OperatorSelectedFirRegionLine));
        OnPropertyChanged(nameof(AutoFirSelectedRegionButtonText));
        OnPropertyChanged(nameof(AutoFirSelectedRegionTooltip));
        OnPropertyChanged(nameof(ExportSelectedRegionLatencyTestButtonText));
        OnPropertyChanged(nameof(ExportSelectedRegionLatencyTestTooltip));
        OnPropertyChanged(nameof(CanExportSelectedRegionLatencyTest));
        OnPropertyChanged(nameof(ShowOperatorLabFirAdvancedStepButtons));
        AutoFirSelectedRegionCommand.NotifyCanExecuteChanged();
        ExportSelectedRegionLatencyTestFirCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Stops whatever measurement is running before a session reset. Each stop call sits in its own
    /// try block, so one failing stop does not prevent the later ones.
    /// </summary>
    private void AbortActiveMeasurementForSessionReset()
    {
        if (IsNoiseTfRunning || IsNoiseTfPipelineActive() || IsNoiseTfOperatorMode())
        {
            try
            {
                StopPinkNoisePlaybackOnly();
            }
            catch
            {
            }

            IsNoiseTfRunning = false;
            // Delay results are discarded along with the noise TF session.
            ResetNoiseTfSession("session_reset", preserveDelayResults: false);
        }

        if (IsPinkNoiseMeasureInFlight())
        {
            try
            {
                StopPinkNoiseMeasureForModeSwitch("session_reset");
            }
            catch
            {
            }
        }

        try
        {
            MultiSplStopAll();
        }
        catch
        {
        }

        // With no measurement or sweep capture running, stopping live RTA and the playback loop is
        // enough. The full teardown below is skipped.
        if (!IsMeasuring && !_sweepCaptureActive)
        {
            try
            {
                StopLiveRta();
            }
            catch
            {
            }

            try
            {
                StopPinkPlaybackLoop();
            }
            catch
            {
            }

            return;
        }

        // The handoff token is cancelled before it is disposed, and the field is then cleared so a
        // later reset does not touch the disposed source.
        CancelSweepAnalysis("Session reset");
        _measureHandoffCts?.Cancel();
        _measureHandoffCts?.Dispose();
        _measureHandoffCts = null;
        StopMeasureProgressHost();
        StopLiveRta();
        StopPinkPlaybackLoop();
        TryStopAudioForMeasure();
        _sweepCaptureActive = false;
        IsMeasuring = false;
        MeasurementProgress = 0;
    }

    /// <summary>
    /// The IO-ready snapshot is taken first and restored last. This keeps the check state and
    /// committed routing intact through the preference reload and mode switch in between.
    /// </summary>
    private void ApplySessionResetUiDefaults()
    {
        var ioSnapshot = CaptureSessionResetIoReadySnapshot();
        ClearLastMeasurementQuality();
        ClearPolarityVerdictForSessionReset();
        ClearImportedSweepTraceInternal(updateStatus: false);
        ApplySessionResetSavedPreferencesPreservingIo();
        EnsureDefaultNoiseTfOperatorModeForReset();
        _phasePreviewPolarityInverted = false;
        OnPropertyChanged(nameof(PhaseToolsPolarityButtonLabel));
        SelectedTfPhaseDisplayMode = "Zero-Ref";
        PhaseDisplayConvention = PhaseDisplayConvention.SmaartCompatible;
        if (IsNoiseTfOperatorMode())
        {
            // The flag stays raised while both sweep display properties are set, and the finally
            // block always lowers it.
            _applyingSweepMagnitudePhaseDisplayMode = true;
            try
            {
                SelectedSweepMagnitudePhaseDisplayMode = "Magnitude + Phase";
                ShowSweepPhase = true;
            }
            finally
            {
                _applyingSweepMagnitudePhaseDisplayMode = false;
            }

            ApplyExcitationSignalViewDefaults();
            ApplyNoiseTfChartLayout();
        }
        else
        {
            ApplyDefaultSweepMagnitudePhaseDisplayMode();
            ApplyExcitationSignalViewDefaults();
            RefreshAnalysisChartLayout();
        }

        // Clears and hides the phase chart and resets its axis to -180..180 degrees.
        if (AnalysisPhasePlot != null)
        {
            AnalysisPlotFactory.UpdateAnalysisPhaseChart(
                AnalysisPhasePlot,
                frequenciesHz: null,
                phaseDegrees: null,
                visible: false,
                phaseAxisTitle: null,
                phaseAxisMinimum: -180d,
                phaseAxisMaximum: 180d);
        }

        RestoreSessionResetIoReadySnapshot(ioSnapshot);
    }

    private SessionResetIoReadySnapshot CaptureSessionResetIoReadySnapshot()
    {
        return new SessionResetIoReadySnapshot(
            _betaIoCheckState,
            _betaIoCheckResult,
            _betaIoCheckRoutingFingerprint,
            _betaIoCheckOutputOk,
            _ioTestCenterRoutingApplied,
            _committedIoRoutingSnapshot);
    }

    /// <summary>
    /// Writes back every captured field, then refreshes the check UI and the test-center status.
    /// MeasureCommand re-evaluates CanExecute so it reflects the restored state.
    /// </summary>
    private void RestoreSessionResetIoReadySnapshot(SessionResetIoReadySnapshot snap)
    {
        _betaIoCheckState = snap.CheckState;
        _betaIoCheckResult = snap.CheckResult;
        _betaIoCheckRoutingFingerprint = snap.CheckFingerprint;
        _betaIoCheckOutputOk = snap.CheckOutputOk;
        _ioTestCenterRoutingApplied = snap.RoutingApplied;
        _committedIoRoutingSnapshot = snap.CommittedRouting;
        NotifyBetaIoCheckUiChanged();
        RefreshIoTestCenterStatus();
        MeasureCommand.NotifyCanExecuteChanged();
        DiagnosticLog.CheckIoRouting(
            $"[IO-READY-SNAPSHOT] session_reset_preserve check={snap.CheckState} " +
            $"routingApplied={snap.RoutingApplied.ToString().ToLowerInvariant()}");
    }

    /// <summary>
    /// Returns early when the mode is already the pink-noise transfer function and the signal type
    /// is "Pink noise" (ignoring case). Otherwise it switches both and tags the switch as the reset
    /// default.
    /// </summary>
    private void EnsureDefaultNoiseTfOperatorModeForReset()
    {
        if (_operatorMeasurementMode == OperatorMeasurementMode.PinkNoiseTransferFunction &&
            string.Equals(SelectedSignalType, "Pink noise", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        SelectedSignalType = "Pink noise";
        SwitchOperatorMeasurementMode(
            OperatorMeasurementMode.PinkNoiseTransferFunction,
            "session_reset_default");
        ApplyExcitationSignalViewDefaults();
    }

    /// <summary>
    /// Reloads saved preferences but keeps the current devices and routing. A read failure leaves
    /// loaded as null before the merge.
    /// </summary>
    private void ApplySessionResetSavedPreferencesPreservingIo()
    {
        UserAppSettings? loaded = null;
        try
        {
            loaded = AppSettingsStore.LoadIfExists();
        }
        catch
        {
            // Startup defaults are sufficient when saved preferences cannot be read.
        }

        var session = UserAppSettings.MergeWithDeserialized(loaded);
        // Current IO selections are overlaid onto the merged settings, so applying them does not
        // change devices or channels. The wizard step and both measured overlays are then reset.
        var ioSnapshot = CaptureSessionResetIoSnapshot();
        OverlaySessionResetIoSnapshot(session, ioSnapshot);
        session.CurrentWizardStep = 1;
        session.ShowRawMeasuredOverlay = false;
        session.ShowSolverMeasuredOverlay = false;

        // Both flags are raised while applying, so the settings are not saved back, and the
        // finally block always lowers them.
        _suppressAppSettingsPersist = true;
        _applyingUserAppSettings = true;
        try
        {
            ApplyUserAppSettings(session);
        }
        finally
        {
            _applyingUserAppSettings = false;
            _suppressAppSettingsPersist = false;
        }
    }

    /// <summary>
    /// Uses a settings object only to carry the fourteen device and routing values that
    /// OverlaySessionResetIoSnapshot copies back. Keep the two lists in step when adding a field.
    /// </summary>
    private UserAppSettings CaptureSessionResetIoSnapshot()
    {
        return new UserAppSettings
        {
            AudioBackendName = SelectedAudioBackendName,
            MicDeviceId = SelectedMicDeviceId,
            OutputDeviceId = SelectedOutputDeviceId,
            SelectedSampleRate = SelectedSampleRate,
            SelectedBuffer = SelectedBuffer,
            SweepReferenceSelectionIndex = SweepReferenceSelectionIndex,
            SweepMicInputChannelIndex = SweepMicInputChannelIndex,
            AsioExcitationOutputChannelIndex = AsioExcitationOutputChannelIndex,
            AsioReferenceOutputChannelIndex = AsioReferenceOutputChannelIndex,
            AsioRefInputChannelIndex = AsioRefInputChannelIndex,
            AsioMicInputChannelIndex = AsioMicInputChannelIndex,
            AudioRoutingPresetName = SelectedAudioRoutingPreset.ToString(),
            MeasurementSetupName = SelectedMeasurementSetupKind.ToString(),
            AsioDriverName = SelectedAsioDriverName
        };
    }

    private static void OverlaySessionResetIoSnapshot(UserAppSettings target, UserAppSettings io)
    {
        target.AudioBackendName = io.AudioBackendName;
        target.MicDeviceId = io.MicDeviceId;
        target.OutputDeviceId = io.OutputDeviceId;
        target.SelectedSampleRate = io.SelectedSampleRate;
        target.SelectedBuffer = io.SelectedBuffer;
        target.SweepReferenceSelectionIndex = io.SweepReferenceSelectionIndex;
        target.SweepMicInputChannelIndex = io.SweepMicInputChannelIndex;
        target.AsioExcitationOutputChannelIndex = io.AsioExcitationOutputChannelIndex;
        target.AsioReferenceOutputChannelIndex = io.AsioReferenceOutputChannelIndex;
        target.AsioRefInputChannelIndex = io.AsioRefInputChannelIndex;
        target.AsioMicInputChannelIndex = io.AsioMicInputChannelIndex;
        target.AudioRoutingPresetName = io.AudioRoutingPresetName;
        target.MeasurementSetupName = io.MeasurementSetupName;
        target.AsioDriverName = io.AsioDriverName;
    }

    /// <summary>
    /// The compare view is active when its toggle is on or when the sweep comparison mode equals
    /// the compare mode string (ordinal match).
    /// </summary>
    public bool IsSmaartCompareViewActive =>
        IsSmaartCompareViewEnabled
        || string.Equals(SelectedSweepDisplayComparisonMode, SmaartCompareDisplayMode, StringComparison.Ordinal);

    /// <summary>
    /// The corner label and status line only appear when there is also a valid sweep to compare.
    /// </summary>
    public bool ShowSmaartCompareChartCornerLabel => IsSmaartCompareViewActive && LastSweepValid;

    public bool ShowSmaartCompareViewStatusLine => IsSmaartCompareViewActive && LastSweepValid;

    public string SmaartCompareChartCornerLabel => Loc.T("Sweep_SmaartCompareCornerLabel");

    public string SmaartCompareViewStatusLine => Loc.T("Sweep_SmaartCompareStatus");

    public string SmaartCompareToggleLabel => Loc.T("Sweep_SmaartCompareToggle");

    public string SmaartCompareToggleTooltip => Loc.T("Sweep_SmaartCompareTooltip");

    /// <summary>
    /// Re-raises the localized labels so bindings read the strings again in the current language.
    /// </summary>
    internal void RefreshSmaartCompareLocalizedUi()
    {
        NotifySmaartCompareDisplayUiChanged();
        OnPropertyChanged(nameof(SmaartCompareToggleLabel));
        OnPropertyChanged(nameof(SmaartCompareToggleTooltip));
    }

    /// <summary>
    /// Builds the compact compare series from the last sweep result. It returns false when the view
    /// is inactive, there is no result, or the builder yields no frequencies.
    /// </summary>
    private bool TryBuildSmaartCompareMagnitudeSeries(
        out double[] frequenciesHz,
        out double[] magnitudeDb,
        out IReadOnlyList<double>? coherenceGamma2)
    {
        frequenciesHz = [];
        magnitudeDb = [];
        coherenceGamma2 = null;
        var result = _lastSweepMeasurementResult;
        if (!IsSmaartCompareViewActive || result == null)
            return false;

        var compact = SmaartCompareMagnitudeDisplayBuilder.Build(
            result.FrequenciesHz,
            result.MagnitudeDb,
            result.MagnitudeCoherenceGamma2,
            result.SampleRate);

        if (compact.FrequencyHz.Length == 0)
            return false;

        frequenciesHz = compact.FrequencyHz;
        magnitudeDb = compact.MagnitudeDb;
        coherenceGamma2 = compact.Coherence;
        return true;
    }

    /// <summary>
    /// Switches off mic calibration for the sweep display. The wizard default smoothing or "1/12
    /// oct" becomes "Off", and any other label is clamped.
    /// </summary>
    private void ApplySmaartCompareDisplayPreset()
    {
        IsSweepDisplayMicCalibrationEnabled = false;
        if (string.Equals(SelectedSweepDisplaySmoothing, AutoEqWizardDefaultSmoothing, StringComparison.Ordinal) ||
            string.Equals(SelectedSweepDisplaySmoothing, "1/12 oct", StringComparison.Ordinal))
        {
            SelectedSweepDisplaySmoothing = "Off";
            return;
        }

        var clamped = SmaartCompareMagnitudeDisplayBuilder.ClampCompareSmoothingLabel(SelectedSweepDisplaySmoothing);
        // The smoothing is assigned only when clamping changed it, which avoids a change
        // notification for an unchanged value.
        if (!string.Equals(clamped, SelectedSweepDisplaySmoothing, StringComparison.Ordinal))
            SelectedSweepDisplaySmoothing = clamped;
    }

    private void NotifySmaartCompareDisplayUiChanged()
    {
        OnPropertyChanged(nameof(IsSmaartCompareViewActive));
        OnPropertyChanged(nameof(ShowSmaartCompareChartCornerLabel));
        OnPropertyChanged(nameof(ShowSmaartCompareViewStatusLine));
        OnPropertyChanged(nameof(SmaartCompareViewStatusLine));
        OnPropertyChanged(nameof(SmaartCompareChartCornerLabel));
    }

    /// <summary>
    /// Matches the toggle to the chosen mode. The sync flag stays raised during the assignment and
    /// is lowered in finally, and nothing is set when the toggle already matches.
    /// </summary>
    private void SyncSmaartCompareToggleFromMode(string mode)
    {
        var compareOn = string.Equals(mode, SmaartCompareDisplayMode, StringComparison.Ordinal);
        if (IsSmaartCompareViewEnabled == compareOn)
            return;

        _syncingSmaartCompareToggle = true;
        try
        {
            IsSmaartCompareViewEnabled = compareOn;
        }
        finally
        {
            _syncingSmaartCompareToggle = false;
        }
    }

    public bool IsFinePhaseActive => _finePhaseViewState.IsFineEnabled;
}
