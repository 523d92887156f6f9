using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using MessageBox = System.Windows.MessageBox;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using NAudio.Wave;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Legends;
using OxyPlot.Series;
using MineLix.Engine;
using MineLix.Models;

namespace MineLix.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
{
    /// <summary>Pink-noise / gate / strategy / AutoEQ trust bars (parity with <c>AUTOEQ_ASSISTANT_200.PY</c> palette).</summary>
    private static readonly OxyColor OxyAmBrass = GetPyPaletteColor("AM_BRASS", 0xC9, 0xA8, 0x4C);
    private static readonly OxyColor OxyNvGreen = GetPyPaletteColor("NV_GREEN", 0x39, 0xFF, 0x14);
    private static readonly OxyColor OxyAmberWarn = GetPyPaletteColor("AMBER_WARN", 0xFF, 0xB0, 0x00);
    private static readonly OxyColor OxyCyanCyber = GetPyPaletteColor("CYAN_CYBER", 0x00, 0xFF, 0xFF);
    private static readonly OxyColor OxyCritOrange = GetPyPaletteColor("CRIT_ORANGE", 0xFF, 0x45, 0x00);
    private static readonly OxyColor OxyMonoBrass = GetPyPaletteColor("MONO_BRASS", 0xFF, 0xD7, 0x00);

    // Holds the most recent timestamp that Galbevel reported for state transitions. Used purely for
    // telemetry smoothness (duration label) and to drop duplicate polls.
    private DateTime? _lastGalbevelStateTimestampUtc;
    private DateTime? _lastTrafficLightPingAttemptUtc;
    private int _assistantHelpActiveTourStep; // 1-7, see ShowNextAssistantHelpStep
    private bool _pendingStartupDependencySetup;
    private DateTime? _lastLiveSpectrumPlotUtc;
    /// <summary>UI dispatch only when the telemetry line changes; avoids flooding the UI (main-thread stalls).</summary>
    private string _lastAppliedGalbevelTelemetryLine = "";
    /// <summary>When <see cref="AppendTelemetryLine"/> appends a new run to the Galbevel telemetry path (timestamped session files).</summary>
    private DateTime? _galbevelTelemetrySessionStartLocal;
    /// <summary>Game/VOD instant replay: ~60s ring, Save Clip snapshot + 18s forward, 1080p30 H.264 + AAC (see <see cref="GalbevelReplayRecorder"/>).</summary>
    private readonly GalbevelReplayRecorder _galbevelReplayRecorder = new();

    [ObservableProperty]
    private string _diagHealthSplCal = "";

    [ObservableProperty]
    private string _diagHealthSweep = "";

    [ObservableProperty]
    private string? _selectedSignalType;

    [ObservableProperty]
    private double _measureDurationValue;

    [ObservableProperty]
    private string _measureLevelDbfs = "";

    [ObservableProperty]
    private double _monitorLevel;

    [ObservableProperty]
    private bool _useHiResSweep;

    [ObservableProperty]
    private string _dashboardGuide = "";

    [ObservableProperty]
    private bool _isMeasuring;

    [ObservableProperty]
    private MeasurementFlowState _measurementFlowState;

    [ObservableProperty]
    private string _measurementFlowStateDisplay = "";

    [ObservableProperty]
    private string _statusBarEngineLine = "";

    [ObservableProperty]
    private string _statusBarIoLine = "";

    [ObservableProperty]
    private string _statusBarSignalLine = "";

    [ObservableProperty]
    private string _galbevelWorkflowStatusLine = "";

    [ObservableProperty]
    private string _statusBarAnalysisModeLine = "";

    [ObservableProperty]
    private string _statusBarMeasureStateDisplay = "";

    [ObservableProperty]
    private string _statusBarSampleRatePill = "";

    [ObservableProperty]
    private string _statusBarBufferPill = "";

    [ObservableProperty]
    private string _statusBarInputDeviceDisplay = "";

    [ObservableProperty]
    private string _statusBarOutputDeviceDisplay = "";

