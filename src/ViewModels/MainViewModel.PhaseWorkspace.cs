/*
 * Backs the phase workspace's FIR export and phase-region actions for the view: an operator hint
 * line, speaker-way selection, region analysis, a fine delay preview and a legacy lab-only phase
 * FIR export. Every region command starts from TryBuildPhaseRegionTrust plus the cached
 * _phaseRegionAnalysis or _phaseRegionBounds, and goes ahead only when the trust flag for that
 * action allows it. The fine preview sets a correction through SetFinePreview and leaves the base
 * delay unchanged. The legacy export builds inverse taps, asks for a path, picks the format from
 * its extension and hands everything to FirGuardedExportService as a lab preview. The hint
 * properties are computed, so NotifyPhaseOperatorHintChanged must run whenever their inputs
 * change.
 */
using System;

using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.Versioning;
using System.Threading.Tasks;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Microsoft.Win32;

using OxyPlot;

using MineLix.Models;
using MineLix.Services.Analysis;
using MineLix.Services.Audio;
using MineLix.Services.Ui;
using MineLix.Services.Measurement;
using MineLix.Services.SubAlign;
using SystemPath = System.IO.Path;
using WpfMedia = System.Windows.Media;
using WpfApp = System.Windows.Application;
using WpfColors = System.Windows.Media.Colors;
using WpfPoint = System.Windows.Point;
using WpfColor = System.Windows.Media.Color;
using WpfBrush = System.Windows.Media.Brush;
using WpfSolidColorBrush = System.Windows.Media.SolidColorBrush;
using WpfImageSource = System.Windows.Media.ImageSource;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;

namespace MineLix.ViewModels
{
    public partial class MainViewModel
    {
        // ---------------- FIR export flow hint (beta-safe) ----------------
        public string PhaseOperatorHintLine =>
            string.IsNullOrWhiteSpace(AutoFirUserSummaryLine)
            || !AutoFirPreviewActive
                ? FirExportFlowHelper.ResolveOperatorHintLine(
                    AutoFirPreviewActive,
                    AutoFirPreviewQualityPass,
                    _autoFirMagnitudeBadge,
                    AutoFirCanExport,
                    AutoFirExportBlockedReason,
                    AutoFirLabModePolicy.IsLabModeEnabled(IsAdvancedSetupOpen))
                : AutoFirUserSummaryLine;

        /// <summary>
        /// Follows PhaseOperatorHintLine: visible exactly when that text is not blank.
        /// </summary>
        public bool ShowPhaseOperatorHintLine =>
            !string.IsNullOrWhiteSpace(PhaseOperatorHintLine);

        public bool CanExportFirCorrection => false;

        /// <summary>
        /// Raises change notifications for the computed properties and re-queries CanExecute on
        /// both FIR export commands, since neither updates by itself.
        /// </summary>
        internal void NotifyPhaseOperatorHintChanged()
        {
            OnPropertyChanged(nameof(PhaseOperatorHintLine));
            OnPropertyChanged(nameof(ShowPhaseOperatorHintLine));
            OnPropertyChanged(nameof(CanExportFirCorrection));
            ExportFirCorrectionCommand.NotifyCanExecuteChanged();
            MiniToolbarExportFirCommand.NotifyCanExecuteChanged();
            NotifyOperatorAutoToolsStateChanged();
        }

        [RelayCommand(CanExecute = nameof(CanExportFirCorrection))]
        private void ExportFirCorrection()
        {
            // The beta guard runs before the export is started.
            if (!GuardBetaFir(nameof(ExportFirCorrection)))
                return;
            ExportFirCorrectionAsync(IsTechnicianMode);
        }

        [RelayCommand(CanExecute = nameof(CanExportFirCorrection))]
        private async Task MiniToolbarExportFirAsync()
        {
            if (!GuardBetaFir(nameof(MiniToolbarExportFirAsync)))
                return;
            await ExportFirCorrectionAsync(IsTechnicianMode).ConfigureAwait(true);
        }

