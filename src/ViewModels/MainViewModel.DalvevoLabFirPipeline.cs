/*
 * Runs the lab FIR workflow for one phase region and keeps the measurement-readiness state that
 * the lab gates depend on. The workflow waits for the phase tools and checks the DSP path, sweep
 * and delay gates. It then confirms the region, runs Fine Phase, builds a FIR preview, checks
 * export safety and opens the export. Every blocking step reports through
 * ReportSmartAutoLabFirBlocked and returns, and the outer finally refreshes the phase-tools UI and
 * the lab FIR notifications on every exit path. The readiness half loads and saves the electrical
 * and DSP validation status through app settings, expires it when the captured IO fingerprint
 * changes, and derives the readiness lines and next-step hint. The three validation commands set
 * the sweep mode and run intent before starting a measurement.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MathNet.Numerics.LinearAlgebra.Double;
using MineLix.Models;
using MineLix.Services;
using MineLix.Services.Analysis;
using MineLix.Services.Audio;
using MineLix.Services.Measurement;
using MineLix.Services.Update;
using MineLix.Services.Ui;
using MineLix.Services.Verification;

namespace MineLix.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
{
    /// <summary>
    /// The region source picks the branch throughout: user-selected sources use the manual or
    /// selected-region helpers and wording, and the rest use the smart auto helpers. A non-null
    /// manualRegionWarning takes precedence over any warning parked in
    /// _pendingManualLabRegionWarning during the Fine Phase step, and it applies only to
    /// user-selected regions.
    /// </summary>
    internal async Task RunDalvevoLabFirPipelineAsync(PhaseRegionBounds region, FirLabRegionSource regionSource, string? manualRegionWarning = null)
{
        if (IsExternalPhaseToolsBusy)
        {
            StatusMessage = "Auto Lab FIR waiting for phase tools to finish...";
            PushToast("Auto Lab FIR waiting for phase tools to finish...");
            // Waits for busy phase tools for up to the recovery timeout. On timeout it tries to
            // clear a stale busy state, tagged with the workflow name, and stops only if that
            // recovery also fails.
            if (!await WaitForPhaseToolsIdleAsync(PhaseToolsBusyLifecycleHelper.RecoveryTimeout))
            {
                if (!TryRecoverStalePhaseToolsBusy(FirLabRegionSourceMeta.IsUserSelected(regionSource) ? "SelectedRegionLabFir" : "SmartAutoLabFir"))
                {
                    ReportSmartAutoLabFirBlocked("Phase tools still rebuilding — wait or cancel.");
                    return;
                }

                // After a successful recovery the run carries on in this same call, and the toast
                // is only informational.
                PushToast("Recovered phase tools busy timeout — retry Auto FIR.");
            }
        }
        // The gate reads a freshly built input, so it reflects the DSP path status at this moment
        // rather than when the workflow was requested.
        var gate = SmartAutoLabFirWorkflowHelper.EvaluateLabWorkflowGate(BuildSmartAutoLabFirGateInput());
        if (!gate.Allowed)
        {
            ReportSmartAutoLabFirBlocked(gate.BlockReason ?? "Auto Lab FIR blocked: DSP path not LabPass.");
            return;
        }

        // The sweep is read once into a local, and the delay and correlation values below all come
        // from this same result.
        var sweep = _lastSweepMeasurementResult;
        if (sweep == null)
        {
            ReportSmartAutoLabFirBlocked("Auto Lab FIR blocked: no sweep measurement.");
            return;
        }

        // The workflow scope is disposed when the method exits, including the many early returns
        // inside the try.
        using var workflowScope = BeginAutoLabFirWorkflowScope();
        try
        {
            // Correlation prefers the external TF value at the forced delay and falls back to the
            // sweep's own alignment correlation. Delay prefers the operator's locked delay only
            // when some lock trust exists and the value is finite, so a NaN locked delay falls
            // back to the sweep's total measured delay.
            var corr = _lastExternalTfMetrics?.AlignmentCorrelationAtForcedDelay
                       ?? sweep.AlignmentCorrelation;
            var delayMs = _operatorMeasuredDelayLockTrust != MeasuredDelayLockTrust.None && double.IsFinite(_operatorLockedDelayMs)
                ? _operatorLockedDelayMs
                : sweep.TotalMeasuredDelayMs;
            // Any lock trust other than None counts as an inserted delay, even when the UI check
            // reports none.
            var delayInserted = IsOperatorDelayInsertedForWorkflowUi() || _operatorMeasuredDelayLockTrust != MeasuredDelayLockTrust.None;

            // When the helper asks for a prompt, answering No cancels the whole workflow.
            // Answering Yes inserts the delay and continues to the readiness gate below.
            if (SmartAutoLabFirWorkflowHelper.ShouldPromptDelayInsert(
                    _operatorMeasuredDelayLockTrust,
                    delayInserted,
                    delayMs,
                    corr))
            {
                if (MessageBox.Show(
                        SmartAutoLabFirWorkflowHelper.BuildDelayInsertPrompt(delayMs),
                        "Insert Delay for Lab FIR",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    InsertOperatorDelayCore();
                }
                else
                {
                    ReportSmartAutoLabFirBlocked("Auto Lab FIR cancelled — delay not inserted.");
                    return;
                }
            }

            // Second delay gate: region selection proceeds only when the helper accepts the
            // current lock trust together with the inserted flag computed above.
            if (!SmartAutoLabFirWorkflowHelper.IsDelayReadyForLabRegionSelection(
                    _operatorMeasuredDelayLockTrust,
                    delayInserted))
            {
                ReportSmartAutoLabFirBlocked("Auto Lab FIR blocked: insert delay first.");
                return;
            }

            // If the current bounds already match within 0.5 Hz only the labels refresh. Otherwise
            // the region is applied as a manual region, which also invalidates any existing auto
            // FIR preview.
            ConfirmLabRegionBounds(region, regionSource);
            _lastLabFirRegionSource = regionSource;
            SmartAutoLabFirDiagnosticHelper.LogStep(
                FirLabRegionSourceMeta.IsUserSelected(regionSource)
                    ? $"Selected region locked {region.LowHz:0}-{region.HighHz:0} Hz"
                    : $"Smart region {region.LowHz:0}-{region.HighHz:0} Hz");
            // An immediate refresh followed by Task.Yield gives the UI thread a chance to show the
            // locked region before the longer steps run.
            RequestPhaseToolsUiRefresh(immediate: true);
            await Task.Yield();

            // The Fine Phase gate input is built again for the message, so the message describes
            // the same state the gate just rejected.
            if (!FinePhaseDelayGateHelper.CanRunFinePhase(BuildFinePhaseDelayGateInput()))
            {
                ReportSmartAutoLabFirBlocked(
                    FinePhaseDelayGateHelper.BuildBlockedMessage(BuildFinePhaseDelayGateInput()));
                return;
            }

            // The chart phase is captured before Fine Phase runs, so the build can refer to the
            // pre-Fine chart. When the snapshot is empty, the log records that the live
            // delay-compensated chart is used instead.
            CaptureDalvevoLabPreFineChartPhaseSnapshot();
            SmartAutoLabFirDiagnosticHelper.LogStep(
                _dalvevoLabPreFineChartPhaseSnapshot is { Length: > 0 }
                    ? "Captured pre-Fine Phase chart reference for Lab FIR build"
                    : "Lab FIR chart snapshot unavailable — using live delay-compensated chart");

            // Fine Phase runs only when it is not already active, so a repeat run reuses an
            // existing Fine Phase result.
            if (!IsFinePhaseActive)
            {
                SmartAutoLabFirDiagnosticHelper.LogStep("Run Fine Phase Lab");
                await RunFinePhaseAsync();
            }

            var userSelectedRegion = FirLabRegionSourceMeta.IsUserSelected(regionSource);
            // The user-selected path does not pass IsFinePhaseTrusted to its helper, while the
            // smart path does. The smart path can therefore stop on a Fine Phase that is active
            // but untrusted.
            var fineOk = userSelectedRegion
                ? ManualLabFirWorkflowHelper.CanProceedToManualLabFirBuild(
                    IsFinePhaseActive,
                    BuildSmartAutoLabFirGateInput().IsDspLabPass,
                    corr,
                    _operatorMeasuredDelayLockTrust)
                : SmartAutoLabFirWorkflowHelper.CanProceedToLabFirBuild(
                    IsFinePhaseTrusted,
                    IsFinePhaseActive,
                    BuildSmartAutoLabFirGateInput().IsDspLabPass,
                    corr,
                    _operatorMeasuredDelayLockTrust);

            if (!fineOk)
            {
                // The weak-Fine message depends on the source. One-click regions get the
                // selected-region warning, other user-selected regions get the validator's
                // accepted warning built from the Fine Phase warning line or a default, and smart
                // regions get a blocking message.
                var fineBlocked = userSelectedRegion
                    ? (regionSource == FirLabRegionSource.SelectedRegionOneClick
                        ? SelectedRegionLabFirWorkflowHelper.BuildWeakFinePhaseWarning(region)
                        : ManualLabFirRegionValidator.BuildAcceptedWarning(
                            region,
                            string.IsNullOrWhiteSpace(FinePhaseWarningLine)
                                ? "Fine Phase weak; verify required."
                                : FinePhaseWarningLine.Trim()))
                    : string.IsNullOrWhiteSpace(FinePhaseWarningLine)
                        ? "Auto Lab FIR blocked: Fine Phase not ready — check delay and region."
                        : FinePhaseWarningLine;
                // Only a user-selected region with Fine Phase active goes on despite a weak
                // result. Its warning is parked in _pendingManualLabRegionWarning for the export,
                // and every other case stops here.
                if (userSelectedRegion && IsFinePhaseActive)
                {
                    PushToast(fineBlocked);
                    _pendingManualLabRegionWarning = fineBlocked;
                }
                else
                {
                    ReportSmartAutoLabFirBlocked(fineBlocked);
                    return;
                }
            }

            SmartAutoLabFirDiagnosticHelper.LogStep("Build Lab FIR preview");
            // The busy flag carries a source tag that matches the one used when it is cleared
            // below, so the two calls pair up by source.
            SetPhaseToolsBusy(
                true,
                "Building Lab FIR…",
                source: userSelectedRegion ? "SelectedRegionLabFir-build" : "SmartAutoLabFir-build");
            // The lab build context refuses a latency-only fallback, so the build yields a real
            // correction or fails. The context lives only for this one build call.
            ApplyDalvevoLabFirBuildContext(region, disallowLatencyOnlyFallback: true);
            LabFirBuildResult buildResult;
            try
            {
                // The inner finally clears the build context and the busy flag even if the build
                // throws. The exception then reaches the outer catch with the phase tools already
                // released.
                buildResult = await RunSmartAutoLabFirBuildAsync(region);
            }
            finally
            {
                ClearDalvevoLabFirBuildContext();
                SetPhaseToolsBusy(
                    false,
                    source: userSelectedRegion ? "SelectedRegionLabFir-build" : "SmartAutoLabFir-build");
            }

            if (!buildResult.Success)
            {
                // User-selected regions prefer the build's own FailureMessage and otherwise ask
                // their helper to explain the failure from the tap selection, preview state and
                // magnitude badge. Smart regions use FailureMessage alone, with the generic text
                // as a fallback.
                var buildFailure = userSelectedRegion
                    ? (buildResult.FailureMessage
                       ?? (regionSource == FirLabRegionSource.SelectedRegionOneClick
                           ? SelectedRegionLabFirWorkflowHelper.ResolveExportPlanFailureMessage(
                               region,
                               buildResult.TapSelection,
                               autoFirPreviewActive: AutoFirPreviewActive,
                               exportBlockedByMagnitudeSafety: OperatorSmartExportFirUiHelper.ShouldBlockDangerousExport(
                                   _autoFirMagnitudeBadge))
                           : ManualLabFirWorkflowHelper.ResolveExportPlanFailureMessage(
                               region,
                               buildResult.TapSelection,
                               autoFirPreviewActive: AutoFirPreviewActive,
                               exportBlockedByMagnitudeSafety: OperatorSmartExportFirUiHelper.ShouldBlockDangerousExport(
                                   _autoFirMagnitudeBadge))))
                    : buildResult.FailureMessage;
                ReportSmartAutoLabFirBlocked(buildFailure ?? "Auto Lab FIR blocked: FIR build failed.");
                return;
            }

            // A successful build is not enough for export: the auto FIR preview must be active and
            // a cached phase-zero FIR plan must exist.
            if (!AutoFirPreviewActive || _cachedPhaseZeroFirPlan == null)
            {
                var previewFailure = userSelectedRegion
                    ? (regionSource == FirLabRegionSource.SelectedRegionOneClick
                        ? SelectedRegionLabFirWorkflowHelper.ResolveExportPlanFailureMessage(
                            region,
                            buildResult.TapSelection,
                            autoFirPreviewActive: false,
                            exportBlockedByMagnitudeSafety: false)
                        : ManualLabFirWorkflowHelper.ResolveExportPlanFailureMessage(
                            region,
                            buildResult.TapSelection,
                            autoFirPreviewActive: false,
                            exportBlockedByMagnitudeSafety: false))
                    : "Auto FIR Phase did not produce an exportable FIR plan.";
                ReportSmartAutoLabFirBlocked(previewFailure);
                return;
            }

            // The magnitude safety badge is checked after the build, because it describes the
            // preview the build produced.
            if (OperatorSmartExportFirUiHelper.ShouldBlockDangerousExport(_autoFirMagnitudeBadge))
            {
                ReportSmartAutoLabFirBlocked(
                    "Auto FIR export blocked: magnitude safety is DANGEROUS. Narrow the region or increase taps.");
                return;
            }

            // The phase-effect report is recomputed for this region before the export gates below
            // read _lastFirPhaseEffectReport.
            RefreshFirPhaseEffectReport(region);
            StatusMessage = FirPhaseEffectStatusLine;
            PushToast(FirPhaseEffectStatusLine);

            // Only user-selected regions carry a warning into the export, and smart regions start
            // with none.
            var exportWarning = userSelectedRegion
                ? (manualRegionWarning ?? _pendingManualLabRegionWarning)
                : null;
            var regionForExport = region;
            var phaseSpikeDalvevoReview = false;
            // One-click regions turn a phase spike into warning text and leave
            // phaseSpikeDalvevoReview false. Other sources get the spike flag from the lab gate.
            if (regionSource == FirLabRegionSource.SelectedRegionOneClick)
            {
                // The one-click gate can reject the export with its own message. A phase spike
                // does not block here: it only appends a verify note to the export warning.
                if (!SelectedRegionLabFirExportGateHelper.TryResolvePhaseCorrectionExport(
                        _lastFirPhaseEffectReport,
                        _autoFirPreviewSafety?.ExportLockReason,
                        exportWarning,
                        _autoFirPreviewQualityReport,
                        out var resolvedExportWarning,
                        out var phaseSpikeWarning))
                {
                    ReportSmartAutoLabFirBlocked(resolvedExportWarning!);
                    return;
                }

                if (phaseSpikeWarning)
                {
                    exportWarning = string.IsNullOrWhiteSpace(exportWarning)
                        ? "Lab export with phase spike warning — verify in DALVEVO."
                        : exportWarning + " Lab export with phase spike warning — verify in DALVEVO.";
                }
            }
            else if (!TryResolveLabPhaseEffectExportGate(
                         regionForExport,
                         userSelectedRegion,
                         out var labGateMessage,
                         out phaseSpikeDalvevoReview))
            {
                // The lab gate message is shown as the block reason, and on success the gate's
                // spike flag is handed to the export.
                ReportSmartAutoLabFirBlocked(labGateMessage!);
                return;
            }

            // The status label combines the active flag, the trusted flag and the warning line,
            // and it is written into the export.
            var fineLabel = ManualLabFirWorkflowHelper.ResolveFinePhaseStatusLabel(
                IsFinePhaseActive,
                IsFinePhaseTrusted,
                FinePhaseWarningLine);

            SmartAutoLabFirDiagnosticHelper.LogStep("Open Lab export save dialog");
            // A false return is reported as export not completed rather than as a blocked
            // workflow.
            if (!ExportLabFirForDalvevo(region, regionSource, exportWarning, fineLabel, phaseSpikeDalvevoReview))
            {
                ReportSmartAutoLabFirExportNotCompleted();
                return;
            }

            // The ready message comes from the helper that matches the region source. The smart
            // and manual variants include the correlation and delay chosen at the start of the
            // run.
            var readyMsg = userSelectedRegion
                ? (regionSource == FirLabRegionSource.SelectedRegionOneClick
                    ? SelectedRegionLabFirWorkflowHelper.BuildExportedStatusMessage(region, exportWarning)
                    : ManualLabFirWorkflowHelper.BuildManualReadyStatusMessage(region, corr, delayMs, exportWarning))
                : SmartAutoLabFirWorkflowHelper.BuildReadyStatusMessage(
                    region.LowHz,
                    region.HighHz,
                    corr,
                    delayMs);
            StatusMessage = readyMsg;
            PushToast(readyMsg);
            // The refresh and notify calls that follow run only after a completed export, so the
            // workflow steps and assistant reflect the finished FIR.
            SmartAutoLabFirDiagnosticHelper.LogStep("Workflow complete");
            RefreshOperatorWorkflowSteps();
            RefreshSmartFirAssistant();
            NotifyOperatorAutoToolsStateChanged();
            NotifyOperatorCleanUiChanged();
        }
        catch (Exception ex)
        {
            // Any exception inside the try becomes a blocked report whose prefix depends on the
            // region source. The full exception, not just its message, goes to the diagnostic log.
            var failMsg = FirLabRegionSourceMeta.IsUserSelected(regionSource)
                ? ($"Selected Region Lab FIR failed: {ex.Message}")
                : ($"Auto Lab FIR failed: {ex.Message}");
            ZenveTecDiag.Log($"[SmartAutoLabFir] ERROR {ex}");
            ReportSmartAutoLabFirBlocked(failMsg);
        }
        finally
        {
            // Runs on every exit, including early returns and failures, so all three lab FIR
            // panels re-read their state.
            RequestPhaseToolsUiRefresh(immediate: true);
            NotifySmartAutoLabFirStateChanged();
            NotifyManualLabFirStateChanged();
            NotifySelectedRegionLabFirStateChanged();
        }
    }

    /// <summary>
    /// Matching uses a 0.5 Hz tolerance on both edges and needs valid current bounds. For example,
    /// current 100.3–2000 Hz against a requested 100–2000.2 Hz counts as the same region and only
    /// the info line and labels update.
    /// </summary>
    private void ConfirmLabRegionBounds(PhaseRegionBounds region, FirLabRegionSource regionSource)
    {
        var current = _phaseRegionBounds;
        if (current != null
            && current.IsValid
            && Math.Abs(current.LowHz - region.LowHz) < 0.5
            && Math.Abs(current.HighHz - region.HighHz) < 0.5)
        {
            // A user-selected source gets an explicit "Selected region" line, and a smart source
            // reuses the existing selection label.
            PhaseRegionInfoLine = FirLabRegionSourceMeta.IsUserSelected(regionSource)
                ? $"Selected region: {region.LowHz:0} Hz – {region.HighHz:0} Hz · Target: 0°"
                : PhaseRegionSelectionLabel;
            OnPropertyChanged(nameof(PhaseRegionSelectionLabel));
            NotifySelectedRegionLabFirStateChanged();
            return;
        }

        ApplyManualLabRegionBounds(region, null);
    }

    /// <summary>
    /// Writes the bounds to the phase region and mirrors them into both the manual and phase text
    /// inputs. The values are rounded to whole hertz with invariant culture, so 99.6 Hz shows as
    /// "100".
    /// </summary>
    private void ApplyManualLabRegionBounds(PhaseRegionBounds bounds, string? warning)
    {
        SetPhaseRegionBoundsOnly(bounds);
        ManualFirRegionLowHzInput = bounds.LowHz.ToString("0", CultureInfo.InvariantCulture);
        ManualFirRegionHighHzInput = bounds.HighHz.ToString("0", CultureInfo.InvariantCulture);
        PhaseRegionLowHzInput = ManualFirRegionLowHzInput;
        PhaseRegionHighHzInput = ManualFirRegionHighHzInput;
        // A warning, when given, replaces the target text in the info line.
        PhaseRegionInfoLine = warning == null
            ? $"Manual region: {bounds.LowHz:0} Hz – {bounds.HighHz:0} Hz · Target: 0°"
            : $"Manual region: {bounds.LowHz:0} Hz – {bounds.HighHz:0} Hz · {warning}";
        // The unstable-region flag is cleared and the auto FIR preview invalidated, because any
        // preview built for the old bounds no longer applies.
        OperatorRegionUnstableWarning = false;
        InvalidateAutoFirPreviewState();
        OnPropertyChanged(nameof(PhaseRegionSelectionLabel));
        RequestPhaseToolsUiRefresh(false);
        NotifySelectedRegionLabFirStateChanged();
    }

    /// <summary>
    /// Builds the validator input from the last sweep and returns the validator's result. Without a
    /// sweep it returns a failed result carrying the no-sweep message.
    /// </summary>
    private ManualLabFirRegionValidator.Result ValidateManualLabRegion(PhaseRegionBounds bounds)
    {
        var sweep = _lastSweepMeasurementResult;
        if (sweep == null)
        {
            return new ManualLabFirRegionValidator.Result(false, false, "Auto Lab FIR blocked: no sweep measurement.", null);
        }

        // Correlation is passed through AlignmentCorrelationSemantics.Abs here, unlike the
        // workflow above, which uses the signed value.
        var corr = AlignmentCorrelationSemantics.Abs(
            _lastExternalTfMetrics?.AlignmentCorrelationAtForcedDelay
            ?? sweep.AlignmentCorrelation);
        var delayInserted = IsOperatorDelayInsertedForWorkflowUi() || _operatorMeasuredDelayLockTrust != MeasuredDelayLockTrust.None;
        var delayStable = delayInserted || _operatorMeasuredDelayLockTrust != MeasuredDelayLockTrust.None;

        // A reference or mic peak at or above 0 dBFS counts as clipping only when the last
        // correlation diagnostic succeeded. A missing or failed diagnostic never flags clipping.
        var sc = _lastSweepCorrelationDiagnostics;
        // Clipping is suspected after a successful correlation diagnostic with a reference or mic
        // peak at or above 0 dBFS.
        var clippingSuspected = sc is { Success: true } && (sc.RefPeakDbfs >= 0 || sc.MicPeakDbfs >= 0);

        // Only the first tuple element, the forced delay in milliseconds, is used for the region
        // analysis.
        var forcedDelayMs = ResolvePhaseZeroFirDelayForPlan(sweep).Item1;
        // The chart delay compensation is applied when the chart normally applies it or when a
        // delay is already inserted, so the analysis sees the same phase curve the operator sees.
        var applyDelayToChart = ShouldApplyDelayCompensationToPhaseChart() || delayInserted;
        var analysis = PhaseRegionAnalyzer.Analyze(
            sweep.PhaseRadians,
            sweep.FrequenciesHz,
            sweep.MagnitudeDb,
            sweep.MagnitudeCoherenceGamma2,
            bounds,
            forcedDelayMs,
            applyDelayToChart);

        var input = new ManualLabFirRegionValidator.Input(
            bounds,
            sweep.FrequenciesHz,
            corr,
            IsCurrentMeasuredPolarityKnownForFirGate(),
            clippingSuspected,
            delayStable,
            analysis,
            _operatorMeasuredDelayLockTrust);
        return ManualLabFirRegionValidator.Validate(input);
    }
    private void SyncManualFirRegionInputsToPhaseFields()
    {
        PhaseRegionLowHzInput = ManualFirRegionLowHzInput;
        PhaseRegionHighHzInput = ManualFirRegionHighHzInput;
    }

    /// <summary>
    /// Raises change notices for the manual region panel and its commands, then forwards to the
    /// selected-region notifier so both panels update together.
    /// </summary>
    internal void NotifyManualLabFirStateChanged()
    {
        OnPropertyChanged(nameof(ShowManualLabFirRegionPanel));
        OnPropertyChanged(nameof(ShowOperatorLabFirRegionInputs));
        OnPropertyChanged(nameof(CanManualRegionFirForDalvevo));
        OnPropertyChanged(nameof(ManualRegionFirForDalvevoButtonText));
        OnPropertyChanged(nameof(ManualRegionFirForDalvevoTooltip));
        ManualRegionFirForDalvevoCommand.NotifyCanExecuteChanged();
        ApplyManualFirRegionCommand.NotifyCanExecuteChanged();
        NotifySelectedRegionLabFirStateChanged();
    }
    /// <summary>
    /// Read-only accessors that expose the private readiness fields to other internal callers.
    /// </summary>
    internal IReadOnlyList<DspPaPathValidationBaseline> DspPaValidationBaselines => _dspPaValidationBaselines;

    internal MeasurementReadinessState ReadinessState => _readinessState;

    internal bool LastAcousticMeasurementUntrusted => _lastAcousticMeasurementUntrusted;

    internal bool LastAcousticTfResponseQualityWarning => _lastAcousticTfResponseQualityWarning;

    private void InitializeMeasurementReadinessDisplay()
    {
        SyncMeasurementReadinessWithCurrentIo(reloadFromDisk: true);
    }

    /// <summary>
    /// Order matters: optional reload from settings, then expiry against the current IO
    /// fingerprint, then the display and the acoustic trust re-check, and finally the command
    /// re-queries, so each later step sees the expired state.
    /// </summary>
    internal void SyncMeasurementReadinessWithCurrentIo(bool reloadFromDisk = false)
    {
        if (reloadFromDisk)
        {
            MeasurementReadinessPersistence.ApplyFromSettings(AppSettingsStore.Current, _readinessState);
        }

        _readinessState.ExpireIfFingerprintMismatch(CaptureCurrentIoFingerprint());
        RefreshMeasurementReadinessDisplay();
        ReevaluateAcousticMeasurementTrustIfApplicable();
        RunDspPathValidationCommand.NotifyCanExecuteChanged();
        RunAcousticMeasurementCommand.NotifyCanExecuteChanged();
        SuggestEqCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Skipped during initialisation, session restore and while applying user settings, so saves
    /// happen only for user-driven changes. A failed save is swallowed and the validation stays in
    /// memory.
    /// </summary>
    private void PersistMeasurementReadinessToSettings()
    {
        if (_mainViewModelInitializing || _restoringSession || _applyingUserAppSettings)
        {
            return;
        }

        try
        {
            var settings = AppSettingsStore.Current;
            MeasurementReadinessPersistence.CaptureToSettings(_readinessState, settings);
            AppSettingsStore.TrySave(settings);
        }
        catch
        {
            // Non-fatal: validation stays in memory for the session.
        }
    }

    private void RefreshMeasurementReadinessDisplay()
    {
        ElectricalLoopbackReadinessLine =
            "Electrical: " + ElectricalLoopbackPassHelper.FormatStatusLabel(_readinessState.ElectricalLoopback.Status);
        DspPathReadinessLine =
            "DSP path: " + DspPathValidationHelper.FormatStatusLabel(_readinessState.DspPath.Status);
        AcousticReadinessLine =
            "Acoustic: " + DspPathValidationHelper.FormatAcousticReadiness(_readinessState.ComputeAcousticReadiness());
        RefreshMeasurementReadinessNextStep();
    }

    /// <summary>
    /// Expired electrical status counts as Unknown. For example, DSP Pass with electrical Expired
    /// shows "Next: Electrical Loopback", electrical Pass with DSP Fail shows "Next: DSP Path
    /// Validation", and electrical Pass with DSP LabPass hides the hint.
    /// </summary>
    private void RefreshMeasurementReadinessNextStep()
    {
        var electrical = _readinessState.ElectricalLoopback.Status;
        var dsp = _readinessState.DspPath.Status;
        var electricalEffective = electrical == ValidationStatusKind.Expired ? ValidationStatusKind.Unknown : electrical;

        if (dsp == ValidationStatusKind.Pass && electricalEffective != ValidationStatusKind.Pass)
        {
            ShowMeasurementReadinessNextStep = true;
            MeasurementReadinessNextStepLine = "Next: Electrical Loopback";
            return;
        }

        if (electricalEffective == ValidationStatusKind.Pass
            && dsp != ValidationStatusKind.Pass
            && dsp != ValidationStatusKind.LabPass)
        {
            ShowMeasurementReadinessNextStep = true;
            MeasurementReadinessNextStepLine = "Next: DSP Path Validation";
            return;
        }

        ShowMeasurementReadinessNextStep = false;
        MeasurementReadinessNextStepLine = string.Empty;
    }

    /// <summary>
    /// Skipped during initialisation and session restore. Otherwise any IO change reloads saved
    /// validation and re-checks it against the new fingerprint.
    /// </summary>
    private void TouchMeasurementReadinessOnIoChange()
    {
        if (_mainViewModelInitializing || _restoringSession)
        {
            return;
        }

        SyncMeasurementReadinessWithCurrentIo(reloadFromDisk: true);
    }

    /// <summary>
    /// The ASIO channel indices and driver name are captured only in the Smaart ASIO setup and are
    /// null otherwise. Device ids fall back to the pinned ids when nothing is selected, and the
    /// parsed sample rate is truncated to an int.
    /// </summary>
    private MeasurementIoFingerprint CaptureCurrentIoFingerprint() =>
        new(
            Backend: SelectedAudioBackendName,
            OutputDeviceId: SelectedOutput?.DeviceId ?? _pinnedOutputDeviceId,
            InputDeviceId: SelectedMic?.DeviceId ?? _pinnedInputDeviceId,
            SampleRateHz: (int)ParseSampleRateHz(SelectedSampleRate),
            Buffer: SelectedBuffer,
            AsioExcitationOutputChannelIndex: IsSmaartAsioMeasurementSetup ? AsioExcitationOutputChannelIndex : null,
            AsioReferenceOutputChannelIndex: IsSmaartAsioMeasurementSetup ? AsioReferenceOutputChannelIndex : null,
            AsioRefInputChannelIndex: IsSmaartAsioMeasurementSetup ? AsioRefInputChannelIndex : null,
            AsioMicInputChannelIndex: IsSmaartAsioMeasurementSetup ? AsioMicInputChannelIndex : null,
            MeasurementSetup: SelectedMeasurementSetupKind.ToString(),
            AsioDriverName: IsSmaartAsioMeasurementSetup ? SelectedAsioDriverName : null);

    [RelayCommand]
    private void ClearMeasurementValidation()
    {
        // Only OK proceeds, and cancelling leaves the stored validation untouched.
        if (MessageBox.Show(
                "Xóa trạng thái Electrical/DSP validation đã lưu? Acoustic measurement sẽ cần validation lại.",
                "Clear validation",
                MessageBoxButton.OKCancel,
                MessageBoxImage.Question) != MessageBoxResult.OK)
        {
            return;
        }

        // Clearing also resets the untrusted-acoustic flag and reason, so
        // IsEqBlockedByUntrustedAcousticMeasurement stops blocking EQ until a new measurement sets
        // them again.
        _readinessState.ClearAllValidations();
        _lastAcousticMeasurementUntrusted = false;
        _lastAcousticUntrustedReason = string.Empty;
        PersistMeasurementReadinessToSettings();
        RefreshMeasurementReadinessDisplay();
        SuggestEqCommand.NotifyCanExecuteChanged();
        PushToast("Measurement validation cleared.");
    }

    private void SetSweepTestMeasurementMode(SweepTestMeasurementMode mode)
    {
        // An unknown mode leaves the current selection unchanged.
        var item = SweepTestMeasurementModeOptions.FirstOrDefault(o => o.Mode == mode);
        if (item != null)
        {
            SelectedSweepTestMeasurementModeItem = item;
        }
    }

    /// <summary>
    /// Fills the run intent from the armed profile only when no intent is set yet. An explicitly
    /// chosen intent always wins, and unlisted profiles map to None.
    /// </summary>
    private void EnsureMeasureRunIntentFromMode()
    {
        if (_activeMeasureRunIntent != MeasureRunIntent.None)
        {
            return;
        }

        _activeMeasureRunIntent = _armedMeasureSelectedProfile switch
        {
            SweepTestMeasurementMode.ElectricalLoopback => MeasureRunIntent.ElectricalLoopbackValidation,
            SweepTestMeasurementMode.ExternalTfDsp => MeasureRunIntent.DspPathValidation,
            SweepTestMeasurementMode.NormalRoomMic => MeasureRunIntent.AcousticMeasurement,
            _ => MeasureRunIntent.None
        };
    }

    /// <summary>
    /// Trusted requires the Ready kind, while the preferred check below accepts any kind except
    /// NotReady.
    /// </summary>
    private bool IsAcousticMeasurementTrustedEligible() =>
        _readinessState.ComputeAcousticReadiness() == AcousticMeasurementReadinessKind.Ready;

    private bool IsAcousticSmartAutoPreferred() =>
        _readinessState.ComputeAcousticReadiness() != AcousticMeasurementReadinessKind.NotReady;

    /// <summary>
    /// External TF counts as requested for the ExternalTfDsp profile or any Smaart ASIO setup.
    /// FingerprintMatch asks the IO-check gate whether the stored routing fingerprint still allows
    /// a sweep for the selected signal type.
    /// </summary>
    private SmartMeasureResolveContext BuildSmartMeasureResolveContext(
        SweepTestMeasurementMode selectedProfile) =>
        new()
        {
            ExternalTfRequested = selectedProfile == SweepTestMeasurementMode.ExternalTfDsp
                || IsSmaartAsioMeasurementSetup,
            CheckIoPass = _betaIoCheckState == BetaIoCheckState.Pass,
            FingerprintMatch = BetaIoCheckGateHelper.IsMeasureAllowed(
                BetaIoCheckGateHelper.RequiresCheckBeforeSweep(SelectedSignalType),
                _betaIoCheckState,
                _betaIoCheckRoutingFingerprint,
                BuildBetaIoCheckRoutingFingerprint(),
                BuildAutoEqSignalPreflightRoutingContext())
        };

    /// <summary>
    /// Clears the forced-untrusted flag before an acoustic run, and the caller then proceeds with
    /// the measurement.
    /// </summary>
    private bool TryConfirmAcousticMeasurementReadiness()
    {
        _acousticMeasureForcedUntrusted = false;
        return true;
    }

    /// <summary>
    /// Returns true only when the last acoustic measurement was marked untrusted, giving the stored
    /// reason or a default message.
    /// </summary>
    private bool IsEqBlockedByUntrustedAcousticMeasurement(out string message)
    {
        if (!_lastAcousticMeasurementUntrusted)
        {
            message = string.Empty;
            return false;
        }

        message = string.IsNullOrWhiteSpace(_lastAcousticUntrustedReason)
            ? "Acoustic measurement UNTRUSTED — chạy validation pass trước khi Suggest EQ / export."
            : $"Acoustic measurement UNTRUSTED — {_lastAcousticUntrustedReason}";
        return true;
    }

    /// <summary>
    /// The mode is set before the intent. Because the intent is then explicit,
    /// EnsureMeasureRunIntentFromMode, which only fills an intent of None, leaves it as is.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRunReadinessMeasure))]
    private async Task RunElectricalLoopbackValidationAsync()
    {
        SetSweepTestMeasurementMode(SweepTestMeasurementMode.ElectricalLoopback);
        _activeMeasureRunIntent = MeasureRunIntent.ElectricalLoopbackValidation;
        await StartMeasureAsync(false);
    }

    [RelayCommand(CanExecute = nameof(CanRunReadinessMeasure))]
    private async Task RunDspPathValidationAsync()
    {
        SetSweepTestMeasurementMode(SweepTestMeasurementMode.ExternalTfDsp);
        _activeMeasureRunIntent = MeasureRunIntent.DspPathValidation;
        await StartMeasureAsync(false);
    }

    [RelayCommand(CanExecute = nameof(CanRunReadinessMeasure))]
    private async Task RunAcousticMeasurementAsync()
    {
        SetSweepTestMeasurementMode(SweepTestMeasurementMode.NormalRoomMic);
        // When readiness confirmation fails, the run stops here with a status message and the
        // intent is left unchanged.
        if (!TryConfirmAcousticMeasurementReadiness())
        {
            StatusMessage = "Acoustic measurement đã hủy — chạy validation trước.";
            return;
        }

        _activeMeasureRunIntent = MeasureRunIntent.AcousticMeasurement;
        await StartMeasureAsync(false);
    }
}
