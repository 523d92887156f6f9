/*
 * Pushes the last sweep's phase and measured magnitude into the analysis charts and builds the
 * text for the sweep summary and the delay overlay. Phase has two redraw paths: a
 * light-invalidation one that reports whether a trace was drawn, and a full one that adds the
 * relative-region preview, overlay refreshes and the unavailable-message notification. Every
 * magnitude write goes through one gate that keeps a frozen sweep trace from RTA updates, except
 * for live monitoring or pink noise, and records which source drew last. Delay overlay text
 * combines a routing-fingerprinted baseline, trust evaluation, measurement quality and polarity
 * into one display model.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using NAudio.Wave;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using MineLix.Models;
using MineLix.Services;
using MineLix.Services.Analysis;
using MineLix.Services.Audio;
using MineLix.Services.Measurement;
using MineLix.Services.Ui;
using MineLix.Services.Update;

namespace MineLix.ViewModels
{
    public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
    {
        /// <summary>
        /// Redraws the phase chart from the cached sweep phase arrays and returns true only when a
        /// trace was plotted. Every false return either finds no phase chart or clears it first.
        /// Unlike RefreshSweepPhaseDisplay it applies no relative-region transform, raises no
        /// ShowAnalysisPhaseUnavailableMessage change and reapplies only the imported trace
        /// overlay.
        /// </summary>
        private bool TryApplyCachedPhaseChartThin()
        {
            if (AnalysisPhasePlot == null)
                return false;

            // IR chart modes clear the phase chart and return before magnitude/coherence series
            // visibility is touched.
            if (AnalysisChartLayoutHelper.IsIrChartMode(SelectedSweepMagnitudePhaseDisplayMode))
            {
                // The last argument asks for light invalidation; this method passes true on
                // every path.
                AnalysisPlotFactory.UpdateAnalysisPhaseChart(
                    AnalysisPhasePlot,
                    null,
                    null,
                    false,
                    null,
                    -180,
                    180,
                    null,
                    false,
                    true);
                return false;
            }

            // Every mode except the exact ordinal text "Phase only" counts as showing magnitude,
            // including "Magnitude only" and any differently cased spelling.
            bool showMagnitude = !string.Equals(
                SelectedSweepMagnitudePhaseDisplayMode,
                "Phase only",
                StringComparison.Ordinal);
            if (AnalysisPlot != null)
            {
                AnalysisPlotFactory.SetSweepDisplaySeriesVisibility(
                    AnalysisPlot,
                    showMagnitude,
                    ShouldShowSweepCoherenceOnChart(showMagnitude),
                    true);
            }

            if (string.Equals(SelectedSweepMagnitudePhaseDisplayMode, "Magnitude only", StringComparison.Ordinal))
            {
                AnalysisPlotFactory.UpdateAnalysisPhaseChart(
                    AnalysisPhasePlot,
                    null,
                    null,
                    false,
                    null,
                    -180,
                    180,
                    null,
                    false,
                    true);
                return false;
            }

            // The cached arrays must be non-empty and equal in length. For example, 512
            // frequencies with 511 degrees clears the chart instead of plotting a misaligned
            // trace.
            if (!LastSweepValid
                || _lastSweepPhaseFreq == null
                || _lastSweepPhaseDegrees == null
                || _lastSweepPhaseFreq.Length == 0
                || _lastSweepPhaseFreq.Length != _lastSweepPhaseDegrees.Length)
            {
                AnalysisPlotFactory.UpdateAnalysisPhaseChart(
                    AnalysisPhasePlot,
                    null,
                    null,
                    false,
                    null,
                    -180,
                    180,
                    null,
                    false,
                    true);
                return false;
            }

            // The helper supplies the axis range together with the values to plot; they are then
            // paired with the cached frequencies.
            var (minPhase, maxPhase, phaseToPlot) = BuildAnalysisPhaseChartSeriesForPlot();
            var (phaseX, phaseY) = ComposeSweepPhasePlotSeries(_lastSweepPhaseFreq, phaseToPlot);
            // Quality and sample rate are read once into locals, so the visibility lambda filters
            // with the values current at this call rather than re-reading them for each point.
            var displayQ = ResolveSweepDisplayQuality();
            var displaySr = ResolveSweepDisplaySampleRateHz();
            AnalysisPlotFactory.UpdateAnalysisPhaseChart(
                AnalysisPhasePlot,
                phaseX,
                phaseY,
                true,
                ResolvePhaseChartAxisTitle(),
                minPhase,
                maxPhase,
                _tfFineResidualOverlayDegrees,
                ShouldShowTfFineResidualOverlay(),
                true,
                smaartBoldLivePhase: ShouldUseNoiseStyleSweepPhaseTrace(),
                isFrequencyVisible: f => AudioMeasurementDisplayFrequencyPolicy.IsSweepFrequencyVisible(f, displayQ, displaySr));

            // Suppression and the imported trace overlay run after the new phase trace replaces
            // the old one, so they apply to what was just drawn.
            ApplySweepLiveChartSuppressionIfNeeded();

            ReapplyImportedSweepTraceOverlay();
            return true;
        }

        /// <summary>
        /// Logs the reason at once, then defers the four overlay refreshes to the UI dispatcher at
        /// ContextIdle priority, so they run after higher-priority dispatcher work. The method
        /// returns before any refresh has run, and each call queues its own pass.
        /// </summary>
        private void QueueMeasurementChartOverlaysRefresh(string reason)
        {
            ZenveTecDiag.Log($"[ChartOverlays] queued reason={reason}");
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                var sw = Stopwatch.StartNew();
                try
                {
                    UpdatePhaseRegionOverlay();
                    ManualEq.RefreshAllOverlays();
                    ReapplyAllMeasurementSnapshotOverlays();
                    ReapplyImportedSweepTraceOverlay();
                }
                catch (Exception ex)
                {
                    // Only the message is logged and the exception is swallowed. Any refreshes
                    // after the one that threw are skipped for this pass.
                    ZenveTecDiag.Log($"[ChartOverlays] warning: {ex.Message}");
                }

                sw.Stop();
                // Timing is logged only when the pass is slow: 35 ms logs nothing, while 80 ms
                // logs "apply 80 ms" with the reason.
                if (sw.ElapsedMilliseconds > 50)
                {
                    ZenveTecDiag.Log($"[ChartOverlays] apply {sw.ElapsedMilliseconds} ms reason={reason}");
                }
            }, DispatcherPriority.ContextIdle);
        }

        /// <summary>
        /// Full phase redraw. It first clears the sweep phase spectrum on the magnitude plot, then
        /// clears or draws the separate phase chart. Every exit after the phase-chart null check
        /// raises ShowAnalysisPhaseUnavailableMessage so its binding recomputes. The draw path then
        /// refreshes the region and snapshot overlays synchronously.
        /// </summary>
        private void RefreshSweepPhaseDisplay()
        {
            if (AnalysisPlot != null)
            {
                // Null series with show=false empties any phase trace held on the magnitude plot;
                // the quality and trailing zero are only placeholders for that cleared state.
                AnalysisPlotFactory.UpdateSweepPhaseSpectrum(
                    AnalysisPlot,
                    null,
                    null,
                    false,
                    null,
                    -180,
                    180,
                    SweepQuality.Fast64k,
                    0);
            }

            // Without a phase chart the method returns before the unavailable-message
            // notification, so that binding is not refreshed here.
            if (AnalysisPhasePlot == null)
                return;

            bool showMagnitude = !string.Equals(
                SelectedSweepMagnitudePhaseDisplayMode,
                "Phase only",
                StringComparison.Ordinal);
            if (AnalysisPlot != null)
            {
                // Same visibility rule as the thin path, but with the last argument false where
                // the thin path passes true.
                AnalysisPlotFactory.SetSweepDisplaySeriesVisibility(
                    AnalysisPlot,
                    showMagnitude,
                    ShouldShowSweepCoherenceOnChart(showMagnitude),
                    false);
            }

            if (string.Equals(SelectedSweepMagnitudePhaseDisplayMode, "Magnitude only", StringComparison.Ordinal))
            {
                AnalysisPlotFactory.UpdateAnalysisPhaseChart(
                    AnalysisPhasePlot,
                    null,
                    null,
                    false,
                    null,
                    -180,
                    180,
                    null,
                    false,
                    false);
                OnPropertyChanged(nameof(ShowAnalysisPhaseUnavailableMessage));
                return;
            }

            // Same cache validity rule as the thin path; a length mismatch or empty array clears
            // the chart and shows the unavailable state.
            if (!LastSweepValid
                || _lastSweepPhaseFreq == null
                || _lastSweepPhaseDegrees == null
                || _lastSweepPhaseFreq.Length == 0
                || _lastSweepPhaseFreq.Length != _lastSweepPhaseDegrees.Length)
            {
                AnalysisPlotFactory.UpdateAnalysisPhaseChart(
                    AnalysisPhasePlot,
                    null,
                    null,
                    false,
                    null,
                    -180,
                    180,
                    null,
                    false,
                    false);
                OnPropertyChanged(nameof(ShowAnalysisPhaseUnavailableMessage));
                return;
            }

            var (minPhase, maxPhase, phaseToPlot) = BuildAnalysisPhaseChartSeriesForPlot();

            // The relative-region display is used only when the Auto-FIR preview is active, the
            // view mode is RelativeRegion and valid region bounds exist. Otherwise the absolute
            // phase from the builder is plotted unchanged.
            if (AutoFirPreviewActive
                && AutoFirPhaseChartViewMode == AutoFirPhaseChartViewMode.RelativeRegion
                && _phaseRegionBounds is { IsValid: true })
            {
                phaseToPlot = PhaseFirPreviewDisplayHelper.BuildDisplayPhaseDegrees(
                    _lastSweepPhaseFreq!,
                    phaseToPlot!,
                    _phaseRegionBounds,
                    AutoFirPhaseChartViewMode.RelativeRegion,
                    _cachedPhaseZeroFirPlan);
            }

            // Composition happens after the optional region transform, so the plotted Y values are
            // the transformed degrees.
            var (phaseX, phaseY) = ComposeSweepPhasePlotSeries(_lastSweepPhaseFreq, phaseToPlot);
            var displayQ = ResolveSweepDisplayQuality();
            var displaySr = ResolveSweepDisplaySampleRateHz();
            AnalysisPlotFactory.UpdateAnalysisPhaseChart(
                AnalysisPhasePlot,
                phaseX,
                phaseY,
                true,
                ResolvePhaseChartAxisTitle(),
                minPhase,
                maxPhase,
                _tfFineResidualOverlayDegrees,
                ShouldShowTfFineResidualOverlay(),
                useLightInvalidation: false,
                smaartBoldLivePhase: ShouldUseNoiseStyleSweepPhaseTrace(),
                isFrequencyVisible: f => AudioMeasurementDisplayFrequencyPolicy.IsSweepFrequencyVisible(f, displayQ, displaySr));
            // Raised after drawing so the message binding sees the chart's new state.
            OnPropertyChanged(nameof(ShowAnalysisPhaseUnavailableMessage));
            UpdatePhaseRegionOverlay();
            ReapplyAllMeasurementSnapshotOverlays();
            ApplySweepLiveChartSuppressionIfNeeded();
        }

        /// <summary>
        /// True only when the freeze flag is set, the last sweep is valid and the chart currently
        /// shows the sweep-measured source. Drawing any other source on the chart releases the
        /// lock, because _measuredSeriesSource changes.
        /// </summary>
        private bool IsSweepMeasuredSeriesLocked()
            => _freezeMeasuredUntilNextMeasure
               && LastSweepValid
               && _measuredSeriesSource == MeasuredSeriesSourceKind.SweepMeasured;

        /// <summary>
        /// The order of checks sets precedence. Noise-TF operator mode and a noise-TF series on the
        /// chart veto first, even over a live monitor. The live sidebar monitor and pink
        /// accumulation then win over both the caller's freeze flag and the sweep lock. For
        /// example, a live monitor with a NoiseTfMeasured series returns false.
        /// </summary>
        private bool CanRtaOverwriteMeasuredSeries(bool freezeLiveRtaMeasured)
        {
            if (IsNoiseTfOperatorMode())
                return false;

            if (_measuredSeriesSource == MeasuredSeriesSourceKind.NoiseTfMeasured)
                return false;

            if (IsSidebarLiveRtaMonitorActive())
                return true;

            // F12: Auto-EQ Wizard pink — long RTA while running; must not be blocked by sweep-prefill freeze.
            if (IsAutoEqWizardPinkAccumulationActive)
                return true;

            if (freezeLiveRtaMeasured)
                return false;

            return !IsSweepMeasuredSeriesLocked();
        }

        /// <summary>
        /// Central write path for the magnitude series. It returns false when there is no chart or
        /// when an RTA update is blocked by the sweep lock. For sweep data it may swap in the
        /// locked magnitude, then clips to the display band, decides whether to touch coherence,
        /// applies per-source styling and records the source.
        /// </summary>
        private bool TryUpdateMeasuredSpectrumOnChart(
            IReadOnlyList<double> frequenciesHz,
            IReadOnlyList<double> magnitudeDb,
            bool adjustDbAxisToFit,
            MeasuredSeriesSourceKind source,
            IReadOnlyList<double>? magnitudeCoherenceGamma2 = null,
            bool useLightInvalidation = false)
        {
            if (AnalysisPlot == null)
                return false;

            // An RTA write over a locked sweep passes only during pink-noise measurement or the
            // live mic monitor, each logged as a bypass. Anything else is logged as a blocked
            // mutation and draws nothing.
            if (source == MeasuredSeriesSourceKind.RtaMeasured && IsSweepMeasuredSeriesLocked())
            {
                if (!IsPinkNoiseMeasureActive())
                {
                    if (IsSidebarLiveRtaMonitorActive())
                        ZenveTecDiag.Log("[LiveRTA] bypass_sweep_lock_for_live_mic_rta");
                    else
                    {
                        SweepMagnitudeInvariantPolicy.LogMutationBlocked("RtaOverwriteSweepMeasured");
                        return false;
                    }
                }
                else
                    ZenveTecDiag.Log("[PinkRTA] bypass_sweep_lock_for_live_rta");
            }

            var coherenceForPlot = magnitudeCoherenceGamma2;
            IReadOnlyList<double> drawFreqs = frequenciesHz;
            IReadOnlyList<double> drawMag = magnitudeDb;

            // The locked display source replaces the caller's frequencies and magnitudes only when
            // it resolves and both arrays match in length. Coherence still comes from the caller
            // and is checked against the substituted grid below.
            if (source == MeasuredSeriesSourceKind.SweepMeasured
                && _sweepMagnitudeLock != null
                && LastSweepValid
                && TryResolveLockedSweepMagnitudeDisplaySource(
                    out var lockedF,
                    out var lockedM)
                && lockedF.Length == lockedM.Length)
            {
                // A zero half-width means no smoothing, so the locked magnitude is drawn raw.
                double smoothHw = OctaveSmoothingHelper.ResolveHalfWidthOct(SelectedSweepDisplaySmoothing);
                drawFreqs = lockedF;
                drawMag = smoothHw > 0
                    ? MeasuredSpectrumDisplay.ApplyGaussianLogSmooth(lockedF, lockedM, smoothHw)
                    : lockedM;
            }

            if (source == MeasuredSeriesSourceKind.SweepMeasured)
            {
                // γ² is kept only when its count equals the grid being drawn. For example, 1000
                // values against a 1200-point locked grid become null, and the sweep trace is
                // drawn without coherence.
                var magCoh = coherenceForPlot != null && coherenceForPlot.Count > 0
                             && coherenceForPlot.Count == drawFreqs.Count
                    ? coherenceForPlot.ToArray()
                    : null;
                // When the band filter reports failure, the unclipped pairs and the incoming
                // coherence are drawn as they are.
                if (AudioMeasurementDisplayFrequencyPolicy.TryFilterSweepDisplayPairs(
                        drawFreqs,
                        drawMag,
                        ResolveSweepDisplayQuality(),
                        out var clippedF,
                        out var clippedM,
                        ResolveSweepDisplaySampleRateHz()))
                {
                    // Coherence is filtered against the same frequencies as magnitude so the
                    // clipped arrays stay aligned. If its own filter fails, coherence is dropped
                    // instead of being drawn misaligned.
                    if (magCoh != null
                        && AudioMeasurementDisplayFrequencyPolicy.TryFilterSweepDisplayPairs(
                            drawFreqs,
                            magCoh,
                            ResolveSweepDisplayQuality(),
                            out _,
                            out var clippedG,
                            ResolveSweepDisplaySampleRateHz()))
                    {
                        coherenceForPlot = clippedG;
                    }
                    else
                        coherenceForPlot = null;

                    drawFreqs = clippedF;
                    drawMag = clippedM;
                }
            }

            // The coherence series is left alone only when γ² data exists and the chart setting
            // does not show coherence. Other sources always update it.
            bool updateCoherence = true;
            if (source == MeasuredSeriesSourceKind.SweepMeasured || source == MeasuredSeriesSourceKind.RtaMeasured)
            {
                bool hasGammaForPlot = coherenceForPlot != null && coherenceForPlot.Count > 0;
                // RTA and sweep consult different chart preferences: the live RTA coherence
                // setting and the current-chart overlay setting.
                if (hasGammaForPlot && !(source == MeasuredSeriesSourceKind.RtaMeasured
                        ? ShouldShowLiveRtaCoherenceOnChart(true)
                        : ShouldShowCoherenceOverlayForCurrentChart(true)))
                    updateCoherence = false;
            }

            // RTA updates always use light invalidation, whatever the caller passes.
            bool useLight = useLightInvalidation || source == MeasuredSeriesSourceKind.RtaMeasured;

            AnalysisPlotFactory.UpdateMeasuredSpectrum(
                AnalysisPlot,
                drawFreqs,
                drawMag,
                adjustDbAxisToFit,
                coherenceForPlot,
                useLightChartInvalidation: useLight,
                updateCoherenceSeries: updateCoherence,
                deferPlotInvalidation: false);

            if (source == MeasuredSeriesSourceKind.RtaMeasured)
            {
                // Arrays already of type double[] are passed as they are; other lists are copied
                // once so the stored RTA series has array form.
                var rtaFreqs = drawFreqs as double[] ?? drawFreqs.ToArray();
                var rtaMag = drawMag as double[] ?? drawMag.ToArray();
                StoreDisplayedRtaPlotSeries(rtaFreqs, rtaMag);
                RefreshRtaMeasuredChartStyle();
            }
            else
            {
                // Non-RTA sources reset the axis and line style to the smooth default, undoing any
                // RTA styling; only sweep data then reapplies the sweep axis view.
                AnalysisPlotFactory.RestoreDefaultMagnitudeAxisStyle(AnalysisPlot);
                AnalysisPlotFactory.ApplyRtaMeasuredLineStyle(
                    AnalysisPlot,
                    RtaDisplayLineMode.SmoothLine,
                    null,
                    null,
                    false);
                if (source == MeasuredSeriesSourceKind.SweepMeasured)
                    ApplySweepMagnitudeAxisView();
            }

            // Recorded only after a successful draw. This is the value IsSweepMeasuredSeriesLocked
            // and CanRtaOverwriteMeasuredSeries read next, so a sweep draw re-arms the lock when
            // the freeze flag is set.
            _measuredSeriesSource = source;
            NotifyRtaChartOctaveSelectorChanged();
            ReapplyImportedSweepTraceOverlay();
            return true;
        }

        /// <summary>
        /// The Asio measurement setup always uses an external reference on AsioRefInputChannelIndex
        /// and ignores the selection index. Otherwise index 0 means the internal software reference
        /// on channel 0. Any other index maps to WasapiRefInputChannelIndex, so index 3 does not
        /// mean channel 3.
        /// </summary>
        private void MapSweepReferenceSelection(
            out SweepReferenceSourceKind kind,
            out int refChannelIndex)
        {
            if (IsSmaartAsioMeasurementSetup)
            {
                kind = SweepReferenceSourceKind.ExternalInputChannel;
                refChannelIndex = AsioRefInputChannelIndex;
                return;
            }

            if (SweepReferenceSelectionIndex == 0)
            {
                kind = SweepReferenceSourceKind.InternalSoftware;
                refChannelIndex = 0;
            }
            else
            {
                kind = SweepReferenceSourceKind.ExternalInputChannel;
                refChannelIndex = WasapiRefInputChannelIndex;
            }
        }

        /// <summary>
        /// Converts linear RMS to dBFS with 20·log10, using invariant culture for the decimal
        /// point. For example, 0.5 gives "-6.0" and 1.0 gives "0.0"; zero, negative, NaN or
        /// infinite input gives the minus-infinity sign.
        /// </summary>
        private static string FormatRmsDbfs(double linear)
        {
            if (linear <= 0 || !double.IsFinite(linear))
                return "−∞";
            double db = 20.0 * Math.Log10(linear);
            return db.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Channel labels are 1-based, so channel index 0 prints "In1". Reference and mic labels
        /// come from the current selection, not from the result, and the swap note is appended only
        /// when the result reports swapped channels.
        /// </summary>
        private string BuildSweepMeasurementSummaryLine(SweepMeasurementResult result)
        {
            MapSweepReferenceSelection(out var refKind, out var refCh);
            int micCh = ResolveActiveMicCaptureChannelIndex();
            string refText = refKind == SweepReferenceSourceKind.InternalSoftware
                ? "Internal"
                : "In" + (refCh + 1);
            string micText = "In" + (micCh + 1);
            var swapNote = result.UsedSwappedRefMicChannels ? " · ref/mic tự đổi kênh (khớp tương quan)" : "";
            return $"Sweep OK · căn ref/mic +{result.AlignmentDelaySamples} mẫu · Ref: {refText} · Mic: {micText} · " +
                $"refRMS {FormatRmsDbfs(result.RefRmsLinear)} dBFS · micRMS {FormatRmsDbfs(result.MicRmsLinear)} dBFS · corr={result.AlignmentCorrelation:0.00} · cohHF(8–16k)≈{result.HfMagnitudeCoherenceMean:0.00} · IR peak @ mẫu {result.ImpulsePeakSampleIndex} · gate end mẫu {result.GateEndSampleExclusive} ({result.GateEndMs:0} ms) · " +
                $"magNormRef≈{result.MagnitudeNormalizationReferenceLinear:0.000e0} · {result.UsedSampleCount} mẫu · SR {_measureCaptureSampleRate}/{_measurePlaybackSampleRate} Hz{swapNote}.";
        }

        /// <summary>
        /// Adds an explicit plus sign for non-negative values and keeps up to three decimals. For
        /// example, 2.5 gives "+2.5 ms", -1.25 gives "-1.25 ms" and 0 gives "+0 ms"; non-finite
        /// input gives a dash.
        /// </summary>
        private static string FormatSignedTotalMeasuredDelayLine(double ms)
        {
            if (!double.IsFinite(ms))
                return "Total measured delay: —";
            string num = ms < 0
                ? ms.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)
                : "+" + ms.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
            return "Total measured delay: " + num + " ms";
        }

        /// <summary>Compact mini-card delay line (Delay Finder pipeline).</summary>
        private static string FormatMeasuredDelayCompactLine(double totalMeasuredDelayMs)
        {
            // Non-finite delays get a dash placeholder; finite ones are formatted by the acoustics
            // helper with a distance included.
            if (!double.IsFinite(totalMeasuredDelayMs))
                return "Measured Delay: —";
            return "Measured Delay: " + DelayFinderAcoustics.FormatDelayWithDistance(totalMeasuredDelayMs);
        }

        private string FormatPhaseToolsSessionLabel()
        {
            var s = SessionName;
            // A null, empty or whitespace-only session name falls back to "Untitled session"; any
            // other name is trimmed.
            return !string.IsNullOrWhiteSpace(s) ? s.Trim() : "Untitled session";
        }

        private void SetPhaseToolsImpulsePlotSubtitles(string sessionLabel, string polarityLine)
        {
            var combined = $"IR: {sessionLabel} · {polarityLine}";
            string line = polarityLine ?? string.Empty;
            // Positive needs "(+)" without "(-)". Negative needs "Inverted polarity" in any case,
            // or "(-)" without "(+)". A line with both markers matches neither, so the subtitle
            // takes the title color.
            bool positive = line.Contains("(+)", StringComparison.Ordinal) &&
                           !line.Contains("(-)", StringComparison.Ordinal);
            bool negative = line.Contains("Inverted polarity", StringComparison.OrdinalIgnoreCase) ||
                           (line.Contains("(-)", StringComparison.Ordinal) &&
                            !line.Contains("(+)", StringComparison.Ordinal));

            // Applies to both the detail and the expanded impulse plot; either may be null and is
            // skipped.
            PlotModel?[] scopes = { _phaseToolsImpulsePlotDetail, PhaseToolsImpulsePlotExpanded };
            foreach (var model in scopes)
            {
                if (model == null)
                    continue;
                model.Subtitle = combined;
                if (positive)
                    model.SubtitleColor = OxyColor.FromRgb(102, 255, 153);
                else if (negative)
                    model.SubtitleColor = OxyColor.FromRgb(232, 184, 109);
                else
                    model.SubtitleColor = model.TitleColor;
                // Passing false redraws the subtitle without re-reading series data.
                model.InvalidatePlot(false);
            }
        }

        private static string? FormatDelayFinderCorrelationLine(double corr)
        {
            return AlignmentCorrelationSemantics.FormatCorrelationQualityLine(corr);
        }

        private void ClearAnalyzerSweepDelayOverlay()
        {
            AnalyzerSweepDelayOverlayTitle = string.Empty;
            AnalyzerSweepDelayOverlayPrimary = string.Empty;
            AnalyzerSweepDelayOverlayDetail = string.Empty;
            AnalyzerSweepDelayOverlayMeasuredLine = string.Empty;
            AnalyzerSweepDelayOverlayDistanceLine = string.Empty;
            AnalyzerSweepDelayOverlayInsertedDelayLine = string.Empty;
            AnalyzerSweepDelayOverlayInsertedDistanceLine = string.Empty;
            AnalyzerSweepDelayOverlayWarningLine = string.Empty;
            ShowAnalyzerSweepDelayOverlayWarningLine = false;
            AnalyzerSweepDelayOverlayLine2 = string.Empty;
            AnalyzerSweepDelayOverlayLine2StatusKind = OperatorStatusKind.Unknown;
            AnalyzerSweepDelayOverlayLine3 = string.Empty;
            AnalyzerSweepDelayOverlayTrustLine = string.Empty;
            AnalyzerSweepDelayOverlayTrustStatusKind = OperatorStatusKind.Unknown;
            ShowAnalyzerSweepDelayOverlayTrustLine = false;
            AnalyzerSweepDelayOverlayPolarityAccent = SweepDelayOverlayPolarityAccentKind.Neutral;
            IsAnalyzerSweepDelayOverlayVisible = false;
            OnPropertyChanged(nameof(ShowMainWindowSweepResultMiniCard));
            ClearChartDelayDistancePanel();
            NotifyChartDelayPanelDisplayChanged();
        }

        private string BuildDelayBaselineFingerprint()
        {
            // Joins sample rate, buffer, mic and output device, reference selection and mic
            // channel with pipes. Any change to one of these fields yields a different string and
            // invalidates a captured baseline.
            return $"{SelectedSampleRate}|{SelectedBuffer}|{SelectedMicDeviceId}|{SelectedOutputDeviceId}|{SweepReferenceSelectionIndex}|{SweepMicInputChannelIndex}";
        }

        private void InvalidateDelayBaselineIfRoutingChanged()
        {
            // No invalidation happens during initialization or session restore, or when no
            // baseline was captured.
            if (_mainViewModelInitializing || _restoringSession)
                return;
            if (_delayBaselineFingerprintAtCapture == null)
                return;
            if (BuildDelayBaselineFingerprint() == _delayBaselineFingerprintAtCapture)
                return;
            ClearDelayBaselineInternal(showToast: true);
        }

        /// <summary>
        /// Clears the distance, measured delay, system latency and fingerprint together, so
        /// BuildDelayFinderUiContext stops applying a baseline. It then refreshes the overlay so
        /// the display reflects that.
        /// </summary>
        private void ClearDelayBaselineInternal(bool showToast)
        {
            _delayBaselineKnownDistanceMeters = null;
            _delayBaselineMeasuredTotalDelayMs = null;
            _delayFinderEstimatedSystemLatencyMs = null;
            _delayBaselineFingerprintAtCapture = null;
            DelayBaselineStatusLine = string.Empty;
            if (showToast)
                PushToast("Baseline Delay Finder đã vô hiệu — đổi SR/buffer/I/O/ref/mic.");
            RefreshAnalyzerSweepDelayOverlay();
        }

        private DelayFinderUiContext BuildDelayFinderUiContext(SweepMeasurementResult r)
        {
            // A baseline applies only when system latency is known, the capture fingerprint
            // matches the current one ordinally and the known distance is positive; a null
            // distance fails the pattern. The acoustic delay is then derived from the total and
            // the system latency, and the distance from that acoustic delay.
            if (_delayFinderEstimatedSystemLatencyMs is double sysMs
                && string.Equals(_delayBaselineFingerprintAtCapture, BuildDelayBaselineFingerprint(), StringComparison.Ordinal)
                && _delayBaselineKnownDistanceMeters is > 0)
            {
                var acoustic = DelayFinderAcoustics.AcousticDelayMsFromTotalAndSystemLatency(r.TotalMeasuredDelayMs, sysMs);
                var dist = DelayFinderAcoustics.AcousticDistanceMetersFromAcousticDelayMs(acoustic);
                return new DelayFinderUiContext(true, sysMs, acoustic, dist);
            }

            // Without a matching baseline the context carries a false flag and no latency, delay
            // or distance.
            return new DelayFinderUiContext(false, null, null, null);
        }

        private void ApplyAnalyzerSweepDelayOverlayFromResult(SweepMeasurementResult result)
        {
            // Invalidation runs first so a routing change since capture drops the baseline before
            // the panel and overlay are built.
            InvalidateDelayBaselineIfRoutingChanged();
            var measuredDelayMs = result.TotalMeasuredDelayMs;
            bool hasDelay = SweepDelayChartOverlayHelper.HasFiniteDelay(measuredDelayMs);
            if (!hasDelay)
            {
                // A non-finite delay clears the overlay but still refreshes the delay/distance
                // panel from the result.
                ClearAnalyzerSweepDelayOverlay();
                RefreshChartDelayDistancePanel(result);
                return;
            }

            RefreshChartDelayDistancePanel(result);
            // The null-forgiving access relies on RefreshChartDelayDistancePanel having filled the
            // panel just above.
            var panel = _chartDelayDistancePanel!;

            // The acoustic-TF path judges trust with the external TF metrics; otherwise trust
            // comes from the result alone.
            var trust = _lastSweepUsedAcousticTfPath
                ? DspElectronicLoopbackDiagnosticHelper.EvaluateOverlayDelayTrust(
                    result,
                    isAcousticTf: true,
                    _lastExternalTfMetrics)
                : DspElectronicLoopbackDiagnosticHelper.EvaluateDelayCandidateTrust(result);

            // The correlation at the forced delay from the external TF metrics is preferred when
            // those metrics exist; otherwise the result's alignment correlation is used.
            double displayCorr = _lastExternalTfMetrics?.AlignmentCorrelationAtForcedDelay
                                 ?? result.AlignmentCorrelation;

            var quality = _lastMeasurementQualitySnapshot.Kind;
            var polarityKind = _lastSweepPolarityResult?.DetectedPolarity ?? MeasuredPolarityKind.Unknown;
            string polarityLine = PolarityPhaseTrustDisplayHelper.FormatPanelValue(polarityKind);

            var polarityAccent = polarityKind switch
            {
                MeasuredPolarityKind.Positive => SweepDelayOverlayPolarityAccentKind.Positive,
                MeasuredPolarityKind.Negative => SweepDelayOverlayPolarityAccentKind.Negative,
                MeasuredPolarityKind.Mixed => SweepDelayOverlayPolarityAccentKind.Mixed,
                _ => SweepDelayOverlayPolarityAccentKind.Neutral
            };

            // Mixed polarity gets its own accent but the Unknown status, like any non-positive,
            // non-negative kind.
            var polarityLine2Kind = polarityKind switch
            {
                MeasuredPolarityKind.Positive => OperatorStatusKind.Ready,
                MeasuredPolarityKind.Negative => OperatorStatusKind.Warning,
                _ => OperatorStatusKind.Unknown
            };

            // Measuring shows a placeholder and Fail uses the trust-aware helper. All other
            // qualities use the panel's measured line.
            string aPrimary = quality == LastMeasurementQualityKind.Measuring
                ? "Delay: Measuring…"
                : quality == LastMeasurementQualityKind.Fail
                    ? PolarityPhaseTrustDisplayHelper.ResolveDelayOverlayLine(
                        quality,
                        measuredDelayMs,
                        trust.IsTrustedCandidate)
                    : panel.OverlayMeasuredDelayLine;
            // Warning falls back to the helper distance only when the candidate is untrusted; a
            // trusted Warning uses the panel distance like Pass.
            string dLine = quality switch
            {
                LastMeasurementQualityKind.Measuring => string.Empty,
                LastMeasurementQualityKind.Fail => PolarityPhaseTrustDisplayHelper.ResolveDistanceOverlayLine(
                    quality,
                    measuredDelayMs),
                LastMeasurementQualityKind.Warning when !trust.IsTrustedCandidate =>
                    PolarityPhaseTrustDisplayHelper.ResolveDistanceOverlayLine(quality, measuredDelayMs),
                _ => panel.OverlayDistanceLine
            };

            var model = new SweepDelayChartOverlayHelper.DisplayModel(
                MeasuredDelayLine: aPrimary,
                DistanceLine: dLine,
                PolarityLine: polarityLine,
                PolarityStatusKind: polarityLine2Kind,
                PolarityAccentKind: polarityAccent,
                CorrelationLine: AlignmentCorrelationSemantics.FormatCorrelationQualityLine(displayCorr),
                TrustLine: quality == LastMeasurementQualityKind.Pass
                    ? SweepDelayChartOverlayHelper.ResolveTrustStatusLine(
                        _operatorMeasuredDelayLockTrust,
                        trust.IsTrustedCandidate)
                    : string.Empty,
                TrustStatusKind: quality == LastMeasurementQualityKind.Pass
                    ? SweepDelayChartOverlayHelper.ResolveTrustStatusKind(
                        SweepDelayChartOverlayHelper.ResolveTrustStatusLine(
                            _operatorMeasuredDelayLockTrust,
                            trust.IsTrustedCandidate))
                    : OperatorStatusKind.Unknown,
                ShowTrustLine: quality == LastMeasurementQualityKind.Pass
                               && !string.IsNullOrWhiteSpace(SweepDelayChartOverlayHelper.ResolveTrustStatusLine(
                                   _operatorMeasuredDelayLockTrust,
                                   trust.IsTrustedCandidate)),
                InsertedDelayLine: panel.OverlayInsertedDelayLine,
                InsertedDistanceLine: panel.OverlayInsertedDistanceLine,
                WarningBlock: DelayDistanceDisplayHelper.FormatWarningBlock(panel.WarningLines));
            ApplyAnalyzerSweepDelayOverlayDisplay(model);
        }
    }
}
