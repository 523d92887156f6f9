/*
 * Gates FIR exports on a phase-effect report, then runs a "Verify FIR" workflow that compares a
 * before-export snapshot with new automatic sweeps. Exporting calls
 * CaptureFirVerifySessionOnExport, which stores the before snapshot in _firVerifySession.
 * VerifyFirAsync then starts a multi-pass run held in _firVerifyMultiPassRun and drives one
 * measurement per pass through StartMeasureAsync, with _pendingFirVerifyAfterMeasure and
 * _scheduleFirVerifyNextPass tracking the pass in flight. FinalizeMultiPassVerify aggregates the
 * passes into the session and updates the result panel, and AbortMultiPassVerify resets all run
 * state. RetryStrongerFir rebuilds a stronger plan from the last sweep and primes the phase-zero
 * plan cache with it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using MineLix.Models;
using System.Windows.Threading;
using MineLix.Services.Analysis;
using MineLix.Services.Audio;
using MineLix.Services.Audio.Backends;
using MineLix.Services.Orchestration;
using MineLix.Services.Ui;
using MineLix.Views;
using MineLix.Services.Measurement;

namespace MineLix.ViewModels
{
    public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
    {
        /// <summary>
        /// Returns true when export may go ahead. It sets exportAsLatencyTestOnly when the FIR
        /// should be labelled as a latency test, and fills blockMessage only when it returns false.
        /// The selected-region workflow follows the operator rules from LabPhaseExportGateHelper.
        /// Every other workflow uses the report's own allow flags, so the two paths can decide
        /// differently for the same report.
        /// </summary>
        internal bool TryResolveLabPhaseEffectExportGate(PhaseRegionBounds region, bool userSelectedRegionWorkflow, out string blockMessage, out bool exportAsLatencyTestOnly)
        {
            blockMessage = string.Empty;
            exportAsLatencyTestOnly = false;
            // The report is refreshed for this region before either path reads it, so the decision
            // reflects the current region.
            var report = RefreshFirPhaseEffectReport(region);

            if (userSelectedRegionWorkflow)
            {
                if (LabPhaseExportGateHelper.IsOperatorDalvevoPhaseExportReady(
                        _autoFirPreviewSafety?.PhasePreviewStatus,
                        report))
                    return true;

                var operatorBlock = LabPhaseExportGateHelper.ResolveOperatorBlockReason(
                    _autoFirPreviewSafety?.PhasePreviewStatus,
                    report);
                // A non-null block reason means the operator can still override after confirming.
                // A null reason falls through to the weak-correction message below.
                if (operatorBlock != null)
                {
                    if (LabPhaseExportGateHelper.TryConfirmPhaseFailedLabExport(operatorBlock))
                    {
                        // Even after the override, the FIR counts as a latency test when the
                        // preview did not fail and the correction is effectively absent. Example:
                        // a report with a median correction of 6° is below 10°, so it is flagged.
                        // A preview with status Failed is never flagged this way.
                        exportAsLatencyTestOnly =
                            _autoFirPreviewSafety?.PhasePreviewStatus != AutoFirPhasePreviewStatus.Failed
                            && (report.EffectType == FirPhaseEffectType.LatencyOnly
                                || report.EffectType == FirPhaseEffectType.NearIdentity
                                || report.ActualFirCorrectionMedianDeg < 10d);
                        return true;
                    }

                    blockMessage = operatorBlock + " Export cancelled.";
                    return false;
                }

                blockMessage =
                    "Auto Lab FIR blocked: phase correction too weak for DALVEVO (need ≥10° in region). " +
                    "Widen region, enable Strong Lab Phase Correction (Technician), or re-Measure.";
                return false;
            }

            // Outside the region workflow, a report allowing default export needs no prompt. A
            // latency-only export needs explicit confirmation.
            if (report.AllowsDefaultLabExport)
                return true;

            if (report.AllowsLatencyTestExport)
            {
                if (TryConfirmLatencyTestOnlyExport(report, out blockMessage))
                {
                    exportAsLatencyTestOnly = true;
                    return true;
                }

                return false;
            }

            blockMessage = BuildPhaseEffectBlockMessage(report);
            return false;
        }

        /// <summary>
        /// When the report has a block reason, the text is that reason, then the detail line, then
        /// the suggested regions. Otherwise it is a generic latency-only warning plus the same
        /// suggestions.
        /// </summary>
        internal static string BuildPhaseEffectBlockMessage(FirPhaseEffectVerificationReport report)
        {
            const string tryRegions = "Try 1000–2500 Hz, 1200–2800 Hz, or 1500–3000 Hz.";
            if (!string.IsNullOrWhiteSpace(report.BlockReason))
                return $"{report.BlockReason} {report.DetailLine} {tryRegions}";

            return $"FIR phase correction not generated — would export latency-only FIR. {tryRegions}";
        }

        /// <summary>
        /// Shows a modal Yes/No warning built from the report's summary line. Only Yes allows the
        /// export. Any other answer returns false with a cancellation message.
        /// </summary>
        private static bool TryConfirmLatencyTestOnlyExport(FirPhaseEffectVerificationReport report, out string blockMessage)
        {
            blockMessage = string.Empty;
            var message = report.SummaryLine +
                          "\n\nExport latency test only FIR anyway?\n\nDALVEVO will import but phase will not change meaningfully.";
            var choice = MessageBox.Show(
                message,
                "Latency Test Only FIR",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (choice == MessageBoxResult.Yes)
                return true;

            blockMessage = "Selected Region FIR cancelled — latency-only export not confirmed.";
            return false;
        }

        /// <summary>
        /// Raises change notifications for every phase-effect property bound in the UI, so bindings
        /// re-read them after the report changes.
        /// </summary>
        internal void NotifyFirPhaseEffectUiChanged()
        {
            OnPropertyChanged(nameof(FirPhaseEffectStatusLine));
            OnPropertyChanged(nameof(FirPhaseEffectDetailLine));
            OnPropertyChanged(nameof(ShowFirPhaseEffectStatus));
            OnPropertyChanged(nameof(ShowStrongLabPhaseCorrectionOption));
            OnPropertyChanged(nameof(LastFirPhaseEffectType));
        }

        /// <summary>
        /// A verify run is in progress exactly while the multi-pass run state exists. Starting a
        /// run creates it, and finalize, abort or a failed start clear it.
        /// </summary>
        public bool IsFirVerifyRunning => _firVerifyMultiPassRun != null;

        public bool ShowRetryStrongerFirButton
        {
            get
            {
                // The retry button stays hidden during a run, even if the previous result would
                // qualify.
                if (IsFirVerifyRunning)
                    return false;

                return FirVerifyStrongerRebuildPolicy.ShouldOfferStrongerFirRetry(
                    _firVerifySession?.LastMultiPassResult);
            }
        }

        public bool CanRetryStrongerFir
        {
            get
            {
                // Retrying needs the button to be offered, the phase tools to be idle, a valid
                // last sweep, a valid phase region and a stored sweep result. This matches the
                // inputs RetryStrongerFir reads.
                if (!ShowRetryStrongerFirButton || IsPhaseToolsBusy || !LastSweepValid)
                    return false;
                var region = _phaseRegionBounds;
                if (region == null || !region.IsValid)
                    return false;
                return _lastSweepMeasurementResult != null;
            }
        }
        public bool CanCancelVerifyFir => _firVerifyMultiPassRun != null;

        public bool CanVerifyFir => false;
        /// <summary>
        /// The exported FIR file must still exist on disk, because the pack writer works from the
        /// session's exported path.
        /// </summary>
        public bool CanExportVerifiedPresetPack =>
            _firVerifySession != null
            && FirVerifyPresetPackWriter.CanCreateVerifiedPresetPack(_firVerifySession.LastMultiPassResult, IsTechnicianModeEnabled)
            && File.Exists(_firVerifySession.ExportedFirPath);

        internal bool IsFirVerifyRunningForActionGate => IsFirVerifyRunning;
        internal bool IsTechnicianModeEnabled => IsTechnicianMode;

        internal FirVerifySession FirVerifySession => _firVerifySession;

        /// <summary>
        /// Records the state before export, which later verify passes are compared against. If any
        /// last-sweep array is null or empty, it returns without touching the existing session.
        /// </summary>
        internal void CaptureFirVerifySessionOnExport(
            PhaseZeroFirPlan plan,
            PhaseRegionBounds region,
            string exportedFirPath,
            bool labPreview,
            bool phaseFailedLab)
        {
            var result = _lastSweepMeasurementResult;
            if (result == null
                || _lastMeasuredFreq == null || _lastMeasuredFreq.Length == 0
                || _lastMeasuredDb == null || _lastMeasuredDb.Length == 0
                || _lastSweepPhaseFreq == null || _lastSweepPhaseFreq.Length == 0
                || _lastSweepPhaseDegrees == null || _lastSweepPhaseDegrees.Length == 0)
            {
                return;
            }

            // Only an official export, meaning not a lab preview, not a phase-failed lab export
            // and allowed by the plan, is verified as the stable phase-only mode. Every other
            // export is judged as a raw phase correction.
            var exportMode = !labPreview && !phaseFailedLab && plan.OfficialExportAllowed
                ? FirVerifyExportMode.StablePhaseOnlySafe
                : FirVerifyExportMode.RawPhaseCorrection;
            var meta = FirExportMetaReader.TryRead(exportedFirPath);
            // When the exported file has no readable metadata, a phase improvement is expected by
            // default.
            var expectImprovement = meta?.ExpectPhaseImprovement ?? true;

            var before = FirVerifySnapshotBuilder.Build(
                SessionName,
                region,
                plan,
                result.TotalMeasuredDelayMs,
                _lastMeasuredFreq,
                _lastMeasuredDb,
                _lastSweepPhaseFreq,
                _lastSweepPhaseDegrees,
                meta?.ExportMode,
                expectImprovement,
                ResolveFinePhaseSnapshotForExport());

            // A new session replaces any earlier one, so results from a previous export no longer
            // apply.
            _firVerifySession = new FirVerifySession
            {
                Before = before,
                ExportedFirPath = exportedFirPath,
                ExportMode = exportMode,
                ExpectPhaseImprovement = expectImprovement
            };

            ShowFirVerifyResultPanel = false;
            FirVerifyResultPanelText = string.Empty;
            FirVerifyRecommendationLine = "FIR exported. Import into DALVEVO, STORE, then click Verify FIR to measure after.";
            FirVerifyStatusBadge = "VERIFY PENDING";
            FirVerifyProgressLine = string.Empty;
            NotifyFirVerifyStateChanged();
            ZenveTecDiag.Log(
                $"[FirVerify] before snapshot captured delay={before.DelayBeforeMs:0.00} ms expectedAfter={before.ExpectedDelayAfterMs:0.00} ms");
        }

        /// <summary>
        /// Checks in order for an existing verify session, configured audio I/O and a pass count
        /// above zero. Each failed check stops the command before any measurement starts.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanVerifyFir))]
        private async Task VerifyFirAsync()
        {
            if (!GuardBetaFir(nameof(VerifyFirAsync)))
                return;

            if (_firVerifySession == null)
            {
                PushToast("Export FIR first to create a verify session.");
                StatusMessage = "Export FIR first to create a verify session.";
                return;
            }

            if (!CanMeasure())
            {
                PushToast("Configure audio I/O before Verify FIR measure.");
                return;
            }

            // Only technicians choose the mode; everyone else always gets Standard.
            var mode = IsTechnicianMode
                ? FirVerifyModePrompt.Prompt(Application.Current?.MainWindow)
                : FirVerifyMode.Standard;

            // A pass count of zero or less means no run is started, and the user sees no message.
            var passCount = FirVerifyModeCatalog.ResolvePassCount(mode);
            if (passCount <= 0)
                return;

            await StartMultiPassVerifyAsync(mode, passCount).ConfigureAwait(true);
        }

        /// <summary>
        /// Cancelling stops further passes from being scheduled. If no sweep is measuring, it
        /// immediately finalizes with the passes collected so far, or aborts when none exist. While
        /// a sweep is measuring, neither is called here.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanCancelVerifyFir))]
        private void CancelVerifyFir()
        {
            var run = _firVerifyMultiPassRun;
            if (run == null)
                return;

            run.Orchestrator.RequestCancel();
            _scheduleFirVerifyNextPass = false;
            FirVerifyProgressLine = "Verify FIR — cancel requested…";
            StatusMessage = FirVerifyProgressLine;
            PushToast("Verify FIR cancelled — finishing current pass if any, then stopping.");

            if (!IsMeasuring)
            {
                if (run.Passes.Count > 0)
                    FinalizeMultiPassVerify();
                else
                    AbortMultiPassVerify("Verify FIR cancelled.");
            }

            NotifyFirVerifyStateChanged();
        }

        /// <summary>
        /// The pack is only written for a multi-pass result that the writer accepts for the current
        /// technician setting. When the result is not accepted, operator mode gets a Yes/No prompt
        /// and other modes get a toast.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanExportVerifiedPresetPack))]
        private void ExportVerifiedPresetPack()
        {
            var multi = _firVerifySession?.LastMultiPassResult;
            if (multi == null
                || !FirVerifyPresetPackWriter.CanCreateVerifiedPresetPack(multi, IsTechnicianModeEnabled))
            {
                if (IsOperatorMode)
                {
                    if (MessageBox.Show(
                            "This FIR is not verified for customer preset. Use Technician Lab Export only?",
                            "Customer preset blocked",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Warning) == MessageBoxResult.Yes
                        && IsTechnicianMode)
                    {
                        PushToast("Switch to Technician Mode for lab export.");
                    }
                }
                else
                {
                    PushToast("High-confidence verify required before exporting customer preset pack.");
                }

                return;
            }

            // The aggregated single-pass view is preferred, and the session's last single result
            // is used only if that view is null.
            var passResult = multi.AggregatedSinglePassView ?? _firVerifySession.LastResult;
            if (passResult == null)
            {
                PushToast("Verify FIR must pass before exporting verified preset pack.");
                return;
            }

            var stem = ExportCoordinator.SafeExportFileStem(SessionName);
            var defaultName = stem + "_DALVEVO_VerifiedPack";
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Export Verified Galbevel DALVEVO Preset Pack",
                FileName = defaultName,
                Filter = "Preset pack|*.packfolder",
                DefaultExt = "packfolder"
            };

            if (dialog.ShowDialog() != true)
                return;

            var dir = Path.GetDirectoryName(dialog.FileName);
            if (string.IsNullOrWhiteSpace(dir))
                return;

            // The pack is a folder beside the chosen file, named without its extension. Example:
            // choosing "Show_DALVEVO_VerifiedPack.packfolder" writes the folder
            // "Show_DALVEVO_VerifiedPack".
            var packFolder = Path.Combine(dir, Path.GetFileNameWithoutExtension(dialog.FileName));
            var pack = FirVerifyPresetPackWriter.WriteVerifiedPack(packFolder, _firVerifySession, passResult);
            if (!pack.Success)
            {
                PushToast(pack.Message);
                return;
            }

            StatusMessage = pack.Message;
            PushToast($"{pack.Message} · {packFolder}");
        }

        [RelayCommand]
        private async Task MiniToolbarVerifyFirAsync()
        {
            // This calls the method directly rather than through its generated command, so the
            // CanVerifyFir gate is not consulted on this path.
            await VerifyFirAsync().ConfigureAwait(true);
        }

        /// <summary>
        /// Clears the verified-after state and creates fresh run state before the first pass. If
        /// starting throws, all run flags are cleared and the busy state is released before the
        /// exception is rethrown, so the UI is not left locked.
        /// </summary>
        private async Task StartMultiPassVerifyAsync(FirVerifyMode mode, int passCount)
        {
            _scheduleFirVerifyNextPass = false;
            ClearVerifiedAfterPhaseState();

            _firVerifyMultiPassRun = new FirVerifyMultiPassRunState
            {
                SelectedMode = mode,
                Orchestrator = new FirVerifyRunOrchestrator(passCount)
            };

            ShowFirVerifyResultPanel = false;
            UpdateFirVerifyProgressUi();
            try
            {
                PushToast($"Verify FIR: running {passCount} automatic sweep(s) with FIR active in DALVEVO. No manual Measure needed.");
                await RunNextVerifyPassAsync().ConfigureAwait(true);
            }
            catch
            {
                _firVerifyMultiPassRun = null;
                _pendingFirVerifyAfterMeasure = false;
                _scheduleFirVerifyNextPass = false;
                FirVerifyProgressLine = string.Empty;
                SetPhaseToolsBusy(false);
                throw;
            }
        }

        private async Task RunNextVerifyPassAsync()
        {
            var run = _firVerifyMultiPassRun;
            if (run == null)
                return;

            // The orchestrator decides whether another pass is due. When none is due, collected
            // passes are finalized, and a run with no passes is treated as cancelled.
            if (!run.Orchestrator.ShouldScheduleNextPass())
            {
                if (run.Passes.Count > 0)
                    FinalizeMultiPassVerify();
                else
                    AbortMultiPassVerify("Verify FIR cancelled.");
                return;
            }

            var passDisplay = run.Orchestrator.NextPassIndex;
            // The pending flag is set before the measurement starts, so the measurement path can
            // tell this sweep belongs to verify.
            _pendingFirVerifyAfterMeasure = true;
            UpdateFirVerifyProgressUi(passDisplay);
            await StartMeasureAsync(true).ConfigureAwait(true);

            // If the flag is still set after the await and no measurement or run gate is active,
            // the sweep never started, so the run is aborted instead of waiting forever.
            if (_pendingFirVerifyAfterMeasure
                && !IsMeasuring
                && !IsMeasureRunGateBusy)
            {
                ZenveTecDiag.Log("[FirVerify] automatic pass failed to start measure");
                AbortMultiPassVerify("Verify FIR failed to start the next automatic sweep.");
            }
        }

        /// <summary>
        /// Clears both the pending-pass and schedule-next flags.
        /// </summary>
        internal void TryCompletePendingFirVerifyPass()
        {
            _pendingFirVerifyAfterMeasure = false;
            _scheduleFirVerifyNextPass = false;
        }

        internal void TrySchedulePendingFirVerifyNextPass()
        {
        }

        /// <summary>
        /// On success, it returns the same array instances held in the last-sweep fields, not
        /// copies. On failure, every output is empty or null and the result is false.
        /// </summary>
        private bool TryReadVerifyAfterMeasurement(
            out SweepMeasurementResult result,
            out double[] magFreq,
            out double[] magDb,
            out double[] phaseFreq,
            out double[] phaseDeg)
        {
            result = null;
            magFreq = Array.Empty<double>();
            magDb = Array.Empty<double>();
            phaseFreq = Array.Empty<double>();
            phaseDeg = Array.Empty<double>();

            var r = _lastSweepMeasurementResult;
            if (r == null || !LastSweepValid
                || _lastMeasuredFreq == null || _lastMeasuredFreq.Length == 0
                || _lastMeasuredDb == null || _lastMeasuredDb.Length == 0
                || _lastSweepPhaseFreq == null || _lastSweepPhaseFreq.Length == 0
                || _lastSweepPhaseDegrees == null || _lastSweepPhaseDegrees.Length == 0)
            {
                return false;
            }

            result = r;
            magFreq = _lastMeasuredFreq;
            magDb = _lastMeasuredDb;
            phaseFreq = _lastSweepPhaseFreq;
            phaseDeg = _lastSweepPhaseDegrees;
            return true;
        }

        /// <summary>
        /// Aggregates all passes against the before snapshot and stores the result in the session,
        /// then updates the derived state and the UI. The run state is cleared only after the UI
        /// has been applied. A missing session or run is handled as an abort.
        /// </summary>
        private void FinalizeMultiPassVerify()
        {
            if (_firVerifySession == null || _firVerifyMultiPassRun == null)
            {
                AbortMultiPassVerify("Verify FIR failed — session lost.");
                return;
            }

            _scheduleFirVerifyNextPass = false;

            var multi = FirVerifyMultiPassAggregator.Aggregate(
                _firVerifySession.Before,
                _firVerifyMultiPassRun.Passes,
                _firVerifyMultiPassRun.Orchestrator.RequestedPasses,
                _firVerifySession.ExportMode,
                IsTechnicianModeEnabled,
                _firVerifyMultiPassRun.Qualities);
            _firVerifySession.LastMultiPassResult = multi;
            _firVerifySession.LastResult = multi.AggregatedSinglePassView;

            var passMeasurements = BuildVerifyPassMeasurementsFromRun();
            ApplyVerifiedAfterFromVerify(multi, passMeasurements);
            TryCaptureFirOfficialVerifyState(multi);

            ApplyMultiPassVerifyUi(multi);
            _firVerifyMultiPassRun = null;
            FirVerifyProgressLine = string.Empty;
            SetPhaseToolsBusy(false);
            RequestPhaseToolsUiRefresh(immediate: true);
        }

        private void ApplyMultiPassVerifyUi(FirVerifyMultiPassResult multi)
        {
            FirVerifyResultPanelText = multi.SummaryPanelText;
            FirVerifyRecommendationLine = multi.Recommendation;
            // The health checklist is shown only when a stronger retry is offered. Otherwise the
            // line is emptied.
            FirVerifyHealthChecklistLine = FirVerifyStrongerRebuildPolicy.ShouldOfferStrongerFirRetry(multi)
                ? FirVerifyStrongerRebuildPolicy.FormatHealthChecklist(multi)
                : string.Empty;
            // Either invalid status shows the invalid title for the confidence. Every other status
            // shows its label followed by " · " and the confidence label.
            FirVerifyStatusBadge = multi.Status == FirVerifyMultiPassStatus.VerifyInvalid
                || multi.Status == FirVerifyMultiPassStatus.VerifyInvalidNoMeasurement
                ? FirVerifyMultiPassAggregator.FormatVerifyInvalidTitle(multi.Confidence)
                : FirVerifyMultiPassAggregator.FormatMultiPassStatusLabel(multi.Status) + " · " + multi.ConfidenceLabel;
            ShowFirVerifyResultPanel = true;
            StatusMessage = multi.Recommendation;
            PushToast($"{FirVerifyStatusBadge} · {multi.Recommendation}");
            NotifyFirVerifyStateChanged();
            NotifySmartFirAssistantChanged();
            ZenveTecDiag.Log(
                $"[FirVerify] multi-pass status={multi.Status} confidence={multi.Confidence} passCount={multi.PassCount}/{multi.ValidPasses}");
        }

        /// <summary>
        /// Resets every verify flag and the run state and releases the busy state, then reports the
        /// message by toast and status line.
        /// </summary>
        private void AbortMultiPassVerify(string message)
        {
            _pendingFirVerifyAfterMeasure = false;
            _scheduleFirVerifyNextPass = false;
            _firVerifyMultiPassRun = null;
            FirVerifyProgressLine = string.Empty;
            SetPhaseToolsBusy(false);
            PushToast(message);
            StatusMessage = message;
            RequestPhaseToolsUiRefresh(immediate: true);
            NotifyFirVerifyStateChanged();
        }

        /// <summary>
        /// Evaluates one sweep as pass 1 and aggregates it as a one-pass run with one requested
        /// pass. It then applies the same verified-after and UI steps as the multi-pass finish.
        /// </summary>
        private void RunSinglePassVerifyLegacy(
            SweepMeasurementResult result,
            double[] magFreq,
            double[] magDb,
            double[] phaseFreq,
            double[] phaseDeg)
        {
            if (_firVerifySession == null)
                return;

            var after = new FirVerifyEvaluator.AfterMeasurementInput(
                result.TotalMeasuredDelayMs,
                magFreq,
                magDb,
                phaseFreq,
                phaseDeg);

            var passResult = FirVerifyMultiPassAggregator.EvaluatePass(
                1,
                _firVerifySession.Before,
                after,
                _firVerifySession.ExportMode,
                BuildVerifyMeasurementQuality(result));
            var multi = FirVerifyMultiPassAggregator.Aggregate(
                _firVerifySession.Before,
                new[] { passResult },
                1,
                _firVerifySession.ExportMode,
                IsTechnicianModeEnabled,
                new[] { BuildVerifyMeasurementQuality(result) });
            _firVerifySession.LastMultiPassResult = multi;
            _firVerifySession.LastResult = multi.AggregatedSinglePassView;

            ApplyVerifiedAfterFromVerify(
                multi,
                new[] { new VerifiedAfterPhaseSelector.PassMeasurement(1, after) });

            ApplyMultiPassVerifyUi(multi);
        }

        /// <summary>
        /// Pairs each recorded pass with the measurement at the same index. Indexes beyond the
        /// measurement list and null measurements are skipped. Example: 3 passes with measurements
        /// [m1, null] yield only pass 1 paired with m1.
        /// </summary>
        private IReadOnlyList<VerifiedAfterPhaseSelector.PassMeasurement> BuildVerifyPassMeasurementsFromRun()
        {
            var run = _firVerifyMultiPassRun;
            if (run == null)
                return Array.Empty<VerifiedAfterPhaseSelector.PassMeasurement>();

            var rows = new List<VerifiedAfterPhaseSelector.PassMeasurement>();
            for (var i = 0; i < run.Passes.Count; i++)
            {
                if (i >= run.PassMeasurements.Count)
                    continue;

                var after = run.PassMeasurements[i];
                if (after == null)
                    continue;

                rows.Add(new VerifiedAfterPhaseSelector.PassMeasurement(
                    run.Passes[i].PassIndex,
                    after));
            }

            return rows;
        }

        private FirVerifyMeasurementQuality BuildVerifyMeasurementQuality(SweepMeasurementResult result)
        {
            // The level counts as OK if the reference-mic check passes or if a capture snapshot of
            // the last sweep exists.
            var levelOk = PhaseRegionTrustValidator.IsRefMicLevelOk(result)
                          || _hasLastSweepCaptureSnapshot;
            // Dynamics count as suspected only when transfer-function metrics exist and flag them.
            // Missing metrics mean not suspected.
            var dynamicsSuspected = _lastExternalTfMetrics?.GateDynamicsSuspected == true;
            return FirVerifyMeasurementQualityHelper.FromSweep(result, levelOk, dynamicsSuspected);
        }

        /// <summary>
        /// With no run, it clears the progress line and releases the busy state. With a pass index,
        /// progress is formatted as that pass of the requested count. Without one, the
        /// orchestrator's own line is used.
        /// </summary>
        private void UpdateFirVerifyProgressUi(int? passIndex = null)
        {
            var run = _firVerifyMultiPassRun;
            if (run == null)
            {
                FirVerifyProgressLine = string.Empty;
                SetPhaseToolsBusy(false);
                return;
            }

            var progress = passIndex is int p
                ? FirVerifyModeCatalog.FormatProgressLine(p, run.Orchestrator.RequestedPasses)
                : run.Orchestrator.ProgressLine;
            FirVerifyProgressLine = progress;
            StatusMessage = $"{progress} — measuring…";
            SetPhaseToolsBusy(true, busyText: progress);
            OnPropertyChanged(nameof(IsFirVerifyRunning));
            OnPropertyChanged(nameof(CanCancelVerifyFir));
        }

        /// <summary>
        /// Rebuilds a stronger FIR plan from the last sweep and the current phase region, and
        /// previews it. A rebuild without a plan reports its message and leaves the cache
        /// untouched.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanRetryStrongerFir))]
        private void RetryStrongerFir()
        {
            var result = _lastSweepMeasurementResult;
            var autoRegion = _phaseRegionBounds;
            if (result == null || autoRegion == null || !autoRegion.IsValid)
            {
                PushToast("Retry Stronger FIR requires a valid sweep and phase region.");
                return;
            }

            var (phaseZeroDelayMs, usePhaseZeroDelay, delaySource) = ResolvePhaseZeroFirDelayForPlan(result);
            // The tap count from the before-export snapshot is reused when a session exists, so
            // the rebuild matches the exported FIR length.
            var tapsForRebuild = _firVerifySession?.Before.Taps ?? ResolveAutoFirTapCount();
            // A missing or non-positive sample rate falls back to 48000.
            var sampleRate = result.SampleRate > 0 ? result.SampleRate : 48000;
            var rebuild = FirStrongerRebuildService.TryRebuild(
                new FirStrongerRebuildService.RebuildRequest(
                result,
                autoRegion,
                tapsForRebuild,
                sampleRate,
                phaseZeroDelayMs,
                usePhaseZeroDelay,
                delaySource,
                _lastSweepPhaseFreq,
                _lastSweepPhaseDegrees,
                ResolvePhaseDisplayUnwrap(),
                ResolveSweepDisplaySmoothingHalfWidthOct(),
                result.MagnitudeCoherenceGamma2,
                IsTechnicianModeEnabled));

            // When the rebuild reports a different region, it is applied, so the UI shows the
            // region the plan was built for.
            if (rebuild.RegionUsed != autoRegion)
                ApplyPhaseRegionBounds(rebuild.RegionUsed);

            if (rebuild.Plan == null)
            {
                PushToast(rebuild.Message);
                StatusMessage = rebuild.Message;
                NotifyRetryStrongerFirStateChanged();
                return;
            }

            // The cache is invalidated before the new plan is stored, so the invalidation cannot
            // discard it. The key uses the rebuild's region and tap count rather than the inputs.
            InvalidatePhaseZeroFirPlanCache();
            _cachedPhaseZeroFirPlan = rebuild.Plan;
            _cachedPhaseZeroFirPlanKey = PhaseZeroFirPlanCacheKeyHelper.Build(
                rebuild.RegionUsed,
                rebuild.TapsUsed,
                sampleRate,
                phaseZeroDelayMs,
                usePhaseZeroDelay,
                _lastSweepPhaseFreq,
                IsFinePhaseActive,
                _finePhaseViewState);

            ApplyStrongerFirPreview(
                rebuild.Plan,
                rebuild.RegionUsed,
                rebuild.TapsUsed,
                sampleRate,
                rebuild.Success,
                rebuild.Message);
            NotifyRetryStrongerFirStateChanged();
        }
    }
}