        [RelayCommand]
        private void ExportPeqPresetFromOperatorMenu()
        {
            if (!TryGuardBetaPeqExport(nameof(ExportPeqPresetFromOperatorMenu)))
                return;
            // Format index 0 is set before the PEQ export command executes, so that command runs
            // with it.
            OperatorExportFormatIndex = 0;
            OperatorExportPeqCommand.Execute(null);
        }

        [RelayCommand]
        private void ExportFirCorrectionFromMainMenu()
        {
            // An export from the main menu needs an active Auto FIR preview and a cached
            // phase-zero plan; otherwise it only shows a toast.
            if (!AutoFirPreviewActive || _cachedPhaseZeroFirPlan is null)
            {
                PushToast("Run Auto FIR first. Export requires a predicted phase preview.");
                return;
            }

            ExportFirCorrectionCommand.Execute(null);
        }

        public string SelectedFirSpeakerWayTypeLabel
        {
            get
            {
                // Any index outside the option list, such as -1 when nothing is selected, shows
                // "Auto".
                if (SelectedFirSpeakerWayTypeIndex < 0 ||
                    SelectedFirSpeakerWayTypeIndex >= FirSpeakerWayTypeOptions.Count)
                {
                    return "Auto";
                }

                return FirSpeakerWayTypeOptions[SelectedFirSpeakerWayTypeIndex];
            }
        }

        internal FirSpeakerWayType? ResolveSelectedFirSpeakerWayType()
        {
            // Maps indexes 1–7 to way types, e.g. 3 gives Mid; 0 and every other index give null.
            return SelectedFirSpeakerWayTypeIndex switch
            {
                1 => FirSpeakerWayType.Sub,
                2 => FirSpeakerWayType.Low,
                3 => FirSpeakerWayType.Mid,
                4 => FirSpeakerWayType.High,
                5 => FirSpeakerWayType.Treble,
                6 => FirSpeakerWayType.Horn,
                7 => FirSpeakerWayType.Fullrange,
                _ => null
            };
        }

        // ---------------- Phase region zoom / FIR (Beta) ----------------
        public string PhaseRegionCompareLine => _phaseRegionCompareLine;
        /// <summary>
        /// A selection exists only when bounds are set and report IsValid.
        /// </summary>
        public bool HasPhaseRegionSelection => _phaseRegionBounds is { IsValid: true };
        /// <summary>
        /// Requires both a trust result allowing fine preview and a cached region analysis.
        /// </summary>
        public bool CanFinePreviewFromPhaseRegion =>
            _phaseRegionTrust?.CanFinePreview == true && _phaseRegionAnalysis is not null;
        public bool ShowPhaseRegionPanel => false;

        /// <summary>
        /// Clears bounds, analysis and trust together so the commands gated on them turn off, then
        /// resets overlays and texts and refreshes commands and phase display.
        /// </summary>
        internal void ClearPhaseRegionSelection()
        {
            _phaseRegionBounds = null;
            _phaseRegionAnalysis = null;
            _phaseRegionTrust = null;
            HidePhaseRegionMiniToolbarVisual();
            ClearAutoFirPreviewOverlay();
            PhaseRegionInfoLine = "Right-drag on phase chart to select region.";
            PhaseRegionTrustBanner = string.Empty;
            PhaseRegionTrustIsError = false;
            OnPropertyChanged(nameof(PhaseRegionSelectionLabel));
            UpdatePhaseRegionOverlay();
            NotifyPhaseRegionCommands();
            RequestPhaseToolsUiRefresh(immediate: true);
            QueuePhaseRegionPhaseDisplayRefresh();
        }

        internal void ClearPhaseRegionOnSessionReset() => ClearPhaseRegionSelection();

        [RelayCommand]
        private void ClearPhaseRegion() => ClearPhaseRegionSelection();

