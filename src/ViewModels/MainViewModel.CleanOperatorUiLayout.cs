/*
 * Connects the cable and polarity test, the analysis chart and the clean operator layout to the
 * main view model. A cable sweep starts in PrepareCableTestSweepPlayback, which builds a
 * level-scaled mono log sweep, routes it to the output channels and picks the mic and reference
 * capture channels. A finished cable result can become a saved measurement snapshot and also
 * drives the status line and cursor hints. The vertical offset lives in
 * _chartVerticalDisplayOffsetDb and changes only through the nudge and reset methods, which then
 * redraw the chart for the active mode. ApplyResponsiveLayout stores the window sizes and compact
 * or drawer flags that the layout properties read, and the Notify methods raise change events for
 * those computed properties.
 */
using System.Windows;
using System.Windows.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using NAudio.Wave;
using MineLix.Models;
using MineLix.Services;
using MineLix.Services.CableTest;
using MineLix.Services.Diagnostics;
using MineLix.Services.Ui;

namespace MineLix.ViewModels;

/// <summary>Cable &amp; Polarity Test panel, sweep wizard and cable-mode chart integration.</summary>
public partial class MainViewModel
{
    #region Operator sidebar meters (cable test peak)

    /// <summary>
    /// These meter properties are computed and have no setters, so bindings refresh only when this
    /// raises their names; the smart meter display is refreshed in the same pass.
    /// </summary>
    internal void NotifyOperatorSidebarCableMeterBindings()
    {
        OnPropertyChanged(nameof(OperatorSidebarUsesCableTestMeters));
        OnPropertyChanged(nameof(OperatorSidebarRefMeterLabel));
        OnPropertyChanged(nameof(OperatorSidebarMicMeterLabel));
        OnPropertyChanged(nameof(OperatorSidebarRefMeterNormalized));
        OnPropertyChanged(nameof(OperatorSidebarMicMeterNormalized));
        OnPropertyChanged(nameof(OperatorSidebarRefMeterClip));
        OnPropertyChanged(nameof(OperatorSidebarMicMeterClip));
        OnPropertyChanged(nameof(OperatorSidebarRefMeterDim));
        OnPropertyChanged(nameof(OperatorSidebarMicMeterDim));
        RefreshOperatorSmartMeterDisplay();
    }
    #endregion Operator sidebar meters (cable test peak)

    #region Cable sweep playback

    /// <summary>
    /// Throws InvalidOperationException before generating anything if the engine has no playback or
    /// capture format.
    /// </summary>
    private CableTestSweepPlayback? PrepareCableTestSweepPlayback(CableSweepTestService.SweepPlan plan)
    {
        var playbackFormat = _audioEngine.PlaybackWaveFormat
                            ?? throw new InvalidOperationException("No playback format.");
        var captureFormat = _audioEngine.CaptureWaveFormat
                          ?? throw new InvalidOperationException("No capture format.");
        // Treats zero channels as one, so the clamp range below (0 to playChannels - 1) never goes
        // negative.
        int playChannels = Math.Max(1, playbackFormat.Channels);
        int captureChannels = Math.Max(1, captureFormat.Channels);
        var mapping = ResolveActiveChannelMapping();

        // The sweep is generated once as mono at the playback sample rate; routing later copies it
        // onto the mapped output channels.
        float[] monoSweep = _signalGenerator.GenerateLogSweep(
            plan.StartHz,
            plan.EndHz,
            plan.DurationSeconds,
            playbackFormat.SampleRate,
            channels: 1);
        // Scales in place so the sweep peak sits at plan.LevelDbFs; this runs before routing, so
        // the routed buffer carries the same level.
        CableSweepTestService.ScaleInterleavedToPeakDbFs(monoSweep, plan.LevelDbFs);

        float[] routedSweep = CableTestChannelRoutingHelper.BuildRoutedPlaybackSweep(
            monoSweep,
            playChannels,
            mapping);

        // With IsSmaartAsioMeasurementSetup the ASIO input selections are used, otherwise the
        // sweep wizard selections; the capture channel count is passed as the bound.
        int micCaptureIdx = CableTestChannelRoutingHelper.ResolveMicCaptureChannelIndex(
            IsSmaartAsioMeasurementSetup,
            AsioMicInputChannelIndex,
            SweepMicInputChannelIndex,
            captureChannels);
        int refCaptureIdx = CableTestChannelRoutingHelper.ResolveRefCaptureChannelIndex(
            IsSmaartAsioMeasurementSetup,
            AsioRefInputChannelIndex,
            SweepReferenceSelectionIndex,
            captureChannels);
        // A missing left output defaults to channel 0 and is clamped to the device; for example,
        // mapping 5 on a 2-channel output gives 1.
        int leftOut = Math.Clamp(mapping.OutputLeftChannel ?? 0, 0, playChannels - 1);
        DiagnosticLog.CableTest("channel_route " + CableTestChannelRoutingHelper.FormatRoutingLog(
            micCaptureIdx,
            refCaptureIdx,
            leftOut,
            IsSmaartAsioMeasurementSetup));

        // Returns the unrouted mono sweep beside the routed buffer, together with the resolved
        // capture indices and left output.
        return new CableTestSweepPlayback(monoSweep, routedSweep, micCaptureIdx, refCaptureIdx, leftOut);
    }
    #endregion Cable sweep playback

