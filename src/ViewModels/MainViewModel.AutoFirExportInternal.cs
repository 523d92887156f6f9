/*
 * Refreshes the Auto FIR 0° export dialog and writes the FIR file from the preview plan.
 * RefreshAutoFirDialogState copies trust flags into bindable properties and builds the wide-band,
 * short-tap, latency and delay-advisor lines from the current sweep and phase region. Export only
 * goes ahead after a preview has cached a phase-zero plan and set AutoFirPreviewActive. It then
 * passes the save dialog, path normalization, the route guard, the guarded export service and a
 * bundle check on disk, in that order. The invalidate and clear methods drop that cached plan and
 * the verify state, so a new preview is needed before the next export.
 */
using System;
using System.Diagnostics;
using MineLix.Models;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Win32;
using OxyPlot.Series;
using OxyPlot.Wpf;
using MineLix.Services;
using MineLix.Services.Analysis;
using MineLix.Services.Audio;
using MineLix.Services.Ui;
using System.Windows;
using System.Windows.Threading;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Annotations;
using OxyPlot.Legends;
using PlotModel = OxyPlot.PlotModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
namespace MineLix.ViewModels
{
    public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
    {
        /// <summary>
        /// Hides the delay advisor banner, then starts the preview anyway, so the user can skip the
        /// advice to fine-tune delay first.
        /// </summary>
        [RelayCommand]
        private void ContinueAutoFirPreviewFromAdvisor()
        {
            ShowAutoFirDelayAdvisor = false;
            PreviewAutoFirZero();
        }

        /// <summary>
        /// Copies the trust evaluation into the dialog's bound properties and rebuilds the warning,
        /// latency and advisor lines. If TryBuildAutoFirTrust fails, it returns early and every
        /// property keeps its previous value, including stale warnings.
        /// </summary>
        internal void RefreshAutoFirDialogState()
        {
            if (!TryBuildAutoFirTrust(out var state))
                return;

            AutoFirCanPreview = state.CanPreview;
            AutoFirCanExport = state.CanExportAutoFir;
            AutoFirExportBlockedReason = state.ExportBlockedReason;
            // The manual-delay warning is shown only when export is actually allowed, so a blocked
            // export shows the blocked reason instead of this warning.
            ShowAutoFirExportWarning = state.ShowManualDelayExportWarning && state.CanExportAutoFir;
            // An explicit warning line from the trust state wins. Without one, the smart-lock
            // warning is used when base trust requires it. Otherwise the line is empty.
            AutoFirExportWarningLine = string.IsNullOrWhiteSpace(state.ExportWarningLine)
                ? (state.BaseTrust.ExportRequiresSmartLockWarning ? SmartDelayLockEvaluator.SmartLockExportWarning : string.Empty)
                : state.ExportWarningLine;

            // These are computed properties with no setter here, so they are raised by hand after
            // the trust fields change.
            OnPropertyChanged(nameof(PhaseRegionSelectionLabel));
            OnPropertyChanged(nameof(ShowAutoFirExportBlocked));

            // The band and tap warnings need a region whose IsValid is true. With no region, or an
            // invalid one, both warnings are cleared.
            if (_phaseRegionBounds is { IsValid: true })
            {
                var autoTaps = ResolveAutoFirTapCount();
                var watWide = AutoFirPreviewQualityEvaluator.Build512TapWideRegionWarning(_phaseRegionBounds, autoTaps);
                var bandWide = RegionTrustScoreEvaluator.BuildWideBandWarning(_phaseRegionBounds);
                // The two warnings are joined with one space. For example, band text "A" and tap
                // text "B" give "A B", and an empty band text gives just "B".
                if (!string.IsNullOrWhiteSpace(watWide))
                    bandWide = string.IsNullOrWhiteSpace(bandWide) ? watWide : bandWide + " " + watWide;
                ShowAutoFirWideBandWarning = !string.IsNullOrWhiteSpace(bandWide);
                AutoFirWideBandWarningLine = bandWide;
                // The short-taps warning is appended after the combined wide-band text. It turns
                // the banner on even when both earlier warnings were empty.
                var shortTapsWarn = RegionTrustScoreEvaluator.BuildShortTapsWarning(_phaseRegionBounds, autoTaps);
                if (!string.IsNullOrWhiteSpace(shortTapsWarn))
                {
                    ShowAutoFirWideBandWarning = true;
                    AutoFirWideBandWarningLine = string.IsNullOrWhiteSpace(AutoFirWideBandWarningLine)
                        ? shortTapsWarn
                        : AutoFirWideBandWarningLine + " " + shortTapsWarn;
                }
            }
            else
            {
                ShowAutoFirWideBandWarning = false;
                AutoFirWideBandWarningLine = string.Empty;
            }

            OnPropertyChanged(nameof(LastSweepSampleRateLine));
            NotifyPhaseOperatorHintChanged();

            // The latency and advisor lines need all three of sweep, analysis and region. The
            // region here is not checked for IsValid, unlike the warning block above.
            if (_lastSweepMeasurementResult is { } sweep
                && _phaseRegionAnalysis is { } analysis
                && _phaseRegionBounds is { } displayRegion)
            {
                // Latency is estimated from the tap count chosen by the dialog index, not from a
                // built plan, so it tracks the tap selector before any preview exists.
                var (lenMs, grpMs) = PhaseFirZeroDegreeBuilder.EstimateLatency(ResolveAutoFirTapCount(), sweep.SampleRate);
                AutoFirLatencyLine =
                    $"FIR length ≈ {lenMs:0.##} ms · group delay ≈ {grpMs:0.##} ms @ {sweep.SampleRate:0} Hz. " +
                    "FIR will add latency. Re-measure after importing and adjust delay if needed.";

                // Only the delay in milliseconds is used. The plan's own trusted flag is
                // discarded, and the advisor gets IsPhaseDisplayDelayTrusted instead.
                var (displayDelayMs, displayTrusted, _) = ResolvePhaseZeroFirDelayForPlan(sweep);
                var advice = PhaseRegionDelayAdvisor.Evaluate(
                    sweep.PhaseRadians,
                    sweep.FrequenciesHz,
                    displayRegion,
                    analysis,
                    displayDelayMs,
                    IsPhaseDisplayDelayTrusted());
                ShowAutoFirDelayAdvisor = advice.ShouldAdviseFineDelayFirst;
                AutoFirDelayAdvisorLine = advice.Message;
            }
            else
            {
                AutoFirLatencyLine = string.Empty;
                ShowAutoFirDelayAdvisor = false;
                AutoFirDelayAdvisorLine = string.Empty;
            }
        }

        /// <summary>
        /// Runs one export of the cached phase-zero plan and returns true only when the file is
        /// written and passes its checks. Every early exit returns false after a toast or status
        /// message. Lab previews also log to the diagnostic helper and may substitute identity
        /// taps. Official exports must pass the route guard's verify gate.
        /// </summary>
        private bool ExportAutoFirZeroInternal(
            PhaseRegionBounds region,
            bool showMultiFormatPicker = true,
            bool labPreview = false,
            string gateReason = null,
            bool magnitudeFailed = false,
            bool phaseFailedLab = false,
            bool nearIdentityLab = false,
            FirLabRegionSource labRegionSource = FirLabRegionSource.SmartAutoSelected,
            string manualRegionWarning = null,
            string finePhaseStatusLabel = null)
        {
            // The sweep is captured once so that every later step, including the verify key, uses
            // the same measurement.
            var sweep = _lastSweepMeasurementResult;
            if (sweep == null)
            {
                PushToast("No measurement. Run Measure first.");
                return false;
            }

            if (!TryBuildAutoFirTrust(out var autoFirTrust))
                return false;

            var options = BuildAutoFirExportOptions();
            // Assert is active only in debug builds. BuildAutoFirExportOptions always sets
            // PhaseOnlySafe, so this requires tap index 0.
            System.Diagnostics.Debug.Assert(
                !(options.Mode == PhaseFirExportMode.PhaseOnlySafe && options.TapCount != 512),
                "Auto FIR 0° dialog export must use 512 taps.");

            PhaseZeroFirPlan? plan;
            // Export never builds a plan itself. It needs both a cached plan and an active
            // preview, and InvalidateAutoFirPreviewState clears both.
            if (_cachedPhaseZeroFirPlan != null
                && AutoFirPreviewActive)
            {
                plan = _cachedPhaseZeroFirPlan;
            }
            else
            {
                PushToast("Run Auto FIR first. Export requires a predicted phase preview.");
                return false;
            }

            var stem = MineLix.Services.Orchestration.ExportCoordinator.SafeExportFileStem(SessionName);
            // This tap count is used only for the suggested file name. Lab names use the policy's
            // default lab count, and official names use the plan's taps.
            var exportTapsPreview = labPreview
                ? DalvevoFirExportTapPolicy.ResolveDefaultLabTapCount(_dalvevoLabAllowAdvanced1024Taps)
                : plan!.Taps;
            // Lab file names depend on the lab flags. Near-identity wins over phase-failed, and a
            // plain lab preview gets the ordinary lab name.
            var suggestedName = labPreview
                ? (nearIdentityLab
                    ? DalvevoGalbevelFirExportFormat.BuildLatencyTestOnlyFileName(stem, options.SampleRateHz, exportTapsPreview)
                    : phaseFailedLab
                        ? DalvevoGalbevelFirExportFormat.BuildPhaseFailedLabPreviewFileName(stem, options.SampleRateHz, exportTapsPreview)
                        : DalvevoGalbevelFirExportFormat.BuildLabPreviewFileName(stem, options.SampleRateHz, exportTapsPreview))
                : DalvevoGalbevelFirExportFormat.BuildDefaultFileName(stem, options.SampleRateHz, plan!.Taps);

            if (labPreview)
            {
                // Reuses the last phase effect report when one exists. Otherwise it computes one
                // for this region.
                var phaseReport = _lastFirPhaseEffectReport
                    ?? RefreshFirPhaseEffectReport(region);
                // In near-identity mode the plan's taps are replaced by a causal identity impulse
                // of the same length, or 512 when the plan has no taps. The policy then prepares
                // either set for lab export.
                var tapPrep = DalvevoFirExportTapPolicy.PrepareForLabExport(
                    nearIdentityLab
                        ? FirExportTapValidator.BuildCausalIdentityImpulse(plan!.FirCoefficients.Length > 0 ? plan.FirCoefficients.Length : 512)
                        : plan!.FirCoefficients,
                    _dalvevoLabAllowAdvanced1024Taps);
                var tapValidation = FirExportTapValidator.ValidateDalvevoCenteredTaps(
                    tapPrep.Coefficients,
                    tapPrep.ExportedTapCount,
                    nearIdentityLab);
                // All-zero taps block a normal lab export. Near-identity exports skip this block
                // because they deliberately carry an identity impulse.
                if (tapValidation.IsAllZero && !nearIdentityLab)
                {
                    StatusMessage = "Cannot export: FIR taps are all zero.";
                    PushToast("Cannot export: FIR taps are all zero.");
                    SmartAutoLabFirDiagnosticHelper.LogExportVerification(false, 0, false, 0, "FIR export blocked — generated taps are all zero / invalid.");
                    return false;
                }

                // This only applies to lab exports that are neither near-identity nor
                // phase-failed, and whose report class is NearIdentity or LatencyOnly.
                var showLatencyOnly = !nearIdentityLab
                    && !phaseFailedLab
                    && (phaseReport.EffectType == FirPhaseEffectType.NearIdentity
                        || phaseReport.EffectType == FirPhaseEffectType.LatencyOnly);
                // With a median correction of 6° and class LatencyOnly, the export is blocked. At
                // 12° it proceeds to the summary dialog, as does any other effect class.
                if (showLatencyOnly && phaseReport.ActualFirCorrectionMedianDeg < 10d)
                {
                    var latencyOnlyWarning =
                        "FIR phase correction not generated — would export latency-only FIR." + Environment.NewLine
                        + "Re-run Auto Lab FIR and confirm Latency Test Only, or pick a region with more phase error (≥10°).";
                    StatusMessage = latencyOnlyWarning;
                    PushToast("FIR phase correction not generated — would export latency-only FIR.");
                    SmartAutoLabFirDiagnosticHelper.LogExportVerification(false, 0, false, 0,
                        "FIR phase correction not generated — would export latency-only FIR.");
                    return false;
                }

                // A modal summary is shown before the save dialog. Its icon is Information for
                // near-identity or meaningful correction, and Warning for any other effect class.
                MessageBox.Show(
                    FirExportTapValidator.BuildPreSaveSummary(phaseReport, tapValidation, nearIdentityLab),
                    nearIdentityLab ? "Lab Latency Test FIR Export" : "Lab FIR Export",
                    MessageBoxButton.OK,
                    nearIdentityLab
                        ? MessageBoxImage.Information
                        : phaseReport.EffectType == FirPhaseEffectType.MeaningfulPhaseCorrection
                            ? MessageBoxImage.Information
                            : MessageBoxImage.Warning);
            }

            // Lab previews offer only .fir. Official exports offer all four formats when the
            // multi-format picker is requested, and otherwise a filter based on the configured
            // format.
            var filterLine = labPreview
                ? "DALVEVO Galbevel FIR Lab Preview (*.fir)|*.fir"
                : showMultiFormatPicker
                    ? "DALVEVO Galbevel FIR (*.fir)|*.fir|Generic FIR TXT (*.txt)|*.txt|Generic FIR CSV (*.csv)|*.csv|WAV Impulse (*.wav)|*.wav"
                    : options.Format == PhaseFirExportFormat.DalvevoGalbevelFirHeaderless
                        ? "DALVEVO Galbevel FIR (*.fir)|*.fir|All files|*.*"
                        : "FIR files|*.txt;*.csv;*.fir;*.wav|All files|*.*";

            var dialog = new SaveFileDialog
            {
                FileName = suggestedName,
                Filter = filterLine,
                DefaultExt = ".fir"
            };
            // Cancelling returns false without a message for official exports. Lab exports report
            // and log the cancellation.
            if (dialog.ShowDialog() != true)
            {
                if (labPreview)
                {
                    StatusMessage = "Lab FIR export cancelled — no file saved.";
                    PushToast("Lab FIR export cancelled — no file saved.");
                    SmartAutoLabFirDiagnosticHelper.LogStep("export cancelled by user");
                }
                return false;
            }

            string pickedPath;
            try
            {
                // The normalized path is the one written to. The raw dialog name is still used
                // later to choose the format from its extension.
                pickedPath = FirLabExportPathHelper.NormalizeSaveDialogPath(dialog.FileName);
            }
            catch (Exception ex)
            {
                var normMsg = $"Lab FIR export failed — invalid path: {ex.Message}";
                if (labPreview)
                {
                    SmartAutoLabFirDiagnosticHelper.LogExportRequested(dialog.FileName);
                    SmartAutoLabFirDiagnosticHelper.LogExportVerification(false, 0, false, 0, ex.Message);
                }

                StatusMessage = normMsg;
                PushToast(normMsg);
                return false;
            }

            if (labPreview)
                SmartAutoLabFirDiagnosticHelper.LogExportRequested(pickedPath);

            // This is checked only after the save dialog, so an empty plan is reported once the
            // user has picked a path.
            if (plan!.FirCoefficients.Length == 0)
            {
                if (labPreview)
                {
                    SmartAutoLabFirDiagnosticHelper.LogExportVerification(
                        false, 0, false, 0,
                        "Lab FIR export blocked — no FIR taps built.");
                }

                StatusMessage = "Lab FIR export blocked — no FIR taps built.";
                PushToast("Lab FIR export blocked — no FIR taps built.");
                return false;
            }

            // Lab previews always write headerless DALVEVO, whatever extension the user typed.
            // Official exports take their format from the chosen extension, not from the format
            // dropdown.
            var exportOptions = labPreview
                ? options with { Format = PhaseFirExportFormat.DalvevoGalbevelFirHeaderless }
                : ResolveFirExportOptionsFromPath(dialog.FileName, options, plan);
            // From here on, options holds the resolved format, which the later verification and
            // message steps depend on.
            options = exportOptions;

            var result = sweep;
            // The safety context is built from the sweep, region and plan geometry, then enriched
            // with the plan itself before it feeds the verify key and the export request.
            var safetyContext = EnrichFirExportSafetyContext(
                BuildFirExportSafetyContext(result, region, plan.Taps, plan.SampleRateHz),
                plan,
                region,
                plan.Taps,
                plan.SampleRateHz);

            // The gate key ties verification to this exact sweep, region, plan, safety context,
            // delay trust and fine-phase snapshot. The mode is fixed to PhaseOnlySafe to match the
            // dialog options.
            var verifyKey = FirOfficialVerifyGateHelper.BuildGateKey(
                result,
                region,
                plan,
                safetyContext,
                plan.DelayTrusted,
                PhaseFirExportMode.PhaseOnlySafe,
                IsFinePhaseActive,
                ResolveFinePhaseSnapshotForExport());

            // The guard combines the lab flag, the preview's export status and the stored verify
            // state against the fresh key. A changed input yields a different key, which can lock
            // the official route.
            var routeDecision = FirExportRouteGuard.Resolve(
                labPreview,
                _autoFirPreviewSafety?.ExportStatus,
                _firOfficialVerifyState,
                verifyKey);
            if (!routeDecision.AllowWrite)
            {
                // Falls back to a generic lock message when the guard gives no reason.
                var blockMsg = routeDecision.BlockMessage ?? "Official FIR locked: verification required.";
                if (labPreview)
                {
                    SmartAutoLabFirDiagnosticHelper.LogExportServiceResult(false, blockMsg, pickedPath);
                    SmartAutoLabFirDiagnosticHelper.LogExportVerification(false, 0, false, 0, blockMsg);
                }

                PushToast(blockMsg);
                StatusMessage = blockMsg;
                return false;
            }

            FirGuardedExportService.Result exportResult;
            try
            {
                // The service performs the actual write. Only permission and I/O exceptions are
                // caught below; any other exception reaches the caller. When no preview safety
                // exists, phase status defaults to Failed and magnitude status to Safe.
                exportResult = FirGuardedExportService.Execute(new FirGuardedExportService.Request
                {
                    Taps = plan.FirCoefficients,
                    Plan = plan,
                    Region = region,
                    Options = options,
                    FilePath = pickedPath,
                    IsLabPreview = labPreview,
                    GateReason = gateReason,
                    VerifyState = _firOfficialVerifyState,
                    VerifyKey = verifyKey,
                    SafetyContext = safetyContext,
                    PhaseFailedLab = phaseFailedLab,
                    NearIdentityLab = nearIdentityLab,
                    PhaseStatus = _autoFirPreviewSafety?.PhasePreviewStatus ?? AutoFirPhasePreviewStatus.Failed,
                    MagnitudeStatus = _autoFirPreviewSafety?.MagnitudeSafetyStatus ?? AutoFirMagnitudeSafetyStatus.Safe,
                    FinePhase = ResolveFinePhaseSnapshotForExport(),
                    LabRegionSource = labRegionSource,
                    FinePhaseStatusLabel = finePhaseStatusLabel,
                    ManualRegionWarning = manualRegionWarning,
                    DalvevoAllowAdvanced1024Taps = labPreview && _dalvevoLabAllowAdvanced1024Taps,
                    PhaseEffectReport = _lastFirPhaseEffectReport,
                    StrongLabPhaseCorrection = StrongLabPhaseCorrectionEnabled
                });
            }
            catch (UnauthorizedAccessException ex)
            {
                // Access-denied errors from the write become a status line and a toast, plus
                // diagnostic logs for lab exports.
                var permMsg = $"Lab FIR export failed — no write permission: {ex.Message}";
                if (labPreview)
                {
                    SmartAutoLabFirDiagnosticHelper.LogExportServiceResult(false, permMsg, pickedPath);
                    SmartAutoLabFirDiagnosticHelper.LogExportVerification(false, 0, false, 0, permMsg);
                }

                StatusMessage = permMsg;
                PushToast(permMsg);
                return false;
            }
            catch (IOException ex)
            {
                // Other file system errors are handled the same way as permission errors.
                var ioMsg = $"Lab FIR export failed — I/O error: {ex.Message}";
                if (labPreview)
                {
                    SmartAutoLabFirDiagnosticHelper.LogExportServiceResult(false, ioMsg, pickedPath);
                    SmartAutoLabFirDiagnosticHelper.LogExportVerification(false, 0, false, 0, ioMsg);
                }

                StatusMessage = ioMsg;
                PushToast(ioMsg);
                return false;
            }

            if (labPreview)
            {
                SmartAutoLabFirDiagnosticHelper.LogExportServiceResult(
                    exportResult.Success,
                    exportResult.Message,
                    exportResult.FilePath,
                    exportResult.SidecarPath);
            }

            // When the service returns no path, the main path is derived from the picked path with
            // a route marker, and the sidecar path is derived from that main path.
            var savedMain = exportResult.FilePath ?? FirExportFilenameHelper.ApplyRouteMarker(pickedPath, labPreview, !labPreview);
            var savedMeta = exportResult.SidecarPath ?? FirLabExportPathHelper.ResolveDalvevoMetaJsonPath(savedMain);
            // Only headerless DALVEVO falls back to the derived paths. Other formats verify exactly
            // what the service reported, which may be null.
            var apiMainPath = options.Format == PhaseFirExportFormat.DalvevoGalbevelFirHeaderless ? savedMain : exportResult.FilePath;
            var apiMetaPath = options.Format == PhaseFirExportFormat.DalvevoGalbevelFirHeaderless ? savedMeta : exportResult.SidecarPath;

            // An expected tap count is passed only for lab DALVEVO exports. Otherwise null is
            // passed.
            var verification = FirLabExportPathHelper.VerifyDalvevoLabBundle(
                apiMainPath,
                apiMetaPath,
                labPreview && options.Format == PhaseFirExportFormat.DalvevoGalbevelFirHeaderless
                    ? DalvevoFirExportTapPolicy.ResolveDefaultLabTapCount(_dalvevoLabAllowAdvanced1024Taps)
                    : null);
            if (labPreview && options.Format == PhaseFirExportFormat.DalvevoGalbevelFirHeaderless)
            {
                SmartAutoLabFirDiagnosticHelper.LogExportVerification(
                    verification.FirExists,
                    verification.FirSizeBytes,
                    verification.MetaExists,
                    verification.MetaSizeBytes,
                    verification.Success ? null : verification.FailureReason);
            }

            // Metadata verification only gates headerless DALVEVO exports. For TXT, CSV and WAV,
            // success rests on the service result alone, even if verification would report a
            // missing sidecar.
            var metaOk = options.Format != PhaseFirExportFormat.DalvevoGalbevelFirHeaderless || verification.Success;
            // Success needs both the service result and, for headerless DALVEVO, the bundle check
            // on disk.
            var exportSucceeded = exportResult.Success && metaOk;
            // A service failure message takes priority. If the service succeeded but verification
            // failed, the failure reason is used, with a generic message when none is given.
            var finalMessage = exportSucceeded
                ? exportResult.Message
                : !exportResult.Success
                    ? exportResult.Message
                    : verification.FailureReason ?? "Export verification failed — file was not written.";

            // The reported file path falls back to the derived main path when the service returned
            // none.
            var result2 = new PhaseFirExportResult
            {
                Success = exportSucceeded,
                Message = finalMessage,
                FilePath = exportResult.FilePath ?? savedMain,
                TapCount = exportResult.TapCount,
                SampleRateHz = exportResult.SampleRateHz
            };

            // The preview stats block is rebuilt only after a successful export and only when
            // preview safety data exists.
            if (result2.Success && _autoFirPreviewSafety != null)
            {
                AutoFirPreviewStatsLine = FirSafetyStatusLineHelper.BuildPreviewStatusBlock(
                    _autoFirPreviewSafety,
                    safetyContext,
                    _firOfficialVerifyState,
                    verifyKey,
                    options.Format,
                    route: routeDecision,
                    sidecarCreated: exportResult.SidecarCreated);
            }

            // Lab failures wrap the message through the flow helper. Official failures show it
            // unchanged.
            if (!result2.Success)
            {
                var failMsg = labPreview
                    ? FirExportFlowHelper.BuildLabExportFailedStatusMessage(result2.Message)
                    : result2.Message;
                StatusMessage = failMsg;
                PushToast(failMsg);
                return false;
            }

            // Reaching this point means the export succeeded, so the import guide is shown.
            ShowFirImportGuide = true;

            if (labPreview)
            {
                var labMsg = FirExportFlowHelper.BuildLabExportedStatusMessage(result2.FilePath ?? savedMain);
                StatusMessage = labMsg;
                PushToast(labMsg);
            }
            else
            {
                // The sample rate is shown in kHz with no decimals. For example, 48000 Hz gives
                // "48 kHz" and 44100 Hz gives "44 kHz".
                var exportMsg = options.Format == PhaseFirExportFormat.DalvevoGalbevelFirHeaderless
                    ? $"DALVEVO Galbevel FIR exported: {plan.Taps} taps / {plan.SampleRateHz / 1000d:0} kHz / latency {plan.LatencyMs:0.##} ms"
                    : $"Auto FIR 0° exported · {result2.TapCount} taps";
                StatusMessage = exportMsg;
                PushToast(exportMsg);
            }

            NotifyPhaseOperatorHintChanged();
            // After success, the verify session is captured for this plan and path, and the import
            // acknowledgement is reset so the new file has to be acknowledged again. Lab exports
            // are also recorded with their region source.
            if (result2.Success)
            {
                CaptureFirVerifySessionOnExport(plan, region, result2.FilePath ?? pickedPath, labPreview, phaseFailedLab);
                ResetSmartFirDalvevoImportAcknowledgement();
                NotifyOperatorCleanUiChanged();
                if (labPreview)
                    RecordLabFirExportSuccess(result2.FilePath ?? savedMain, region, labRegionSource);
            }
            ZenveTecDiag.Log($"[PhaseRegion] Auto FIR 0° export completed path={result2.FilePath} labPreview={labPreview}");
            return true;
        }

        /// <summary>
        /// Maps the saved file's extension onto a format. An unknown or missing extension falls
        /// back to headerless DALVEVO. ".txt" always maps to one-tap-per-line, so FirCompatibleText is
        /// never chosen here. Tap count and sample rate are overwritten from the plan, so the file
        /// always matches the plan even if the dialog settings changed.
        /// </summary>
        private static PhaseFirExportOptions ResolveFirExportOptionsFromPath(
            string filePath,
            PhaseFirExportOptions options,
            PhaseZeroFirPlan plan)
        {
            // GetExtension returns an empty string for a name without an extension, which falls to
            // the default. ToLowerInvariant makes ".CSV" match ".csv".
            var ext = System.IO.Path.GetExtension(filePath).ToLowerInvariant();
            var format = ext switch
            {
                ".csv" => PhaseFirExportFormat.CsvIndexValue,
                ".txt" => PhaseFirExportFormat.TxtOneTapPerLine,
                ".wav" => PhaseFirExportFormat.WavMonoImpulse,
                _ => PhaseFirExportFormat.DalvevoGalbevelFirHeaderless
            };
            // The with expression copies the options, so the caller's options keep the dialog's
            // own tap count and format.
            return options with
            {
                Format = format,
                TapCount = plan.Taps,
                SampleRateHz = plan.SampleRateHz
            };
        }

        /// <summary>
        /// Default: index 0 gives 512 taps, and format index 4 gives headerless DALVEVO.
        /// </summary>
        internal void ApplyDefaultAutoFirExportSettings()
        {
            // The mode index is set here as well, though the summary above mentions only the tap
            // and format indices.
            PhaseFirTapCountIndex = 0;
            PhaseFirExportModeIndex = 2;
            PhaseFirExportFormatIndex = 4;
        }

        /// <summary>
        /// Maps the dialog's tap index to a count: 0 gives 512, 2 gives 2048, and 3 gives
        /// MinCableCaptureInterleavedSamples. Index 1 and any other value give 1024.
        /// </summary>
        private int ResolveAutoFirTapCount()
        {
            return PhaseFirTapCountIndex switch
            {
                0 => 512,
                2 => 2048,
                3 => MinCableCaptureInterleavedSamples,
                _ => 1024
            };
        }

        private PhaseFirExportOptions BuildAutoFirExportOptions()
        {
            // Prefers the last sweep's sample rate, then ActualSampleRate. A zero or negative
            // result falls back to 48000.
            var sampleRate = _lastSweepMeasurementResult?.SampleRate ?? ActualSampleRate;
            if (sampleRate <= 0)
                sampleRate = 48000;

            // Index 0 and any out-of-range index both give one-tap-per-line TXT.
            var format = PhaseFirExportFormatIndex switch
            {
                1 => PhaseFirExportFormat.CsvIndexValue,
                2 => PhaseFirExportFormat.FirCompatibleText,
                3 => PhaseFirExportFormat.WavMonoImpulse,
                4 => PhaseFirExportFormat.DalvevoGalbevelFirHeaderless,
                _ => PhaseFirExportFormat.TxtOneTapPerLine
            };

            // Mode is always PhaseOnlySafe, and smoothing is fixed at 1/12 octave whatever the
            // dialog shows.
            return new PhaseFirExportOptions
            {
                Mode = PhaseFirExportMode.PhaseOnlySafe,
                TapCount = ResolveAutoFirTapCount(),
                SampleRateHz = sampleRate,
                SmoothingHalfWidthOct = 1.0 / 12.0,
                Format = format,
                OutputChannelLabel = "OUT1"
            };
        }

        /// <summary>
        /// Invalidates the preview state first, then removes the overlay from the phase plot. It
        /// resets the chart to Absolute view and redraws the sweep phase so that no stale preview
        /// curve remains.
        /// </summary>
        internal void ClearAutoFirPreviewOverlay()
        {
            InvalidateAutoFirPreviewState();
            AnalysisPlotFactory.ClearPhaseFirPreviewOverlay(AnalysisPhasePlot);
            AutoFirPhaseChartViewMode = MineLix.Models.AutoFirPhaseChartViewMode.Absolute;
            OnPropertyChanged(nameof(AutoFirPhaseViewModeLabel));
            RefreshSweepPhaseDisplay();
            NotifyPhaseOperatorHintChanged();
        }

        /// <summary>
        /// Clears every preview status line and the safety and quality data. With
        /// AutoFirPreviewActive false and the plan cache invalidated, the next export asks for Auto
        /// FIR to run again.
        /// </summary>
        internal void InvalidateAutoFirPreviewState()
        {
            AutoFirPreviewActive = false;
            AutoFirPreviewUntrusted = false;
            AutoFirPreviewQualityPass = false;
            AutoFirPreviewStatsLine = string.Empty;
            AutoFirDelayGateStatusLine = string.Empty;
            AutoFirMagnitudeStatusLine = string.Empty;
            AutoFirPhaseImprovementStatusLine = string.Empty;
            AutoFirPhasePreviewStatusLine = string.Empty;
            AutoFirExportStatusLine = string.Empty;
            AutoFirUserSummaryLine = string.Empty;
            AutoFirMagnitudeSafetyBadge = string.Empty;
            _autoFirPreviewSafety = null;
            _autoFirPreviewQualityReport = null;
            // The magnitude badge drops back to LabOnly until a new preview evaluates it.
            _autoFirMagnitudeBadge = FirMagnitudeSafetyBadge.LabOnly;
            // Invalidating the verify state means an official export needs verification again
            // after any reset.
            InvalidateFirOfficialVerifyState("Verify invalidated: measurement or preview reset.");
            InvalidatePhaseZeroFirPlanCache();
            NotifyOperatorLabFirExportStateChanged();
            _lastFirPhaseEffectReport = null;
            NotifyFirPhaseEffectUiChanged();
        }

        /// <summary>
        /// Drops only the phase-effect report and the preview safety data. Unlike
        /// InvalidateAutoFirPreviewState, it raises no UI notifications and keeps the cached plan.
        /// </summary>
        internal void ClearStaleAutoFirPhaseEffectState()
        {
            _lastFirPhaseEffectReport = null;
            _autoFirPreviewSafety = null;
        }

        /// <summary>
        /// Builds a phase-zero plan, verifies its phase effect, and may rebuild it from the chart
        /// phase. It returns false only when the first build fails. A failed rebuild still returns
        /// true with the first plan and a note.
        /// </summary>
        private bool TryResolveAutoFirPlanWithPhaseEffect(
            SweepMeasurementResult result,
            PhaseRegionBounds effectiveRegion,
            PhaseRegionBounds requestedRegion,
            int taps,
            double sampleRateHz,
            bool delayTrusted,
            string delaySource,
            FirExportSafetyContext safetyContext,
            out PhaseZeroFirPlan? plan,
            out FirPhaseEffectVerificationReport phaseEffect,
            out string? note)
        {
            plan = null;
            note = null;
            // This latency-only report is what callers receive when the first build fails.
            phaseEffect = new FirPhaseEffectVerificationReport
            {
                EffectType = FirPhaseEffectType.LatencyOnly,
                BlockReason = "FIR phase correction not generated — would export latency-only FIR."
            };

            // The first build may reuse the cached plan. Both the effective and the requested
            // region are passed, so the builder sees what was asked for.
            if (!TryBuildPhaseZeroFirPlan(
                    result,
                    effectiveRegion,
                    taps,
                    sampleRateHz,
                    delayTrusted,
                    delaySource,
                    out plan,
                    out var firstNote,
                    useCache: true,
                    safetyContext: safetyContext,
                    requestedRegion: requestedRegion))
            {
                note = firstNote;
                return false;
            }

            // The first plan is verified against the effective region, and the result decides
            // whether a rebuild is attempted.
            phaseEffect = FirPhaseEffectVerifier.Verify(plan!, effectiveRegion, 0d);

            // If the helper sees no reason to rebuild, the first plan stands.
            if (!FirPhaseEffectChartRebuildHelper.ShouldRebuildFromChartPhase(phaseEffect))
                return true;

            var chartPhase = ResolveAutoFirChartPhaseDegrees(preferDelayCompensatedChartOnly: true);
            // No rebuild happens without chart phase data, or when the plan was already built from
            // the chart display phase, which prevents rebuilding twice.
            if (chartPhase == null || plan!.PhaseReferenceSource == "ChartDisplayPhase")
                return true;

            PhaseZeroFirBuildSafetyOptions? safeBuildOptions = null;
            var safeBand = safetyContext.SafeBand;
            // Build safety options exist only when the safety context has a safe band. Otherwise
            // the rebuild gets null.
            if (safeBand != null)
                safeBuildOptions = BuildPhaseZeroFirBuildSafetyOptions(requestedRegion, safeBand, safetyContext);

            // The delay in milliseconds always comes from the current resolution. The passed
            // trusted flag can only be raised from false, and the passed source is kept unless it
            // is blank.
            var (rebuiltDelayMs, rebuiltDelayTrusted, rebuiltDelaySource) =
                ResolvePhaseZeroFirDelayForPlan(result);
            if (!delayTrusted)
                delayTrusted = rebuiltDelayTrusted;
            if (string.IsNullOrWhiteSpace(delaySource))
                delaySource = rebuiltDelaySource;

            // The cache is cleared before the rebuild so the first plan cannot be reused. Both
            // branches below then store their chosen plan back into the cache.
            InvalidatePhaseZeroFirPlanCache();
            if (!FirPhaseEffectChartRebuildHelper.TryRebuildFromChartPhase(
                    result,
                    effectiveRegion,
                    taps,
                    sampleRateHz,
                    rebuiltDelayMs,
                    delayTrusted,
                    delaySource,
                    _lastSweepPhaseFreq,
                    chartPhase,
                    ResolvePhaseDisplayUnwrap() || IsFinePhaseActive,
                    ResolveSweepDisplaySmoothingHalfWidthOct(),
                    safeBuildOptions,
                    IsTechnicianModeEnabled,
                    out var rebuilt,
                    out var rebuildNote))
            {
                // If the rebuild fails, the first plan is cached and returned with the rebuild
                // note, and the result still counts as success.
                note = rebuildNote;
                _cachedPhaseZeroFirPlan = plan;
                return true;
            }

            // The rebuilt plan replaces the first one and is verified again. If it still looks
            // like identity, the note says correction export is locked.
            plan = rebuilt;
            _cachedPhaseZeroFirPlan = plan;
            phaseEffect = FirPhaseEffectVerifier.Verify(plan!, effectiveRegion, 0d);
            note = phaseEffect.IsSuspiciousIdentity
                ? "Chart-phase rebuild still near identity — correction export locked; latency test only."
                : "Rebuilt FIR from chart phase reference.";
            ZenveTecDiag.Log(
                $"[AutoFIR] chartPhaseRebuild=true phaseReferenceUsed={phaseEffect.PhaseReferenceUsed} " +
                $"firEffectClass={phaseEffect.FirEffectClass} stillSuspicious={phaseEffect.IsSuspiciousIdentity}");
            return true;
        }

        /// <summary>Polarity button caption for Phase Tools popup (compact when flip is off).</summary>
        public string PhaseToolsPolarityButtonLabel =>
            _phasePreviewPolarityInverted ? "Polarity 180°" : "Polarity";

        /// <summary>
        /// True while PhaseToolsUi reports Auto Phase allowed — use for showing the control, not button enabled.
        /// </summary>
        public bool CanAutoPhase => PhaseToolsUi.CanAutoPhase && !IsPhaseToolsBusy;

        /// <summary>Auto FIR 0° lives in the export dialog only — never on the Phase Tools popup.</summary>
        public bool CanAutoFirPhase => false;

        internal bool PhasePreviewPolarityInverted => _phasePreviewPolarityInverted;

        /// <summary>
        /// Delegates to the Phase Tools UI refresh request, so the compact display updates through
        /// the same path as other Phase Tools changes.
        /// </summary>
        internal void RefreshCompactPhaseToolsDisplay()
        {
            RequestPhaseToolsUiRefresh();
        }
    }
}