        [RelayCommand]
        private void AnalyzePhaseRegion()
        {
            // When no trust can be built the command returns silently; a trust that forbids
            // analysis shows its banner.
            if (!TryBuildPhaseRegionTrust(out var trust))
                return;
            if (!trust.CanAnalyze)
            {
                PushToast(trust.BannerMessage);
                return;
            }

            if (_phaseRegionAnalysis is null)
            {
                PushToast("Select a valid frequency region first.");
                return;
            }

            var analysis = _phaseRegionAnalysis;
            // The delay uses a signed format: 1.5 shows "+1.500", -0.25 shows "-0.250", zero shows
            // "0.000".
            PhaseRegionInfoLine =
                $"F {analysis.Bounds.LowHz:0}–{analysis.Bounds.HighHz:0} Hz · slope {analysis.PhaseSlopeDegPerOctave:0.0}°/oct · " +
                $"delay corr {analysis.EstimatedDelayCorrectionMs:+0.000;-0.000;0.000} ms · coh {analysis.AvgCoherence:0.00} · " +
                $"quality {analysis.Quality}";
            ZenveTecDiag.Log($"[PhaseRegion] analyze slopeDegPerOct={analysis.PhaseSlopeDegPerOctave:0.###} delayCorrMs={analysis.EstimatedDelayCorrectionMs:0.###} coh={analysis.AvgCoherence:0.###} quality={analysis.Quality}");
            StatusMessage = PhaseRegionInfoLine;
        }

        [RelayCommand(CanExecute = nameof(CanFinePreviewFromPhaseRegion))]
        private void FinePreviewFromPhaseRegion()
        {
            if (!TryBuildPhaseRegionTrust(out var trust) || _phaseRegionAnalysis is null)
                return;

            if (!trust.CanFinePreview)
            {
                PushToast(trust.BannerMessage);
                StatusMessage = trust.BannerMessage;
                ZenveTecDiag.Log("[PhaseRegion] fine preview rejected: " +
                                   string.Join("; ", trust.BlockReasons));
                return;
            }

            var analysis = _phaseRegionAnalysis;
            var correction = analysis.EstimatedDelayCorrectionMs;
            // Corrections beyond ±25 ms are refused with a warning; e.g. 30 or -26 ms stop here,
            // 24.9 ms passes.
            if (Math.Abs(correction) > 25d)
            {
                var warn =
                    $"Fine preview correction {correction:0.###} ms unusual — check region/delay.";
                PushToast(warn);
                ZenveTecDiag.Log("[PhaseRegion] fine preview warning: " + warn);
                return;
            }

            var last = _lastSweepMeasurementResult;
            if (last is null)
                return;

            // The base delay is read only for the log line; the preview leaves it unchanged.
            var baseDelay = ResolveBaseDelayMs(last);

            // Passes whether applying is blocked and the absolute region slope, so a steep
            // negative slope is treated like a positive one.
            SetFinePreview(
                correction,
                $"Region slope {analysis.PhaseSlopeDegPerOctave:0.0}°/oct · preview {correction:+0.000;-0.000;0.000} ms",
                !trust.CanFineApply,
                Math.Abs(analysis.PhaseSlopeDegPerOctave),
                "region");

            if (!trust.CanFineApply)
                ZenveTecDiag.Log("[PhaseFine] Fine apply blocked: low corr/coherence");
            ZenveTecDiag.Log($"[PhaseRegion] fine preview created correctionMs={correction:0.###} baseDelayMs={baseDelay:0.###} (base unchanged)");
            RefreshPhaseRegionAfterPreview();
        }

        [RelayCommand(CanExecute = nameof(CanApplyPhaseFine))]
        private void ApplyPhaseFineFromRegion()
        {
            ApplyPhaseFine();
        }