    #region Measurement snapshot bridge (Stage 0 — reuse Saved Traces)

    /// <summary>
    /// Capture is offered only when the cable panel is visible, no test is running and the resolved
    /// result has capture data.
    /// </summary>
    public bool CanCaptureCableTestSnapshot =>
        ShowCableTestPanel
        && !IsCableTestRunning
        && CableTestSnapshotCaptureHelper.HasCaptureData(ResolveCableTestSnapshotSource());

    /// <summary>
    /// Prefers the result stored for the currently selected cable mode and falls back to the most
    /// recent run.
    /// </summary>
    private CableSweepTestResult? ResolveCableTestSnapshotSource() =>
        GetCableTestResultForSelectedMode() ?? _lastCableTestResult;

    internal bool TryBuildCableTestMeasurementSnapshot(out MeasurementSnapshot? snapshot)
    {
        snapshot = null;
        var source = ResolveCableTestSnapshotSource();
        // Fails with a null snapshot when the source has no usable frequency, magnitude, phase and
        // coherence arrays.
        if (!CableTestSnapshotCaptureHelper.TryGetCaptureArrays(
                source,
                out var freqs,
                out var magDb,
                out var phaseDeg,
                out var coherence)
            || source == null)
        {
            return false;
        }

        // Counts the saved snapshots that are already cable measurements, so the default name gets
        // the next number in that series.
        int existingCableSnapshots = CableTestSnapshotCaptureHelper.CountCableSnapshots(
            MeasurementSnapshots.Select(x => x.Payload.MeasurementMode));

        // The point count is the frequency array length; the colour comes from the next palette
        // entry.
        snapshot = MeasurementSnapshotCaptureHelper.Build(
            freqs,
            magDb,
            phaseDeg,
            coherence,
            CableTestSnapshotCaptureHelper.BuildMeasurementModeLabel(source),
            CableTestSnapshotCaptureHelper.ResolveDelayMs(source),
            CableTestSnapshotCaptureHelper.BuildPolarityLine(source),
            CableTestSnapshotCaptureHelper.ResolveCorrelation(source),
            freqs.Length,
            CableTestSnapshotCaptureHelper.DefaultSnapshotName(existingCableSnapshots),
            MeasurementSnapshotColorPalette.NextArgb());

        // The log reports the mean of finite magnitudes only; for example, [-3, NaN, -5] logs
        // -4.0, and it logs NaN if no value is finite.
        var finite = magDb.Where(double.IsFinite).ToArray();
        DiagnosticLog.CableTest(
            $"snapshot_capture wysiwyg points={freqs.Length} mode={source.Mode} verdict={source.Result} " +
            $"magMid={(finite.Length > 0 ? finite.Average() : double.NaN):F1}");
        return true;
    }

    /// <summary>
    /// Call after the cable result, the running state or the panel visibility changes, so the
    /// capture button and the strip hint re-evaluate.
    /// </summary>
    private void NotifyCableTestSnapshotCaptureChanged()
    {
        OnPropertyChanged(nameof(CanCaptureCableTestSnapshot));
        OnPropertyChanged(nameof(MeasurementSnapshotStripHint));
    }
    #endregion Measurement snapshot bridge (Stage 0 — reuse Saved Traces)

    #region Capture diagnostics

