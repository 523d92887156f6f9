/*
 * Drives the sweep result area of the main window: it switches the coherence overlay and sweep
 * series on the analysis plot, fills the delay, distance, polarity and correlation panel, keeps
 * the last raw capture for WAV or CSV export, and builds the impulse-response polarity chart. The
 * sweep run stores its results in fields here: the measurement result, the polarity result, the
 * external TF metrics and the capture bundle. Most display properties are computed from those
 * fields when read, so methods that change the fields raise PropertyChanged for each dependent
 * name. On a failed sweep, the failure path drops the trusted results and can instead show an
 * untrusted diagnostic preview spectrum computed from a capture bundle. Each IR chart refresh
 * builds a new plot model and copies the snapshot with render metadata from the series build.
 */
using System;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MathNet.Numerics.LinearAlgebra;
using OxyPlot;
using OxyPlot.Series;
using MineLix.Models;
using MineLix.Services;
using MineLix.Services.Audio;
using MineLix.Services.Diagnostics;
using MineLix.Services.Measurement;
using System.Windows.Shapes;
using System.Windows.Threading;
using MineLix.Services.Analysis;
using MineLix.Services.Ui;
using MineLix.ViewModels;
using MineLix;

namespace MineLix.ViewModels
{
    public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
    {
        /// <summary>Áp Raw / giữ Generated cùng theo pha bị ẩn; chỉ <see cref="AnalysisPlot"/> (pha/hybrid).</summary>
        internal void ApplySweepCoherenceOverlayVisibility(bool useLightInvalidation = true)
        {
            // Without a plot model the call does nothing at all, including the series visibility
            // step at the end.
            if (AnalysisPlot == null)
                return;

            // Noise transfer-function operator mode uses only its own overlay flag and returns
            // early, so the sweep series visibility below is left as it was.
            if (IsNoiseTfOperatorMode())
            {
                AnalysisPlotFactory.SetNoiseTfCoherenceOverlayVisible(AnalysisPlot, IsNoiseTfCoherenceOverlayVisible);
                return;
            }

            // While the hotkey is blocked by an RTA context, neither the overlay nor the series
            // visibility changes.
            if (IsSweepCoherenceHotkeyBlockedByRtaContext())
                return;

            // Pink noise measured through RTA with no RTA or sweep coherence data leaves the chart
            // unchanged, because there is no gamma² to draw.
            if (_measuredSeriesSource == MeasuredSeriesSourceKind.RtaMeasured
                && IsPinkNoiseSignalType(SelectedSignalType)
                && !HasRtaOrSweepCoherenceAvailable())
                return;

            // The magnitude series is hidden only for the exact, case-sensitive "Phase only" mode;
            // any other value, including null, keeps it visible.
            bool sweepSeriesVisible = !string.Equals(
                SelectedSweepMagnitudePhaseDisplayMode,
                "Phase only",
                StringComparison.Ordinal);
            // Whether coherence may be shown depends on the magnitude series state just computed,
            // so these two lines must stay in this order.
            bool coherenceVisible = ShouldShowCoherenceOverlayForCurrentChart(sweepSeriesVisible);

            // The first choice of gamma² source is the series for the selected display mode. It is
            // used only after a valid sweep and only when it has at least one point.
            if (coherenceVisible
                && LastSweepValid
                && TryGetSweepMagnitudeSeriesForSelectedMode(out var freq, out var db, out var gamma)
                && gamma is { Count: > 0 })
            {
                // The dB axis is not refitted to the coherence data and invalidation is deferred.
                // The final visibility call below is the step that receives the invalidation mode.
                AnalysisPlotFactory.ApplyCoherenceGamma2Snapshot(
                    AnalysisPlot,
                    freq,
                    gamma,
                    adjustDbAxisToFit: false,
                    deferPlotInvalidation: true);
            }
            else if (coherenceVisible)
            {
                // The fallback is the last stored measurement. All three arrays must be non-empty
                // and gamma² must match the frequency array in length, so each value has a
                // frequency. For example, 512 frequencies with 511 gamma² values apply no
                // snapshot, and the overlay keeps whatever data it already holds.
                var lastGamma = _lastMeasuredCoherenceGamma2;
                if (lastGamma != null && lastGamma.Length > 0 && _lastMeasuredFreq is { Length: > 0 } hz
                    && _lastMeasuredDb is { Length: > 0 } && lastGamma.Length == hz.Length)
                {
                    AnalysisPlotFactory.ApplyCoherenceGamma2Snapshot(
                        AnalysisPlot,
                        hz,
                        lastGamma,
                        adjustDbAxisToFit: false,
                        deferPlotInvalidation: true);
                }
            }

            // This runs on every path past the early returns, even when no snapshot was applied,
            // so hiding coherence or switching to "Phase only" still takes effect.
            AnalysisPlotFactory.SetSweepDisplaySeriesVisibility(
                AnalysisPlot,
                sweepSeriesVisible,
                coherenceVisible,
                useLightInvalidation: useLightInvalidation);
        }

        /// <summary>
        /// Reads the coherence series state from the given model, writes a one-line summary to the
        /// bound property, logs it at a limited rate and refreshes the status properties.
        /// </summary>
        internal void PublishNoiseTfCoherenceRenderDiagnostics(OxyPlot.PlotModel model)
        {
            var diag = AnalysisPlotFactory.CaptureNoiseTfCoherenceRenderDiagnostics(model);
            // Non-finite minimum or maximum values, as from an empty series, print as a dash
            // rather than as NaN or infinity.
            NoiseTfCoherenceRenderDiagSummary =
                $"pts={diag.PointCount} finite={diag.FiniteCount} " +
                $"min={(double.IsFinite(diag.MinY) ? diag.MinY.ToString("0.00") : "—")} " +
                $"max={(double.IsFinite(diag.MaxY) ? diag.MaxY.ToString("0.00") : "—")} " +
                $"series={(diag.SeriesAttached ? "yes" : "no")} " +
                $"axis={(diag.AxisAttached ? "yes" : "no")} " +
                $"model={(diag.PlotModelMatch ? "yes" : "no")}";

            // Logging is throttled with the millisecond tick count. A stored value of zero means
            // nothing has been logged yet, so the first call always logs. For example, with a last
            // log at 10000, a call at 11500 is skipped and a call at 12000 logs. The summary above
            // is updated on every call either way.
            var now = Environment.TickCount64;
            if (_noiseTfCohDiagLastTicks == 0 || now - _noiseTfCohDiagLastTicks >= 2000)
            {
                _noiseTfCohDiagLastTicks = now;
                ZenveTecDiag.Log(
                    $"[NoiseTF.COH] status={NoiseTfCoherenceOverlayStatusText} " +
                    $"visible={diag.IsVisible} YKey={diag.YAxisKey} XKey={diag.XAxisKey} " +
                    $"stroke={diag.StrokeThickness:0.#} {NoiseTfCoherenceRenderDiagSummary}");
            }

            // The four status properties are raised on every call, not only on calls that log, so
            // the status text and brush follow each new capture.
            OnPropertyChanged(nameof(NoiseTfCoherenceOverlayStatusText));
            OnPropertyChanged(nameof(NoiseTfCoherenceOverlayStatusBrush));
            OnPropertyChanged(nameof(NoiseTfCoherenceOverlayDiagnosticText));
            OnPropertyChanged(nameof(NoiseTfCoherenceOverlayTooltip));
        }

        /// <summary>Bộ đệm raw sweep — gán từ <see cref="RunSweepFourierMeasureAsync"/> cho nút Lưu trên Control center.</summary>
        internal void StoreSweepDebugCaptureBundle(SweepRawCaptureExportService.DebugCaptureBundle? bundle)
        {
            // Replaces any earlier bundle. A null bundle makes the three save commands below
            // report that there is nothing to save.
            _lastSweepDebugCaptureBundle = bundle;
        }

        internal void StoreSweepCorrelationDiagnostics(SweepCorrelationDiagnostics? diagnostics)
        {
            _lastSweepCorrelationDiagnostics = diagnostics;
        }

        internal SweepCorrelationDiagnostics? LastSweepCorrelationDiagnostics => _lastSweepCorrelationDiagnostics;

        /// <summary>
        /// Clears both the capture bundle and the correlation diagnostics together. After this, the
        /// export commands find no bundle.
        /// </summary>
        internal void ClearSweepDebugCaptureData()
        {
            _lastSweepDebugCaptureBundle = null;
            _lastSweepCorrelationDiagnostics = null;
        }

        [RelayCommand]
        private void SaveRawCaptureWav()
        {
            // Without a bundle the command shows a toast and opens no dialog.
            if (_lastSweepDebugCaptureBundle == null)
            {
                PushToast("Không có raw capture để lưu — chạy sweep trước.");
                return;
            }

            try
            {
                // The suggested file name uses local time to the second, so two saves within the
                // same second suggest the same name.
                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "WAV (IEEE float)|*.wav|All files|*.*",
                    FileName = $"galbevel-sweep-capture-{DateTime.Now:yyyyMMdd-HHmmss}.wav",
                    Title = "Lưu raw capture WAV (REF ch1 · MIC ch2)"
                };
                // ShowDialog returns a nullable bool. Cancel and close give false or null, and
                // both exit without writing.
                if (dlg.ShowDialog() != true)
                    return;
                // Any exception from writing is caught and shown as a short toast, so the command
                // never throws into the UI. This covers bad paths, access errors and problems with
                // the bundle content.
                SweepRawCaptureExportService.WriteCaptureWav(_lastSweepDebugCaptureBundle, dlg.FileName);
                PushToast("Đã lưu raw capture WAV: " + System.IO.Path.GetFileName(dlg.FileName));
            }
            catch (Exception ex)
            {
                PushToast("Lưu raw WAV: " + ShortError(ex));
            }
        }