        [RelayCommand]
        private async Task ExportPhaseFirCorrectionAsync()
        {
            // The export needs both a trust result and selected region bounds.
            if (!TryBuildPhaseRegionTrust(out var trust) || _phaseRegionBounds is null)
                return;
            if (!trust.CanExportFir)
            {
                PushToast(trust.BannerMessage);
                ZenveTecDiag.Log("[PhaseRegion] FIR export blocked: " +
                                   string.Join("; ", trust.BlockReasons));
                return;
            }

            var last = _lastSweepMeasurementResult;
            if (last is null)
                return;

            var exportOptions = BuildFirExportOptions();
            ZenveTecDiag.Log($"[PhaseRegion] FIR export started taps={exportOptions.TapCount} sr={exportOptions.SampleRateHz:0} region={_phaseRegionBounds.LowHz:0}-{_phaseRegionBounds.HighHz:0}");

            // Uses the display delay without the fine preview, so the taps are built against the
            // committed delay.
            var phaseDisplayDelayMs = ResolvePhaseDisplayDelayMs(last, includePreview: false);
            var inverse = PhaseFirCorrectionBuilder.TryBuild(
                last.FrequenciesHz,
                last.PhaseRadians,
                last.MagnitudeDb,
                _phaseRegionBounds,
                phaseDisplayDelayMs,
                exportOptions);

            if (!inverse.Success)
            {
                PushToast(inverse.Message);
                ZenveTecDiag.Log("[PhaseRegion] FIR export failed: " + inverse.Message);
                return;
            }

            var defaultName = PhaseFirExportService.BuildDefaultFileName(
                exportOptions,
                _phaseRegionBounds);

            var dlg = new SaveFileDialog
            {
                FileName = defaultName,
                Filter = "FIR files|*.txt;*.csv;*.fir;*.wav|All files|*.*"
            };
            // Cancelling the dialog ends the export without writing a file.
            if (dlg.ShowDialog() != true)
                return;

            // The format follows the chosen extension; e.g. "impulse.WAV" is lowercased to ".wav"
            // and gives WavMonoImpulse.
            exportOptions = ResolveLegacyFirExportOptionsFromPath(dlg.FileName, exportOptions);
            var legacyPlan = BuildLegacyLabExportPlan(
                inverse.Taps,
                exportOptions,
                _phaseRegionBounds,
                phaseDisplayDelayMs);

            var safetyContext = BuildFirExportSafetyContext(
                last,
                _phaseRegionBounds,
                exportOptions.TapCount,
                exportOptions.SampleRateHz);

            // The guarded service receives the taps, plan, region, options, path and safety
            // context, with IsLabPreview set and a gate reason for the lab-only path.
            var guarded = FirGuardedExportService.Execute(new FirGuardedExportService.Request
            {
                Taps = inverse.Taps,
                Plan = legacyPlan,
                Region = _phaseRegionBounds,
                Options = exportOptions,
                FilePath = dlg.FileName,
                IsLabPreview = true,
                GateReason = "Legacy phase FIR export — lab only. Use Auto FIR + Verify for official export.",
                SafetyContext = safetyContext
            });

            if (!guarded.Success)
            {
                PushToast(guarded.Message);
                return;
            }

            // Only a successful guarded export shows the import guide and the lab-only status.
            ShowFirImportGuide = true;
            StatusMessage = "Legacy phase FIR exported as LAB NOT OFFICIAL — use Auto FIR + Verify for official.";
            PushToast(StatusMessage);
            ZenveTecDiag.Log($"[PhaseRegion] legacy FIR lab export path={guarded.FilePath} taps={guarded.TapCount}");

            await Task.CompletedTask;
        }

        private static PhaseFirExportOptions ResolveLegacyFirExportOptionsFromPath(
            string filePath,
            PhaseFirExportOptions options)
        {
            // Lowercasing makes the match case-insensitive; an unknown or missing extension falls
            // back to TxtOneTapPerLine.
            var ext = SystemPath.GetExtension(filePath).ToLowerInvariant();
            var format = ext switch
            {
                ".csv" => PhaseFirExportFormat.CsvIndexValue,
                ".wav" => PhaseFirExportFormat.WavMonoImpulse,
                ".fir" => PhaseFirExportFormat.FirCompatibleText,
                _ => PhaseFirExportFormat.TxtOneTapPerLine
            };

            // The with expression returns a copy of the options in which only Format differs.
            return options with { Format = format };
        }
    }
}
