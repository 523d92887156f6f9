/*
 * Implements the operator-facing parts of the main view model: the measurement-mode choices, the
 * smart Export FIR button and its flow, the compact and smart status lines, WASAPI channel routing
 * checks, and a performance HUD refreshed once per second. Most members snapshot view-model state
 * into an input record and pass it to a static helper, which returns labels, steps or decisions;
 * the view model then assigns properties and raises PropertyChanged itself.
 * RunOperatorSmartExportFirAsync chains these stages in a fixed order: measurement check, region
 * prompt, auto FIR build, safety gate, then export. The WASAPI channel refresh sets a reentrancy
 * flag, so a refresh started while one is running returns at once.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using NAudio.Wave;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using OxyPlot.Legends;
using MineLix.Services.Analysis;
using MineLix.Services.Diagnostics;
using MineLix.Models;
using MineLix.Services;
using MineLix.Services.Audio;
using MineLix.Services.Measurement;
using MineLix.Models.Audio;
using MineLix.Services.Ui;
using MineLix.Views;
using PointAnnotation = OxyPlot.Annotations.PointAnnotation;
namespace MineLix.ViewModels
{
    public partial class MainViewModel
    {
        /// <summary>
        /// Rebuilds the mode list with localized labels and offers only Sweep and pink-noise TF,
        /// then reselects the previous mode, or its nearest offered equivalent.
        /// </summary>
        private void RefreshOperatorMeasurementModeOptionLabels()
        {
            // Captured before the list is cleared, so the same mode can be reselected once the
            // entries are rebuilt.
            var preferred = SelectedOperatorMeasurementMode;
            OperatorMeasurementModeOptions.Clear();
            OperatorMeasurementModeOptions.Add(new OperatorMeasurementModeUiItem(
                OperatorMeasurementMode.Sweep,
                Loc.T("Operator_Mode_Sweep")));
            OperatorMeasurementModeOptions.Add(new OperatorMeasurementModeUiItem(
                OperatorMeasurementMode.PinkNoiseTransferFunction,
                Loc.T("Operator_Mode_PinkNoiseTf")));
            OnPropertyChanged(nameof(OperatorMeasurementModeOptions));

            // PinkNoiseMeasure and LiveRtaSpl have no entry in the rebuilt list, so either one
            // maps to the pink-noise TF entry; Sweep and pink-noise TF pass through unchanged.
            if (preferred == OperatorMeasurementMode.PinkNoiseMeasure
                || preferred == OperatorMeasurementMode.LiveRtaSpl)
            {
                preferred = OperatorMeasurementMode.PinkNoiseTransferFunction;
            }

            SelectedOperatorMeasurementMode = preferred;
        }

        public bool ShowOperatorSystemStatusCard => IsTechnicianMode;
        public bool ShowOperatorCompactStatusLine =>
            UseCleanOperatorUi && IsOperatorMode;

        /// <summary>
        /// The label is recomputed from live state on every read, and the tooltip below reuses this
        /// resolved label so the two cannot disagree.
        /// </summary>
        public string OperatorAutoToolsExportFirButtonText =>
            OperatorSmartExportFirUiHelper.ResolveButtonLabel(BuildExportButtonLabelInput());

        public string OperatorAutoToolsExportFirTooltip =>
            OperatorSmartExportFirUiHelper.ResolveButtonTooltip(
                BuildExportButtonLabelInput(),
                OperatorAutoToolsExportFirButtonText);

        /// <summary>
        /// Gathers the state that drives the export button label. A preview counts only when the
        /// preview flag is on and a cached FIR plan exists. With no verify session, the result is
        /// null, so FirWorking is false and polarity falls back to Unknown.
        /// </summary>
        private OperatorSmartExportFirUiHelper.ExportButtonLabelInput BuildExportButtonLabelInput()
        {
            var session = _firVerifySession;
            var result = session?.LastMultiPassResult;
            var hasMeasurement = LastSweepValid;
            var hasRegion = _phaseRegionBounds is { IsValid: true };
            var hasPreview = AutoFirPreviewActive && _cachedPhaseZeroFirPlan != null;
            return new OperatorSmartExportFirUiHelper.ExportButtonLabelInput(
                hasMeasurement,
                hasRegion,
                hasPreview,
                _autoFirPreviewSafety?.FirEffectReport,
                _autoFirMagnitudeBadge,
                _autoFirPreviewSafety?.ExportStatus,
                session is not null,
                result is not null,
                result?.Status == FirVerifyMultiPassStatus.FirWorking,
                _lastMeasuredPolarityReport?.Kind ?? MeasuredPolarityKind.Unknown,
                _autoFirPreviewSafety?.ExportLockReason);
        }

        /// <summary>
        /// Adds the workflow step prefix "3 " to each known label. Any label the helper returns
        /// that has no arm here shows as "3 Export FIR", so a new helper label needs its own arm to
        /// appear.
        /// </summary>
        public string OperatorAutoToolsExportFirStepButtonText
        {
            get
            {
                var label = OperatorAutoToolsExportFirButtonText;
                return label switch
                {
                    "Lab Export FIR" => "3 Lab Export FIR",
                    "Export Locked" => "3 Export Locked",
                    "Build FIR first" => "3 Build FIR first",
                    "Export Candidate FIR" => "3 Export Candidate FIR",
                    "Verify After Required" => "3 Verify After Required",
                    "Export Official FIR" => "3 Export Official FIR",
                    _ => "3 Export FIR",
                };
            }
        }

        /// <summary>
        /// Does nothing outside operator mode. The signal type is passed only while measuring and
        /// is null otherwise. After publishing the line, it cascades into the chart status and
        /// clean UI refreshes.
        /// </summary>
        internal void RefreshOperatorCompactStatusLine()
        {
            if (!IsOperatorMode)
            {
                return;
            }

            var deviceKind = OperatorDeviceStatusKind;
            var routingKind = OperatorRoutingStatusKind;
            var levelsKind = OperatorLevelsStatusKind;
            var delayLine = OperatorDelayStatusLine;
            var hasRegion = _phaseRegionBounds is { IsValid: true };
            OperatorCompactStatusLine = OperatorCompactStatusLineHelper.Build(
                new OperatorCompactStatusLineHelper.Input(
                    deviceKind,
                    routingKind,
                    levelsKind,
                    delayLine,
                    hasRegion,
                    IsMeasuring,
                    IsMeasuring ? SelectedSignalType : null));
            OnPropertyChanged(nameof(OperatorCompactStatusLine));
            RefreshOperatorCleanChartStatus();
            RefreshOperatorCleanUi();
        }

        /// <summary>
        /// Runs the one-button export in a fixed order: make sure a measurement and a region exist,
        /// build a FIR preview if none exists, block a DANGEROUS magnitude badge, post safety
        /// notices, then export. Each await keeps ConfigureAwait(true) because the code after it
        /// sets UI-bound properties and may show a MessageBox.
        /// </summary>
        internal async Task RunOperatorSmartExportFirAsync()
        {
            // This check is stricter than the button-label input: it also requires a stored sweep
            // result, not only LastSweepValid.
            var hasMeasurement = LastSweepValid && _lastSweepMeasurementResult != null;
            var hasRegion = _phaseRegionBounds is { IsValid: true };
            var hasPreview = AutoFirPreviewActive && _cachedPhaseZeroFirPlan != null;

            // Step values not handled by these cases fall through with the flags unchanged, and
            // the checks below decide what happens.
            switch (OperatorSmartExportFirUiHelper.ResolvePreExportStep(hasMeasurement, hasRegion, hasPreview))
            {
                case OperatorSmartExportFirUiHelper.PreExportStep.AbortNoMeasurement:
                    PushToast("Measure first, then select a phase region.");
                    StatusMessage = "Measure first, then select a phase region.";
                    return;
                // The user must confirm auto-region. Declining stops the flow with guidance in
                // both the toast and the status bar.
                case OperatorSmartExportFirUiHelper.PreExportStep.PromptAutoRegion:
                    if (MessageBox.Show(
                            "No region selected. Use Auto Region?",
                            "No region selected",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Question) != MessageBoxResult.Yes)
                    {
                        PushToast("Select a phase region, then Export FIR.");
                        StatusMessage = "Select a phase region, then Export FIR.";
                        return;
                    }

                    // If the auto-region step fails, the flow ends here with no message of its
                    // own.
                    if (!EnsureOperatorRegionForWorkflow())
                    {
                        return;
                    }

                    hasRegion = true;
                    // The preview state is read again after the region step instead of reusing the
                    // value taken before it.
                    hasPreview = AutoFirPreviewActive && _cachedPhaseZeroFirPlan != null;
                    break;
            }

            // Guards step results that continue without a valid region, and exits quietly.
            if (!hasRegion)
            {
                return;
            }

            if (!hasPreview)
            {
                // Builds the FIR when no preview exists, then checks again. On failure it shows
                // the workflow's own export status line if there is one, else a generic message.
                await RunOperatorAutoFirWorkflowAsync().ConfigureAwait(true);
                hasPreview = AutoFirPreviewActive && _cachedPhaseZeroFirPlan != null;
                if (!hasPreview)
                {
                    var buildFail = !string.IsNullOrWhiteSpace(AutoFirExportStatusLine)
                        ? AutoFirExportStatusLine
                        : "Auto FIR Phase did not produce an exportable FIR plan.";
                    PushToast(buildFail);
                    StatusMessage = buildFail;
                    NotifyOperatorAutoToolsStateChanged();
                    return;
                }
            }

            // This runs after any build, so a freshly built preview's magnitude badge is also
            // checked before export.
            if (OperatorSmartExportFirUiHelper.ShouldBlockDangerousExport(_autoFirMagnitudeBadge))
            {
                PushToast("Auto FIR export blocked: magnitude safety is DANGEROUS. Narrow the region or increase taps.");
                StatusMessage = "Auto FIR export blocked: magnitude safety is DANGEROUS. Narrow the region or increase taps.";
                return;
            }

            // Sends the preview-safety notices to both the status bar and a toast before the
            // export starts.
            OperatorSmartExportFirUiHelper.ApplyPreExportStatusNotices(
                _autoFirPreviewSafety,
                message => StatusMessage = message,
                PushToast);

            await ExportFirCorrectionAsync(false, null).ConfigureAwait(true);

            // Runs after export so the button label, tooltip and command state reflect the new FIR
            // state.
            NotifyOperatorAutoToolsStateChanged();
        }

        [RelayCommand(CanExecute = nameof(CanOperatorAutoToolsExportFir))]
        private async Task LeftAutoToolsExportFirAsync() =>
            await RunOperatorSmartExportFirAsync().ConfigureAwait(true);

        public bool ShowSmartFirAssistantChartOverlay => false;

        public bool ShowOperatorSmartStatusPanel => false;

        /// <summary>
        /// Does nothing outside operator mode. It turns the smart FIR recommendation and workflow
        /// state into four display lines and raises a change for each after assigning them.
        /// </summary>
        internal void RefreshOperatorSmartStatus()
        {
            if (!IsOperatorMode)
            {
                return;
            }

            var lines = OperatorSmartStatusDisplayHelper.Build(
                new OperatorSmartStatusDisplayHelper.Input(
                    IsMeasuring,
                    IsOperatorMode,
                    _smartFirRecommendation.State,
                    _smartFirRecommendation.PrimaryAction,
                    _smartFirRecommendation.PrimaryActionLabel,
                    OperatorDelayStatusLine,
                    OperatorFirOutcomeLine,
                    OperatorFirSummaryLine,
                    _smartFirRecommendation.Title,
                    _smartFirRecommendation.Message,
                    AutoFirPreviewActive,
                    OperatorWorkflowSteps));
            OperatorSmartStatusStepLine = lines.StepLine;
            OperatorSmartStatusDelayLine = lines.DelayLine;
            OperatorSmartStatusFirLine = lines.FirLine;
            OperatorSmartStatusNextLine = lines.NextLine;
            OnPropertyChanged(nameof(OperatorSmartStatusStepLine));
            OnPropertyChanged(nameof(OperatorSmartStatusDelayLine));
            OnPropertyChanged(nameof(OperatorSmartStatusFirLine));
            OnPropertyChanged(nameof(OperatorSmartStatusNextLine));
        }

        [RelayCommand]
        private void OpenOperatorSmartFirGuide() => IsOperatorSmartFirGuideOpen = true;

        [RelayCommand]
        private void CloseOperatorSmartFirGuide() => IsOperatorSmartFirGuideOpen = false;

        /// <summary>
        /// Both WASAPI banners appear only in the standard WASAPI setup and only when their message
        /// line is non-blank.
        /// </summary>
        public bool ShowOperatorWasapiChannelWarning =>
            IsStandardWasapiMeasurementSetup && !string.IsNullOrWhiteSpace(OperatorWasapiChannelWarningLine);

        public bool ShowOperatorWasapiChannelError =>
            IsStandardWasapiMeasurementSetup && !string.IsNullOrWhiteSpace(OperatorWasapiChannelErrorLine);

        public bool ShowOperatorWasapiRefChannelSelector =>
            IsStandardWasapiMeasurementSetup && OperatorWasapiUsesExternalRef;

        /// <summary>
        /// Any nonzero selection index counts as an external reference; only 0 means internal.
        /// </summary>
        public bool OperatorWasapiUsesExternalRef => SweepReferenceSelectionIndex != 0;

        /// <summary>
        /// Collapses the reference selection to 0 or 1. For example, an underlying index of 2 reads
        /// as 1, and setting 1 while it is 2 writes 1 because 2 differs from 1. A real change
        /// raises the dependent notifications and re-runs channel validation.
        /// </summary>
        public int OperatorWasapiReferenceSourceIndex
        {
            get => SweepReferenceSelectionIndex != 0 ? 1 : 0;
            set
            {
                var index = value != 0 ? 1 : 0;
                if (SweepReferenceSelectionIndex == index)
                {
                    return;
                }

                SweepReferenceSelectionIndex = index;
                OnPropertyChanged(nameof(OperatorWasapiReferenceSourceIndex));
                OnPropertyChanged(nameof(ShowOperatorWasapiRefChannelSelector));
                OnPropertyChanged(nameof(OperatorWasapiUsesExternalRef));
                RefreshWasapiOperatorChannelUi();
            }
        }

        /// <summary>
        /// The caption names the setup the toggle switches to, not the current one.
        /// </summary>
        public string MeasurementSetupToggleButtonText =>
            IsStandardWasapiMeasurementSetup
                ? "Use Smaart ASIO TF"
                : "Use Standard WASAPI";

        /// <summary>
        /// The cached snapshot is where the channel refresh looks up the selected devices, so it
        /// should be set before that refresh runs.
        /// </summary>
        internal void CacheOperatorIoDiscoverySnapshot(AudioDeviceDiscoverySnapshot snapshot)
        {
            _operatorIoDiscoverySnapshot = snapshot;
        }

        /// <summary>
        /// Runs only in the standard WASAPI setup. The flag makes a nested call return immediately,
        /// and the finally block clears it even when the core refresh throws.
        /// </summary>
        internal void RefreshWasapiOperatorChannelUi()
        {
            if (!IsStandardWasapiMeasurementSetup || _refreshingWasapiOperatorChannelUi)
            {
                return;
            }

            _refreshingWasapiOperatorChannelUi = true;
            try
            {
                RefreshWasapiOperatorChannelUiCore();
            }
            finally
            {
                _refreshingWasapiOperatorChannelUi = false;
            }
        }

        private void RefreshWasapiOperatorChannelUiCore()
        {
            if (!IsStandardWasapiMeasurementSetup)
            {
                return;
            }

            // Finds the selected mic and output devices in the cached discovery snapshot by their
            // selected IDs.
            var micDevice = OperatorWasapiChannelHelper.FindWaveDevice(
                _operatorIoDiscoverySnapshot,
                SelectedMicDeviceId,
                AudioDeviceDirection.Input);
            var outputDevice = OperatorWasapiChannelHelper.FindWaveDevice(
                _operatorIoDiscoverySnapshot,
                SelectedOutputDeviceId,
                AudioDeviceDirection.Output);

            // Channel counts come from the found devices and set both the label lists and the
            // clamp range for every channel index below.
            _wasapiMicChannelCount = OperatorWasapiChannelHelper.ResolveChannelCount(micDevice, "mic");
            _wasapiOutputChannelCount = OperatorWasapiChannelHelper.ResolveChannelCount(outputDevice, "output");

            WasapiMicChannelLabels = OperatorWasapiChannelHelper.BuildMicLabels(_wasapiMicChannelCount);
            // The reference is taken from the same input device as the mic, so both selectors
            // share one label list.
            WasapiRefChannelLabels = WasapiMicChannelLabels;
            WasapiOutputChannelLabels = OperatorWasapiChannelHelper.BuildOutputLabels(_wasapiOutputChannelCount);

            // Each index is clamped to the current device's channel count and written back only
            // when it changed, which avoids needless property notifications.
            var micIndex = OperatorWasapiChannelHelper.ClampChannelIndex(SweepMicInputChannelIndex, _wasapiMicChannelCount);
            if (micIndex != SweepMicInputChannelIndex)
            {
                SweepMicInputChannelIndex = micIndex;
            }

            var refIndex = OperatorWasapiChannelHelper.ClampChannelIndex(WasapiRefInputChannelIndex, _wasapiMicChannelCount);
            if (refIndex != WasapiRefInputChannelIndex)
            {
                WasapiRefInputChannelIndex = refIndex;
            }

            var outIndex = OperatorWasapiChannelHelper.ClampChannelIndex(WasapiOutputChannelIndex, _wasapiOutputChannelCount);
            if (outIndex != WasapiOutputChannelIndex)
            {
                WasapiOutputChannelIndex = outIndex;
            }

            // A negative reference-output index is left as it is; only non-negative values are
            // clamped.
            if (WasapiReferenceOutputChannelIndex >= 0)
            {
                var refOutIndex = OperatorWasapiChannelHelper.ClampChannelIndex(
                    WasapiReferenceOutputChannelIndex,
                    _wasapiOutputChannelCount);
                if (refOutIndex != WasapiReferenceOutputChannelIndex)
                {
                    WasapiReferenceOutputChannelIndex = refOutIndex;
                }
            }

            // Both messages are cleared first, so a problem fixed since the last refresh no longer
            // shows.
            OperatorWasapiChannelWarningLine = string.Empty;
            OperatorWasapiChannelErrorLine = string.Empty;

            // An external reference needs at least two input channels. This case only sets a
            // warning here, but IsOperatorWasapiRoutingValidForUi still treats it as invalid.
            if (_wasapiMicChannelCount < 2 &&
                OperatorWasapiUsesExternalRef)
            {
                OperatorWasapiChannelWarningLine = WasapiInsufficientInputChannelsMessageVi;
                DiagnosticLog.OperatorIo($"warning=not_enough_channels direction=input count={_wasapiMicChannelCount}");
            }

            if (OperatorWasapiUsesExternalRef &&
                WasapiRefInputChannelIndex == SweepMicInputChannelIndex)
            {
                OperatorWasapiChannelErrorLine = "REF và MIC không được trùng kênh.";
                DiagnosticLog.OperatorIo("warning=ref_mic_same_channel");
            }

            // Only one error line exists, so if both conflicts hold, this later check's message
            // replaces the REF/MIC one.
            if (IoConfigChannelRoutingHelper.UsesStereoLrExternalRef(this) &&
                WasapiReferenceOutputChannelIndex == WasapiOutputChannelIndex)
            {
                OperatorWasapiChannelErrorLine = "REF Send output must differ from Speaker output.";
                DiagnosticLog.OperatorIo("warning=ref_out_same_as_excitation");
            }

            OnPropertyChanged(nameof(WasapiMicChannelLabels));
            OnPropertyChanged(nameof(WasapiRefChannelLabels));
            OnPropertyChanged(nameof(WasapiOutputChannelLabels));
            OnPropertyChanged(nameof(OperatorWasapiChannelWarningLine));
            OnPropertyChanged(nameof(OperatorWasapiChannelErrorLine));
            OnPropertyChanged(nameof(ShowOperatorWasapiChannelWarning));
            OnPropertyChanged(nameof(ShowOperatorWasapiChannelError));
            OnPropertyChanged(nameof(ShowOperatorWasapiRefChannelSelector));
            // After the notifications, it updates the compact IO display and clears a stale
            // duplicate-channel error, then makes the IO-check and measure commands re-evaluate
            // their CanExecute.
            RefreshOperatorCompactIoDisplay();
            ClearStaleDuplicateRefMicUserErrorIfRoutingOk();
            RunBetaIoCheckCommand.NotifyCanExecuteChanged();
            MeasureCommand.NotifyCanExecuteChanged();
        }

        /// <summary>
        /// Reads the results of the last channel refresh. Routing is invalid when an error line is
        /// set, or when an external reference is chosen with fewer than two input channels.
        /// </summary>
        internal bool IsOperatorWasapiRoutingValidForUi()
        {
            if (!string.IsNullOrWhiteSpace(OperatorWasapiChannelErrorLine))
            {
                return false;
            }

            if (OperatorWasapiUsesExternalRef &&
                _wasapiMicChannelCount < 2)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Logs the active routing. WASAPI shows the reference as "Internal" when no external
        /// reference is used, ASIO logs all four channels, and any other setup logs nothing.
        /// </summary>
        internal void LogOperatorIoRouting()
        {
            if (IsStandardWasapiMeasurementSetup)
            {
                var refLabel = OperatorWasapiUsesExternalRef
                    ? OperatorCompactIoDisplayHelper.FormatChannelLabel(WasapiRefChannelLabels, WasapiRefInputChannelIndex)
                    : "Internal";
                var micLabel = OperatorCompactIoDisplayHelper.FormatChannelLabel(WasapiMicChannelLabels, SweepMicInputChannelIndex);
                var outLabel = OperatorCompactIoDisplayHelper.FormatChannelLabel(WasapiOutputChannelLabels, WasapiOutputChannelIndex);
                DiagnosticLog.OperatorIo(
                    $"mode=StandardWASAPI outputDevice=\"{SelectedOutput?.DisplayName ?? "—"}\" outputCh=\"{outLabel}\" " +
                    $"micDevice=\"{SelectedMic?.DisplayName ?? "—"}\" refCh=\"{refLabel}\" micCh=\"{micLabel}\"");
                return;
            }

            if (!IsSmaartAsioMeasurementSetup)
            {
                return;
            }

            var refAsio = OperatorCompactIoDisplayHelper.FormatChannelLabel(AsioInputChannelLabels, AsioRefInputChannelIndex);
            var micAsio = OperatorCompactIoDisplayHelper.FormatChannelLabel(AsioInputChannelLabels, AsioMicInputChannelIndex);
            var outAsio = OperatorCompactIoDisplayHelper.FormatChannelLabel(AsioOutputChannelLabels, AsioExcitationOutputChannelIndex);
            var refOutAsio = OperatorCompactIoDisplayHelper.FormatChannelLabel(AsioOutputChannelLabels, AsioReferenceOutputChannelIndex);
            DiagnosticLog.OperatorIo(
                $"mode=SmaartAsioTf driver=\"{SelectedAsioDriverName ?? "—"}\" ref=\"{refAsio}\" mic=\"{micAsio}\" " +
                $"out=\"{outAsio}\" refOut=\"{refOutAsio}\"");
        }

        /// <summary>
        /// Any setup other than standard WASAPI, not only Smaart ASIO, switches to standard WASAPI.
        /// </summary>
        [RelayCommand]
        private void ToggleMeasurementSetup()
        {
            if (IsStandardWasapiMeasurementSetup)
            {
                SelectedMeasurementSetupKind = MeasurementSetupKind.SmaartAsioTf;
                return;
            }

            SelectedMeasurementSetupKind = MeasurementSetupKind.StandardWasapi;
        }

        public string PerformanceHudStatusLine =>
            PerformanceHudPresentationHelper.FormatStatusLine(PerformanceMonitorService.Instance.CurrentSnapshot);

        /// <summary>
        /// Falls back to the current thread's dispatcher when no application exists. The timer is
        /// created once and reused. Removing the handler before adding it keeps repeated
        /// initialization from attaching it twice. The manual tick at the end fills the HUD without
        /// waiting a full second.
        /// </summary>
        private void InitializePerformanceMonitor()
        {
            PerformanceMonitorService.Instance.ResetSession();
            RefreshPerformanceHudDebugLogging();
            var dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
            if (_performanceHudTimer == null)
            {
                _performanceHudTimer = new DispatcherTimer(DispatcherPriority.Background, dispatcher)
                {
                    Interval = TimeSpan.FromMilliseconds(1000d),
                };
            }

            _performanceHudTimer.Tick -= OnPerformanceHudTick;
            _performanceHudTimer.Tick += OnPerformanceHudTick;
            _performanceHudTimer.Start();
            OnPerformanceHudTick(null, EventArgs.Empty);
        }

        /// <summary>
        /// Stops the timer and detaches its handler but keeps the instance, so a later
        /// initialization reuses it.
        /// </summary>
        private void StopPerformanceMonitor()
        {
            _performanceHudTimer?.Stop();
            if (_performanceHudTimer != null)
            {
                _performanceHudTimer.Tick -= OnPerformanceHudTick;
            }
        }

        /// <summary>
        /// Skips all sampling while the HUD is hidden. Otherwise it reports dropouts before
        /// sampling, so the snapshot includes them.
        /// </summary>
        private void OnPerformanceHudTick(object? sender, EventArgs e)
        {
            if (!ShowPerformanceHud)
            {
                return;
            }

            // Volatile.Read returns the latest stored underrun count. Invalid frames from the RTA
            // accumulator are added to it as dropped frames.
            var droppedFrames = Volatile.Read(ref _rtaUnderrunTicks) +
                _rtaMeasureAccumulator.DroppedInvalidFrameCount;
            PerformanceMonitorService.Instance.ReportDropouts(droppedFrames);

            var snapshot = PerformanceMonitorService.Instance.Sample();
            var liveRta = LiveRtaPerfDiagnostics.LastSnapshot;
            // Uses the higher of the two FPS values when live RTA has a positive rate. For
            // example, a monitor value of 30 and an RTA value of 58 show 58. The record is copied
            // with "with", and only UiFps changes.
            if (liveRta != null && liveRta.UiFps > 0)
            {
                var bestFps = Math.Max(snapshot.UiFps, liveRta.UiFps);
                snapshot = snapshot with { UiFps = bestFps };
            }

            ApplyPerformanceHudSnapshot(snapshot);
        }

        /// <summary>
        /// Sets a text and a brush for each metric. A null CPU value uses the default level, and
        /// DSP shows the muted brush when it is unavailable or has no load value.
        /// </summary>
        private void ApplyPerformanceHudSnapshot(PerformanceHudSnapshot snapshot)
        {
            PerformanceHudCpuText = PerformanceHudPresentationHelper.FormatCpu(snapshot.CpuPercent);
            PerformanceHudCpuBrush = ResolveHudBrush(
                snapshot.CpuPercent is { } cpuPercent
                    ? PerformanceHudPresentationHelper.ResolveCpuLevel(cpuPercent)
                    : default(PerformanceHudLevel));

            PerformanceHudDspText = PerformanceHudPresentationHelper.FormatDsp(
                snapshot.DspLoadPercent,
                snapshot.DspAvailable);
            PerformanceHudDspBrush = snapshot.DspAvailable && snapshot.DspLoadPercent is { } dspLoad
                ? ResolveHudBrush(PerformanceHudPresentationHelper.ResolveDspLevel(dspLoad))
                : PerformanceHudMutedBrush;

            PerformanceHudFpsText = PerformanceHudPresentationHelper.FormatFps(snapshot.UiFps);
            PerformanceHudFpsBrush = ResolveHudBrush(
                PerformanceHudPresentationHelper.ResolveFpsLevel(snapshot.UiFps));

            PerformanceHudRamText = PerformanceHudPresentationHelper.FormatRam(snapshot.RamMegabytes);
            PerformanceHudRamBrush = ResolveHudBrush(
                PerformanceHudPresentationHelper.ResolveRamLevel(snapshot.RamMegabytes));

            PerformanceHudDropText = PerformanceHudPresentationHelper.FormatDrop(snapshot.DropoutCount);
            PerformanceHudDropBrush = ResolveHudBrush(
                PerformanceHudPresentationHelper.ResolveDropLevel(snapshot.DropoutCount));

            PerformanceHudHeavyText = PerformanceHudPresentationHelper.FormatHeavy(snapshot.HeavyModule);
            PerformanceHudHeavyBrush = ResolveHudBrush(
                PerformanceHudPresentationHelper.ResolveHeavyLevel(snapshot.HeavyModule));

            OnPropertyChanged(nameof(PerformanceHudStatusLine));
        }

        /// <summary>
        /// Performance debug logs are on only in the expert status bar or while technician tools
        /// are active.
        /// </summary>
        private void RefreshPerformanceHudDebugLogging()
        {
            PerformanceMonitorService.Instance.SetDebugPerfLogsEnabled(
                IsStatusBarExpertMode || IsTechnicianToolsActive);
        }

        /// <summary>
        /// Builds a new brush on every call; freezing makes it immutable so WPF can share it
        /// without change tracking.
        /// </summary>
        private static System.Windows.Media.Brush ResolveHudBrush(PerformanceHudLevel level) =>
            CreateFrozenBrush(PerformanceHudPresentationHelper.ResolveColorHex(level));

        private static System.Windows.Media.SolidColorBrush CreateFrozenBrush(string hex)
        {
            var brush = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
            brush.Freeze();
            return brush;
        }
    }
}