    [ObservableProperty]
    private string _statusBarRefDbCompact = "";

    [ObservableProperty]
    private string _statusBarMicDbCompact = "";

    [ObservableProperty]
    private string _statusBarGalbevelModeLine = "";

    [ObservableProperty]
    private string _statusBarRefLampTag = "";

    [ObservableProperty]
    private string _statusBarMicLampTag = "";

    [ObservableProperty]
    private string _statusBarRefPillText = "";

    [ObservableProperty]
    private string _statusBarMicPillText = "";

    [ObservableProperty]
    private bool _refMeterIsInternal;

    [ObservableProperty]
    private string _refLampTagDisplay = "";

    [ObservableProperty]
    private string _micLampTagDisplay = "";

    [ObservableProperty]
    private double _measurementProgress;

    [ObservableProperty]
    private bool _isToastVisible;

    public MainViewModel()
    {
        using (GalbevelStartupTrace.Measure("MainViewModel.PlotModel"))
        {
            // Both plot models share the brass text and border colour. PPG-specific styling is
            // layered on afterwards.
            PlotModel = new PlotModel
            {
                TextColor = OxyAmBrass,
                PlotAreaBorderColor = OxyAmBrass,
            };
            GalbevelPpgPlotModel = new PlotModel
            {
                TextColor = OxyAmBrass,
                PlotAreaBorderColor = OxyAmBrass,
            };
            ApplyPpgPlotAppearance();
        }
        using (GalbevelStartupTrace.Measure("MainViewModel.Engine"))
        {
            // Engine updates are wired before the IO Test Center loads, so early engine events
            // already reach this view model.
            _engine.Update += OnEngineUpdate;
        }
        using (GalbevelStartupTrace.Measure("MainViewModel.PortableMediaPlayers"))
        {
            BindPortableMediaPlayers();
        }

        using (GalbevelStartupTrace.Measure("MainViewModel.IoTestCenter"))
        {
            // IO Test Center — router subscription, in-process managed assets, workbench settings, USB snapshot.
            GalbevelPackageIoRouter.Instance.AddSink(this);
            // The value is discarded; the read exists only to touch the USB monitor singleton
            // during startup.
            _ = UsbIoMonitor.Instance;
            // Settings load before the dependency state refresh, which then sees the persisted
            // workbench values.
            LoadIoTestCenterSettingsFromDisk();
            RefreshIoTestCenterDependencyState();
        }
    }