    /// <summary>Logs RMS/peak for both input channels after capture.</summary>
    private CaptureDiagnosticHelper.Result RunAndLogCaptureDiagnostic(
        string source,
        int captureChannels,
        int sampleRate,
        string captureFormat,
        int selectedMicChannelIndex,
        string selectedMicLabel,
        string inputChannel0Label,
        string inputChannel1Label,
        IReadOnlyList<float> ch0Waveform,
        IReadOnlyList<float> ch1Waveform,
        float ch0PeakAbs,
        float ch1PeakAbs,
        double generatedToneHz,
        double outputLevelDbFs)
    {
        // Either format can be null here; output channels then default to 1 and bit depth to 0.
        var playbackFormat = _audioEngine.PlaybackWaveFormat;
        var captureWaveFormat = _audioEngine.CaptureWaveFormat;
        int outputChannels = Math.Max(1, playbackFormat?.Channels ?? 1);
        int bitsPerSample = captureWaveFormat?.BitsPerSample ?? 0;
        // Bytes per sample are 0 when the bit depth is unknown and at least 1 otherwise; 24 bits
        // gives 3.
        int bytesPerSample = bitsPerSample > 0 ? Math.Max(1, bitsPerSample / 8) : 0;

        // ActualSampleRate is the playback rate when known, else the sampleRate the caller passed
        // in.
        var diag = CaptureDiagnosticHelper.Run(new CaptureDiagnosticHelper.Request(
            Source: source,
            CaptureChannels: captureChannels,
            SampleRate: sampleRate,
            CaptureFormat: captureFormat,
            SelectedMicChannelIndex: selectedMicChannelIndex,
            SelectedMicLabel: selectedMicLabel,
            InputChannel0Label: inputChannel0Label,
            InputChannel1Label: inputChannel1Label,
            InputDeviceName: SelectedMic?.DisplayName,
            InputDeviceId: SelectedMicDeviceId,
            OutputDeviceName: SelectedOutput?.DisplayName,
            OutputDeviceId: SelectedOutputDeviceId,
            OutputChannels: outputChannels,
            WasapiMode: _audioEngine.CaptureShareModeLabel,
            Ch0Waveform: ch0Waveform,
            Ch1Waveform: ch1Waveform,
            Ch0PeakAbs: ch0PeakAbs,
            Ch1PeakAbs: ch1PeakAbs,
            GeneratedToneHz: generatedToneHz,
            OutputLevelDbFs: outputLevelDbFs,
            ActualSampleRate: playbackFormat?.SampleRate ?? sampleRate,
            CaptureBitsPerSample: bitsPerSample,
            CaptureBytesPerSample: bytesPerSample));

        // Every line the helper produced goes to the capture diagnostic log before the result
        // returns to the caller.
        foreach (var line in diag.LogLines)
        {
            DiagnosticLog.CaptureDiag(line);
        }

        return diag;
    }

    #endregion Capture diagnostics

    #region Chart cursor signal hint (cable test verdict)

    /// <summary>
    /// When coherence data exist: interpolate γ at cursor frequency. Otherwise cursor overlay has no extra hint.
    /// </summary>
    internal string ResolveChartCursorSignalQualityLabel(double frequencyHz)
    {
        // Localized labels are fetched once and handed to the helper, which picks one by γ² value.
        var tGood = Loc.T("ChartCursor_SignalGood");
        var tFair = Loc.T("ChartCursor_SignalFair");
        var tWeak = Loc.T("ChartCursor_SignalWeak");
        var tUnknown = Loc.T("ChartCursor_SignalUnknown");

        // The coherence path needs both measured frequencies and γ² arrays to be non-empty.
        if (_lastMeasuredFreq is { Length: > 0 } fQ &&
            _lastMeasuredCoherenceGamma2 is { Length: > 0 } gamFull)
        {
            // A coherence array resampled to the display grid is preferred; it, or the full array,
            // is used only if its length matches the frequency array.
            var cohPick = TryResolveSweepCoherenceForDisplayGrid(fQ);
            IReadOnlyList<double> coh = cohPick ?? gamFull;
            if (coh.Count == fQ.Length)
            {
                // Interpolates γ² at the cursor frequency; a non-finite result falls through to
                // the verdict-based label below.
                double g2 = ChartCursorSignalQualityHelper.TryInterpolateGamma2(frequencyHz, coh, fQ);
                if (double.IsFinite(g2))
                {
                    return ChartCursorSignalQualityHelper.ResolveLabel(
                        g2, tGood, tFair, tWeak, tUnknown);
                }
            }
        }

        // Without a valid sweep there is no verdict to show, so the overlay gets an empty hint.
        if (!LastSweepValid)
        {
            return string.Empty;
        }

        // Maps the last measurement verdict to a label: Pass to good, Warning to fair, Fail to
        // weak, and any other kind to empty.
        return _lastMeasurementQualitySnapshot.Kind switch
        {
            Models.LastMeasurementQualityKind.Pass => tGood,
            Models.LastMeasurementQualityKind.Warning => tFair,
            Models.LastMeasurementQualityKind.Fail => tWeak,
            _ => string.Empty,
        };
    }

    #endregion Chart cursor signal hint (cable test verdict)

    #region Chart vertical display offset (dB)

    /// <summary>Display-only shift of Y values on screen; does not alter <see cref="_lastMeasuredDb"/>.</summary>
    internal double ChartVerticalDisplayOffsetDb => _chartVerticalDisplayOffsetDb;

    /// <summary>
    /// Needs a plot and a context where a magnitude axis is shown: live RTA, pink noise, RTA, Noise
    /// TF, sweep series or a valid sweep.
    /// </summary>
    internal bool CanAdjustChartVerticalDisplayOffset =>
        AnalysisPlot != null && IsChartVerticalDisplayOffsetContext();

