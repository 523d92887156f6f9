/*
 * Handles sweep trace export, trace import with a plot overlay, and related display state on the
 * main view model. Each export checks for a valid last sweep, asks for a path, builds a payload
 * from _lastSweepMeasurementResult, renders text, writes it as UTF-8 without a BOM, and then logs
 * and notifies. Import parses the file on a worker thread and stores the result in
 * _importedSweepTrace with _showImportedSweepTraceOverlay. ReapplyImportedSweepTraceOverlay then
 * resamples the trace onto the current measurement grid and draws it on the magnitude and phase
 * plots. The rest derives treble-warning text, TF phase display mode, fine residual overlay and
 * offline-session values from shared fields.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MineLix.Models;
using MineLix.Models.MeasurementPackage;
using MineLix.Services;
using MineLix.Services.Analysis;
using MineLix.Services.Export;
using MineLix.Services.Import;
using MineLix.Services.Diagnostics;
using MineLix.Services.Measurement;
using MineLix.Services.Orchestration;
using MineLix.Services.Ui;
using OxyPlot.Wpf;
using Window = System.Windows.Window;
using Stopwatch = System.Diagnostics.Stopwatch;

namespace MineLix.ViewModels
{
    public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
    {
        /// <summary>
        /// The three export commands differ only in dialog filter, extension, file suffix, content
        /// builder and log kind. None of their log kinds contains "smaart", so
        /// ExportSweepTraceAsync builds each payload with BuildPayload. ConfigureAwait(true)
        /// resumes on the UI thread, so status and toast updates stay on the dispatcher.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanExportSweepTrace))]
        private async Task ExportSweepCsvTraceAsync()
            => await ExportSweepTraceAsync(
                    filter: "CSV (*.csv)|*.csv|Tất cả (*.*)|*.*",
                    defaultExt: ".csv",
                    fileSuffix: "_sweep_trace.csv",
                    buildContent: SweepTraceExportService.BuildCsv,
                    logKind: "csv_export")
                .ConfigureAwait(true);

        /// <summary>
        /// The FRD variant uses the same generic payload as CSV; only the text builder differs.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanExportSweepTrace))]
        private async Task ExportSweepFrdAsync()
            => await ExportSweepTraceAsync(
                    filter: "FRD (*.frd)|*.frd|Tất cả (*.*)|*.*",
                    defaultExt: ".frd",
                    fileSuffix: "_sweep_trace.frd",
                    buildContent: SweepTraceExportService.BuildFrd,
                    logKind: "frd_export")
                .ConfigureAwait(true);

        /// <summary>
        /// The JSON variant also leaves warnIfDenseForSmaart at false, so it never raises the
        /// dense-file warning.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanExportSweepTrace))]
        private async Task ExportGalbevelTraceJsonAsync()
            => await ExportSweepTraceAsync(
                    filter: "Galbevel Trace JSON (*.json)|*.json|Tất cả (*.*)|*.*",
                    defaultExt: ".json",
                    fileSuffix: "_sweep_trace.json",
                    buildContent: SweepTraceExportService.BuildGalbevelJson,
                    logKind: "galbevel_json_export")
                .ConfigureAwait(true);

        /// <summary>
        /// This command has no CanExecute, so import is always offered, even with no sweep
        /// measured; the overlay then falls back to the trace's own frequencies.
        /// </summary>
        [RelayCommand]
        private async Task ImportSmaartTraceAsync()
        {
            var dlg = new OpenFileDialog
            {
                Filter = "Trace files (*.txt;*.asc;*.csv;*.frd;*.json)|*.txt;*.asc;*.csv;*.frd;*.json|Tất cả (*.*)|*.*",
                Title = "Import Smaart / trace file"
            };
            // A cancelled dialog leaves any existing imported trace and overlay in place.
            if (dlg.ShowDialog() != true)
                return;

            try
            {
                // Parsing runs on the thread pool to keep the UI responsive. ConfigureAwait(true)
                // brings the continuation back so fields, plots and notifications are touched on
                // the UI thread.
                var imported = await Task.Run(() =>
                        SmaartAsciiTraceImportService.ImportFile(dlg.FileName))
                    .ConfigureAwait(true);
                // A null Trace is a failure the service reports itself, carrying ErrorMessage, as
                // opposed to a thrown exception.
                if (imported.Trace is null)
                {
                    // On a returned failure, the format label depends on the extension alone:
                    // .json reports GalbevelJson, everything else SmaartAscii. A thrown exception
                    // always reports SmaartAscii.
                    EmitImportFailure(dlg.FileName, imported.ErrorMessage,
                        Path.GetExtension(dlg.FileName)
                            .Equals(".json", StringComparison.OrdinalIgnoreCase)
                            ? "GalbevelJson"
                            : "SmaartAscii");
                    return;
                }

                // Both fields are set before the notifications and the reapply, because
                // HasImportedSweepTrace, the command states and ReapplyImportedSweepTraceOverlay
                // all read them.
                _importedSweepTrace = imported.Trace;
                _showImportedSweepTraceOverlay = true;
                OnPropertyChanged(nameof(HasImportedSweepTrace));
                NotifySweepTraceExportCommandsCanExecuteChanged();
                ReapplyImportedSweepTraceOverlay();
                var trace = imported.Trace;
                // The log records the point count, the first and last frequency, and whether phase
                // and coherence columns were present.
                DiagnosticLog.TraceImport(
                    $"smaart_ascii_import path={dlg.FileName} points={trace.FrequencyHz.Length} " +
                    $"freqMin={trace.FrequencyHz[0]:F1} freqMax={trace.FrequencyHz[^1]:F1} " +
                    $"hasPhase={trace.HasPhase} hasCoherence={trace.HasCoherence}");
                // Skipped-line count is logged only when some lines were skipped.
                if (imported.SkippedLines > 0)
                    DiagnosticLog.TraceImport($"skipped_lines={imported.SkippedLines}");
                StatusMessage = $"Imported trace: {Path.GetFileName(dlg.FileName)} ({trace.FrequencyHz.Length} pts)";
                PushToast("Imported trace overlay applied.");
            }
            catch (Exception ex)
            {
                // Exceptions from parsing and from applying the overlay both land here and are
                // labelled SmaartAscii; a trace already stored stays stored.
                EmitImportFailure(dlg.FileName, ShortError(ex), "SmaartAscii");
            }
        }

        [RelayCommand(CanExecute = nameof(CanClearImportedSweepTrace))]
        private void ClearImportedSweepTrace() => ClearImportedSweepTraceInternal(updateStatus: true);

        /// <summary>
        /// Returns early when there is neither a trace nor an active overlay, so repeated calls
        /// raise no events. With updateStatus false, callers clear silently, without status text or
        /// a toast.
        /// </summary>
        internal void ClearImportedSweepTraceInternal(bool updateStatus)
        {
            if (_importedSweepTrace is null && !_showImportedSweepTraceOverlay)
                return;
            _importedSweepTrace = null;
            _showImportedSweepTraceOverlay = false;
            OnPropertyChanged(nameof(HasImportedSweepTrace));
            NotifySweepTraceExportCommandsCanExecuteChanged();
            // Removes the overlay from both the magnitude and the phase plot, matching what Apply
            // adds.
            ImportedTraceOverlayHelper.Remove(AnalysisPlot, AnalysisPhasePlot);
            if (!updateStatus)
                return;
            StatusMessage = "Imported trace cleared.";
            PushToast("Imported trace overlay removed.");
        }

        /// <summary>
        /// Removes any overlay when there is no trace or the overlay flag is off, so no stale
        /// series stays drawn. Otherwise it redraws from scratch on the current grids.
        /// </summary>
        internal void ReapplyImportedSweepTraceOverlay()
        {
            if (_importedSweepTrace is null || !_showImportedSweepTraceOverlay)
            {
                ImportedTraceOverlayHelper.Remove(AnalysisPlot, AnalysisPhasePlot);
                return;
            }

            var trace = _importedSweepTrace;
            // The trace is resampled onto the measured grid so overlay points line up with
            // measured points. For example, with 2000 measured bins the overlay has 2000 points,
            // however many rows the file had.
            var magnitudeGridHz = ResolveImportedMagnitudeFrequencyGrid(trace);
            var resampledMagnitude = TraceFrequencyResampler.ResampleOnto(
                trace.FrequencyHz,
                trace.MagnitudeDb,
                magnitudeGridHz);

            double[]? phaseGridHz = null;
            double[]? resampledPhase = null;
            // Phase is resampled only when the trace declares phase and has the array; otherwise
            // null grid and values are passed to Apply.
            if (trace.HasPhase && trace.PhaseDegrees is not null)
            {
                phaseGridHz = ResolveImportedPhaseFrequencyGrid(trace);
                resampledPhase = TraceFrequencyResampler.ResampleOnto(
                    trace.FrequencyHz,
                    trace.PhaseDegrees,
                    phaseGridHz);
            }

            ImportedTraceOverlayHelper.Apply(
                AnalysisPlot,
                AnalysisPhasePlot,
                trace.Name,
                magnitudeGridHz,
                resampledMagnitude,
                phaseGridHz,
                resampledPhase,
                showOverlay: true);

            // The log reports phasePoints as 0 when no phase was resampled.
            var resampledMagPoints = magnitudeGridHz.Length;
            var resampledPhasePoints = resampledPhase is not null ? resampledPhase.Length : 0;
            DiagnosticLog.TraceOverlay(
                $"imported_trace_applied name={trace.Name} magPoints={resampledMagPoints} phasePoints={resampledPhasePoints}");
        }

        /// <summary>
        /// Uses the last measured frequency array when it is non-empty; a null or empty array falls
        /// back to the trace's own frequencies.
        /// </summary>
        private double[] ResolveImportedMagnitudeFrequencyGrid(ImportedTrace trace)
        {
            if (_lastMeasuredFreq is { Length: > 0 })
                return _lastMeasuredFreq;

            return trace.FrequencyHz;
        }

        /// <summary>
        /// Phase has a three-step precedence: sweep phase grid, then measured magnitude grid, then
        /// the trace's frequencies. Each step skips null or empty arrays.
        /// </summary>
        private double[] ResolveImportedPhaseFrequencyGrid(ImportedTrace trace)
        {
            if (_lastSweepPhaseFreq is { Length: > 0 })
                return _lastSweepPhaseFreq;

            if (_lastMeasuredFreq is { Length: > 0 })
                return _lastMeasuredFreq;

            return trace.FrequencyHz;
        }

        /// <summary>
        /// Compacts the full Smaart-compatible payload into a reduced trace limited to the valid
        /// band, writes it as ASCII text, reads the file back to validate it, and reports the
        /// result.
        /// </summary>
        private async Task ExportSweepV9SafeTraceAsync()
        {
            if (_lastSweepMeasurementResult == null || !LastSweepValid)
            {
                NotifyNoValidSweepForExport();
                return;
            }

            var dlg = new SaveFileDialog
            {
                Filter = "Smaart V9 TXT (*.txt)|*.txt|All files (*.*)|*.*",
                DefaultExt = ".txt",
                FileName = SmaartV9SafeExportFileHelper.BuildDefaultFileName(),
                AddExtension = true,
                OverwritePrompt = true
            };
            if (dlg.ShowDialog() != true)
                return;

            // The chosen name may be adjusted here; from this point savedPath, not dlg.FileName,
            // is used for writing, validation, logging and error reports.
            var pathResult = SmaartV9SafeExportFileHelper.EnsureTxtPath(dlg.FileName);
            var savedPath = pathResult.Path;
            var result = _lastSweepMeasurementResult;
            var metadata = BuildSweepTraceExportMetadata(result);
            try
            {
                var fullPayload = SweepTraceExportService.BuildSmaartCompatiblePayload(result, false);
                // The band comes from metadata. At 44.1 kHz, Nyquist is 22050, so the upper limit
                // is 20000; at 32 kHz it is 16000. The literals apply only when a metadata value
                // is null.
                var minHz = metadata.ValidFrequencyMinHz ?? 20.0;
                var maxHz = metadata.ValidFrequencyMaxHz ?? 20000.0;
                var compactPayload = SweepTraceExportService.BuildSmaartV9SafeCompactPayload(
                    fullPayload,
                    result.SampleRate,
                    new SweepTraceExportService.SmaartV9SafeOptions(minHz, maxHz, 48, 1200));
                var text = SweepTraceExportService.BuildSmaartV9SafeAscii(
                    compactPayload,
                    SmaartV9SafeExportFileHelper.SmaartTxtHeaderStyle.Modern,
                    null);
                // Written as UTF-8 without a byte-order mark.
                await File.WriteAllTextAsync(savedPath, text, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)).ConfigureAwait(true);
                // Validation reads the saved file back, and its outcome is logged. A validation
                // result does not stop the success messages that follow.
                var validation = SmaartV9SafeExportFileHelper.ValidateSavedFile(savedPath);
                SmaartV9SafeExportFileHelper.LogExportOutcome(savedPath, validation);
                DiagnosticLog.SampleRate($"export measurementSampleRate={result.SampleRate:0}");
                // Warns when the rate is more than 1 Hz away from 48000, for example 44100, but
                // the export still completes; 48000.4 would not warn.
                if (Math.Abs(result.SampleRate - 48000.0) > 1.0)
                {
                    PushToast(Loc.T("Export_SmaartV9Safe_Non48Warning"));
                    DiagnosticLog.SampleRate(
                        $"export warning=non_preferred_rate actual={result.SampleRate:0} preferred=48000");
                }
                // Guards against an empty compact payload, logging 0.0 for both ends instead of
                // indexing.
                var firstHz = compactPayload.FrequencyHz.Length > 0 ? compactPayload.FrequencyHz[0] : 0.0;
                var lastHz = compactPayload.FrequencyHz.Length > 0 ? compactPayload.FrequencyHz[^1] : 0.0;
                DiagnosticLog.TraceExport(
                    $"smaart_v9_safe_export path={savedPath} points={compactPayload.FrequencyHz.Length} " +
                    $"freqMin={firstHz:F1} freqMax={lastHz:F1} hasPhase={compactPayload.HasPhase} hasCoherence={compactPayload.HasCoherence} " +
                    $"sourcePoints={fullPayload.FrequencyHz.Length}");
                var fileName = Path.GetFileName(savedPath);
                StatusMessage = Loc.T("Export_SmaartV9Safe_SuccessTitle");
                PushToast(Loc.T("Export_SmaartV9Safe_SuccessTitle"));
                // An extra toast is shown only when the path helper reports that it changed the
                // name.
                if (pathResult.ChangedFromTitanaeq)
                    PushToast(Loc.T("Export_SmaartV9Safe_TitanaeqRenamed"));
                // The success dialog is modal, so this method returns only after the user closes
                // it.
                ShowSmaartExportSuccessDialog(fileName, savedPath);
            }
            catch (Exception ex)
            {
                // Covers failures in payload building, writing and validation, reported against
                // the adjusted path.
                EmitCannotWriteExportFile(savedPath, "smaart_v9_safe_export", ex, metadata);
            }
        }

        /// <summary>
        /// The owner is the application's main window when an Application exists; otherwise the
        /// dialog has no owner.
        /// </summary>
        private void ShowSmaartExportSuccessDialog(string fileName, string fullPath)
        {
            var dialog = new Views.SmaartExportSuccessDialog(
                Loc.T("Export_SmaartV9Safe_DialogTitle"),
                Loc.T("Export_SmaartV9Safe_SuccessTitle"),
                Loc.T("Export_SmaartV9Safe_SuccessFileLabel"),
                Loc.T("Export_SmaartV9Safe_SuccessPathLabel"),
                fileName,
                fullPath,
                Loc.T("Export_SmaartV9Safe_HiddenExtensionNote"),
                Loc.T("Export_SmaartV9Safe_OpenFolder"),
                Loc.T("Export_SmaartV9Safe_CopyPath"),
                Loc.T("Export_SmaartV9Safe_Ok"),
                Loc.T("Export_SmaartV9Safe_CopiedPath"))
            {
                Owner = System.Windows.Application.Current?.MainWindow
            };
            dialog.ShowDialog();
        }

        /// <summary>
        /// Shared export path: it guards on a valid sweep, asks for a save path, builds and renders
        /// the payload, writes it, logs and notifies. buildContent decides the file format; logKind
        /// labels logs and errors and also picks the payload builder.
        /// </summary>
        private async Task ExportSweepTraceAsync(
            string filter,
            string defaultExt,
            string fileSuffix,
            Func<SweepTraceExportService.ExportPayload, TraceExportMetadata, string> buildContent,
            string logKind,
            bool warnIfDenseForSmaart = false)
        {
            // Both a stored result and LastSweepValid are required, so a stale result from an
            // invalid sweep is not exported.
            if (_lastSweepMeasurementResult == null || !LastSweepValid)
            {
                NotifyNoValidSweepForExport();
                return;
            }

            var dlg = new SaveFileDialog
            {
                Filter = filter,
                DefaultExt = defaultExt,
                FileName = ExportCoordinator.SafeExportFileStem(SessionName) + fileSuffix,
                AddExtension = true
            };
            if (dlg.ShowDialog() != true)
                return;

            // The result is captured once, so metadata and payload come from the same measurement.
            var result = _lastSweepMeasurementResult;
            var metadata = BuildSweepTraceExportMetadata(result);
            try
            {
                // A case-insensitive "smaart" in logKind selects the Smaart-compatible payload;
                // any other kind gets the generic one.
                var payload = (logKind.Contains("smaart", StringComparison.OrdinalIgnoreCase)
                    ? SweepTraceExportService.BuildSmaartCompatiblePayload(result, false)
                    : SweepTraceExportService.BuildPayload(result, false));
                // Above 50000 points, and only when the caller asked, a warning is emitted; the
                // export still proceeds.
                if (warnIfDenseForSmaart && payload.FrequencyHz.Length > 50000)
                    EmitExportFileTooDenseForSmaartV9(payload.FrequencyHz.Length, logKind);
                var text = buildContent(payload, metadata);
                await File.WriteAllTextAsync(dlg.FileName, text, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)).ConfigureAwait(true);
                // Empty payloads log 0.0 for the frequency range instead of indexing into an empty
                // array.
                var firstHz = payload.FrequencyHz.Length > 0 ? payload.FrequencyHz[0] : 0.0;
                var lastHz = payload.FrequencyHz.Length > 0 ? payload.FrequencyHz[^1] : 0.0;
                DiagnosticLog.TraceExport(
                    $"{logKind} path={dlg.FileName} points={payload.FrequencyHz.Length} " +
                    $"freqMin={firstHz:F1} freqMax={lastHz:F1} hasPhase={payload.HasPhase} hasCoherence={payload.HasCoherence}");
                StatusMessage = "Exported: " + Path.GetFileName(dlg.FileName);
                PushToast($"Sweep trace exported ({payload.FrequencyHz.Length} pts). " +
                          "File export dùng magnitude TF raw và phase raw wrapped degree. Phase chưa bù delay hiển thị.");
            }
            catch (Exception ex)
            {
                // Build and write failures are both reported with the chosen path, the log kind
                // and the metadata built before the try.
                EmitCannotWriteExportFile(dlg.FileName, logKind, ex, metadata);
            }
        }

        /// <summary>
        /// Fills export metadata from the result and current view-model state. The analysis mode
        /// prefers the last smart-measure resolution and otherwise maps the armed profile. Polarity
        /// is "Unknown" unless a known report exists.
        /// </summary>
        private TraceExportMetadata BuildSweepTraceExportMetadata(SweepMeasurementResult result)
        {
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            var analysisMode = _lastSmartMeasureResolution?.FinalAnalysisMode.ToString()
                               ?? SmartMeasureResolution.MapProfileToAnalysisMode(_armedMeasureSelectedProfile).ToString();
            var polarity = _lastMeasuredPolarityReport is { IsKnown: true } polReport
                ? TraceExportMetadata.FormatPolarity(polReport.Kind)
                : "Unknown";

            // A sample rate of zero or below is treated as a Nyquist of 20000, so the valid
            // maximum is never above 20000 Hz.
            var nyquist = result.SampleRate > 0 ? result.SampleRate / 2.0 : 20000.0;
            var validMax = Math.Min(20000.0, nyquist);

            // The filtered-DUT fields are null, not false, when no filtered DUT was detected. The
            // passband is formatted invariantly with no decimals, for example "80-12000".
            var meta = new TraceExportMetadata
            {
                MeasurementMode = $"Sweep Transfer Function ({SelectedSignalType})",
                SampleRateHz = result.SampleRate,
                FftSize = result.DeconvolutionFftSize,
                DelayMs = result.TotalMeasuredDelayMs,
                Smoothing = SelectedSweepDisplaySmoothing,
                SmartMeasureFinalMode = analysisMode,
                Polarity = polarity,
                ValidFrequencyMinHz = 20.0,
                ValidFrequencyMaxHz = validMax,
                DateUtc = DateTime.UtcNow,
                AppVersion = version?.ToString() ?? "unknown",
                FilteredDutDetected = result.FilteredDutDetected ? true : null,
                TrustedPassbandHz = result.FilteredDutDetected
                    ? FormattableString.Invariant(
                        $"{result.MagnitudeReferenceBandLowHz:0}-{result.MagnitudeReferenceBandHighHz:0}")
                    : null,
                MeasurementTrust = result.FilteredDutDetected
                    ? FilteredDutTrustPolicy.FormatExportTrustLabel(result.FilteredDutTrust)
                    : null
            };
            return meta;
        }

        /// <summary>
        /// These visibility flags have no notifications of their own;
        /// NotifySweepTrebleWarningDisplayChanged raises them together with their text.
        /// </summary>
        public bool ShowSweepTrebleWarningBanner => !string.IsNullOrWhiteSpace(SweepTrebleWarningBanner);

        public bool ShowSweepChartSmoothingStatusLine => !string.IsNullOrWhiteSpace(SweepChartSmoothingStatusLine);

        public bool ShowSweepChartSmoothingCompareHint => !string.IsNullOrWhiteSpace(SweepChartSmoothingCompareHint);

        /// <summary>
        /// The high-frequency reliability check runs only when warnings apply, because &amp;&amp;
        /// short-circuits. A missing result passes NaN for correlation and coherence.
        /// </summary>
        internal void RefreshSweepTrebleWarningDisplay()
        {
            var applicable = ShouldShowSweepTrebleWarnings();
            var hfReliabilityTrebleWarning = applicable && EvaluateHighFrequencyReliability().Suspected;
            var result = _lastSweepMeasurementResult;
            var display = SweepTrebleWarningDisplayHelper.Build(new SweepTrebleWarningDisplayHelper.Input(
                ShowForSweepResult: applicable,
                AlignmentCorrelation: result?.AlignmentCorrelation ?? double.NaN,
                MeasureSweepQuality: _lastMeasureSweepQuality,
                HfMagnitudeCoherenceMean: result?.HfMagnitudeCoherenceMean ?? double.NaN,
                HfReliabilitySuspected: hfReliabilityTrebleWarning,
                SweepDisplaySmoothing: SelectedSweepDisplaySmoothing));

            // The three texts are assigned before the filtered-DUT refresh and the notifications,
            // so bindings read the new values.
            SweepTrebleWarningBanner = display.TrebleWarningBanner;
            SweepChartSmoothingStatusLine = display.ChartSmoothingStatusLine;
            SweepChartSmoothingCompareHint = display.SmoothingCompareHintLine;
            RefreshFilteredDutWarningDisplay();
            NotifySweepTrebleWarningDisplayChanged();
        }

        /// <summary>
        /// Resets all texts to empty, which hides the matching Show flags, and clears the
        /// filtered-DUT warning too.
        /// </summary>
        private void ClearSweepTrebleWarningDisplay()
        {
            SweepTrebleWarningBanner = string.Empty;
            SweepChartSmoothingStatusLine = string.Empty;
            SweepChartSmoothingCompareHint = string.Empty;
            ClearFilteredDutWarningDisplay();
            NotifySweepTrebleWarningDisplayChanged();
        }

        /// <summary>
        /// All four must hold: a valid sweep, no measurement running, series sourced from a sweep,
        /// and not triple-sweep mode.
        /// </summary>
        private bool ShouldShowSweepTrebleWarnings()
            => LastSweepValid
               && !IsMeasuring
               && _measuredSeriesSource == MeasuredSeriesSourceKind.SweepMeasured
               && !IsGalbevelTripleSweepMode;

        /// <summary>
        /// Raises each text and its derived Show flag in pairs, so visibility stays in step with
        /// the text.
        /// </summary>
        private void NotifySweepTrebleWarningDisplayChanged()
        {
            OnPropertyChanged(nameof(SweepTrebleWarningBanner));
            OnPropertyChanged(nameof(ShowSweepTrebleWarningBanner));
            OnPropertyChanged(nameof(SweepChartSmoothingStatusLine));
            OnPropertyChanged(nameof(ShowSweepChartSmoothingStatusLine));
            OnPropertyChanged(nameof(SweepChartSmoothingCompareHint));
            OnPropertyChanged(nameof(ShowSweepChartSmoothingCompareHint));
        }

        /// <summary>
        /// Hidden without a valid sweep, even if diagnostic text remains.
        /// </summary>
        public bool ShowTfPhaseDisplayDiagnosticLine =>
            LastSweepValid && !string.IsNullOrWhiteSpace(TfPhaseDisplayDiagnosticLine);

        /// <summary>
        /// The requested mode is kept only when an operator delay is inserted, or when delay
        /// compensation applies and yields a finite delay for the last result. Otherwise any choice
        /// falls back to Raw.
        /// </summary>
        internal TfPhaseDisplayMode ResolveTfPhaseDisplayMode()
        {
            var requested = TransferFunctionPhaseDisplayBuilder.ParseDisplayMode(SelectedTfPhaseDisplayMode);
            if (IsOperatorDelayInsertedForTfDisplay())
                return requested;
            if (ShouldApplyDelayCompensationToPhaseChart()
                && _lastSweepMeasurementResult is { } result
                && double.IsFinite(ResolvePhaseDisplayDelayMs(result, includePreview: false)))
            {
                return requested;
            }

            return TfPhaseDisplayMode.Raw;
        }

        /// <summary>
        /// Counts as inserted only when trust is not None and the locked delay is finite; a NaN
        /// lock does not count.
        /// </summary>
        internal bool IsOperatorDelayInsertedForTfDisplay() =>
            _operatorMeasuredDelayLockTrust != MeasuredDelayLockTrust.None
            && double.IsFinite(_operatorLockedDelayMs);

        /// <summary>
        /// Prefers the operator's locked delay over the computed phase-display delay, which
        /// excludes the preview.
        /// </summary>
        internal double ResolveOperatorCurrentDelaySettingMs(SweepMeasurementResult result)
        {
            if (IsOperatorDelayInsertedForTfDisplay())
                return _operatorLockedDelayMs;

            return ResolvePhaseDisplayDelayMs(result, includePreview: false);
        }

        /// <summary>
        /// Acts only in operator mode with an inserted delay. It forces Zero-Ref and raises
        /// smoothing from "Off" to "1/6 oct", leaving other smoothing choices as they are.
        /// </summary>
        internal void ApplyOperatorTfPhaseDisplayDefaults()
        {
            if (!IsOperatorMode || !IsOperatorDelayInsertedForTfDisplay())
                return;
            SelectedTfPhaseDisplayMode = "Zero-Ref";
            if (string.Equals(SelectedSweepDisplaySmoothing, "Off", StringComparison.Ordinal))
                SelectedSweepDisplaySmoothing = "1/6 oct";
        }

        internal void ClearTfFineResidualOverlay() => _tfFineResidualOverlayDegrees = null;

        /// <summary>
        /// The overlay shows only when fine phase is active, enabled and not weak, and the residual
        /// array is non-empty.
        /// </summary>
        internal bool ShouldShowTfFineResidualOverlay()
            => IsFinePhaseActive
               && _finePhaseViewState.IsFineEnabled
               && !_finePhaseViewState.IsFineWeak
               && _tfFineResidualOverlayDegrees is { Length: > 0 };

        /// <summary>
        /// Uses the same three fine-phase conditions as ShouldShowTfFineResidualOverlay and drops
        /// the residual when any fails.
        /// </summary>
        internal void RefreshTfFineResidualOverlay()
        {
            if (!IsFinePhaseActive || !_finePhaseViewState.IsFineEnabled || _finePhaseViewState.IsFineWeak)
            {
                _tfFineResidualOverlayDegrees = null;
                return;
            }

            _tfFineResidualOverlayDegrees =
                FinePhaseChartDisplayHelper.ResolveResidualOverlayDegrees(_finePhaseViewState);
        }

        /// <summary>
        /// A loaded offline session turns every live capability below to false.
        /// </summary>
        public bool IsOfflineMeasurementSession => _offlineMeasurementSession is not null;

        public bool IsLiveMeasurementAvailable => !IsOfflineMeasurementSession;

        public bool CanStartNoiseTf => IsLiveMeasurementAvailable && !IsOfflineMeasurementSession;

        public bool CanStartSweep => IsLiveMeasurementAvailable;

        public bool CanStartLiveRta => IsLiveMeasurementAvailable;

        public bool CanUseGenerator => IsLiveMeasurementAvailable;

        public bool IsOpeningGalbevelMeasurementFile
        {
            get => _isOpeningGalbevelMeasurementFile;
            // Also raises ShowGalbevelMeasurementOpeningOverlay, which is derived from this value and
            // has no setter of its own.
            private set
            {
                if (_isOpeningGalbevelMeasurementFile == value)
                    return;
                _isOpeningGalbevelMeasurementFile = value;
                OnPropertyChanged(nameof(IsOpeningGalbevelMeasurementFile));
                OnPropertyChanged(nameof(ShowGalbevelMeasurementOpeningOverlay));
            }
        }

        public bool ShowGalbevelMeasurementOpeningOverlay => IsOpeningGalbevelMeasurementFile;

        /// <summary>
        /// Path.GetFileName returns null for a null path, so a missing file path yields an empty
        /// string.
        /// </summary>
        public string OfflineSessionSourceFileName =>
            Path.GetFileName(_offlineMeasurementFilePath) ?? string.Empty;

        public string OfflineSessionProjectName => _offlineMeasurementSession?.Project.ProjectName ?? string.Empty;

        public string OfflineSessionCustomerName => _offlineMeasurementSession?.Project.CustomerName ?? string.Empty;

        public string OfflineSessionSpeakerModel => _offlineMeasurementSession?.Project.SpeakerModel ?? string.Empty;

        public string OfflineSessionOperator => _offlineMeasurementSession?.Project.OperatorName ?? string.Empty;

        /// <summary>
        /// Reports 0 outside an offline session, even if MeasurementSnapshots holds items.
        /// </summary>
        public int OfflineSessionSnapshotCount => IsOfflineMeasurementSession ? MeasurementSnapshots.Count : 0;
    }
}