    partial void OnSelectedSignalTypeChanged(string? value)
    {
        // The match is ordinal and case-sensitive, so only the exact "File" value enables file
        // transport controls.
        var isFileMode = string.Equals(value, "File", StringComparison.Ordinal);
        // Capture visibility before it changes. The file prompt below then fires only on the
        // switch into File mode, not on re-selecting it.
        var wasVisible = FileSignalTransportControlsVisible;
        FileSignalTransportControlsVisible = isFileMode;
        UpdateSignalControlsVisibility(value);

        // Defer heavy work (OxyPlot axis rebuild, disk I/O, file dialog) to a low-priority dispatch
        // so the combo-box popup can close first. Without this, the main thread stays locked while
        // OxyPlot measures axis labels with the "(File ·" suffix and any badge-file refresh blocks,
        // which is what makes the UI feel frozen after selecting File.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            PlotModelInvalidator.InvalidateIfAttached(PlotModel, _plotModelAttached);
            RefreshBadgeSequenceStats();
            // Prompt for a file only while the engine is stopped, so a running measurement is
            // never interrupted by a dialog.
            if (isFileMode && !wasVisible && _engine.State == EngineState.Stopped)
                TrySetupAtomicUploadFile(forcePrompt: true);
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    partial void OnIsMeasuringChanged(bool value)
    {
        // Can-execute states depend on IsMeasuring, so the buttons re-query as soon as it flips.
        MeasureCommand.NotifyCanExecuteChanged();
        OpenObservedResponseExportDeckCommand.NotifyCanExecuteChanged();
        OpenLoudspeakerPackDeckCommand.NotifyCanExecuteChanged();
        // Defer the heavy plot-rebuild off the property-change CallerMemberName cascade so the
        // Measure button click handler can finish first.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            PlotModelInvalidator.InvalidateIfAttached(PlotModel, _plotModelAttached);
        }), System.Windows.Threading.DispatcherPriority.Background);
    }
    partial void OnMeasurementProgressChanged(double value)
    {
        // Progress already drives the editable bar; don't spam an axis rebuild per telemetry frame.
        // Rebuild only at 0% and 100% so the bounded axis still stretches to the live ceiling.
        if (value <= 0.5 || value >= 99.5)
            PlotModelInvalidator.InvalidateIfAttached(PlotModel, _plotModelAttached);
    }

    [RelayCommand]
    private async Task MeasureAsync()
    {
        // Yield before touching any state so the Measure click returns to the dispatcher first.
        // The rest of the method still resumes on the UI thread.
        await Task.Yield();
        DiagnosticsText = "";
        // The dash marks each health cell as "not yet measured" until this run fills it. Some
        // paths below overwrite only part of them.
        DiagHealthIo = DiagHealthSpl = DiagHealthSpl30 = DiagHealthSpl25 = DiagHealthSweep = DiagHealthDuration = "—";
        LevelWarningText = ""; LevelWarningVisible = false;
        TelemetryCandidatePreview = "";
        TelemetryCandidatePreviewVisible = false;
        HardwareRunEvidenceCopyFoldOpen = false;
        MeasurementSessionNotesFoldOpen = false;
        GalbevelWorkflowFoldOpen = false;
        IoConfigRoutingFoldOpen = false;
        IoRoutingAdvancedFoldOpen = false;
        BlackBoxIoFoldOpen = false;

        MeasurementSource source;
        switch (SelectedSignalType)
        {
            case "Pink":
                // Pink noise always plays at -14 dBFS, the same level as the sweep. The duration
                // value does not change it.
                source = new PinkNoiseSource { DurationSeconds = MeasureDurationValue, Dbfs = -Math.Abs(MeasureDurationValue > 0 ? -14 : -14) };
                break;
            case "Sweep":
                source = new SweepSource
                {
                    DurationSeconds = MeasureDurationValue,
                    Dbfs = -14,
                };
                break;
            case "File":
                if (SelectedSignalFilePath is null)
                    SelectedSignalFilePath = FirstMatchingScanFile("*.wav");
                source = new FileSource { FilePath = SelectedSignalFilePath ?? "" };
                break;
            default:
                source = new PinkNoiseSource();
                break;
        }

        // Reset confidence and atlas state before the engine call. A failed run must not show the
        // previous run's scores, so the UI refreshes below run against the cleared values.
        _aboveNoiseGate = null;
        _strategyConfidenceApplied01 = null;
        _strategyConfidenceBasis = "";
        SpectralStackLadderRefreshHint = "";
        _atlasPairConfidenceApplied01 = null;
        _atlasPairConfidenceBasis = "";
        AtlasPairComposite01 = null;
        AtlasPairCompositeHeadline = "";
        AtlasPairCompositeSubtitle = "";
        RefreshGalbevelPerformanceAffordances();
        RefreshStrategyConfidenceUi();
        RefreshAtlasPairConfidenceUi();

        var engineOk = false;
        var engineAttempted = false;
        var engineEnvMsg = "";
        // The DLL path is resolved and checked on every run. A missing file skips the native call
        // and goes straight to the uncertified path with a "not found" message.
        var engineDll = EngineBridge.ResolvePath();
        if (File.Exists(engineDll))
        {
            engineAttempted = true;
            try
            {
                var range = GalbevelResponsePlatformMath.ComputeCalibratedFrequencyRange(
                    ResponseResolution,
                    CurveMode,
                    _lastGalbevelSweepStartHz,
                    _lastGalbevelSweepEndHz);
                // Rounding is away from zero, so 19.5 Hz becomes 20 and 20000.5 Hz becomes 20001
                // before the bounds go to the engine.
                var minHz = Math.Round(range.MinHz, MidpointRounding.AwayFromZero);
                var maxHz = Math.Round(range.MaxHz, MidpointRounding.AwayFromZero);
                // Zero is passed as the range cap in milliseconds.
                var capMs = 0;
                // Only Sweep sends a duration, floored at 1 ms, so a 0 s setting goes out as
                // 0.001. Other modes send null and the engine picks its own length.
                double? dur = SelectedSignalType == "Sweep"
                    ? Math.Max(0.001, MeasureDurationValue)
                    : null;
                var detailForMerge = DetailLevel;
                // The call is bounded at 12.5 s with a 12 dB boost ceiling. Its text reply is the
                // only success signal used here.
                var msg = EngineRunNative.RequestEnginePackage(
                    withEngineDll: true,
                    measurementMode: SelectedSignalType,
                    minHz,
                    maxHz,
                    maxBoostDb: 12,
                    rangeMaxCapMs: capMs,
                    rangeMaxHz: maxHz,
                    detailPoints: detailForMerge,
                    durationSeconds: dur,
                    micFilePath: MicSelected && SelectedMic is { } mcf ? mcf.FilePath : null,
                    dvqPath: SelectedDvq is { } dq ? dq.FullPath : null,
                    timeoutMs: 12_500);
                // Any reply mentioning "sweep" restores the curves before health is judged. A
                // sweep that then fails still shows what the engine returned.
                if (msg.Contains("sweep", StringComparison.OrdinalIgnoreCase))
                    RestoreLiveSpectrumCurvesFromGalbevelEngine();
                // Sweep replies are judged by a sweep-specific health check; every other mode uses
                // the generic success test.
                engineOk = SelectedSignalType == "Sweep"
                    ? SweepMeasurementLooksHealthy(msg)
                    : LooksLikeSuccessfulEngineMeasure(msg);
                if (engineOk)
                    RestoreLiveSpectrumCurvesFromGalbevelEngine();
            }
            catch (Exception ex)
            {
                // A thrown engine error leaves engineOk false, and its message becomes the detail
                // shown to the user.
                engineEnvMsg = ex.Message;
            }
        }
        else
        {
            engineEnvMsg = $"Galbevel engine DLL not found at:\n{engineDll}";
        }

        // Both "DLL missing" and "engine ran but did not certify" land here. engineAttempted tells
        // them apart for the message.
        if (!engineAttempted || !engineOk)
        {
            // The certified flag is cleared on every failure, so later exports cannot treat this
            // run as engine-certified.
            _lastGalbevelCertifiedFromEngine = false;
            if (SelectedSignalType == "Sweep")
            {
                // A failed sweep clears cached reference estimates but keeps the ambient noise
                // floor. It returns without writing evidence.
                ClearCachedReferenceOutputEstimateAmplitudeFor(resetCaps: true, resetAmbientNoiseDbfs: false);
                RestoreLiveSpectrumCurvesFromGalbevelEngine();
                ClearLiveSpectrumAcquisitionPlotScopeErrorBar();
                var detailSweepFail = engineAttempted ? engineEnvMsg : "Galbevel engine DLL not found.";
                _lastSweepFailureDetailLine = detailSweepFail;
                var msgSweepFail =
                    "Sweep measurement failed.\nSweep did not capture a usable dataset.\n" + detailSweepFail;
                DiagnosticsText = msgSweepFail;
                ApplyMeasurementTelemetryToUi(true, msgSweepFail);
                ApplySweepFailureMissingAnalysisOutcome(detailSweepFail);
                return;
            }

            // Non-sweep failures also drop the 3D view and peak annotations, so no stale overlay
            // survives an invalid verdict.
            Hide3dGraph();
            ClearSpectrumFrequencyPeakAnnotationsOverlay();
            _lastSpectrumTelemetryRefineAttempted = false;
            _lastSpectrumTelemetryRefineApplied = false;
            if (engineAttempted)
                ApplyDiagnosticsVerdict(LevelAnalyzer.Invalid, "Galbevel engine did not certify this measurement.\n" + engineEnvMsg);
            else
                ApplyDiagnosticsVerdict(LevelAnalyzer.Invalid, engineEnvMsg);
            RefreshPhasePath();
            return;
        }

        // From here on the engine certified the run. Sweep and non-sweep runs fill the health
        // panel differently, and both end with an evidence export.
        _lastGalbevelCertifiedFromEngine = true;
        if (SelectedSignalType == "Sweep")
        {
            DiagnosticsText = BuildSweepDiagnosticsPanelLine();
            // Sweep runs carry no per-channel curated readouts, so they are blanked rather than
            // left from an earlier pink or file run.
            CuratedCalibratedIoMpl = "";
            CuratedCalibratedIoL = "";
            CuratedCalibratedIoR = "";
            CuratedCalibratedIoC = "";
            CuratedCalibratedIoEq = "";
            ClearPerChannelSplCertificationTelemetry();
            ClearCachedReferenceOutputEstimateAmplitudeFor(resetCaps: true, resetAmbientNoiseDbfs: false);
            ClearLiveSpectrumAcquisitionPlotScopeErrorBar();
            DiagHealthPhaseCoupled = DiagHealthImagePf = DiagHealthStereoImbalance = DiagHealthSmoothness = "";
            DiagnosticsSchematicDetailExportBlob = DiagnosticsText;
            // Only the "standby" and "abandoned" zone values get their own label; any other value
            // reads as Pass.
            DiagHealthIo = _lastEngineZoneMaterial == "standby"
                ? "Standby"
                : _lastEngineZoneMaterial == "abandoned"
                    ? "Abandoned"
                    : "Pass";
            DiagHealthSplCal = FormatIoDeskTextForDisplay(SweepDiagPanelLine("SPL", _lastGalbevelSplCalLine));
            DiagHealthSweep = FormatIoDeskTextForDisplay(
                SweepDiagPanelLine("Sweep", EngineRunNative.DecorateGalbevelSweepLineForDisplay(_lastGalbevelSweepSummaryLine)));
            DiagHealthDuration = FormatIoDeskTextForDisplay(SweepDiagPanelLine("Duration", _lastGalbevelDurationLine));
            DiagHealthL = FormatIoDeskTextForDisplay(_discreetChannelAudit.BuildReferenceGeometryLine());
            DiagHealthR = FormatIoDeskTextForDisplay(_discreetChannelAudit.BuildSweepCertificationSummaryLine());
            SyncGalbevelSweepUnitWaveLivePackageHarmonic();
            ApplyMeasurementCurveDisposition(null);
            UpdateDiagnosticsStrip();
            FinalizeEngineCertifiedAnalysisPlotsForDisplay();
            LastEvidenceCode = "SWEEP-GENERATED";
            // The summary wording depends on the decorated sweep line. A certified run can still
            // report non-pass sweep telemetry.
            LastEvidenceSummary = SweepMeasurementLooksHealthy(
                    EngineRunNative.DecorateGalbevelSweepLineForDisplay(_lastGalbevelSweepSummaryLine))
                ? "Galbevel sweep measurement completed."
                : "Galbevel sweep measurement completed (engine reported non-pass sweep telemetry).";
            ApplyMeasurementTelemetryToUi(true, LastEvidenceSummary);
            GalbevelWorkflowActionPreviewKind = EvidenceAction.None;
            RefreshMeasurementSessionNotes();
            RefreshGalbevelPerformanceAffordances();
            RefreshBadgeSequenceStats();
            // Export is best effort. Any exception only appends a note, and LastEvidenceCode keeps
            // "SWEEP-GENERATED" instead of an export code.
            try
            {
                var report = GalbevelEvidenceWriter.WriteRunEvidence(
                    source, AtomicUploadFilePath?.Text ?? SelectedSignalFilePath ?? "", _lastMicFilePath?.Trim() ?? "");
                LastEvidenceCode = report.ExportCode;
                DefaultExportPath = report.FolderPath;
                LastEvidenceSummary += $" Evidence export -> {report.ExportCode}";
                ApplyMeasurementTelemetryToUi(true, LastEvidenceSummary);
            }
            catch
            {
                LastEvidenceSummary += " Evidence export failed (non-blocking).";
                ApplyMeasurementTelemetryToUi(true, LastEvidenceSummary);
            }

            return;
        }

        // Non-sweep runs publish the engine's refined mid, left, right, correction and EQ values
        // as the curated readouts.
        CuratedCalibratedIoMpl = _lastRefinedGalbevelMid;
        CuratedCalibratedIoL = _lastRefinedGalbevelLeft;
        CuratedCalibratedIoR = _lastRefinedGalbevelRight;
        CuratedCalibratedIoC = _lastRefinedGalbevelCorrection;
        CuratedCalibratedIoEq = _lastRefinedGalbevelEq;
        ApplyPerChannelSplCertificationTelemetry(_lastGalbevelPerChannelSplCertifiedLine);
        RefreshCachedReferenceOutputEstimateAmplitude();
        ApplyLiveSpectrumAcquisitionPlotScopeErrorBar(
            _lastGalbevelPlotScopeFlags,
            _lastGalbevelPlotCoverage,
            _lastAcquisitionGalbevelResult,
            _lastAcquisitionBandsPresent);
        ApplyGalbevelRoleArbitrationTelemetry(
            _lastGalbevelTelemetryTightReference,
            _lastGalbevelTelemetryTightMono,
            _lastGalbevelTelemetryTightBinaural);
        DiagHealthPhaseCoupled = FormatIoDeskTextForDisplay(_discreetChannelAudit.BuildPhaseCoupledLine());
        DiagHealthImagePf = FormatIoDeskTextForDisplay(_discreetChannelAudit.BuildImagePhantomLine());
        DiagHealthStereoImbalance = FormatIoDeskTextForDisplay(_discreetChannelAudit.BuildSmoothnessLine());
        DiagHealthSmoothness = "";
        DiagnosticsText = BuildCompactDiagnosticsText();
        DiagnosticsSchematicDetailExportBlob = DiagnosticsText;
        // The health panel keeps lean top-line verdicts; the full audit rides file-only disclosure.
        DiagHealthIo = FormatIoDeskTextForDisplay(_lastEngineZoneMaterial == "standby" ? "Standby" : "Discreet readouts up");
        DiagHealthSpl = FormatIoDeskTextForDisplay(_discreetChannelAudit.BuildReferenceGeometryLine());
        DiagHealthSpl30 = "";
        DiagHealthSpl25 = "";
        DiagHealthSweep = FormatIoDeskTextForDisplay(_discreetChannelAudit.BuildSmoothnessLine());
        DiagHealthDuration = FormatIoDeskTextForDisplay(_discreetChannelAudit.BuildChannelBalanceLine());
        DiagHealthL = FormatIoDeskTextForDisplay(BuildEngineMeasureDurationHealthSummaryLine());
        DiagHealthR = FormatIoDeskTextForDisplay(BuildEngineRunAcousticTwinSummaryLine());
        ApplyMeasurementCurveDisposition(null);
        UpdateDiagnosticsStrip();
        FinalizeEngineCertifiedAnalysisPlotsForDisplay();
        Hide3dGraph();
        // This code is replaced by the export code when the evidence write below succeeds.
        LastEvidenceCode = "ENGINE-DLL";
        LastEvidenceSummary = "Galbevel engine certified this run.";
        ApplyMeasurementTelemetryToUi(true, LastEvidenceSummary);
        GalbevelWorkflowActionPreviewKind = EvidenceAction.None;
        RefreshMeasurementSessionNotes();
        RefreshGalbevelPerformanceAffordances();
        RefreshBadgeSequenceStats();
        // The export path prefers the atomic upload text, then the selected signal file, then an
        // empty string.
        try
        {
            var report = GalbevelEvidenceWriter.WriteRunEvidence(
                source, AtomicUploadFilePath?.Text ?? SelectedSignalFilePath ?? "", _lastMicFilePath?.Trim() ?? "");
            LastEvidenceCode = report.ExportCode;
            DefaultExportPath = report.FolderPath;
            LastEvidenceSummary += $" Evidence export -> {report.ExportCode}";
            ApplyMeasurementTelemetryToUi(true, LastEvidenceSummary);
        }
        catch
        {
            LastEvidenceSummary += " Evidence export failed (non-blocking).";
            ApplyMeasurementTelemetryToUi(true, LastEvidenceSummary);
        }
    }

    /// <summary>
    /// Modern producer orchestration lane: run handoff -> package revolt -> process rebirth -> visualization refresh.
    /// The legacy Measure path remains compatible; this method is the preferred command the CI deck can call.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanMeasure))]
    private async Task RunCiModePipelineAsync()
    {
        // The flag is cleared in finally, so a throwing measurement cannot leave the UI stuck in
        // orchestrating mode.
        IsOrchestratingPipeline = true;
        try
        {
            // Preserve legacy runtime semantics while giving the producer flow an explicit conductor boundary.
            await MeasureAsync();
        }
        finally
        {
            IsOrchestratingPipeline = false;
            RefreshProducerPipelineUi();
        }
    }

    /// <summary>Advances the producer handoff -> revolt -> visualization lane without forcing a fresh Galbevel sweep.</summary>
    [RelayCommand(CanExecute = nameof(CanAdvanceProducerPipeline))]
    private void AdvanceProducerPipeline()
    {
        // Each call moves exactly one stage forward. The fallback to Idle never fires from
        // Complete through this command, because CanAdvanceProducerPipeline disables it there.
        ProducerPipelineStage = ProducerPipelineStage switch
        {
            ProducerPipelineStages.Idle => ProducerPipelineStages.RunHandoff,
            ProducerPipelineStages.RunHandoff => ProducerPipelineStages.PackageRevolt,
            ProducerPipelineStages.PackageRevolt => ProducerPipelineStages.ProcessRebirth,
            ProducerPipelineStages.ProcessRebirth => ProducerPipelineStages.VisualRefresh,
            ProducerPipelineStages.VisualRefresh => ProducerPipelineStages.Complete,
            _ => ProducerPipelineStages.Idle
        };
        RefreshProducerPipelineUi();
    }

    /// <summary>
    /// Advancing is blocked during a measurement and once the pipeline reaches Complete.
    /// </summary>
    private bool CanAdvanceProducerPipeline()
        => !IsMeasuring && ProducerPipelineStage != ProducerPipelineStages.Complete;

    private void RefreshProducerPipelineUi()
    {
        // Stage order for the visual pipeline: 0=Idle,1=Run handoff,2=Package revolt,3=Process rebirth,4=Visual refresh,5=Complete.
        ProducerPipelineStageIndex = ProducerPipelineStage switch
        {
            ProducerPipelineStages.Idle => 0,
            ProducerPipelineStages.RunHandoff => 1,
            ProducerPipelineStages.PackageRevolt => 2,
            ProducerPipelineStages.ProcessRebirth => 3,
            ProducerPipelineStages.VisualRefresh => 4,
            ProducerPipelineStages.Complete => 5,
            _ => 0
        };

        ProducerPipelineStatusText = ProducerPipelineStage switch
        {
            ProducerPipelineStages.Idle => "Ready for handoff",
            ProducerPipelineStages.RunHandoff => "Run Engine API contract received",
            ProducerPipelineStages.PackageRevolt => "Package revolt active",
            ProducerPipelineStages.ProcessRebirth => "Processing rebirth verifying",
            ProducerPipelineStages.VisualRefresh => "Visualization refresh ready",
            ProducerPipelineStages.Complete => "Pipeline complete",
            _ => "Ready for handoff"
        };

        // Both commands' CanExecute depend on stage and measuring state, so they re-query after
        // every stage or run change.
        RunCiModePipelineCommand.NotifyCanExecuteChanged();
        AdvanceProducerPipelineCommand.NotifyCanExecuteChanged();
    }
}