    private bool IsChartVerticalDisplayOffsetContext()
    {
        if (IsOperatorLiveRtaMode() && LiveRtaMonitorRequested)
        {
            return true;
        }

        if (ShowRtaMagnitudeAxisScrollControls
            || IsPinkNoiseSignalType(SelectedSignalType)
            || IsStartupMicRtaActive()
            || _measuredSeriesSource == MeasuredSeriesSourceKind.RtaMeasured
            || _measuredSeriesSource == MeasuredSeriesSourceKind.NoiseTfMeasured
            || _measuredSeriesSource == MeasuredSeriesSourceKind.SweepMeasured
            || IsNoiseTfOperatorMode()
            || LastSweepValid)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// In a Noise TF magnitude viewport the viewport itself is moved; otherwise generic vertical
    /// navigation steps by +1.
    /// </summary>
    [RelayCommand]
    private void ScrollRtaMagnitudeAxisUp()
    {
        if (IsNoiseTfMagnitudeViewportContext())
        {
            NudgeNoiseTfMagnitudeViewportVisual(moveViewUp: true, modifiers: 0);
            return;
        }

        NudgeChartVerticalNavigation(1, modifiers: 0);
    }

    /// <summary>
    /// Mirror of the up command, using -1 for generic navigation.
    /// </summary>
    [RelayCommand]
    private void ScrollRtaMagnitudeAxisDown()
    {
        if (IsNoiseTfMagnitudeViewportContext())
        {
            NudgeNoiseTfMagnitudeViewportVisual(moveViewUp: false, modifiers: 0);
            return;
        }

        NudgeChartVerticalNavigation(-1, modifiers: 0);
    }

    /// <summary>
    /// Resets vertical navigation and shows a toast.
    /// </summary>
    [RelayCommand]
    private void ResetRtaMagnitudeAxisView() =>
        ResetChartVerticalNavigation(showToast: true);

    /// <summary>
    /// Adjust display offset by a step. Use signed <paramref name="direction"/>.
    /// </summary>
    internal void NudgeChartVerticalDisplayOffset(int direction, double stepDb)
    {
        // A zero direction, a non-positive step or an unavailable context is ignored with no state
        // change.
        if (direction == 0 || stepDb <= 0 || !CanAdjustChartVerticalDisplayOffset)
        {
            return;
        }

        // The offset accumulates; for example, direction -1 with step 3 from +6 dB gives +3 dB,
        // and the toast reports -3 dB.
        var delta = direction * stepDb;
        // Manual nudging turns display auto-fit off before the offset changes and the chart
        // redraws.
        DisableChartDisplayAutoFitFromManualOverride();
        _chartVerticalDisplayOffsetDb += delta;
        ApplyChartVerticalDisplayOffsetToActiveChart();
        OnPropertyChanged(nameof(RtaMagnitudeAxisScrollHint));
        PushChartDisplayOffsetToast(delta);
    }

    internal void ResetChartVerticalDisplayOffset(bool showToast = true)
    {
        // Offsets under 0.05 dB count as none; if no offset, auto-fit override or leveled view
        // exists, the reset does nothing.
        var hadOffset = Math.Abs(_chartVerticalDisplayOffsetDb) >= 0.05;
        var hadAutoFitOverride = !_chartDisplayAutoFitEnabled;
        var hadLeveledView = _liveRtaLeveledViewportActive;
        if (!hadOffset && !hadAutoFitOverride && !hadLeveledView)
        {
            return;
        }

        // Clears the offset, any pending auto-level and the leveled viewport, restores auto-fit,
        // and then redraws.
        _chartVerticalDisplayOffsetDb = 0d;
        _rtaAutoLevelPending = false;
        _liveRtaLeveledViewportActive = false;
        ResetChartDisplayAutoFitFromManualReset();
        ApplyChartVerticalDisplayOffsetToActiveChart();
        // The live RTA monitor reapplies its SPL axis after the reset.
        if (IsSidebarLiveRtaMonitorActive())
        {
            ApplyRtaMagnitudeAxisForLiveRtaSpl();
        }

        OnPropertyChanged(nameof(RtaMagnitudeAxisScrollHint));

        // A toast appears only if an offset or leveled view was undone; undoing an auto-fit
        // override alone stays silent.
        if (showToast && (hadOffset || hadLeveledView))
        {
            PushToast("Display offset reset");
        }
    }

    /// <summary>Offsets magnitudes for display only (same point count as stored spectrum).</summary>
    internal static double[] ApplyChartVerticalDisplayOffsetToMagnitudes(
        IReadOnlyList<double> magnitudeDb,
        double displayOffsetDb)
    {
        // Empty input or an offset below 1e-9 returns a copy (a cloned array when possible), so
        // callers never hold the stored spectrum itself.
        if (magnitudeDb.Count == 0 || Math.Abs(displayOffsetDb) < 1e-9)
        {
            return magnitudeDb is double[] arr ? (double[])arr.Clone() : magnitudeDb.ToArray();
        }

        var shifted = new double[magnitudeDb.Count];
        for (int i = 0; i < magnitudeDb.Count; i++)
        {
            double v = magnitudeDb[i];
            // Non-finite values become NaN; for example, [-20, +∞] with +6 dB gives [-14, NaN].
            shifted[i] = double.IsFinite(v) ? v + displayOffsetDb : double.NaN;
        }

        return shifted;
    }

    private void ApplyChartVerticalDisplayOffsetToActiveChart()
    {
        if (AnalysisPlot == null)
        {
            return;
        }

        // Pins the frequency axis range before any branch redraws, so an offset change cannot move
        // the X axis.
        AnalysisPlotFactory.EnsureFixedFrequencyAxisRange(AnalysisPlot, "DisplayOffset");

        // Live RTA is repainted from its last frame and returns early, before the RTA and sweep
        // branches.
        if (IsSidebarLiveRtaMonitorActive()
            || (IsOperatorLiveRtaMode() && LiveRtaMonitorRequested))
        {
            TryRepaintLiveRtaChartFromLastFrame(force: true);
            ApplyRtaMagnitudeAxisForLiveRtaSpl();
            AnalysisPlot.InvalidatePlot(false);
            return;
        }

        if (IsPinkNoiseSignalType(SelectedSignalType) || _measuredSeriesSource == MeasuredSeriesSourceKind.RtaMeasured)
        {
            // A fresh display spectrum with SPL offset is built only while pink noise measures and
            // frequency and dB arrays match in length; otherwise stored bands are redrawn.
            if (IsPinkNoiseMeasureActive()
                && _lastMeasuredFreq is { Length: > 0 } fHighlight
                && _lastMeasuredDb is { Length: > 0 } dbRaw
                && fHighlight.Length == dbRaw.Length)
            {
                var splShift = BuildRtaChartDisplayMagnitudes(dbRaw, fHighlight, SplOffsetDb, out _);
                ApplyRtaChartPlotPoints(fHighlight, splShift, out var bandsHighlight, out var dbHighlight);
                HardDrawPinkRtaChart(
                    bandsHighlight,
                    dbHighlight,
                    _lastMeasuredCoherenceGamma2,
                    SplOffsetDb,
                    analyzerMs: 0,
                    reason: "DisplayOffset");
            }
            else
            {
                RedrawRtaChartFromStoredBands();
            }

            // RTA views keep their vertical centre; the sweep branch below reapplies its fixed window.
            ApplyRtaMagnitudeAxisForCurrentMode();
            AnalysisPlot.InvalidatePlot(false);
            return;
        }

        // Sweep views reapply their magnitude display mode and fixed axis window; if no branch
        // matches, only the axis range is pinned.
        if (LastSweepValid || _measuredSeriesSource == MeasuredSeriesSourceKind.SweepMeasured)
        {
            ApplySweepMagnitudeDisplayModeToChart(false);
            ApplySweepMagnitudeAxisView();
            AnalysisPlot.InvalidatePlot(false);
        }
    }

    /// <summary>
    /// Deltas under 0.05 dB raise no toast; the text has no decimals and a plus sign for
    /// non-negative values, so 3 shows "+3 dB".
    /// </summary>
    private void PushChartDisplayOffsetToast(double deltaDb)
    {
        if (Math.Abs(deltaDb) < 0.05)
        {
            return;
        }

        var sign = deltaDb >= 0 ? "+" : string.Empty;
        PushToast($"Display offset: {sign}{deltaDb:0} dB");
    }

    /// <summary>
    /// Clears the offset without redraw, auto-fit change or toast, unlike
    /// ResetChartVerticalDisplayOffset.
    /// </summary>
    private void ResetChartVerticalDisplayOffsetState()
    {
        _chartVerticalDisplayOffsetDb = 0d;
        OnPropertyChanged(nameof(RtaMagnitudeAxisScrollHint));
    }

    #endregion Chart vertical display offset (dB)

    #region Clean operator UI layout (grid columns / panel widths)

    /// <summary>
    /// Always true, so every property that needs !UseCleanOperatorUi is false and the clean panels
    /// follow IsOperatorMode alone.
    /// </summary>
    public bool UseCleanOperatorUi => true;

    /// <summary>Legacy technician toggles — not used in clean UI.</summary>
    public bool ShowOperatorInspectorColumn =>
        !UseCleanOperatorUi && (ShowOperatorInspectorPanel || ShowOperatorInspectorToggleButton);

    public bool ShowTechnicianToolsTopBarButton => !UseCleanOperatorUi;

    public bool ShowTechnicianToolsSidebarButton => !UseCleanOperatorUi;

    public bool ShowStandardLiteTopBarButtons => !UseCleanOperatorUi;

    public bool ShowOperatorModeBadge => !UseCleanOperatorUi;

    public bool ShowOperatorChartDetailedWorkflowHeader =>
        IsOperatorMode && !UseCleanOperatorUi;

    public bool ShowOperatorCleanChartStatusBar => IsOperatorMode && UseCleanOperatorUi;

    public bool ShowOperatorChartRightInfoPanels => IsOperatorMode && UseCleanOperatorUi;

    public bool ShowStatusBarTechnicalDetails => !UseCleanOperatorUi;

    /// <summary>
    /// Writes the first matching status in order: cable test running, Noise TF mode, sweep result
    /// view, live RTA monitor, last cable result, then the general builder.
    /// </summary>
    internal void RefreshOperatorCleanChartStatus()
    {
        if (!UseCleanOperatorUi || !IsOperatorMode)
        {
            return;
        }

        // Only the status line changes here; placeholder and overlay notifications are raised only
        // in the Noise TF and general branches.
        if (IsCableTestRunning)
        {
            OperatorCleanChartStatusLine = CableTestDisplayHelper.FormatRunningChartStatusLine(
                SelectedCableTestMode);
            OnPropertyChanged(nameof(OperatorCleanChartStatusLine));
            return;
        }

        if (IsNoiseTfOperatorMode())
        {
            OperatorCleanChartStatusLine = ResolveNoiseTfCleanChartStatusLine();
            OnPropertyChanged(nameof(OperatorCleanChartStatusLine));
            OnPropertyChanged(nameof(ShowChartPanelReadyPlaceholder));
            OnPropertyChanged(nameof(ShowAnalyzerSweepDelayFloatingOverlay));
            return;
        }

        if (IsSweepResultViewActive())
        {
            // A valid sweep gets fixed text; otherwise the builder runs with NaN delay and all
            // phase and pink flags false.
            OperatorCleanChartStatusLine = LastSweepValid
                ? "Sweep — measured response"
                : OperatorCleanChartStatusHelper.Build(
                    new OperatorCleanChartStatusHelper.Input(
                        IsMeasuring,
                        IsMeasuring ? SelectedSignalType : null,
                        MeasurementProgress,
                        LastSweepValid,
                        double.NaN,
                        false,
                        false,
                        false,
                        PinkRtaCaptureStatusLine,
                        SweepMeasureProgressLine,
                        _lastMeasurementQualitySnapshot));
            OnPropertyChanged(nameof(OperatorCleanChartStatusLine));
            return;
        }

        if (IsSidebarLiveRtaMonitorActive())
        {
            // Chooses the listening text once the SPL FFT is active, else the starting text.
            OperatorCleanChartStatusLine = IsLiveRtaSplFftActive()
                ? Loc.T("LiveRta_Status_ListeningMic")
                : Loc.T("LiveRta_Status_Starting");
            OnPropertyChanged(nameof(OperatorCleanChartStatusLine));
            return;
        }

        if (_lastCableTestResult != null)
        {
            OperatorCleanChartStatusLine = CableTestDisplayHelper.FormatDoneChartStatusLine(
                _lastCableTestResult);
            OnPropertyChanged(nameof(OperatorCleanChartStatusLine));
            return;
        }

        // Uses the locked delay when a lock trust exists and the value is finite, else the sweep
        // total delay, else NaN.
        var lockedPolarityDelayMs = _operatorMeasuredDelayLockTrust != MeasuredDelayLockTrust.None
                                    && double.IsFinite(_operatorLockedDelayMs)
            ? _operatorLockedDelayMs
            : _lastSweepMeasurementResult?.TotalMeasuredDelayMs ?? double.NaN;

        // Correlation comes from external TF metrics at the forced delay, then from sweep
        // alignment, else NaN.
        var externalPolarityCorr = _lastExternalTfMetrics?.AlignmentCorrelationAtForcedDelay
                                   ?? _lastSweepMeasurementResult?.AlignmentCorrelation
                                   ?? double.NaN;

        // The delay counts as a stable candidate only with a sweep result; acoustic TF sweeps use
        // overlay trust, other sweeps use candidate trust.
        var polarityDelayIsStableCandidate = _lastSweepMeasurementResult != null
                                             && (_lastSweepUsedAcousticTfPath
                                                    ? DspElectronicLoopbackDiagnosticHelper
                                                        .EvaluateOverlayDelayTrust(
                                                            _lastSweepMeasurementResult,
                                                            isAcousticTf: true,
                                                            _lastExternalTfMetrics)
                                                        .IsTrustedCandidate
                                                    : DspElectronicLoopbackDiagnosticHelper
                                                        .EvaluateDelayCandidateTrust(
                                                            _lastSweepMeasurementResult,
                                                            _lastExternalTfMetrics)
                                                        .IsTrustedCandidate);

        var sweepMag = _lastSweepMeasurementResult;
        OperatorCleanChartStatusLine = OperatorCleanChartStatusHelper.Build(
            new OperatorCleanChartStatusHelper.Input(
                IsMeasuring,
                IsMeasuring ? SelectedSignalType : null,
                MeasurementProgress,
                LastSweepValid,
                lockedPolarityDelayMs,
                sweepMag?.PhaseRadians is { Length: > 0 },
                PolarityPhaseTrustDisplayHelper.IsDelayTrustedForPhaseReady(
                    _operatorMeasuredDelayLockTrust,
                    externalPolarityCorr,
                    polarityDelayIsStableCandidate),
                PinkRtaPlayActive,
                PinkRtaCaptureStatusLine,
                SweepMeasureProgressLine,
                _lastMeasurementQualitySnapshot));
        OnPropertyChanged(nameof(OperatorCleanChartStatusLine));
        OnPropertyChanged(nameof(ShowChartPanelReadyPlaceholder));
        OnPropertyChanged(nameof(ShowAnalyzerSweepDelayFloatingOverlay));
    }

    /// <summary>
    /// Raises every layout property that depends on the clean UI flag, then the cable and inspector
    /// groups.
    /// </summary>
    private void NotifyCleanOperatorUiChanged()
    {
        OnPropertyChanged(nameof(UseCleanOperatorUi));
        OnPropertyChanged(nameof(ShowOperatorInspectorColumn));
        OnPropertyChanged(nameof(ShowTechnicianToolsTopBarButton));
        OnPropertyChanged(nameof(ShowTechnicianToolsSidebarButton));
        OnPropertyChanged(nameof(ShowStandardLiteTopBarButtons));
        OnPropertyChanged(nameof(ShowOperatorModeBadge));
        OnPropertyChanged(nameof(ShowOperatorChartDetailedWorkflowHeader));
        OnPropertyChanged(nameof(ShowOperatorCleanChartStatusBar));
        OnPropertyChanged(nameof(ShowOperatorChartRightInfoPanels));
        OnPropertyChanged(nameof(ShowLiveRtaSpectrumViewControlsInSidebar));
        OnPropertyChanged(nameof(ShowLiveRtaSpectrumViewControlsInLeftPanel));
        OnPropertyChanged(nameof(ShowAnalyzerSweepDelayFloatingOverlay));
        OnPropertyChanged(nameof(ShowMainWindowSweepResultMiniCard));
        OnPropertyChanged(nameof(ShowChartPanelReadyPlaceholder));
        OnPropertyChanged(nameof(ShowRtaChartCornerControlsOnPlot));
        OnPropertyChanged(nameof(ShowRtaBandScreenshotLabelOnPlot));
        OnPropertyChanged(nameof(ShowStatusBarTechnicalDetails));
        OnPropertyChanged(nameof(ShowOperatorCompactStatusLine));
        OnPropertyChanged(nameof(ShowAutoEqWizardPanel));
        NotifyCableTestUiChanged();
        NotifyOperatorInspectorLayoutChanged();
    }

    /// <summary>Minimum height for the analysis plot area (host + chart).</summary>
    public double AnalysisPlotMinHeight =>
        SmallScreenLayoutHelper.ResolveAnalysisPlotMinHeight(IsCompactLayout);

    /// <summary>
    /// Sidebar and inspector sizes come from the helper and depend only on IsCompactLayout.
    /// </summary>
    public System.Windows.GridLength LeftSidebarColumnWidth =>
        new(SmallScreenLayoutHelper.ResolveLeftSidebarWidth(IsCompactLayout));

    public double LeftSidebarColumnMinWidth =>
        SmallScreenLayoutHelper.ResolveLeftSidebarMinWidth(IsCompactLayout);

    public double LeftSidebarColumnMaxWidth =>
        SmallScreenLayoutHelper.ResolveLeftSidebarMaxWidth(IsCompactLayout);

    /// <summary>Right inspector column width.</summary>
    public double InspectorPanelWidth =>
        SmallScreenLayoutHelper.ResolveInspectorPanelWidth(IsCompactLayout);

    public double InspectorPanelMinWidth =>
        SmallScreenLayoutHelper.ResolveInspectorPanelMinWidth(IsCompactLayout);

    /// <summary>
    /// The right info column width depends on whether the panels are shown and on the Noise TF
    /// drawer mode, open state and compactness.
    /// </summary>
    public System.Windows.GridLength ChartRightInfoColumnWidth =>
        new(SmallScreenLayoutHelper.ResolveChartRightInfoColumnWidth(
            ShowOperatorChartRightInfoPanels,
            IsNoiseTfRightPanelDrawerMode,
            IsNoiseTfRightPanelDrawerOpen,
            IsNoiseTfRightPanelCompact));

    public double ChartRightInfoColumnMinWidth =>
        SmallScreenLayoutHelper.ResolveChartRightInfoColumnMinWidth(
            ShowOperatorChartRightInfoPanels,
            IsNoiseTfRightPanelDrawerMode,
            IsNoiseTfRightPanelDrawerOpen,
            IsNoiseTfRightPanelCompact);

    public double ChartRightInfoColumnMaxWidth =>
        SmallScreenLayoutHelper.ResolveChartRightInfoColumnMaxWidth(IsNoiseTfRightPanelCompact);

    public double ChartRightSidebarMinWidth =>
        ChartRightInfoColumnMinWidth;

    public double ChartRightSidebarMaxWidth =>
        ChartRightInfoColumnWidth.Value > 0
            ? ChartRightInfoColumnMaxWidth
            : ChartRightInfoColumnMaxWidth;

    /// <summary>Minimum height for the snapshot strip.</summary>
    public double MeasurementSnapshotStripMinHeight =>
        SmallScreenLayoutHelper.ResolveMeasurementSnapshotStripMinHeight(IsCompactLayout);

    /// <summary>
    /// Reads the work area height stored by the last ApplyResponsiveLayout call.
    /// </summary>
    public bool ShowMeasurementSnapshotStrip =>
        SmallScreenLayoutHelper.ShouldShowMeasurementSnapshotStrip(
            IsCompactLayout,
            _lastWorkAreaHeight);

    /// <summary>
    /// The advanced expander is hidden in both compact and drawer modes, while tech details hide
    /// only when compact.
    /// </summary>
    public bool ShowNoiseTfAdvancedExpander =>
        ShowChartNoiseTfControlPanel && !IsNoiseTfRightPanelCompact && !IsNoiseTfRightPanelDrawerMode;

    public bool ShowNoiseTfTechDetailsExpander =>
        ShowChartNoiseTfControlPanel && !IsNoiseTfRightPanelCompact;

    public bool ShowNoiseTfDrawerToggleButton =>
        ShowOperatorChartRightInfoPanels && IsNoiseTfRightPanelDrawerMode;

    /// <summary>
    /// In drawer mode the content shows only while the drawer is open.
    /// </summary>
    public bool ShowChartRightSidebarContent =>
        ShowOperatorChartRightInfoPanels &&
        (!IsNoiseTfRightPanelDrawerMode || IsNoiseTfRightPanelDrawerOpen);

    public string NoiseTfDrawerToggleButtonText =>
        IsNoiseTfRightPanelDrawerOpen ? "≪ Noise TF" : "Noise TF ≫";

    /// <param name="workAreaWidth">Work area width (screen).</param>
    /// <param name="workAreaHeight">Work area height (screen).</param>
    internal void ApplyCompactLayoutFromWorkArea(double workAreaWidth, double workAreaHeight)
    {
        // Uses the work area as the window size as well, so both compact checks see the same
        // dimensions.
        ApplyResponsiveLayout(workAreaWidth, workAreaHeight, workAreaWidth, workAreaHeight);
    }

    internal void ApplyResponsiveLayout(
        double workAreaWidth,
        double workAreaHeight,
        double windowWidth,
        double windowHeight)
    {
        // Sizes are stored first so properties such as ShowMeasurementSnapshotStrip see them when
        // notified below.
        _lastWorkAreaHeight = workAreaHeight;
        _lastLayoutWidth = windowWidth;
        _lastLayoutHeight = windowHeight;

        // Compactness follows the work area; Noise TF compact and drawer states follow the window
        // width.
        bool compact = SmallScreenLayoutHelper.IsCompactLayout(workAreaWidth, workAreaHeight);
        bool noiseCompact = SmallScreenLayoutHelper.IsNoiseTfRightPanelCompact(windowWidth);
        bool noiseDrawer = SmallScreenLayoutHelper.IsNoiseTfRightPanelDrawer(windowWidth);

        // A compact layout closes the inspector drawer.
        if (compact)
        {
            IsOperatorInspectorDrawerOpen = false;
        }

        // Entering drawer mode starts with the drawer closed; outside drawer mode the panel is
        // always open.
        if (noiseDrawer && !IsNoiseTfRightPanelDrawerMode)
        {
            IsNoiseTfRightPanelDrawerOpen = false;
        }

        if (!noiseDrawer)
        {
            IsNoiseTfRightPanelDrawerOpen = true;
        }

        IsCompactLayout = compact;
        // Drawer mode implies a compact Noise TF panel even when the width alone would not.
        IsNoiseTfRightPanelCompact = noiseCompact || noiseDrawer;
        IsNoiseTfRightPanelDrawerMode = noiseDrawer;

        DiagnosticLog.Ui(
            $"[UI] ResponsiveLayout compact={compact} noiseCompact={noiseCompact} drawer={noiseDrawer} " +
            $"open={IsNoiseTfRightPanelDrawerOpen} win={windowWidth:F0}x{windowHeight:F0} " +
            $"work={workAreaWidth:F0}x{workAreaHeight:F0}");
        // Bindings update only after all flags are set, so they see one consistent layout.
        NotifyCompactLayoutChanged();
    }

    [RelayCommand]
    private void ToggleNoiseTfRightPanelDrawer()
    {
        // Flips only the open state; drawer mode itself still comes from ApplyResponsiveLayout.
        IsNoiseTfRightPanelDrawerOpen = !IsNoiseTfRightPanelDrawerOpen;
        NotifyCompactLayoutChanged();
    }

    #endregion Clean operator UI layout (grid columns / panel widths)
}
