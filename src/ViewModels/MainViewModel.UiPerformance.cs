/*
 * Builds transfer-function export snapshots from the last rendered Noise TF frame or the last
 * valid sweep result, lets the user pick an export type, and writes a compact ASCII file through a
 * save dialog, a replaceable cancellation source and a success dialog. It also gates chart
 * rendering with interlocked busy flags and a session counter, and records each request, skip and
 * completion in UiPerformanceCounters. Timer intervals and wizard panel visibility are derived
 * from the shared UiPerformance settings. Settings load and the mode commands both pass through
 * ApplyUiPerformanceOptions, which writes UiPerformance first and then refreshes the timers,
 * visibility, panel flags and the window's visual tree. The rest raises alert flags, reports
 * user-facing errors and runs an info-only two-speaker align command.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using OxyPlot;
using OxyPlot.Series;
using MineLix.Models;
using MineLix.Services;
using MineLix.Services.Analysis;
using MineLix.Services.Audio;
using MineLix.Services.Diagnostics;
using MineLix.Services.Export;
using MineLix.Services.Ui;
using MineLix.Views;
using MineLix.Views.SafeShell;

namespace MineLix.ViewModels
{
    public partial class MainViewModel
    {
        /// <summary>
        /// Reads the last rendered frame and the current session id, then passes them to the
        /// provider with the trace name, sample rate, FFT size and smoothing label; the provider's
        /// result and error become this method's outputs.
        /// </summary>
        internal bool TryBuildNoiseTfTransferFunctionExportSnapshot(
            out TransferFunctionExportSnapshot? snapshot,
            out string? errorMessage)
        {
            snapshot = null;
            errorMessage = null;
            // The field is read once into a local so the null check and the provider call see the
            // same frame.
            var frame = _noiseTfLastRenderedDisplayFrame;
            if (frame == null)
            {
                errorMessage = "Chưa có kết quả Noise TF để xuất.";
                return false;
            }

            // A Volatile read, so the latest written session id is used rather than a cached
            // value.
            long sessionId = Volatile.Read(ref _noiseTfSessionId);
            string traceName = SmaartTransferFunctionExportFileHelper.ResolveTraceName(
                SessionName, TransferFunctionSourceKind.NoiseTf);
            int sampleRate = ResolveTfExportSampleRate();
            // When no FFT size was stored, it is estimated as twice the bin count; for example,
            // 2048 frequency bins give 4096.
            int fftSize = _noiseTfLastFftSize > 0 ? _noiseTfLastFftSize : frame.FrequenciesHz.Length * 2;
            return NoiseTfTransferFunctionExportSnapshotProvider.TryCreate(
                frame,
                sessionId,
                traceName,
                sampleRate,
                fftSize,
                ResolveTfExportSmoothingLabel(),
                out snapshot,
                out errorMessage);
        }

        /// <summary>
        /// Builds the generic Noise TF snapshot first, then assigns its values field by field to
        /// the export-specific type, with CapturedUtc becoming ExportedUtc; an error from the first
        /// step is passed through unchanged.
        /// </summary>
        internal bool TryBuildNoiseTfSmaartExportSnapshot(
            out SmaartTransferFunctionExportSnapshot? snapshot,
            out string? errorMessage)
        {
            snapshot = null;
            // The null check also covers a provider that reports success without producing a
            // snapshot.
            if (!TryBuildNoiseTfTransferFunctionExportSnapshot(out var source, out errorMessage) || source == null)
                return false;

            snapshot = new SmaartTransferFunctionExportSnapshot
            {
                TraceName = source.TraceName,
                ExportedUtc = source.CapturedUtc,
                SampleRateHz = source.SampleRateHz,
                FftSize = source.FftSize,
                SmoothingLabel = source.SmoothingLabel,
                EffectiveDelayMs = source.EffectiveDelayMs,
                IsPolarityInverted = source.IsPolarityInverted,
                FrequenciesHz = source.FrequenciesHz,
                MagnitudesDb = source.MagnitudesDb,
                PhasesDegrees = source.PhasesDegrees,
                CoherenceValues = source.CoherenceValues,
                SourceKind = source.SourceKind,
                DataSourceDescription = source.DataSourceDescription,
                SessionId = source.SessionId,
                HasTrueCoherence = source.HasTrueCoherence,
                IsFrozen = source.IsFrozen
            };
            return true;
        }

        /// <summary>
        /// Refuses unless a sweep result is stored and LastSweepValid is true; the provider also
        /// receives the stored phase arrays and the last sweep quality, with null as the fourth
        /// argument.
        /// </summary>
        internal bool TryBuildSweepTransferFunctionExportSnapshot(
            string dataSourceDescription,
            out TransferFunctionExportSnapshot? snapshot,
            out string? errorMessage)
        {
            snapshot = null;
            errorMessage = null;
            if (_lastSweepMeasurementResult == null || !LastSweepValid)
            {
                errorMessage = "Chưa có kết quả Sweep TF để xuất.";
                return false;
            }

            string traceName = SmaartTransferFunctionExportFileHelper.ResolveTraceName(
                SessionName, TransferFunctionSourceKind.Sweep);
            return SweepTransferFunctionExportSnapshotProvider.TryCreate(
                _lastSweepMeasurementResult,
                traceName,
                dataSourceDescription,
                null,
                ResolveTfExportSmoothingLabel(),
                _lastSweepPhaseFreq,
                _lastSweepPhaseDegrees,
                out snapshot,
                out errorMessage,
                _lastMeasureSweepQuality);
        }

        /// <summary>
        /// Prefers the live device rate and falls back to the rate captured at measurement time
        /// when the live value is zero or negative.
        /// </summary>
        private int ResolveTfExportSampleRate() =>
            ActualSampleRate > 0 ? ActualSampleRate : _measureCaptureSampleRate;

        /// <summary>
        /// The label is the currently selected RTA display resolution, so an export reports the
        /// resolution chosen when the export runs, not when the data was captured.
        /// </summary>
        private string ResolveTfExportSmoothingLabel() =>
            RtaDisplayResolutionHelper.ToDisplayLabel(SelectedRtaDisplayResolution);

        /// <summary>
        /// Shows a modal chooser owned by the main window. The internal format ignores the snapshot
        /// and goes to ExportGalbevelMeasurementFileAsync; every other accepted choice goes to the
        /// ASCII export with this snapshot.
        /// </summary>
        private async Task ShowTransferFunctionExportChooserAsync(TransferFunctionExportSnapshot source)
        {
            var dialog = new MeasurementExportTypeDialog(source)
            {
                Owner = Application.Current?.MainWindow
            };
            // A closed dialog or a Cancel choice exports nothing.
            if (dialog.ShowDialog() != true || dialog.Choice == MeasurementExportTypeDialog.ExportChoice.Cancel)
                return;

            if (dialog.Choice == MeasurementExportTypeDialog.ExportChoice.GalbevelInternal)
            {
                // ConfigureAwait(true) keeps the continuation on the UI thread, which the later
                // dialogs and property writes need.
                await ExportGalbevelMeasurementFileAsync().ConfigureAwait(true);
                return;
            }

            await ExportTransferFunctionForSmaartAsync(source).ConfigureAwait(true);
        }

        /// <summary>
        /// Resolves whichever transfer-function source is current. When none exists, the error goes
        /// to status, toast and the export log, and no dialog opens.
        /// </summary>
        private async Task ShowNoiseTfExportChooserAsync()
        {
            if (!TryResolveCurrentTransferFunctionExportSource(out var source, out var error) || source == null)
            {
                StatusMessage = error ?? "Chưa có dữ liệu Transfer Function để xuất.";
                PushToast(StatusMessage);
                DiagnosticLog.Export("[TF] export chooser blocked detail=" + (error ?? "none"));
                return;
            }

            await ShowTransferFunctionExportChooserAsync(source).ConfigureAwait(true);
        }

        [RelayCommand]
        private void CancelNoiseTfSmaartExport()
        {
            // Only signals the token of the latest export, which was passed to the exporter; the
            // export's finally block is what clears the in-progress flag.
            _noiseTfSmaartExportCts?.Cancel();
        }

        /// <summary>
        /// Validates the snapshot, asks for a path, runs the exporter in Compact resolution under a
        /// fresh cancellation source, then reports rows, size and reduction through status, toast,
        /// log and a success dialog.
        /// </summary>
        private async Task ExportTransferFunctionForSmaartAsync(TransferFunctionExportSnapshot snapshot)
        {
            if (!snapshot.TryValidate(out var validationError))
            {
                StatusMessage = validationError ?? "Snapshot Transfer Function không hợp lệ.";
                PushToast(StatusMessage);
                return;
            }

            var saveDialog = new SaveFileDialog
            {
                Filter = "Smaart Transfer Function ASCII (*.txt)|*.txt|Tab-Separated Values (*.tsv)|*.tsv|Tất cả (*.*)|*.*",
                DefaultExt = ".txt",
                FileName = SmaartTransferFunctionExportFileHelper.BuildDefaultFileName(snapshot),
                InitialDirectory = SmaartTransferFunctionExportFileHelper.DefaultExportDirectory,
                AddExtension = true,
                OverwritePrompt = true
            };
            // Cancelling the save dialog ends the export before any cancellation source or busy
            // flag is touched.
            if (saveDialog.ShowDialog() != true)
                return;

            string outputPath = saveDialog.FileName;
            if (string.Equals(Path.GetExtension(outputPath), ".tsv", StringComparison.OrdinalIgnoreCase) &&
                !outputPath.EndsWith(".tsv", StringComparison.OrdinalIgnoreCase))
                outputPath += ".tsv";

            // Any earlier export's source is cancelled and disposed before the new one is stored,
            // so the cancel command targets the latest export.
            _noiseTfSmaartExportCts?.Cancel();
            _noiseTfSmaartExportCts?.Dispose();
            _noiseTfSmaartExportCts = new CancellationTokenSource();
            var token = _noiseTfSmaartExportCts.Token;

            // The busy flag is cleared in finally, so an exception from the exporter does not
            // leave the UI stuck in progress; the exception itself still propagates.
            IsNoiseTfSmaartExportInProgress = true;
            StatusMessage = "Đang xuất dữ liệu cho Smaart…";
            SmaartExportResult result;
            try
            {
                result = await SmaartAsciiTransferFunctionExporter
                    .ExportAsync(snapshot, outputPath, token, SmaartExportResolution.Compact)
                    .ConfigureAwait(true);
            }
            finally
            {
                IsNoiseTfSmaartExportInProgress = false;
            }

            // A failed result shows its own message or a generic one, and the success dialog is
            // skipped.
            if (!result.Success)
            {
                StatusMessage = result.ErrorMessage ?? "Xuất Smaart thất bại.";
                PushToast(StatusMessage);
                return;
            }

            // Prefers the path reported by the exporter over the chosen path. Size uses 1024 bytes
            // per KB; for example, 51200 bytes shows as 50.0 KB.
            string fileName = Path.GetFileName(result.OutputPath ?? outputPath);
            double sizeKb = result.CompactFileBytes / 1024d;
            // Compact results show point count, size and reduction percent; any other resolution
            // shows only the written row count.
            string toast = result.Resolution == SmaartExportResolution.Compact
                ? $"Đã xuất Smaart Compact\n{result.ExportedRowCount} điểm · {sizeKb:0.0} KB\nGiảm {result.ReductionPercent:0.0}% so với dữ liệu FFT đầy đủ"
                : $"Số điểm: {result.RowsWritten}";
            StatusMessage = "Đã xuất Smaart Compact (" + snapshot.SourceMetadataLabel + "): " + fileName;
            PushToast(toast);
            DiagnosticLog.TraceExport(
                $"tf_smaart_export_ui source={snapshot.SourceKind} path={result.OutputPath} " +
                $"written={result.RowsWritten} src={result.SourceRowCount} bytes={result.CompactFileBytes} " +
                $"reduction={result.ReductionPercent:0.0}%");
            // The success dialog is modal, so this method returns only after the user closes it.
            ShowNoiseTfSmaartExportSuccessDialog(
                fileName,
                result.OutputPath ?? outputPath,
                result.RowsWritten,
                result.RowsSkipped,
                result);
        }

        /// <summary>
        /// Exports the Noise TF result directly, without the type chooser; a missing frame is
        /// reported the same way as in the chooser path.
        /// </summary>
        private async Task ExportNoiseTfForSmaartAsync()
        {
            if (!TryBuildNoiseTfTransferFunctionExportSnapshot(out var snapshot, out var error) || snapshot == null)
            {
                StatusMessage = error ?? "Chưa có kết quả Noise TF để xuất.";
                PushToast(StatusMessage);
                return;
            }

            await ExportTransferFunctionForSmaartAsync(snapshot).ConfigureAwait(true);
        }

        private void ShowNoiseTfSmaartExportSuccessDialog(
            string fileName,
            string fullPath,
            int rowsWritten,
            int rowsSkipped,
            SmaartExportResult? result = null)
        {
            // Size text appears only when the byte count is positive.
            string sizeText = result != null && result.CompactFileBytes > 0L
                ? $"\nKích thước: {result.CompactFileBytes / 1024d:0.0} KB (giảm {result.ReductionPercent:0.0}% so với FFT đầy đủ)."
                : string.Empty;
            // Source text appears only when the source had more bins than were exported; for
            // example, 8192 bins written as 600 points.
            string sourceText = result != null && result.SourceRowCount > 0 && result.SourceRowCount > result.ExportedRowCount
                ? $" Nguồn {result.SourceRowCount} bin → {rowsWritten} điểm Compact."
                : string.Empty;

            // Captions and button labels are passed as plain strings; the detail line ends with
            // the import steps for the target application.
            new SmaartExportSuccessDialog(
                "Xuất Smaart Compact",
                "Đã xuất Smaart Compact:\n" + fileName,
                "File:",
                "Đường dẫn:",
                fileName,
                fullPath,
                $"Số điểm: {rowsWritten}.{sourceText}{sizeText}\n\nTrong Smaart chọn:\nFile → Import → Import as ASCII",
                "Mở thư mục",
                "Sao chép đường dẫn",
                "Đóng",
                "Đã sao chép đường dẫn")
            {
                Owner = Application.Current?.MainWindow
            }.ShowDialog();
        }

        /// <summary>
        /// Snapshot and reset act on UiPerformanceCounters, not on this instance's fields.
        /// </summary>
        public UiPerformanceSnapshot CaptureUiPerformanceSnapshot() => UiPerformanceCounters.CaptureSnapshot();

        internal static void ResetUiPerformanceCounters() => UiPerformanceCounters.Reset();

        internal UiRenderWakeCoalescer RtaUiWakeCoalescer => _rtaUiWake;

        /// <summary>
        /// The live RTA chart paints only when the caller asks for a snapshot paint and the
        /// measured chart is due for an update.
        /// </summary>
        internal bool ShouldPaintLiveRtaMeasuredChart(bool paintChartSnap) =>
            paintChartSnap && ShouldUpdateRtaMeasuredChart();

        /// <summary>
        /// The phase and magnitude charts paint only while their analysis rows are visible.
        /// </summary>
        internal bool ShouldPaintLivePhaseChart() => IsAnalysisPhaseChartRowVisible;

        internal bool ShouldPaintNoiseTfMagnitudeChart() => IsAnalysisMagnitudeChartRowVisible;

        /// <summary>
        /// Incrementing the session marks every render begun before it as stale; EndLiveRtaRender
        /// compares against this value.
        /// </summary>
        internal long BumpLiveRtaRenderSession() => Interlocked.Increment(ref _liveRtaRenderSession);

        internal long LiveRtaRenderSession => Volatile.Read(ref _liveRtaRenderSession);

        /// <summary>
        /// The busy flag moves from 0 to 1 for one caller at a time; any other caller gets false
        /// and the skip is counted. A caller that gets true must call EndLiveRtaRender or
        /// AbortLiveRtaRenderWithoutComplete, or the flag stays set and every later render is
        /// skipped.
        /// </summary>
        internal bool TryBeginLiveRtaRender(out long renderStartTicks, out long renderSession)
        {
            // Start ticks and session are captured before the busy check, so both outputs are set
            // even when the method returns false.
            renderStartTicks = Stopwatch.GetTimestamp();
            renderSession = Volatile.Read(ref _liveRtaRenderSession);
            UiPerformanceCounters.RecordLiveRtaRenderRequested();
            // The pending count is set to 1 and folded into the recorded maximum, then reset to 0
            // on a busy skip.
            UiPerformanceCounters.SetPendingRender(1);
            UiPerformanceCounters.BumpPendingRenderMax();
            if (Interlocked.CompareExchange(ref _liveRtaRenderBusy, 1, 0) != 0)
            {
                UiPerformanceCounters.RecordLiveRtaRenderSkippedBusy();
                UiPerformanceCounters.SetPendingRender(0);
                return false;
            }

            return true;
        }

        internal void EndLiveRtaRender(long renderStartTicks, long renderSession)
        {
            try
            {
                // A render whose session changed while it ran is still counted as completed, and
                // is also counted as stale.
                if (renderSession != Volatile.Read(ref _liveRtaRenderSession))
                    UiPerformanceCounters.RecordStaleSessionRenderSkipped();
                UiPerformanceCounters.RecordLiveRtaRenderCompleted(Stopwatch.GetTimestamp() - renderStartTicks);
            }
            finally
            {
                // The flag is exchanged back from 1 to 0 in finally, so it is released even if
                // recording throws.
                Interlocked.CompareExchange(ref _liveRtaRenderBusy, 0, 1);
            }
        }

        /// <summary>
        /// Releases the busy flag and clears the pending count without recording a completion or a
        /// duration.
        /// </summary>
        internal void AbortLiveRtaRenderWithoutComplete(long renderSession)
        {
            if (renderSession == Volatile.Read(ref _liveRtaRenderSession))
                Interlocked.CompareExchange(ref _liveRtaRenderBusy, 0, 1);
            else
                Interlocked.CompareExchange(ref _liveRtaRenderBusy, 0, 1);
            UiPerformanceCounters.SetPendingRender(0);
        }

        /// <summary>
        /// Uses the same busy-flag protocol as the live RTA render, but without a session. The
        /// caller takes its own start timestamp for EndNoiseTfChartRender, and either End or the
        /// abort must follow a true result.
        /// </summary>
        internal bool TryBeginNoiseTfChartRender()
        {
            UiPerformanceCounters.RecordNoiseTfRenderRequested();
            UiPerformanceCounters.SetPendingRender(1);
            UiPerformanceCounters.BumpPendingRenderMax();
            if (Interlocked.CompareExchange(ref _noiseTfChartRenderBusy, 1, 0) != 0)
            {
                UiPerformanceCounters.RecordNoiseTfRenderSkippedBusy();
                UiPerformanceCounters.SetPendingRender(0);
                return false;
            }

            return true;
        }

        internal void EndNoiseTfChartRender(long renderStartTicks)
        {
            try
            {
                UiPerformanceCounters.RecordNoiseTfRenderCompleted(Stopwatch.GetTimestamp() - renderStartTicks);
            }
            finally
            {
                Interlocked.CompareExchange(ref _noiseTfChartRenderBusy, 0, 1);
            }
        }

        internal void AbortNoiseTfChartRenderWithoutComplete()
        {
            Interlocked.CompareExchange(ref _noiseTfChartRenderBusy, 0, 1);
            UiPerformanceCounters.SetPendingRender(0);
        }

        /// <summary>
        /// Static pass-through that routes plot invalidation through UiPlotTelemetry together with
        /// its kind, defaulting to Generic.
        /// </summary>
        internal static void InvalidatePlotWithTelemetry(
            OxyPlot.PlotModel model,
            bool fullRedraw,
            UiPlotInvalidateKind kind = UiPlotInvalidateKind.Generic)
        {
            UiPlotTelemetry.InvalidatePlot(model, fullRedraw, kind);
        }

        internal void RecordHiddenTabRenderSkippedIf(bool condition)
        {
            if (condition)
                UiPerformanceCounters.RecordHiddenTabRenderSkipped();
        }

        /// <summary>
        /// With lazy loading off, every panel is visible. With it on, only the panel for the
        /// current step shows, except that steps 3 and 4 both show the analyze panel; the export
        /// panel is visible in every case.
        /// </summary>
        public bool IsSetupWizardPanelVisible =>
            !UiPerformance.LazyLoadPanels || CurrentWizardStep == 1;

        public bool IsMeasureWizardPanelVisible =>
            !UiPerformance.LazyLoadPanels || CurrentWizardStep == 2;

        public bool IsAnalyzeWizardPanelVisible =>
            !UiPerformance.LazyLoadPanels || CurrentWizardStep is 3 or 4;

        public bool IsSuggestEqWizardPanelVisible =>
            !UiPerformance.LazyLoadPanels || CurrentWizardStep == 4;

        public bool IsExportWizardPanelVisible => true;

        /// <summary>
        /// These getters are computed and raise no change on their own, so this must run after
        /// LazyLoadPanels or CurrentWizardStep changes.
        /// </summary>
        private void NotifyWizardPanelVisibility()
        {
            OnPropertyChanged(nameof(IsSetupWizardPanelVisible));
            OnPropertyChanged(nameof(IsMeasureWizardPanelVisible));
            OnPropertyChanged(nameof(IsAnalyzeWizardPanelVisible));
            OnPropertyChanged(nameof(IsSuggestEqWizardPanelVisible));
            OnPropertyChanged(nameof(IsExportWizardPanelVisible));
        }

        /// <summary>
        /// Caches both flags in fields so frequent checks such as ShouldUpdateSpectrogramUi read a
        /// plain bool. The cache must be refreshed whenever inspector visibility, the selected tab
        /// or the spectrogram view state changes.
        /// </summary>
        private void RefreshUiPanelActiveFlags()
        {
            _isInspectorPanelActive = IsInspectorPanelVisuallyActive;
            // The spectrogram counts as active while the inspector is visually active with tab
            // index 4 selected, or while the main window's spectrogram view is shown.
            _isSpectrogramPanelActive = (IsInspectorPanelVisuallyActive && SelectedInspectorTabIndex == 4)
                || _spectrogramViewShown;
        }

        internal bool ShouldUpdateSpectrogramUi() => _isSpectrogramPanelActive;

        /// <summary>
        /// All three throttles come from the interval values held in UiPerformance, which
        /// ApplyUiPerformanceOptions sets from the fps options.
        /// </summary>
        internal int MeterUiThrottleMs => UiPerformance.MeterIntervalMs;

        internal int ChartUiThrottleMs => UiPerformance.ChartIntervalMs;

        internal int SpectrogramUiThrottleMs => UiPerformance.SpectrogramIntervalMs;

        /// <summary>
        /// Checked in order. A requested operator live RTA while idle runs the timer. A Sweep
        /// measurement outside triple-sweep mode stops it. An idle Sweep with a valid result stops
        /// it unless ambient live RTA or the input monitor is on. Every other case runs it.
        /// </summary>
        internal bool ShouldRunRtaDispatcherTimerNow()
        {
            if (IsOperatorLiveRtaMode() && LiveRtaMonitorRequested && !IsMeasuring)
                return true;

            if (IsMeasuring && !IsGalbevelTripleSweepMode &&
                string.Equals(SelectedSignalType, "Sweep", StringComparison.OrdinalIgnoreCase))
                return false;

            if (!IsMeasuring && LastSweepValid &&
                string.Equals(SelectedSignalType, "Sweep", StringComparison.OrdinalIgnoreCase) &&
                !AmbientRtaLiveEnabled && !_inputMonitorActive)
                return false;

            return !IsMeasuring || IsGalbevelTripleSweepMode ||
                   !string.Equals(SelectedSignalType, "Sweep", StringComparison.OrdinalIgnoreCase) ||
                   _inputMonitorActive;
        }

        /// <summary>
        /// Chosen in order: live SPL fast display, then pink high refresh, then idle, then
        /// measuring. While measuring, the chart throttle is used as is.
        /// </summary>
        internal int ResolveRtaDispatcherIntervalMs()
        {
            // Live SPL fast display never refreshes faster than the chart throttle or the live
            // render interval, whichever is larger.
            if (IsLiveRtaSplFastDisplayActive())
                return Math.Max(ResolveLiveRtaRenderIntervalMs(), ChartUiThrottleMs);

            if (IsPinkRtaHighRefreshDisplayActive())
            {
                // Sweep Meas / Pink Noise measurement: cap ±33 ms for Pink Sweep chart/FFT refresh.
                if (IsPinkRtaMeasureVisualActive())
                {
                    // Clamps the chart throttle into 25 to 33 ms; for example, a 50 ms throttle
                    // gives 33 and a 16 ms throttle gives 25.
                    int pinkSweepCapMs = 33;
                    return Math.Max(25, Math.Min(ChartUiThrottleMs, pinkSweepCapMs));
                }

                return Math.Max(LiveRtaFftDispatcherIntervalMs, ChartUiThrottleMs);
            }
            if (!IsMeasuring)
                return Math.Max(ChartUiThrottleMs, 67); // ~15 FPS idle
            return ChartUiThrottleMs;
        }

        /// <summary>
        /// Null settings fall back to the Standard preset. The mode name is parsed
        /// case-insensitively, and an unknown name becomes Standard. persist is false so loading
        /// never writes the settings back.
        /// </summary>
        private void InitializeUiPerformanceFromSettings(UserAppSettings settings)
        {
            if (settings == null)
            {
                ApplyUiPerformanceOptions(UiPerformanceOptions.CreateStandard(), persist: false);
                return;
            }

            var mode = Enum.TryParse<UiPerformanceMode>(settings.UiPerformanceModeName, true, out var parsed)
                ? parsed
                : UiPerformanceMode.Standard;
            var opts = UiPerformanceOptions.FromMode(mode);

            // Only schema version 3 or later carries the individual UI fields; older settings keep
            // the mode preset as is.
            if (settings.SchemaVersion >= 3)
            {
                opts.EnableAnimations = settings.UiEnableAnimations;
                opts.EnableShadows = settings.UiEnableShadows;
                // An fps value outside 1 to 60 is ignored and the preset value stays.
                if (settings.UiChartFps is > 0 and <= 60)
                    opts.ChartFps = settings.UiChartFps;
                if (settings.UiMeterFps is > 0 and <= 60)
                    opts.MeterFps = settings.UiMeterFps;
                // Lite mode forces lazy loading on, whatever the stored flag says.
                opts.LazyLoadPanels = settings.UiLazyLoadPanels || mode == UiPerformanceMode.Lite;
                opts.ForceSoftwareRendering = settings.UiForceSoftwareRendering;
            }

            ApplyUiPerformanceOptions(opts, persist: false);
        }

        /// <summary>
        /// UiPerformance is written first because the throttles, visibility getters and panel flags
        /// called below all read it.
        /// </summary>
        private void ApplyUiPerformanceOptions(UiPerformanceOptions options, bool persist)
        {
            UiPerformance.Mode = options.Mode;
            UiPerformance.EnableAnimations = options.EnableAnimations;
            UiPerformance.EnableShadows = options.EnableShadows;
            UiPerformance.ChartFps = options.ChartFps;
            UiPerformance.MeterFps = options.MeterFps;
            UiPerformance.SpectrogramFps = options.SpectrogramFps;
            UiPerformance.WaterfallFps = options.WaterfallFps;
            UiPerformance.LazyLoadPanels = options.LazyLoadPanels;
            UiPerformance.ForceSoftwareRendering = options.ForceSoftwareRendering;

            UiPerformanceModeDisplay = UiPerformance.Mode.ToString();
            UiPerformanceStatusLine =
                $"UI {UiPerformanceModeDisplay} · Chart {UiPerformance.ChartFps} fps · Meter {UiPerformance.MeterFps} fps";
            RenderModeDisplay = UiPerformance.ForceSoftwareRendering ? "Software" : "GPU";

            ApplyUiRenderThrottleIntervals();
            NotifyWizardPanelVisibility();
            RefreshUiPanelActiveFlags();
            ApplyPerformanceVisualTree();

            if (IsOperatorLiveRtaMode() && LiveRtaMonitorRequested)
            {
                RebuildLiveRtaDisplayStatusLine();
                NotifyLiveRtaStatusUi(force: true);
            }

            // Persists only when asked, and not while persistence is suppressed or user settings
            // are being applied, so applying stored settings does not schedule a save.
            if (persist && !_suppressAppSettingsPersist && !_applyingUserAppSettings)
                SchedulePersistUserAppSettings();

            OnPropertyChanged(nameof(UiPerformance));
        }

        private void ApplyUiRenderThrottleIntervals()
        {
            // Either timer may not exist yet; an existing timer gets an interval recomputed from
            // the new settings.
            if (_rtaTimer != null)
                _rtaTimer.Interval = TimeSpan.FromMilliseconds(ResolveRtaDispatcherIntervalMs());
            if (_liveRtaRenderTimer != null)
                _liveRtaRenderTimer.Interval = TimeSpan.FromMilliseconds(ResolveLiveRtaRenderIntervalMs());
        }

        private void ApplyPerformanceVisualTree()
        {
            var app = Application.Current;
            if (app == null)
                return;
            // When called off the UI thread, it re-posts itself at Loaded priority; without an
            // Application it does nothing.
            if (!app.Dispatcher.CheckAccess())
            {
                app.Dispatcher.BeginInvoke(new Action(ApplyPerformanceVisualTree), DispatcherPriority.Loaded);
                return;
            }

            ApplyUiPerformanceToMainWindow(app);
        }

        [RelayCommand]
        private void SetUiPerformanceStandard() => ApplyUiPerformanceModePreset(UiPerformanceMode.Standard);

        [RelayCommand]
        private void SetUiPerformanceLite() => ApplyUiPerformanceModePreset(UiPerformanceMode.Lite);

        /// <summary>
        /// A mode switch takes the mode's preset but keeps the software-rendering choice, which
        /// only a restart applies.
        /// </summary>
        private void ApplyUiPerformanceModePreset(UiPerformanceMode mode)
        {
            var options = new UiPerformanceOptions { ForceSoftwareRendering = UiPerformance.ForceSoftwareRendering };
            options.ApplyModePreset(mode);
            // persist is true, so a mode change made through the commands is saved.
            ApplyUiPerformanceOptions(options, persist: true);
        }

        public void ApplyPerformanceVisualTreeAfterWindowReady() => ApplyPerformanceVisualTree();

        [RelayCommand]
        private void ToggleUiPerformanceMode()
        {
            // Lite switches to Standard; any other mode switches to Lite.
            if (UiPerformance.Mode == UiPerformanceMode.Lite)
                SetUiPerformanceStandard();
            else
                SetUiPerformanceLite();
        }

        /// <summary>
        /// True on an HF accuracy warning, invalid mic calibration, IO health Warning or Error, or
        /// clipping text containing "clipping" in any case; null clipping text counts as no
        /// clipping.
        /// </summary>
        public bool HasSeriousMeasurementAlert =>
            HasHfAccuracyWarning ||
            MicCalibrationState == MicCalibrationState.Invalid ||
            HeaderIoHealth is HeaderIoHealth.Warning or HeaderIoHealth.Error ||
            (DiagInputClipping?.Contains("clipping", StringComparison.OrdinalIgnoreCase) ?? false);

        [RelayCommand]
        private void ToggleNextStepPanel() =>
            IsNextStepPanelExpanded = !IsNextStepPanelExpanded;

        [RelayCommand]
        private void ToggleStatusBarExpertMode() =>
            IsStatusBarExpertMode = !IsStatusBarExpertMode;

        internal void NotifySeriousMeasurementAlert()
        {
            OnPropertyChanged(nameof(HasSeriousMeasurementAlert));
            // An alert expands the next-step panel but never collapses it; the user closes it by
            // hand.
            if (HasSeriousMeasurementAlert && !IsNextStepPanelExpanded)
                IsNextStepPanelExpanded = true;
        }

        public UserFacingError? LastUserFacingError => _lastUserFacingError;

        public string? LastUserFacingErrorCode => _lastUserFacingError?.Code;

        /// <summary>
        /// Null when no error has been remembered; otherwise the same formatted text the status
        /// line shows.
        /// </summary>
        public string? LastUserFacingErrorText =>
            _lastUserFacingError != null ? FormatUserFacingErrorText(_lastUserFacingError) : null;

        /// <summary>
        /// Remembers the error and logs its formatted line to the audio or measure log. It then
        /// shows either a modal message box with an icon chosen by severity, or the full text in
        /// the status line and a toast of title and action.
        /// </summary>
        internal void ShowUserFacingError(
            UserFacingError error,
            bool modal = false,
            bool useAudioLog = false)
        {
            RememberUserFacingError(error);
            var logLine = UserFacingErrorLogFormatter.Format(error);
            if (useAudioLog)
                DiagnosticLog.Audio(logLine);
            else
                DiagnosticLog.Measure(logLine);

            var text = FormatUserFacingErrorText(error);
            if (modal)
            {
                MessageBox.Show(
                    Application.Current?.MainWindow,
                    text,
                    error.TitleVi,
                    MessageBoxButton.OK,
                    ResolveMessageBoxImage(error.Severity));
                return;
            }

            StatusMessage = text;
            PushToast(error.TitleVi + " — " + error.ActionVi);
        }

        /// <summary>
        /// Remembers and logs the error to the audio log without showing anything to the user.
        /// </summary>
        internal void LogUserFacingAudioError(UserFacingError error)
        {
            RememberUserFacingError(error);
            DiagnosticLog.Audio(UserFacingErrorLogFormatter.Format(error));
        }

        /// <summary>
        /// Clears the stored sweep error code for the session, so the next sweep error is treated
        /// as new.
        /// </summary>
        internal void ResetSweepUserErrorSession() => _lastSweepUserErrorCodeForSession = null;

        [RelayCommand]
        private void OpenTwoSpeakerAutoAlign()
        {
            StatusMessage = "AUTO ALIGN 2 LOA — bản Pro đang phát triển.";
            // If the message box throws, the same status text is shown as a toast instead.
            try
            {
                MessageBox.Show(
                    "AUTO ALIGN 2 LOA — bản Pro đang phát triển.\n\n" +
                    "Tính năng này sẽ có trong phiên bản Pro. " +
                    "Cảm ơn bạn đã sử dụng Tools Analyzer.",
                    "Tools Analyzer — Pro",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch
            {
                PushToast(StatusMessage);
            }
        }

        public bool ShowTwoSpeakerAutoAlignUi => true;

        public bool ShowTwoSpeakerAutoAlignSettings => true;

        private void CloseTwoSpeakerAutoAlignWindow()
        {
            // Close errors are swallowed and the reference is cleared in either case, so later
            // calls return at once.
            if (_twoSpeakerAlignWindow == null)
                return;
            try
            {
                _twoSpeakerAlignWindow.Close();
            }
            catch
            {
                // ignore
            }

            _twoSpeakerAlignWindow = null;
        }
    }
}