        [RelayCommand]
        private void SaveRawCaptureCsv()
        {
            // Same guard as the WAV command: a missing bundle ends with a toast and no dialog.
            if (_lastSweepDebugCaptureBundle == null)
            {
                PushToast("Không có raw capture để lưu — chạy sweep trước.");
                return;
            }

            try
            {
                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "CSV|*.csv|All files|*.*",
                    FileName = $"galbevel-sweep-capture-{DateTime.Now:yyyyMMdd-HHmmss}.csv",
                    Title = "Lưu raw capture CSV (ref,mic columns)"
                };
                if (dlg.ShowDialog() != true)
                    return;
                // Write errors follow the same catch-and-toast path as the WAV export.
                SweepRawCaptureExportService.WriteCaptureCsv(_lastSweepDebugCaptureBundle, dlg.FileName);
                PushToast("Đã lưu raw capture CSV: " + System.IO.Path.GetFileName(dlg.FileName));
            }
            catch (Exception ex)
            {
                PushToast("Lưu raw CSV: " + ShortError(ex));
            }
        }

        [RelayCommand]
        private void SaveGeneratedSweepWav()
        {
            // This command needs only the generated mono sweep. The null-conditional covers a
            // missing bundle and a bundle that has no generated sweep, and both get the same
            // toast.
            if (_lastSweepDebugCaptureBundle?.GeneratedSweepMono == null)
            {
                PushToast("Không có generated sweep để lưu.");
                return;
            }

            try
            {
                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "WAV (IEEE float)|*.wav|All files|*.*",
                    FileName = $"galbevel-generated-sweep-{DateTime.Now:yyyyMMdd-HHmmss}.wav",
                    Title = "Lưu GeneratedSweep.wav"
                };
                if (dlg.ShowDialog() != true)
                    return;
                // The bundle was checked before the dialog. Its GeneratedSweepMono is not
                // re-checked after the user picks a file.
                SweepRawCaptureExportService.WriteGeneratedSweepWav(_lastSweepDebugCaptureBundle, dlg.FileName);
                PushToast("Đã lưu generated sweep WAV: " + System.IO.Path.GetFileName(dlg.FileName));
            }
            catch (Exception ex)
            {
                PushToast("Lưu generated sweep: " + ShortError(ex));
            }
        }
        /// <summary>
        /// The mini card appears only for a valid sweep, and only while both the floating delay
        /// overlay and the right-hand info panels are hidden.
        /// </summary>
        public bool ShowMainWindowSweepResultMiniCard =>
            LastSweepValid && !IsAnalyzerSweepDelayOverlayVisible && !ShowOperatorChartRightInfoPanels;

        /// <summary>
        /// The floating overlay is suppressed whenever the right-hand panels are shown or the
        /// sidebar live RTA monitor is running.
        /// </summary>
        public bool ShowAnalyzerSweepDelayFloatingOverlay =>
            IsAnalyzerSweepDelayOverlayVisible && !ShowOperatorChartRightInfoPanels && !IsSidebarLiveRtaMonitorActive();

        /// <summary>
        /// The placeholder fills the right panel area only when panels are on, no valid sweep
        /// exists, nothing is measuring and live RTA is off.
        /// </summary>
        public bool ShowChartPanelReadyPlaceholder =>
            ShowOperatorChartRightInfoPanels && !LastSweepValid && !IsMeasuring && !IsSidebarLiveRtaMonitorActive();

        /// <summary>
        /// Used to set IsAnalyzerSweepDelayOverlayVisible. It applies the same panel and live RTA
        /// exclusions as ShowAnalyzerSweepDelayFloatingOverlay on top of the base overlay rule.
        /// </summary>
        private bool ShouldShowFloatingSweepDelayOverlayOnPlot() =>
            ShouldShowAnalyzerSweepDelayOverlay() && !ShowOperatorChartRightInfoPanels && !IsSidebarLiveRtaMonitorActive();

        public string ChartDelayPanelDelayText => _chartDelayDistancePanel.PrimaryDelayText;

        public string ChartDelayPanelDistanceText => _chartDelayDistancePanel.PrimaryDistanceText;

        public string ChartDelayPanelPolarityText =>
            SweepMeasurementResultCardDisplayHelper.FormatPolarityLabel(
                _lastSweepPolarityResult?.DetectedPolarity ?? MeasuredPolarityKind.Unknown);

        /// <summary>
        /// Text is chosen by priority. A finite numeric correlation comes first. Next is the
        /// overlay's correlation line with its "Correlation:" label stripped, then the last sweep
        /// correlation text unless it is the em dash placeholder, and finally "--".
        /// </summary>
        public string ChartDelayPanelCorrelationText
        {
            get
            {
                var corr = ResolveChartDelayPanelCorrelation();
                if (double.IsFinite(corr))
                    return SweepMeasurementResultCardDisplayHelper.FormatCorrelationValue(corr);
                if (!string.IsNullOrWhiteSpace(AnalyzerSweepDelayOverlayLine3))
                    return ChartDelayPanelDisplayHelper.StripLabelPrefix(AnalyzerSweepDelayOverlayLine3, "Correlation:");
                if (!string.IsNullOrEmpty(LastSweepCorrelationText) && LastSweepCorrelationText != "—")
                    return LastSweepCorrelationText;
                return "--";
            }
        }

        /// <summary>
        /// Quality needs a finite correlation. The label also depends on whether the last sweep
        /// used the acoustic TF path, so the same value can be labelled differently.
        /// </summary>
        public string ChartDelayPanelQualityText
        {
            get
            {
                var corr = ResolveChartDelayPanelCorrelation();
                if (!double.IsFinite(corr))
                    return "--";
                return SweepMeasurementResultCardDisplayHelper.FormatQualityLabel(corr, _lastSweepUsedAcousticTfPath);
            }
        }

        public Brush ChartDelayPanelQualityBrush
        {
            get
            {
                var corr = ResolveChartDelayPanelCorrelation();
                // Without a finite correlation the brush falls back to a fixed grey hex value.
                var hex = double.IsFinite(corr)
                    ? SweepMeasurementResultCardDisplayHelper.ResolveQualityBrushHex(corr, _lastSweepUsedAcousticTfPath)
                    : "#9FA8B8";
                return NoiseTfCoherenceStatusPolicy.ParseBrush(hex);
            }
        }

        public string ChartDelayPanelShortNoteText =>
            "Khoảng cách là giá trị quy đổi từ phép đo hiện tại.";

        /// <summary>
        /// The note is hidden when the delay text is the "--" placeholder, so a distance note never
        /// appears without a delay.
        /// </summary>
        public bool ShowChartDelayPanelShortNote =>
            LastSweepValid && !string.Equals(ChartDelayPanelDelayText, "--", StringComparison.Ordinal);

        public string ChartDelayPanelTechnicalTooltip =>
            SweepMeasurementResultCardDisplayHelper.FormatTechnicalTooltip(_chartDelayDistancePanel.WarningLines);

        /// <summary>
        /// The measurement result's alignment correlation is used first. If that is absent, the
        /// external TF correlation at the forced delay is used. If neither is finite the result is
        /// NaN, which the panel properties treat as no value.
        /// </summary>
        private double ResolveChartDelayPanelCorrelation()
        {
            var result = _lastSweepMeasurementResult;
            if (result != null && double.IsFinite(result.AlignmentCorrelation))
                return result.AlignmentCorrelation;
            if (_lastExternalTfMetrics?.AlignmentCorrelationAtForcedDelay is { } tfCorr && double.IsFinite(tfCorr))
                return tfCorr;
            return double.NaN;
        }

        /// <summary>
        /// All of these panel properties are computed on read and have no setters that notify, so
        /// each name must be raised here. A new computed panel property must be added to this list
        /// or its binding will go stale.
        /// </summary>
        private void NotifyChartDelayPanelDisplayChanged()
        {
            OnPropertyChanged(nameof(ChartDelayPanelDelayText));
            OnPropertyChanged(nameof(ChartDelayPanelDistanceText));
            OnPropertyChanged(nameof(ChartDelayPanelPolarityText));
            OnPropertyChanged(nameof(ChartDelayPanelCorrelationText));
            OnPropertyChanged(nameof(ChartDelayPanelQualityText));
            OnPropertyChanged(nameof(ChartDelayPanelQualityBrush));
            OnPropertyChanged(nameof(ChartDelayPanelShortNoteText));
            OnPropertyChanged(nameof(ShowChartDelayPanelShortNote));
            OnPropertyChanged(nameof(ChartDelayPanelTechnicalTooltip));
            OnPropertyChanged(nameof(ShowAnalyzerSweepDelayFloatingOverlay));
            OnPropertyChanged(nameof(ShowChartPanelReadyPlaceholder));
        }

        /// <summary>
        /// Returns true only after a valid sweep whose signal type is "Sweep", compared without
        /// regard to case. It also needs either a full measurement result or a persisted delay that
        /// is finite.
        /// </summary>
        private bool ShouldPreserveSweepDelayPanelDuringLiveRta()
        {
            if (!LastSweepValid || !string.Equals(SelectedSignalType, "Sweep", StringComparison.OrdinalIgnoreCase))
                return false;

            if (_lastSweepMeasurementResult != null)
                return true;

            return _persistedSweepDelayMs is { } delay
                && SweepDelayChartOverlayHelper.HasFiniteDelay(delay);
        }

        /// <summary>
        /// Copies a display model into the overlay's bindable properties, then recomputes overlay
        /// visibility and raises the dependent panel properties.
        /// </summary>
        private void ApplyAnalyzerSweepDelayOverlayDisplay(
            SweepDelayChartOverlayHelper.DisplayModel model)
        {
            AnalyzerSweepDelayOverlayMeasuredLine = model.MeasuredDelayLine;
            AnalyzerSweepDelayOverlayDistanceLine = model.DistanceLine;
            AnalyzerSweepDelayOverlayLine2 = model.PolarityLine;
            AnalyzerSweepDelayOverlayLine2StatusKind = model.PolarityStatusKind;
            AnalyzerSweepDelayOverlayPolarityAccent = model.PolarityAccentKind;
            AnalyzerSweepDelayOverlayLine3 = model.CorrelationLine;
            AnalyzerSweepDelayOverlayTrustLine = model.TrustLine;
            AnalyzerSweepDelayOverlayTrustStatusKind = model.TrustStatusKind;
            ShowAnalyzerSweepDelayOverlayTrustLine = model.ShowTrustLine;
            // Missing inserted-delay lines become empty strings, so bindings never receive null.
            AnalyzerSweepDelayOverlayInsertedDelayLine = model.InsertedDelayLine ?? string.Empty;
            AnalyzerSweepDelayOverlayInsertedDistanceLine = model.InsertedDistanceLine ?? string.Empty;
            AnalyzerSweepDelayOverlayWarningLine = model.WarningBlock;
            ShowAnalyzerSweepDelayOverlayWarningLine = !string.IsNullOrWhiteSpace(model.WarningBlock);
            AnalyzerSweepDelayOverlayPrimary = model.MeasuredDelayLine;
            AnalyzerSweepDelayOverlayTitle = model.ShowTrustLine ? model.TrustLine : string.Empty;
            // The detail text joins only the non-blank lines with newlines. For example, a model
            // with just a delay and a polarity line gives a two-line detail with no empty rows.
            AnalyzerSweepDelayOverlayDetail = string.Join(
                "\n",
                new[]
                {
                    model.MeasuredDelayLine,
                    model.DistanceLine,
                    model.InsertedDelayLine,
                    model.InsertedDistanceLine,
                    model.PolarityLine,
                    model.CorrelationLine,
                    model.TrustLine,
                    model.WarningBlock
                }.Where(s => !string.IsNullOrWhiteSpace(s)));

            // Visibility is set after all text properties, so the overlay does not show with stale
            // lines.
            IsAnalyzerSweepDelayOverlayVisible = ShouldShowFloatingSweepDelayOverlayOnPlot();

            // The mini card reads IsAnalyzerSweepDelayOverlayVisible, so it is raised after that
            // property changes.
            OnPropertyChanged(nameof(ShowMainWindowSweepResultMiniCard));
            OnPropertyChanged(nameof(ShowChartPanelReadyPlaceholder));
            NotifyChartDelayPanelDisplayChanged();
        }

        /// <summary>
        /// Trusted means a valid sweep, a full measurement result and no preview-only state. A
        /// diagnostic preview never counts as trusted.
        /// </summary>
        internal bool HasTrustedSweepMeasurement =>
            LastSweepValid && _lastSweepMeasurementResult != null && !HasDiagnosticPreviewOnly;

        /// <summary>
        /// Resets the preview flag and the trust label, and hides the preview series when a plot
        /// exists.
        /// </summary>
        private void ClearDiagnosticPreviewState()
        {
            HasDiagnosticPreviewOnly = false;
            ChartTrustLabel = string.Empty;
            if (AnalysisPlot != null)
                AnalysisPlotFactory.SetDiagnosticPreviewVisible(AnalysisPlot, false);
        }

        /// <summary>
        /// Draws an untrusted preview only for correlation-quality failures or failures classified
        /// as the "Delay finder" stage. Any other failure returns false and changes nothing.
        /// </summary>
        private bool TryApplyDiagnosticPreviewUntrusted(
            SweepRawCaptureExportService.DebugCaptureBundle bundle,
            string failureReason)
        {
            if (!AnalysisFailureStageClassifier.IsCorrelationQualityFailure(failureReason)
                && !AnalysisFailureStageClassifier.Classify(failureReason)
                    .Equals("Delay finder", StringComparison.OrdinalIgnoreCase))
                return false;

            // Recomputes a spectrum from the raw interleaved capture, using the bundle's channel
            // indices, the last sweep duration, the signal generator and the playback channel
            // setting. A false return leaves all state untouched.
            if (!SweepDiagnosticPreviewService.TryCompute(
                    bundle.Interleaved,
                    bundle.Channels,
                    bundle.SampleRate,
                    _lastMeasureSweepDurationSeconds,
                    bundle.ReferenceSource,
                    bundle.RefChannelIndex,
                    bundle.MicChannelIndex,
                    _signalGenerator,
                    _measurePlaybackChannels,
                    out var freq,
                    out var db))
                return false;

            // Invalid points are filtered out, and a false result from the filter stops the
            // preview.
            if (!SpectrumPlotValidation.TryFilter(freq, db, out var pf, out var pd, out var validation))
                return false;

            try
            {
                // Plot creation may still leave no model. In that case the method returns false
                // before any state is changed.
                EnsureAnalysisPlotInitialized();
                if (AnalysisPlot == null)
                    return false;

                AnalysisPlotFactory.UpdateDiagnosticPreviewSpectrum(
                    AnalysisPlot,
                    pf,
                    pd,
                    visible: true);
                AnalysisPlot.InvalidatePlot(true);

                // The preview flags, label and series source are set only after the spectrum is
                // drawn. An exception while drawing therefore leaves them at their earlier values.
                // The freeze flag is cleared here as well.
                HasDiagnosticPreviewOnly = true;
                ChartTrustLabel = "Preview · Untrusted";
                _measuredSeriesSource = MeasuredSeriesSourceKind.DiagnosticPreviewOnly;
                _freezeMeasuredUntilNextMeasure = false;
                LogAnalysisStage(
                    $"Diagnostic preview OK · {validation.ValidCount} points (untrusted)");
                return true;
            }
            catch (Exception ex)
            {
                // The error is logged and false is returned, so the caller sees the same result as
                // when no preview was possible.
                DiagnosticLog.Ui("diagnostic_preview_failed: " + ShortError(ex));
                return false;
            }
        }

        private void MarkSweepFailedWithOptionalPreview(
            string userMessage,
            string diagnosticDetail,
            bool previewApplied)
        {
            // The user message gets a prefix chosen from the last ref/mic readiness check. That
            // prefixed text is used for the summary, the log and the overlay.
            var effective = FormatAnalysisFailureWithReadinessPrefix(
                userMessage,
                _lastMeasureReadinessRefMicOk);

            // Every trusted result is dropped, whether or not a preview was drawn. The persisted
            // delay is cleared and the gate goes back to its default.
            LastSweepValid = false;
            _lastSweepMeasurementResult = null;
            LastSweepErrorSummary = effective;
            LastSweepSampleCount = 0;
            _persistedSweepDelayMs = null;
            _persistedSweepGateMs = DefaultSweepGateMs;

            // ClearSweepCaptureQuality runs only when there is no capture snapshot and no preview.
            // Every other case keeps the capture snapshot and clears only the analysis quality.
            if (_hasLastSweepCaptureSnapshot)
                ClearSweepAnalysisQualityKeepCaptureSnapshot(effective, previewApplied);
            else if (!previewApplied)
                ClearSweepCaptureQuality();
            else
                ClearSweepAnalysisQualityKeepCaptureSnapshot(effective, previewApplied);

            // A preview that was applied keeps its preview state, so the untrusted spectrum stays
            // on the chart.
            if (!previewApplied)
                ClearDiagnosticPreviewState();

            SweepLastSummary = previewApplied
                ? "Sweep · corr thấp · diagnostic preview (untrusted)"
                : "Sweep · không hợp lệ: " + effective;
            // The outcome is Failed even when a preview is shown, because the preview is never a
            // valid measurement.
            _measurementFlowTracker.LastOutcome = MeasurementOutcomeKind.Failed;
            if (string.IsNullOrEmpty(diagnosticDetail))
                DiagnosticLog.Measure("sweep_invalid user: " + effective);
            else
                DiagnosticLog.Measure("sweep_invalid user: " + effective + " | tech: " + diagnosticDetail);
            // The failure overlay is shown only when no preview was applied.
            if (!previewApplied)
                ShowSweepMeasureFailureOverlay(effective);
            // These refreshes run after the fields above are cleared, so each one reads the failed
            // state.
            RefreshMeasurementHealth();
            RefreshSweepPhaseDisplay();
            RefreshAnalyzerSweepDelayOverlay();
            SyncMeasurementFlowState();
            RefreshResultSummaryDashboard();

            // A capture correlation of exactly zero is passed as null and treated as no value.
            // The status message is left as set above.
            TryEmitSweepUserError(
                BuildSweepUserErrorContext(
                    userMessage,
                    _lastSweepCaptureCorrelation != 0 ? _lastSweepCaptureCorrelation : null),
                toast: true,
                replaceStatusMessage: false);
        }

        /// <summary>
        /// SetProperty raises the change when a new model is assigned, so the view picks up each
        /// newly built chart model.
        /// </summary>
        public OxyPlot.PlotModel? AnalysisIrPlot
        {
            get => _analysisIrPlot;
            private set => SetProperty(ref _analysisIrPlot, value);
        }

        /// <summary>
        /// Both row visibility and row height are derived from the same display mode string, so
        /// they change together.
        /// </summary>
        public bool IsAnalysisIrChartRowVisible =>
            AnalysisChartLayoutHelper.IsIrChartRowVisible(SelectedSweepMagnitudePhaseDisplayMode);

        public GridLength AnalysisIrChartRowHeight =>
            AnalysisChartLayoutHelper.ResolveIrChartRowHeight(SelectedSweepMagnitudePhaseDisplayMode);

        public bool ShowIrChartZoomButtons => IsAnalysisIrChartRowVisible;

        /// <summary>
        /// Technical polarity details appear in technician mode, outside the clean operator UI, or
        /// whenever the IR chart row is visible.
        /// </summary>
        public bool ShowPolarityTechnicalDiagnostics =>
            IsTechnicianMode ||
            !UseCleanOperatorUi ||
            IsAnalysisIrChartRowVisible;

        public bool ShowChartSweepPolarityMiniCard => ShowChartSweepMeasurementPanel;

        private void RecreateAnalysisIrPlot()
        {
            // A fresh identifier for each model is logged with every refresh, so log lines can
            // show which plot model was drawn.
            _irPlotModelId = Guid.NewGuid();
            AnalysisIrPlot = AnalysisPlotFactory.CreateAnalysisIrChartModel();
        }

        private void EnsureAnalysisIrPlot()
        {
            // Creates a model only when none exists. An existing chart is kept.
            if (AnalysisIrPlot != null)
                return;
            RecreateAnalysisIrPlot();
        }

        internal void RefreshAnalysisIrChartFromLastSweep()
        {
            // The snapshot is stored before any drawing, so it is kept even when it has no data or
            // the row is hidden.
            var snap = SweepIrPolarityChartSnapshotBuilder.TryBuild(_lastSweepMeasurementResult, _lastSweepPolarityResult);
            _lastIrPolarityChartSnapshot = snap;

            // Always recreate PlotModel when user selects an IR chart mode (Impulse/Group/Phase)—
            // even before a sweep. Otherwise overlay before first sweep keeps no visible body and nothing updates on selection.
            RecreateAnalysisIrPlot();

            // The default build result gives zero points in the log line when nothing is drawn.
            ContiguousIrSeriesBuilder.SeriesBuildResult build = default;
            // Series are drawn only when the IR row is visible and the snapshot holds data.
            // Otherwise the new model stays empty.
            if (IsAnalysisIrChartRowVisible && snap.HasData)
            {
                var polarityMode = AnalysisChartLayoutHelper.IsIrPolarityMode(SelectedSweepMagnitudePhaseDisplayMode);
                build = AnalysisPlotFactory.UpdateAnalysisIrChart(
                    AnalysisIrPlot,
                    snap,
                    showPolarityOverlay: polarityMode,
                    viewport: _irChartViewport);
                // The stored snapshot is replaced by a copy that carries the render metadata from
                // this build.
                snap = ApplyDisplayAudit(snap, build);
                _lastIrPolarityChartSnapshot = snap;
            }

            // Diagnostics are published on every refresh, including refreshes that drew nothing.
            PublishIrChartDiagnostics(snap);
            MineLix.Services.Diagnostics.DiagnosticLog.Ui(
                $"POLARITY_UI_REFRESH TitleBand={snap.SelectedPolarityBandLabel} " +
                $"SnapshotId={snap.SourceComplexSnapshotId:N} " +
                $"PlotModelId={_irPlotModelId:N} " +
                $"Points={build.PointCount} Synced={snap.BandIdsSynchronized}");
        }

        /// <summary>
        /// Builds a new snapshot by copying each listed property and adding render metadata from
        /// the series build. Any snapshot property not listed here takes its default in the copy,
        /// so new snapshot members must be added to this list.
        /// </summary>
        private static Models.SweepIrPolarityChartSnapshot ApplyDisplayAudit(
            Models.SweepIrPolarityChartSnapshot snap,
            ContiguousIrSeriesBuilder.SeriesBuildResult build)
        {
            return new Models.SweepIrPolarityChartSnapshot
            {
                HasData = snap.HasData,
                SampleRateHz = snap.SampleRateHz,
                TotalMeasuredDelayMs = snap.TotalMeasuredDelayMs,
                ImpulsePeakSampleIndex = snap.ImpulsePeakSampleIndex,
                RawDirectArrivalSample = snap.RawDirectArrivalSample,
                PolarityDirectArrivalSample = snap.PolarityDirectArrivalSample,
                DirectCenterSampleOffset = snap.DirectCenterSampleOffset,
                DirectCenterOffsetMs = snap.DirectCenterOffsetMs,
                DirectArrivalSampleIndex = snap.DirectArrivalSampleIndex,
                DisplayReferenceSample = snap.DisplayReferenceSample,
                RawIrFromNativeComplexH = snap.RawIrFromNativeComplexH,
                DisplayGatedIr = snap.DisplayGatedIr,
                PolarityBandLimitedIr = snap.PolarityBandLimitedIr,
                OnsetWindowSamples = snap.OnsetWindowSamples,
                OnsetWindowStartSample = snap.OnsetWindowStartSample,
                OnsetWindowEndSample = snap.OnsetWindowEndSample,
                BandLowHz = snap.BandLowHz,
                BandHighHz = snap.BandHighHz,
                OnsetPreWindowMs = snap.OnsetPreWindowMs,
                OnsetPostWindowMs = snap.OnsetPostWindowMs,
                RawSignedPeak = snap.RawSignedPeak,
                PolaritySignedPeak = snap.PolaritySignedPeak,
                CalibratedSignedPeak = snap.CalibratedSignedPeak,
                FirstExcursionSign = snap.FirstExcursionSign,
                PositivePeak = snap.PositivePeak,
                PositivePeakSampleIndex = snap.PositivePeakSampleIndex,
                NegativePeak = snap.NegativePeak,
                NegativePeakSampleIndex = snap.NegativePeakSampleIndex,
                CentralDirectPeak = snap.CentralDirectPeak,
                OppositeRingingPeak = snap.OppositeRingingPeak,
                Dominance = snap.Dominance,
                DirectToOppositeRatio = snap.DirectToOppositeRatio,
                DirectToLocalRmsRatio = snap.DirectToLocalRmsRatio,
                PreArrivalEnergy = snap.PreArrivalEnergy,
                PostArrivalEnergy = snap.PostArrivalEnergy,
                BaselineSign = snap.BaselineSign,
                FinalSign = snap.FinalSign,
                SignedPeakSampleIndex = snap.SignedPeakSampleIndex,
                OppositePeakSampleIndex = snap.OppositePeakSampleIndex,
                DetectedPolarity = snap.DetectedPolarity,
                IrResultPolarity = snap.IrResultPolarity,
                PhaseResultPolarity = snap.PhaseResultPolarity,
                PolaritySource = snap.PolaritySource,
                ConfidenceTier = snap.ConfidenceTier,
                DecisionConfidence = snap.DecisionConfidence,
                DecisionReason = snap.DecisionReason,
                Band300To800Result = snap.Band300To800Result,
                Band800To2000Result = snap.Band800To2000Result,
                Band2000To6000Result = snap.Band2000To6000Result,
                SourceComplexSnapshotId = snap.SourceComplexSnapshotId,
                PolarityScorerIrLabel = snap.PolarityScorerIrLabel,
                ScorerPeakIndexChecksum = snap.ScorerPeakIndexChecksum,
                SelectedPolarityBandLabel = snap.SelectedPolarityBandLabel,
                SelectedBandRangeLabel = snap.SelectedBandRangeLabel,
                ChartTitle = snap.ChartTitle,
                BandIdsSynchronized = snap.BandIdsSynchronized,
                BandSyncErrorMessage = snap.BandSyncErrorMessage,
                // AUDIT_POLARITY_CHART_INTEGRITY — render metadata is runtime-set here (not OnChange snippet).
                DisplayedPointCount = build.PointCount,
                DisplayedStartSample = build.StartSample,
                DisplayedEndSample = build.EndSample,
                AdjacentXSpacingMs = build.AdjacentXSpacingMs,
                SourceArrayChecksum = snap.SourceArrayChecksum,
                DisplayedSourceChecksum = build.SourceChecksum,
                DisplayedSourceArrayLabel = "PolarityBandLimitedIr",
                SourceArrayLength = snap.SourceArrayLength,
            };
        }

        /// <summary>
        /// Rebuilds the snapshot and publishes its diagnostics only. It neither recreates the plot
        /// model nor updates the stored snapshot.
        /// </summary>
        internal void RefreshSweepIrDiagnosticsOnly()
        {
            PublishIrChartDiagnostics(
                SweepIrPolarityChartSnapshotBuilder.TryBuild(_lastSweepMeasurementResult, _lastSweepPolarityResult));
        }
    }
}
