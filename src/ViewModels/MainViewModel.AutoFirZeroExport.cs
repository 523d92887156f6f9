/*
 * Handles the phase region a user picks on the phase chart, analyses it, previews an Auto FIR that
 * aims to flatten its phase to 0°, and routes the FIR export. A region comes from typed Low/High
 * text or a chart drag, is parsed and ordered, stored in _phaseRegionBounds, and then triggers
 * overlay, command, analysis and UI refreshes. Analysis reads the stored region and
 * _lastSweepMeasurementResult, either synchronously or on a worker thread. PreviewAutoFirZero
 * builds a plan for the region after clamping it to a safe band, scores it, and stores the safety
 * result and the preview flags. ExportFirCorrectionAsync refuses to run until a preview is active,
 * a cached plan exists and a safety result is stored, so a preview must come before export.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using NAudio.Wave;
using OxyPlot;
using MineLix.Models;
using MineLix.Services;
using MineLix.Services.Analysis;
using MineLix.Services.Audio;
using MineLix.Services.Ui;

namespace MineLix.ViewModels
{
    public partial class MainViewModel
    {
        /// <summary>
        /// Wraps raw taps in a plan that can only be used as a lab preview: official export is off,
        /// the delay is untrusted, and each phase array holds zeros at the two region edges. No
        /// normalization happens here, so the peak before and after are both the largest absolute
        /// tap. An empty taps array makes Max throw, so at least one tap is needed. Latency is
        /// estimated from the tap count and the sample rate alone.
        /// </summary>
        private static PhaseZeroFirPlan BuildLegacyLabExportPlan(double[] taps, PhaseFirExportOptions options, PhaseRegionBounds region, double delayMs) =>
            new PhaseZeroFirPlan
            {
                SampleRateHz = options.SampleRateHz,
                Taps = taps.Length,
                RegionLowHz = region.LowHz,
                RegionHighHz = region.HighHz,
                TargetPhaseDegrees = 0,
                DelayMsUsed = delayMs,
                DelayTrusted = false,
                DelaySource = "Legacy",
                FrequenciesHz = new[] { region.LowHz, region.HighHz },
                OriginalPhaseDegrees = new[] { 0.0, 0.0 },
                PredictedPhaseDegrees = new[] { 0.0, 0.0 },
                CorrectionPhaseDegrees = new[] { 0.0, 0.0 },
                FirCoefficients = taps,
                FirPeakBeforeNormalize = taps.Max(Math.Abs),
                FirPeakAfterNormalize = taps.Max(Math.Abs),
                LatencyMs = FirSubLinearPhaseLatencyGuard.EstimateLinearPhaseLatencyMs(taps.Length, options.SampleRateHz),
                TrustLabel = "legacy-lab",
                Warnings = new List<string> { "LEGACY_LAB_EXPORT_ONLY" },
                Normalization = "legacy-export",
                CorrectionStrengthUsed = 1.0,
                MagnitudeSafe = true,
                OfficialExportAllowed = false,
                LabPreviewAllowed = true
            };

        /// <summary>
        /// Compares the first and the last entry of MeasurementSnapshots inside the selected
        /// region; with three or more snapshots the middle ones are ignored.
        /// </summary>
        [RelayCommand]
        private void ComparePhaseRegionSnapshots()
        {
            var region = _phaseRegionBounds;
            if (region == null || !region.IsValid)
            {
                PushToast("Select region first.");
                return;
            }

            // Index 0 and the last index must differ, so a single snapshot would compare with
            // itself.
            if (MeasurementSnapshots.Count < 2)
            {
                PushToast("Capture at least two snapshots (Before / After FIR).");
                return;
            }

            var before = MeasurementSnapshots[0].Payload;
            var after = MeasurementSnapshots[MeasurementSnapshots.Count - 1].Payload;
            // Both snapshots need phase frequencies and degrees; magnitude-only captures stop
            // here.
            if (before.PhaseFrequenciesHz == null || before.PhaseDegrees == null ||
                after.PhaseFrequenciesHz == null || after.PhaseDegrees == null)
            {
                PushToast("Snapshots need phase data — enable Magnitude + Phase before capture.");
                return;
            }

            var cmp = PhaseRegionAnalyzer.CompareSnapshotsInRegion(
                region,
                before.PhaseFrequenciesHz, before.PhaseDegrees,
                after.PhaseFrequenciesHz, after.PhaseDegrees);
            if (cmp == null)
            {
                PushToast("Could not compare snapshots in region.");
                return;
            }

            // Writes the backing field and raises the change by hand, so bindings to
            // PhaseRegionCompareLine update without a setter.
            _phaseRegionCompareLine = cmp.SummaryLine;
            OnPropertyChanged(nameof(PhaseRegionCompareLine));
            StatusMessage = cmp.Improved
                ? $"{cmp.SummaryLine} · improved"
                : $"{cmp.SummaryLine} · no clear improvement";
            PushToast(StatusMessage);
        }

        [RelayCommand]
        private void DismissFirImportGuide()
        {
            ShowFirImportGuide = false;
        }

        /// <summary>
        /// Both inputs are parsed with the invariant culture and Float style, so "1000.5" parses
        /// but "1,000" does not. Any parse failure or non-positive edge returns silently and keeps
        /// the previous region.
        /// </summary>
        private void TryApplyManualPhaseRegion()
        {
            if (!double.TryParse(PhaseRegionLowHzInput.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double low)
                || !double.TryParse(PhaseRegionHighHzInput.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double high))
            {
                return;
            }

            if (low <= 0 || high <= 0)
            {
                return;
            }

            // Reversed edges are ordered here: typed low 2000 and high 500 give a region from 500
            // to 2000 Hz.
            ApplyPhaseRegionBounds(new PhaseRegionBounds(Math.Min(low, high), Math.Max(low, high)));
        }

        private void ApplyPhaseRegionBounds(PhaseRegionBounds bounds)
        {
            SetPhaseRegionBoundsOnly(bounds);
        }

        /// <summary>
        /// Stores the bounds before any refresh, so every step below reads the new region. Nothing
        /// is validated here; readers check IsValid themselves.
        /// </summary>
        internal void SetPhaseRegionBoundsOnly(PhaseRegionBounds bounds)
        {
            _phaseRegionBounds = bounds;
            UpdatePhaseRegionOverlay();
            NotifyPhaseRegionCommands();
            SchedulePhaseRegionAnalysisDebounced();
            RequestPhaseToolsUiRefresh();
            QueuePhaseRegionPhaseDisplayRefresh();
            NotifySelectedRegionLabFirStateChanged();
        }

        /// <summary>
        /// Does the same work as RefreshPhaseRegionAnalysis, but Analyze runs on the thread pool.
        /// The bounds, sweep and arrays are captured before the await, and ConfigureAwait(true)
        /// resumes on the captured context, where the result is stored and trust is refreshed.
        /// </summary>
        internal async System.Threading.Tasks.Task RunPhaseRegionAnalysisAsync()
        {
            var bounds = _phaseRegionBounds;
            // With no valid region or no sweep, the old analysis is cleared so that trust is
            // rebuilt from nothing rather than from stale data.
            if (bounds == null || !bounds.IsValid || _lastSweepMeasurementResult == null)
            {
                _phaseRegionAnalysis = null;
                RefreshPhaseRegionTrust();
                return;
            }

            var sweep = _lastSweepMeasurementResult;
            // The delay passed to Analyze is what remains in the sweep phase, computed from the
            // plan delay, the base delay and the region.
            double delayMs = PhaseDisplayPostAlignmentDetector.DelayLeftInSweepPhaseMs(
                sweep, ResolvePhaseZeroFirDelayForPlan(sweep).Item1, ResolveBaseDelayMs(sweep), bounds);
            var phaseDelayCompensationOn = ShouldApplyDelayCompensationToPhaseChart();
            var phase = sweep.PhaseRadians;
            var freqs = sweep.FrequenciesHz;
            var mag = sweep.MagnitudeDb;
            var coh = sweep.MagnitudeCoherenceGamma2;

            ZenveTecDiag.Log("[PhaseTools] Analyze started (background)");
            var result = await System.Threading.Tasks.Task.Run(() =>
                PhaseRegionAnalyzer.Analyze(phase, freqs, mag, coh, bounds, delayMs, phaseDelayCompensationOn)).ConfigureAwait(true);

            _phaseRegionAnalysis = result;
            RefreshPhaseRegionTrust();
            ZenveTecDiag.Log("[PhaseTools] Analyze completed");
        }

        /// <summary>
        /// Runs on the calling thread and blocks it until Analyze returns; used when the result is
        /// needed right away, as in RefreshPhaseRegionAfterPreview.
        /// </summary>
        private void RefreshPhaseRegionAnalysis()
        {
            var bounds = _phaseRegionBounds;
            if (bounds == null || !bounds.IsValid || _lastSweepMeasurementResult == null)
            {
                _phaseRegionAnalysis = null;
                RefreshPhaseRegionTrust();
                return;
            }

            var sweep = _lastSweepMeasurementResult;
            double delayMs = PhaseDisplayPostAlignmentDetector.DelayLeftInSweepPhaseMs(
                sweep, ResolvePhaseZeroFirDelayForPlan(sweep).Item1, ResolveBaseDelayMs(sweep), bounds);
            var phaseDelayCompensationOn = ShouldApplyDelayCompensationToPhaseChart();
            _phaseRegionAnalysis = PhaseRegionAnalyzer.Analyze(
                sweep.PhaseRadians,
                sweep.FrequenciesHz,
                sweep.MagnitudeDb,
                sweep.MagnitudeCoherenceGamma2,
                bounds,
                delayMs,
                phaseDelayCompensationOn);
            RefreshPhaseRegionTrust();
        }

        /// <summary>
        /// Only the call matters here; the trust result it outputs is thrown away.
        /// </summary>
        private void RefreshPhaseRegionTrust()
        {
            TryBuildPhaseRegionTrust(out _);
        }

        /// <summary>
        /// Recomputes the analysis, then replaces the info line. For example, slope -12.345 and
        /// delay 1.23456 ms give "Preview · slope -12.3°/oct · display delay 1.235 ms".
        /// </summary>
        private void RefreshPhaseRegionAfterPreview()
        {
            RefreshPhaseRegionAnalysis();
            if (_phaseRegionAnalysis != null && _lastSweepMeasurementResult != null)
            {
                double dispMs = ResolvePhaseDisplayDelayMs(_lastSweepMeasurementResult, true);
                PhaseRegionInfoLine = $"Preview · slope {_phaseRegionAnalysis.PhaseSlopeDegPerOctave:0.0}°/oct · display delay {dispMs:0.###} ms" +
                                      (HasActiveFinePreview ? " · FINE PREVIEW ONLY" : string.Empty);
            }

            NotifyPhaseRegionCommands();
        }

        /// <summary>
        /// Maps the UI indexes to export options. Tap index 3 uses the builder's default count, and
        /// any unknown index falls back to 1024 taps. Mode indexes 2 and above give PhaseOnlySafe.
        /// </summary>
        private PhaseFirExportOptions BuildFirExportOptions()
        {
            int taps = PhaseFirTapCountIndex switch
            {
                0 => 512,
                1 => 1024,
                2 => 2048,
                3 => Services.Analysis.SubLinearUnityMagnitudeFirBuilder.DefaultTapCount,
                _ => 1024
            };

            var mode = PhaseFirExportModeIndex switch
            {
                0 => PhaseFirExportMode.PhaseOnly,
                1 => PhaseFirExportMode.MagnitudeAndPhase,
                _ => PhaseFirExportMode.PhaseOnlySafe
            };

            // Index 0 and any unknown index both export one tap per line. Index 4 is the
            // headerless DALVEVO format that ShowDalvevoFirExportHint checks for.
            var format = PhaseFirExportFormatIndex switch
            {
                1 => PhaseFirExportFormat.CsvIndexValue,
                2 => PhaseFirExportFormat.FirCompatibleText,
                3 => PhaseFirExportFormat.WavMonoImpulse,
                4 => PhaseFirExportFormat.DalvevoGalbevelFirHeaderless,
                _ => PhaseFirExportFormat.TxtOneTapPerLine
            };

            // A sweep whose rate is 0 does not fall through to ActualSampleRate, because ?? only
            // replaces null; it ends at 48000 through the check below.
            double sampleRate = _lastSweepMeasurementResult?.SampleRate ?? ActualSampleRate;
            if (sampleRate <= 0)
            {
                sampleRate = 48000;
            }

            return new PhaseFirExportOptions
            {
                Mode = mode,
                TapCount = taps,
                SampleRateHz = sampleRate,
                SmoothingHalfWidthOct = 1.0 / 12.0,
                Format = format,
                OutputChannelLabel = "OUT1"
            };
        }

        /// <summary>
        /// Always hides the overlay, passing no edges, whatever region is stored.
        /// </summary>
        private void UpdatePhaseRegionOverlay()
        {
            if (AnalysisPhasePlot == null)
            {
                return;
            }

            AnalysisPlotFactory.SetPhaseRegionOverlay(AnalysisPhasePlot, null, null, visible: false);
        }

        /// <summary>
        /// Re-queries CanExecute on the five region commands and raises the derived region
        /// properties, so buttons and panels follow the new state.
        /// </summary>
        private void NotifyPhaseRegionCommands()
        {
            AnalyzePhaseRegionCommand.NotifyCanExecuteChanged();
            FinePreviewFromPhaseRegionCommand.NotifyCanExecuteChanged();
            ApplyPhaseFineFromRegionCommand.NotifyCanExecuteChanged();
            ExportPhaseFirCorrectionCommand.NotifyCanExecuteChanged();
            ComparePhaseRegionSnapshotsCommand.NotifyCanExecuteChanged();
            OnPropertyChanged(nameof(HasPhaseRegionSelection));
            OnPropertyChanged(nameof(CanFinePreviewFromPhaseRegion));
            OnPropertyChanged(nameof(ShowPhaseRegionPanel));
            NotifyOperatorAutoToolsStateChanged();
            NotifyResetSessionAvailability();
            RefreshOperatorCompactStatusLine();
        }

        /// <summary>
        /// Called after a new sweep: analysis first, so the commands and panels that follow see the
        /// new result.
        /// </summary>
        internal void RefreshPhaseRegionAfterSweep()
        {
            RefreshPhaseRegionAnalysis();
            UpdatePhaseRegionOverlay();
            NotifyPhaseRegionCommands();
            RequestPhaseToolsUiRefresh();
        }

        public string AutoFirPhaseViewModeLabel =>
            AutoFirPhaseChartViewMode == AutoFirPhaseChartViewMode.RelativeRegion
                ? "Relative Region Phase"
                : "Absolute Phase";

        /// <summary>
        /// Edges are formatted with no decimals, so 123.6 Hz shows as 124 Hz.
        /// </summary>
        public string PhaseRegionSelectionLabel
        {
            get
            {
                var region = _phaseRegionBounds;
                if (region == null || !region.IsValid)
                {
                    return "Region: —";
                }

                return $"Region: {region.LowHz:0} Hz – {region.HighHz:0} Hz · Target: 0°";
            }
        }

        /// <summary>
        /// Prefers the last sweep's rate, then ActualSampleRate, and otherwise shows the 48 kHz
        /// default text.
        /// </summary>
        public string LastSweepSampleRateLine
        {
            get
            {
                var sweep = _lastSweepMeasurementResult;
                if (sweep == null || sweep.SampleRate <= 0)
                {
                    return ActualSampleRate > 0 ? $"{ActualSampleRate:0} Hz" : "48 kHz (default)";
                }

                return $"{sweep.SampleRate:0} Hz";
            }
        }

        /// <summary>
        /// Shown only when export is disallowed and a non-blank reason exists to display.
        /// </summary>
        public bool ShowAutoFirExportBlocked =>
            !AutoFirCanExport && !string.IsNullOrWhiteSpace(AutoFirExportBlockedReason);

        /// <summary>
        /// True only for format index 4, the headerless DALVEVO format chosen in
        /// BuildFirExportOptions.
        /// </summary>
        public bool ShowDalvevoFirExportHint =>
            PhaseFirExportFormatIndex == 4;

        /// <summary>
        /// A chart-drawn region goes through the Low/High inputs, so it ends up as if typed: edges
        /// rounded to whole hertz. The mini toolbar opens at the release point, given in the phase
        /// chart's coordinates.
        /// </summary>
        internal void SetPhaseRegionFromChart(double lowHz, double highHz, bool showMiniToolbar = false, Point? toolbarScreenPosition = null)
        {
            PhaseRegionLowHzInput = lowHz.ToString("0", System.Globalization.CultureInfo.InvariantCulture);
            PhaseRegionHighHzInput = highHz.ToString("0", System.Globalization.CultureInfo.InvariantCulture);
            // Unchanged input texts raise no change, so the typed path is run once more here.
            TryApplyManualPhaseRegion();

            // The toolbar opens only when it was requested and a position was given; the position
            // becomes the top-left margin.
            if (showMiniToolbar && toolbarScreenPosition is { } position)
            {
                ShowPhaseRegionMiniToolbar = true;
                ShowPhaseRegionMiniToolbarAt(new Thickness(position.X, position.Y, 0, 0));
            }
        }

        internal void HidePhaseRegionMiniToolbar()
        {
            HidePhaseRegionMiniToolbarVisual();
        }

        /// <summary>
        /// ShowDialog blocks until the window closes, so IsAutoFirDialogOpen stays true for the
        /// whole dialog. The window shares this view model as its DataContext. Without a region, no
        /// window opens.
        /// </summary>
        [RelayCommand]
        private void OpenAutoFirZeroDialog()
        {
            var region = _phaseRegionBounds;
            if (region == null || !region.IsValid)
            {
                PushToast("Select phase region first (right-drag on phase chart).");
                return;
            }

            RefreshAutoFirDialogState();
            IsAutoFirDialogOpen = true;
            var win = new Views.AutoFirPhaseFlattenWindow
            {
                Owner = System.Windows.Application.Current?.MainWindow,
                DataContext = this
            };
            win.ShowDialog();
            IsAutoFirDialogOpen = false;
        }

        /// <summary>
        /// Builds and scores a zero-degree FIR preview for the selected region and pushes the
        /// results to the status lines, the chart and the logs. It returns silently when trust
        /// can't be built or no region is stored.
        /// </summary>
        [RelayCommand]
        private void PreviewAutoFirZero()
        {
            if (!TryBuildAutoFirTrust(out var autoTrust) || _phaseRegionBounds is not { } region)
            {
                return;
            }

            if (!autoTrust.CanPreview)
            {
                PushToast("Cannot preview — select a valid region after Measure.");
                return;
            }

            var sweep = _lastSweepMeasurementResult;
            if (sweep == null || _lastSweepPhaseFreq == null)
            {
                PushToast("No phase display data.");
                return;
            }

            var (delayMs, delayTrusted, delaySource) = ResolvePhaseZeroFirDelayForPlan(sweep);

            int tapCount = ResolveAutoFirTapCount();
            // A sweep without a positive rate is treated as 48000 Hz for the plan and the safety
            // context.
            double sampleRateHz = sweep.SampleRate > 0 ? sweep.SampleRate : 48000.0;
            var exportContext = BuildFirExportSafetyContext(sweep, region, tapCount, sampleRateHz);
            var earlySafeBand = exportContext.SafeBand;
            // The requested region is clamped to the safe FIR band. The plan is built on the
            // clamped region, while the unclamped one is passed along as the request.
            var earlyClamp = SafeFirBandResolver.ClampRegion(region, earlySafeBand);
            if (!earlyClamp.IsValidAfterClamp)
            {
                PushToast("Export locked: Safe FIR band too narrow after clamp.");
                StatusMessage = earlySafeBand.FormatClampStatusLines(region.LowHz, region.HighHz);
                return;
            }

            var earlyRegion = earlyClamp.ClampedRegion;
            // Stale phase-effect state is cleared before resolving, so a failed build does not
            // leave the previous preview's effect in place.
            ClearStaleAutoFirPhaseEffectState();
            if (!TryResolveAutoFirPlanWithPhaseEffect(
                    sweep,
                    earlyRegion,
                    region,
                    tapCount,
                    sampleRateHz,
                    delayTrusted,
                    delaySource,
                    exportContext,
                    out var plan,
                    out var phaseEffect,
                    out var phaseEffectNote))
            {
                PushToast(phaseEffectNote ?? "Auto FIR build failed.");
                return;
            }

            if (!string.IsNullOrWhiteSpace(phaseEffectNote))
            {
                ZenveTecDiag.Log("[AutoFIR] " + phaseEffectNote);
            }

            // The context is enriched with the new plan before the official-verify state is synced
            // and its gate key is built, because both read that context.
            exportContext = EnrichFirExportSafetyContext(exportContext, plan, earlyRegion, tapCount, sampleRateHz);
            SyncFirOfficialVerifyInvalidation(plan, earlyRegion, exportContext);
            var officialVerifyGateKey = TryBuildCurrentFirOfficialVerifyGateKey(plan, earlyRegion, exportContext);
            var zeroPreview = PhaseFirZeroDegreeBuilder.FromPlan(plan);

            var autoGateReason = ResolveAutoFirGateReason(autoTrust);

            // The quality report is computed first because Evaluate takes it as an input.
            _autoFirPreviewQualityReport = AutoFirPreviewSafetyEvaluator.EvaluateQuality(plan, earlyRegion);
            AutoFirPreviewQualityPass = _autoFirPreviewQualityReport.PreviewPass;
            _lastFirPhaseEffectReport = phaseEffect;
            _autoFirPreviewSafety = AutoFirPreviewSafetyEvaluator.Evaluate(
                plan,
                earlyRegion,
                _autoFirPreviewQualityReport,
                autoTrust.CanExportAutoFir,
                plan.DelayTrusted,
                autoGateReason,
                tapCount,
                sampleRateHz,
                exportContext,
                _firOfficialVerifyState,
                officialVerifyGateKey,
                phaseEffect);
            NotifyFirPhaseEffectUiChanged();

            var safety = _autoFirPreviewSafety;
            // Every status line below is copied from the one safety result, so all of them
            // describe the same evaluation.
            _autoFirMagnitudeBadge = AutoFirPreviewSafetyEvaluator.ToMagnitudeBadge(safety.MagnitudeSafetyStatus);
            AutoFirMagnitudeSafetyBadge = FirExportFlowHelper.ResolveMagnitudeBadgeLabel(_autoFirMagnitudeBadge);
            AutoFirDelayGateStatusLine = safety.DelayGateTrustLine;
            AutoFirMagnitudeStatusLine = safety.MagnitudeSafetyLine;
            AutoFirPhaseImprovementStatusLine = safety.PhaseImprovementLine;
            AutoFirPhasePreviewStatusLine = safety.PhaseChartLine;
            AutoFirExportStatusLine = safety.ExportChartLine;
            AutoFirUserSummaryLine = safety.UserSummaryLine;
            AutoFirPreviewStatsLine = safety.CombinedSummaryLine;
            AutoFirPreviewActive = true;
            // The chart is switched to relative-region view, and its label is raised by hand
            // because it is a computed property.
            AutoFirPhaseChartViewMode = AutoFirPhaseChartViewMode.RelativeRegion;
            OnPropertyChanged(nameof(AutoFirPhaseViewModeLabel));
            // The preview counts as untrusted for every export status except OfficialReady,
            // including the lab-only ones.
            AutoFirPreviewUntrusted = safety.ExportStatus != AutoFirExportStatus.OfficialReady;

            // The chart overlay and zoom are applied only when a plot exists; the sweep display
            // and dialog refresh below run either way.
            if (AnalysisPhasePlot != null)
            {
                AnalysisPlotFactory.UpdatePhaseFirPreviewOverlay(
                    AnalysisPhasePlot,
                    zeroPreview.FrequenciesHz,
                    zeroPreview.PredictedPhaseDegrees,
                    earlyRegion,
                    true,
                    true,
                    AnalysisPlotFactory.BuildSafetyOverlay(safety),
                    plan);
                AnalysisPlotFactory.ApplyAutoFirPreviewPhaseAxisZoom(AnalysisPhasePlot, true);
                RefreshVerifiedAfterChartOverlay();
            }

            RefreshSweepPhaseDisplay();
            RefreshAutoFirDialogState();
            StatusMessage = safety.UserSummaryLine;
            PushToast(safety.UserSummaryLine);
            NotifyPhaseOperatorHintChanged();
            RefreshSmartFirAssistant();
            // Both loggers get the unclamped region next to the plan built on the clamped one.
            AutoFirDiagnosticLogger.LogPreviewRun(plan, region, _autoFirPreviewQualityReport, safety);
            AutoFirSynthesisDiagnosticLogger.LogSynthesisSummary(
                plan,
                region,
                _autoFirPreviewQualityReport,
                safety,
                SelectedDelayLockModeItem?.Mode.ToString(),
                plan.SynthesisCandidates);
            ZenveTecDiag.Log($"[PhaseRegion] Auto FIR 0° preview {AutoFirPreviewStatsLine}");
        }

        /// <summary>
        /// The returned task is not awaited, so the command returns as soon as the export method
        /// reaches its first yield.
        /// </summary>
        [RelayCommand]
        private void ExportAutoFirZeroFromDialog()
        {
            if (_phaseRegionBounds is not { } region || !region.IsValid)
            {
                PushToast("Export locked: No region selected.");
                return;
            }

            ExportFirCorrectionAsync(true, region);
        }

        /// <summary>
        /// Checks, in order: a measurement exists, a valid region is given, trust can be built, a
        /// preview and a cached plan exist, the export plan can be ensured, and a safety result is
        /// stored. Then it routes to official export, a confirmed lab export, or a message.
        /// </summary>
        internal async System.Threading.Tasks.Task ExportFirCorrectionAsync(
            bool showFormatPicker = true,
            PhaseRegionBounds region = null)
        {
            // Yields once, so the caller gets control back before the checks and any message box
            // run.
            await System.Threading.Tasks.Task.Yield();
            if (_lastSweepMeasurementResult == null)
            {
                PushToast("No measurement. Run Measure first.");
                StatusMessage = "No measurement. Run Measure first.";
                return;
            }

            // An explicit region takes priority over the stored selection.
            var exportRegion = region ?? _phaseRegionBounds;
            if (exportRegion == null || !exportRegion.IsValid)
            {
                PushToast("No phase region selected. Drag on phase chart first.");
                StatusMessage = "No phase region selected. Drag on phase chart first.";
                return;
            }

            // A failure to build trust is reported to the user as a missing measurement.
            if (!TryBuildAutoFirTrust(out var autoTrust))
            {
                PushToast("No measurement. Run Measure first.");
                return;
            }

            ApplyDefaultAutoFirExportSettings();

            // Export needs both the preview flag and a cached plan; the plan itself is checked or
            // rebuilt in the next step.
            if (!AutoFirPreviewActive || _cachedPhaseZeroFirPlan == null)
            {
                PushToast("Run Auto FIR first. Export requires a predicted phase preview.");
                StatusMessage = "Run Auto FIR first. Export requires a predicted phase preview.";
                return;
            }

            if (!TryEnsurePhaseZeroFirPlanForExport(exportRegion, out var planForExport, out var buildError))
            {
                var msg = string.IsNullOrWhiteSpace(buildError) ? "FIR plan build failed." : buildError;
                PushToast(msg);
                StatusMessage = buildError;
                return;
            }

            var autoGateReason = ResolveAutoFirGateReason(autoTrust);

            if (_autoFirPreviewSafety == null)
            {
                PushToast("Run Auto FIR first. Export requires a predicted phase preview.");
                StatusMessage = "Run Auto FIR first. Export requires a predicted phase preview.";
                return;
            }

            // The plan's official flag counts as false when no plan came back.
            var decision = AutoFirPreviewSafetyEvaluator.DecideExportFromSafety(
                _autoFirPreviewSafety,
                autoGateReason,
                planForExport?.OfficialExportAllowed ?? false);

            // A Locked status with a reason stops here before routing; a Locked status with no
            // reason still goes through the decision below.
            if (_autoFirPreviewSafety.ExportStatus == AutoFirExportStatus.Locked &&
                !string.IsNullOrWhiteSpace(_autoFirPreviewSafety.ExportLockReason))
            {
                PushToast(_autoFirPreviewSafety.ExportLockReason);
                StatusMessage = _autoFirPreviewSafety.ExportLockReason;
                return;
            }

            switch (decision.Route)
            {
                case FirExportFlowHelper.ExportRoute.Official:
                    ExportAutoFirZeroInternal(exportRegion, showFormatPicker);
                    break;
                case FirExportFlowHelper.ExportRoute.OfferLabPreview:
                    // Near-identity or latency-test exports get a fixed warning text and title.
                    // Other lab offers show the decision's message, with a fallback title.
                    bool isLabPhase = decision.IsNearIdentityLabExport ||
                                      _autoFirPreviewSafety.ExportStatus == AutoFirExportStatus.LabOnlyLatencyTest;
                    string dialogTitle = isLabPhase ? "Lab Latency Test FIR" : decision.DialogTitle ?? "Official FIR export locked";
                    var labPreviewResult = MessageBox.Show(
                        isLabPhase
                            ? "This FIR is Near Identity / Latency Test Only.\n\n" +
                              "It will increase DSP latency but is not expected to improve phase.\n\n" +
                              "Use it only to confirm FIR import/latency on DALVEVO.\n\n" +
                              "For real phase correction:\n" +
                              "1. Run Smart Lock or set Manual Delay\n" +
                              "2. Measure again\n" +
                              "3. Fine Phase\n" +
                              "4. Select a coherent region\n" +
                              "5. Auto FIR Phase until FIR Effect is Meaningful\n\n" +
                              "Export lab file now?"
                            : decision.UserMessage + "\n\nExport Lab Preview FIR = Yes · Cancel = No",
                        dialogTitle,
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning);
                    // Yes exports with the lab flags from the decision. No gives a cancel toast
                    // only in the latency-test case; any other No is silent.
                    if (labPreviewResult == MessageBoxResult.Yes)
                    {
                        ExportAutoFirZeroInternal(
                            exportRegion,
                            showFormatPicker,
                            labPreview: true,
                            gateReason: decision.GateReason ?? autoGateReason,
                            magnitudeFailed: decision.MagnitudeFailed,
                            phaseFailedLab: decision.IsPhaseFailedLabExport,
                            nearIdentityLab: decision.IsNearIdentityLabExport);
                    }
                    else if (isLabPhase)
                    {
                        PushToast("Lab latency FIR export cancelled.");
                        StatusMessage = "Lab latency FIR export cancelled.";
                    }

                    break;
                // Routes other than Official and OfferLabPreview only show the decision's message,
                // and only when it is non-blank.
                default:
                    if (!string.IsNullOrWhiteSpace(decision.UserMessage))
                    {
                        PushToast(decision.UserMessage);
                        StatusMessage = decision.UserMessage;
                    }

                    break;
            }
        }

        /// <summary>
        /// Picks a reason in order of precedence: the explicit blocked reason, then the first two
        /// base block reasons joined by a space, then a generic text. Reasons A, B and C give
        /// "Export locked: A B".
        /// </summary>
        private static string ResolveAutoFirGateReason(PhaseAutoFirTrustResult trust)
        {
            if (!string.IsNullOrWhiteSpace(trust.ExportBlockedReason))
            {
                return trust.ExportBlockedReason;
            }

            if (trust.BaseTrust.BlockReasons.Count > 0)
            {
                return "Export locked: " + string.Join(" ", trust.BaseTrust.BlockReasons.Take(2));
            }

            return "Export locked.";
        }

        /// <summary>
        /// Returns "not evaluated" when the plan or its magnitude safety is null, and an empty
        /// string when official export is allowed. Otherwise it returns the analyzer's formatted
        /// block reason.
        /// </summary>
        private static string ResolveMagnitudeGateReason(PhaseZeroFirPlan plan)
        {
            var ms = plan?.MagnitudeSafety;
            if (ms == null)
            {
                return "FIR magnitude safety not evaluated.";
            }

            if (plan.OfficialExportAllowed)
            {
                return string.Empty;
            }

            return FirMagnitudeSafetyAnalyzer.FormatOfficialBlockReason(ms);
        }

        /// <summary>
        /// The cache key covers region, taps, rate, delay and its trust, phase frequencies,
        /// fine-phase state, sweep, mode and the safety context. A change in any of them forces a
        /// rebuild.
        /// </summary>
        private bool TryEnsurePhaseZeroFirPlanForExport(PhaseRegionBounds region, out PhaseZeroFirPlan plan, out string error)
        {
            plan = null;
            error = string.Empty;
            var sweep = _lastSweepMeasurementResult;
            if (sweep == null)
            {
                error = "No measurement. Run Measure first.";
                return false;
            }

            var options = BuildAutoFirExportOptions();
            var (delayMs, delayTrusted, delaySource) = ResolvePhaseZeroFirDelayForPlan(sweep);
            int tapCount = ResolveAutoFirTapCount();
            double sampleRateHz = sweep.SampleRate > 0 ? sweep.SampleRate : 48000.0;
            var exportContext = BuildFirExportSafetyContext(sweep, region, tapCount, sampleRateHz);
            var safetyKey = PhaseZeroFirPlanCacheKeyHelper.BuildSafetyKeyFromContext(exportContext);
            var cacheKey = PhaseZeroFirPlanCacheKeyHelper.Build(
                region,
                tapCount,
                sampleRateHz,
                delayMs,
                delayTrusted,
                _lastSweepPhaseFreq,
                IsFinePhaseActive,
                _finePhaseViewState,
                sweep,
                options.Mode,
                safetyKey);

            // The cached plan is reused only when its key matches ordinally and a preview is still
            // active.
            if (_cachedPhaseZeroFirPlan != null &&
                string.Equals(_cachedPhaseZeroFirPlanKey, cacheKey, StringComparison.Ordinal) &&
                AutoFirPreviewActive)
            {
                plan = _cachedPhaseZeroFirPlan;
                return true;
            }

            // Rebuilds without the cache, passing the same unclamped region as both the build
            // region and the requested region.
            if (!TryBuildPhaseZeroFirPlan(
                    sweep,
                    region,
                    tapCount,
                    sampleRateHz,
                    delayTrusted,
                    delaySource,
                    out plan,
                    out error,
                    useCache: false,
                    exportContext,
                    requestedRegion: region))
            {
                return false;
            }

            return plan != null;
        }

        /// <summary>
        /// Applies the same gates as PreviewAutoFirZero and also requires IsValid, then raises the
        /// operator hint once more after the preview.
        /// </summary>
        internal void RunAutoFirPreviewOnly()
        {
            if (!TryBuildAutoFirTrust(out var autoTrust) || _phaseRegionBounds is not { } region || !region.IsValid)
            {
                return;
            }

            if (!autoTrust.CanPreview)
            {
                PushToast("Cannot preview — select a valid region after Measure.");
                return;
            }

            PreviewAutoFirZero();
            NotifyPhaseOperatorHintChanged();
        }

        /// <summary>
        /// Hides the advisor and runs a fine preview from the region. The fine result is applied
        /// only if CanApplyPhaseFine is true after that preview.
        /// </summary>
        [RelayCommand]
        private void ApplyFineDelayFromAutoFirAdvisor()
        {
            ShowAutoFirDelayAdvisor = false;
            FinePreviewFromPhaseRegion();
            if (CanApplyPhaseFine)
            {
                ApplyPhaseFineFromRegion();
            }

            RefreshAutoFirDialogState();
        }
    }
}
