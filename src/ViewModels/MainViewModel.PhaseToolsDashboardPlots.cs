/*
 * Drives the measurement dashboard's display side: SPL readouts, the target-curve overlay on the
 * analysis plot, throttled spectrogram frames, the waterfall image and the Phase Tools panels. A
 * sweep result goes through RefreshPhaseToolsFromResult, which builds frequency, magnitude, 1
 * kHz-relative magnitude, display phase and an impulse time axis. It then pushes each series into
 * up to three plot models per panel: the compact thumbnail, the detail model and, when the modal
 * is open, an expanded clone. Cached FFT analyzer and SPL meter settings are rebuilt only when
 * sample rate or size actually change. Helpers resolve the active sample rate and the sweep and
 * capture durations for measurement timing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using OxyPlot;
using MineLix.Models;
using MineLix.Services;
using MineLix.Services.Analysis;
using MineLix.Services.Audio;
using MineLix.Services.Measurement;
using MineLix.Services.Ui;

namespace MineLix.ViewModels;

public partial class MainViewModel
{
    /// <summary>
    /// Pushes a precomputed summary and the meter's three levels into the bound properties. A level
    /// that is NaN or infinite, such as before any audio arrives, shows as a dash instead of a
    /// number. RefreshMeasurementHealth runs last so the health state is computed after these
    /// values are set.
    /// </summary>
    private void ApplySplBindingsToUi(string summaryLine, Services.Measurement.SplMeterService s, double offsetDb)
    {
        SplMeterSummary = summaryLine;
        // An offset within 1e-9 of zero counts as no calibration. For example, offset 0 gives the
        // relative unit, while offset 94 gives "dB SPL".
        bool isRelative = Math.Abs(offsetDb) < 1e-9;
        string unit = isRelative ? "dB (tương đối)" : "dB SPL";
        SplLevelNote = isRelative
            ? "Chưa offset SPL — giá trị là quy chiếu digital (10·log10 công suất), không phải Pa."
            : "Đã áp offset hiệu chuẩn — đọc gần dB SPL thực nếu offset đúng.";
        CurrentSpl = double.IsFinite(s.DisplaySplDb) ? $"{s.DisplaySplDb:0.#} {unit}" : "—";
        CurrentLeq = double.IsFinite(s.LeqSplDb) ? $"{s.LeqSplDb:0.#} {unit}" : "—";
        CurrentPeak = double.IsFinite(s.PeakSplDb) ? $"{s.PeakSplDb:0.#} {unit}" : "—";
        RefreshMeasurementHealth();
    }

    /// <summary>
    /// Builds the one-line SPL summary from the meter state. Only DisplaySplDb decides whether the
    /// placeholder is returned.
    /// </summary>
    private static string FormatSplMeterSummary(
        Services.Measurement.SplMeterService s,
        string weightLabel,
        string timeLabel,
        double offsetDb)
    {
        if (!double.IsFinite(s.DisplaySplDb))
        {
            return "SPL: —";
        }

        // Only "Slow", in any letter case, maps to slow. For example, "SLOW" gives "slow", while
        // "Impulse" or an empty label gives "fast".
        string tl = string.Equals(timeLabel, "Slow", StringComparison.OrdinalIgnoreCase) ? "slow" : "fast";
        // A blank weighting label defaults to A, and any other label is trimmed and shown as
        // given.
        string wl = string.IsNullOrWhiteSpace(weightLabel) ? "A" : weightLabel.Trim();
        string unit = Math.Abs(offsetDb) < 1e-9 ? "tương đối" : "SPL";
        return $"{unit}: {s.DisplaySplDb:0.#} dB({wl}) {tl} · Leq {s.LeqSplDb:0.#} · Peak {s.PeakSplDb:0.#}";
    }

    /// <summary>
    /// Picks the sample rate in order: the measure capture rate when positive, then the capture
    /// wave format's rate, then 0 when neither is known. It hands that rate to the range helper
    /// with the HF reliability verdict, the mic calibration flag and the last inter-pass HF
    /// difference.
    /// </summary>
    private DiagnosticFrequencyRange ComputeInsightDiagnosticRange()
    {
        int activeSr = _measureCaptureSampleRate > 0 ? _measureCaptureSampleRate : _audioEngine.CaptureWaveFormat?.SampleRate ?? 0;
        return DiagnosticFrequencyRangeHelper.Compute(
            captureSampleRateHz: activeSr,
            hfReliabilitySuspected: EvaluateHighFrequencyReliability().Suspected,
            hasMicCalibration: IsMicCalibrationLoaded,
            interPassHfMeanAbsDiffDb: _lastGalbevelInterPassHfMeanAbsDiffDb);
    }

    /// <summary>
    /// Drops every cached measured spectrum, coherence, raw and solver array. Later readers such as
    /// ApplyVocalTargetToPlot then see null and fall back to their synthetic log grid. It also
    /// empties the measured and coherence series on the given plot.
    /// </summary>
    private void ClearMeasuredRtaDisplaySnapshot(PlotModel plotModel)
    {
        _lastMeasuredFreq = null;
        _lastMeasuredDisplayCanonicalDb = null;
        _lastMeasuredDb = null;
        _lastMeasuredCoherenceGamma2 = null;
        _lastMeasuredRawFreq = null;
        _lastMeasuredRawDb = null;
        _lastSolverMeasuredFreq = null;
        _lastSolverMeasuredDb = null;

        AnalysisPlotFactory.ApplySpectrumSnapshot(
            plotModel,
            seriesTitle: AnalysisPlotFactory.SeriesMeasuredTitle,
            frequenciesHz: null,
            magnitudeDb: null);
        AnalysisPlotFactory.ApplyCoherenceGamma2Snapshot(plotModel, null, null, true, false);
    }

    private void UpdateTargetCurveOnPlot()
    {
        if (AnalysisPlot == null || SelectedTargetPreset == null)
        {
            return;
        }

        // The preset is sampled on 180 log-spaced points from 31.5 Hz to 20 kHz.
        var targetCurve = _targetCurveService.BuildLogSpaced(SelectedTargetPreset.Preset, 31.5, 20000, 180);

        AnalysisPlotFactory.UpdateTargetSpectrum(AnalysisPlot, targetCurve.FrequenciesHz, targetCurve.MagnitudeDb, true);
        // Visibility is applied again after each rebuild, so a hidden reference curve stays hidden
        // once new data is loaded.
        SyncTargetReferenceCurveVisibility();
    }

    private void SyncTargetReferenceCurveVisibility()
    {
        if (AnalysisPlot == null)
        {
            return;
        }

        AnalysisPlotFactory.SetTargetReferenceSeriesVisible(AnalysisPlot, ShowTargetReferenceCurve);
    }

    /// <summary>Galbevel triple-sweep mode shows the locked target overlay;
    /// Vocal AutoEQ uses the vocal target curve; other measure paths use the preset curve.</summary>
    private void RefreshTargetPlotUnified()
    {
        if (AnalysisPlot == null)
        {
            return;
        }

        // Galbevel mode is checked before Vocal mode, so Galbevel wins when both flags are set.
        if (IsGalbevelTripleSweepMode)
        {
            // The locked target overlay is refreshed in Galbevel mode whether or not the triple
            // sweep has finished.
            RefreshGalbevelLockedTargetOverlay();
            if (GalbevelLockedTripleCompleted)
            {
                RefreshGalbevelEqCorrectionOverlay();
                // Simple legend unless the user opts into advanced overlays.
                if (!ShowGalbevelLockedAdvancedOverlays)
                {
                    AnalysisPlotFactory.ApplyGalbevelLockedSimpleThreeLineLegend(AnalysisPlot);
                }
                else
                {
                    AnalysisPlotFactory.ApplyManualEqPredictedLegendState(AnalysisPlot);
                }
            }
            else
            {
                // Until the triple sweep completes, the correction overlay is given null data and
                // false.
                AnalysisPlotFactory.UpdateEqCorrectionOverlay(AnalysisPlot, null, null, false);
            }

            return;
        }

        if (IsVocalMicAutoEqMode)
        {
            ApplyVocalTargetToPlot();
            return;
        }

        // With no preset selected, only the reference curve's visibility is synced and the
        // existing target series is left as is.
        if (SelectedTargetPreset != null)
        {
            UpdateTargetCurveOnPlot();
            return;
        }

        SyncTargetReferenceCurveVisibility();
    }

    private void ApplyVocalTargetToPlot()
    {
        if (AnalysisPlot == null || SelectedVocalTargetProfileItem == null)
        {
            return;
        }

        // Custom points are read only for the CustomPoints profile. They are copied into
        // frequency/gain tuples so the builder gets a fixed list.
        VocalTargetProfile profile = SelectedVocalTargetProfileItem.Profile;
        IReadOnlyList<(double f, double g)>? custom = profile == VocalTargetProfile.CustomPoints
            ? VocalCustomTargetPoints.Select(r => (r.FrequencyHz, r.GainDb)).ToList()
            : null;

        // Reference grid priority: (1) measured solver grid, (2) measured RTA grid as fallback,
        // (3) synthetic log grid when no measurement yet.
        double[]? gridForTarget = _lastSolverMeasuredFreq ?? _lastMeasuredFreq;
        // A grid needs at least two points to be used; a null, empty or single-point grid takes
        // the log-spaced preview path.
        TargetSpectrumResult built = gridForTarget is { Length: >= 2 }
            ? VocalTargetCurveBuilder.BuildOnMeasuredGrid(gridForTarget, profile, custom, _targetCurveService)
            : VocalTargetCurveBuilder.BuildLogSpacedPreview(profile, custom, _targetCurveService);

        AnalysisPlotFactory.UpdateTargetSpectrum(AnalysisPlot, built.FrequenciesHz, built.MagnitudeDb, true);
        SyncTargetReferenceCurveVisibility();
    }

    /// <summary>
    /// Returns the cached analyzer and makes a new one only when none exists, the sample rate moves
    /// by more than 0.5 Hz, or the FFT size changes. For example, 48000 then 48000.3 reuses the
    /// instance, while 48000 then 44100 rebuilds it.
    /// </summary>
    private FftAnalyzer EnsureFftAnalyzer(double sampleRate, int fftSize)
    {
        if (_fftAnalyzer == null ||
            Math.Abs(_fftAnalyzerSampleRate - sampleRate) > 0.5 ||
            _fftAnalyzerSize != fftSize)
        {
            _fftAnalyzer = new FftAnalyzer(sampleRate, fftSize);
            _fftAnalyzerSampleRate = sampleRate;
            _fftAnalyzerSize = fftSize;
        }

        return _fftAnalyzer;
    }

    /// <summary>
    /// Thin wrapper that delegates sample-rate text resolution to the I/O sample-rate policy.
    /// </summary>
    private static double ParseSampleRateHz(string? selected) =>
        IoSampleRatePolicy.ResolveLegacyFallbackHz(selected);

    /// <summary>
    /// Adds one spectrum frame to the scrolling spectrogram, but only when the spectrogram UI
    /// should update. A hidden tab records a skipped render and returns.
    /// </summary>
    private void UpdateSpectrogramFrame(double[] freqs, double[] mags)
    {
        if (!ShouldUpdateSpectrogramUi())
        {
            UiPerformanceCounters.RecordHiddenTabRenderSkipped();
            return;
        }

        long now = Environment.TickCount64;
        // A negative last-tick value means no frame has been drawn yet, so the first frame always
        // passes. A negative dt also passes instead of stalling the display.
        if (_spectrogramLastTickUtcMs >= 0)
        {
            long dt = now - _spectrogramLastTickUtcMs;
            if (dt >= 0 && dt < SpectrogramUiThrottleMs)
            {
                return;
            }
        }

        // The timestamp is updated only for accepted frames, so the throttle interval is counted
        // from the last drawn frame.
        _spectrogramLastTickUtcMs = now;

        double minDb = ParseUiDbOrDefault(SpectrogramMinDb, -110);
        double maxDb = ParseUiDbOrDefault(SpectrogramMaxDb, 10);
        // Keeps at least a 6 dB color range. For example, min -110 and max -108 become min -110
        // and max -104, and an inverted pair is handled the same way.
        if (maxDb <= minDb + 6.0)
        {
            maxDb = minDb + 6.0;
        }

        _spectrogramBuffer.AddFrame(freqs, mags, minDb, maxDb, SpectrogramSmoothing);
        SpectrogramImage = _spectrogramBuffer.Image;

        SpectrogramStatusLine = $"Live · {DateTime.Now:HH:mm:ss}";
        UiPerformanceCounters.RecordPlotInvalidate(false, UiPlotInvalidateKind.Spectrogram);
    }

    private void UpdateWaterfallDecayFromResult(SweepMeasurementResult result)
    {
        // Prefer gated IR for decay analysis
        var gatedIr = result.GatedImpulseResponse;
        // Uses the gated impulse response when it is present and non-empty, otherwise the raw one.
        // It is rendered into a 700×320 image.
        double[] irSource = gatedIr != null && gatedIr.Length > 0 ? gatedIr : result.ImpulseResponse;
        
        WaterfallImage = WaterfallDecayService.BuildWaterfallImage(irSource, result.SampleRate, 700, 320);
        WaterfallStatusLine = $"Rendered · SR {result.SampleRate:0} Hz · {irSource.Length} samples";
        WaterfallDecayNote = $"Decay from sweep IR (gate {result.GateEndMs:0} ms). Correlation {result.AlignmentCorrelation:0.00}.";
    }

    /// <summary>
    /// Refreshes every Phase Tools panel from a sweep result. Plot models are made to exist first,
    /// so the update calls below always have targets.
    /// </summary>
    private void RefreshPhaseToolsFromResult(SweepMeasurementResult result)
    {
        LogPhaseToolsRefresh("RefreshPhaseToolsFromResult called");
        EnsurePhaseToolsDashboardPlots();

        // Phase data must exist and match the frequency count. Otherwise, only status text and
        // impulse subtitles are set and the acoustic wave is cleared, while the plots keep
        // whatever they showed before.
        if (result.PhaseRadians.Length == 0 || result.PhaseRadians.Length != result.FrequenciesHz.Length)
        {
            PhaseStatusLine = "Phase: no data";
            string noDataIrFoot = FormatDelayFinderIrPolarityLine(result, result.AlignmentCorrelation);
            PhaseToolsImpulsePanelNote = $"IR: {FormatPhaseToolsSessionLabel()} · {noDataIrFoot} · No phase data available from current sweep.";
            SetPhaseToolsImpulsePlotSubtitles(FormatPhaseToolsSessionLabel(), noDataIrFoot);
            ClearPhaseToolsAcousticWave();
            return;
        }

        // The frequency array is cloned so that later edits to the plotted array do not reach the
        // result.
        double[] freq = (double[])result.FrequenciesHz.Clone();
        double[] mag = ResolvePhaseToolsMagnitude(freq, result);
        double[] relativeDb = BuildRelativeMagnitudeAtOneKhz(freq, mag);

        double[] phaseDeg = BuildPhaseDegreesForDashboard(result);
        var gatedIrForDash = result.GatedImpulseResponse;
        double[] irSource = gatedIrForDash != null && gatedIrForDash.Length > 0
            ? gatedIrForDash
            : result.ImpulseResponse;
        // The time axis comes back empty when SampleRate is 0 or less. The length check below
        // catches that case together with an empty IR.
        double[] irTimeMs = BuildImpulseTimeAxisMs(irSource.Length, result.SampleRate);

        // Coherence is drawn only when it lines up bin for bin with the frequencies; otherwise the
        // magnitude series get null.
        double[]? coh = result.MagnitudeCoherenceGamma2.Length == freq.Length ? result.MagnitudeCoherenceGamma2 : null;
        AnalysisPlotFactory.UpdatePhaseToolsMagnitudeSeries(PhaseToolsMagnitudePlot, freq, mag, coh, "Magnitude\n{X:0} Hz\n{Y:0.00} dB");
        AnalysisPlotFactory.UpdatePhaseToolsMagnitudeSeries(_phaseToolsMagnitudePlotDetail, freq, mag, coh, "Magnitude\n{X:0} Hz\n{Y:0.00} dB");
        AnalysisPlotFactory.UpdatePhaseToolsRelativeMagnitudeSeries(PhaseToolsRelativeMagnitudePlot, freq, relativeDb, coh, "Relative\n{X:0} Hz\n{Y:0.00} dB rel");
        AnalysisPlotFactory.UpdatePhaseToolsRelativeMagnitudeSeries(_phaseToolsRelativeMagnitudePlotDetail, freq, relativeDb, coh, "Relative\n{X:0} Hz\n{Y:0.00} dB rel");
        AnalysisPlotFactory.UpdatePhaseToolsSeries(PhaseToolsPhasePlot, freq, phaseDeg, "Phase\n{X:0} Hz\n{Y:+0.0;-0.0;0.0}°");
        AnalysisPlotFactory.UpdatePhaseToolsSeries(_phaseToolsPhasePlotDetail, freq, phaseDeg, "Phase\n{X:0} Hz\n{Y:+0.0;-0.0;0.0}°");

        string irSessionLbl = FormatDelayFinderIrPolarityLine(result, result.AlignmentCorrelation);
        string sessionLabel = FormatPhaseToolsSessionLabel();

        if (irSource.Length == 0 || irTimeMs.Length != irSource.Length)
        {
            AnalysisPlotFactory.UpdatePhaseToolsSeries(PhaseToolsImpulsePlot, null, null, null);
            AnalysisPlotFactory.UpdatePhaseToolsSeries(_phaseToolsImpulsePlotDetail, null, null, null);
            PhaseToolsImpulsePanelNote = $"IR: {sessionLabel} · {irSessionLbl} · No impulse response data in current sweep result.";
            SetPhaseToolsImpulsePlotSubtitles(sessionLabel, irSessionLbl);
        }
        else
        {
            AnalysisPlotFactory.UpdatePhaseToolsSeries(PhaseToolsImpulsePlot, irTimeMs, irSource, "Impulse\n{X:0.0} ms\n{Y:0.000}");
            AnalysisPlotFactory.UpdatePhaseToolsSeries(_phaseToolsImpulsePlotDetail, irTimeMs, irSource, "Impulse\n{X:0.0} ms\n{Y:0.000}");
            // irSource is the very array picked above, so reference equality tells which IR was
            // chosen without comparing contents.
            string irKind = ReferenceEquals(irSource, result.GatedImpulseResponse) ? "gated IR" : "raw IR";
            PhaseToolsImpulsePanelNote = $"IR: {sessionLabel} · {irSessionLbl} · Impulse from {irKind} · {irSource.Length} samples.";
            SetPhaseToolsImpulsePlotSubtitles(sessionLabel, irSessionLbl);
        }

        // Keep expanded copies in sync if the modal is open.
        if (PhaseToolsMagnitudePlotExpanded != null)
        {
            AnalysisPlotFactory.UpdatePhaseToolsMagnitudeSeries(PhaseToolsMagnitudePlotExpanded, freq, mag, coh, "Magnitude\n{X:0} Hz\n{Y:0.00} dB");
        }

        if (PhaseToolsRelativeMagnitudePlotExpanded != null)
        {
            AnalysisPlotFactory.UpdatePhaseToolsRelativeMagnitudeSeries(PhaseToolsRelativeMagnitudePlotExpanded, freq, relativeDb, coh, "Relative\n{X:0} Hz\n{Y:0.00} dB rel");
        }

        if (PhaseToolsPhasePlotExpanded != null)
        {
            AnalysisPlotFactory.UpdatePhaseToolsSeries(PhaseToolsPhasePlotExpanded, freq, phaseDeg, "Phase\n{X:0} Hz\n{Y:+0.0;-0.0;0.0}°");
        }

        if (PhaseToolsImpulsePlotExpanded != null)
        {
            if (irSource.Length == 0 || irTimeMs.Length != irSource.Length)
            {
                AnalysisPlotFactory.UpdatePhaseToolsSeries(PhaseToolsImpulsePlotExpanded, null, null, null);
            }
            else
            {
                AnalysisPlotFactory.UpdatePhaseToolsSeries(PhaseToolsImpulsePlotExpanded, irTimeMs, irSource, "Impulse\n{X:0.0} ms\n{Y:0.000}");
            }
        }

        // Both mode checks are ordinal and case-sensitive. Any value other than "Unwrapped" reads
        // as wrapped, and anything but "Light" reads as off, matching
        // ConvertPhaseRadiansToDisplayDegrees.
        bool unwrapped = string.Equals(PhaseToolsWrapMode, "Unwrapped", StringComparison.Ordinal);
        string smoothKey = string.Equals(PhaseToolsSmoothingMode, "Light", StringComparison.Ordinal)
            ? "light"
            : "off";
        PhaseStatusLine = "Phase dashboard updated · mode=" + (unwrapped ? "unwrapped" : "wrapped") + " · smooth=" + smoothKey;

        PhaseAlignmentHelperLine = PhaseToolsShowAlignmentHelper
            ? PhaseAnalysisTools.BuildAlignmentHelperLine(result.TotalMeasuredDelayMs, result.AlignmentCorrelation)
            : "Alignment helper hidden.";
        // Compares the current total delay against the stored baseline delay.
        PhaseDelayCompareLine = PhaseAnalysisTools.BuildDelayCompareLine(result.TotalMeasuredDelayMs, _delayBaselineMeasuredTotalDelayMs);
        PhasePreviewLine = $"Phase panel active · {freq.Length} bins · {(unwrapped ? "unwrapped" : "wrapped")} display.";
        UpdatePhaseToolsAcousticWave(freq, mag, relativeDb, coh, irSource);
    }

    /// <summary>Sóng mô phỏng theo tần số; đỉnh/trough theo thời gian từ điểm IR (compact).</summary>
    private void UpdatePhaseToolsAcousticWave(
        double[] freq,
        double[] mag,
        double[] relative,
        double[]? coh,
        double[] ir)
    {
        // The builder may return null, for example when it cannot build a profile from these
        // arrays. In that case the wave state is reset instead of keeping the previous profile.
        PhaseToolsWaveSimulationBuilder.Result? wave = PhaseToolsWaveSimulationBuilder.Build(freq, relative, mag, coh, ir);
        if (wave is null)
        {
            ClearPhaseToolsAcousticWave();
            return;
        }

        PhaseToolsAcousticWaveProfile = wave.Profile;
        PhaseToolsAcousticWaveTailGlow = wave.TailGlow01;
    }

    private void ClearPhaseToolsAcousticWave()
    {
        PhaseToolsAcousticWaveProfile = null;
        // 0.5 is the neutral tail glow used when no wave is shown.
        PhaseToolsAcousticWaveTailGlow = 0.5;
    }

    /// <summary>
    /// Creates only the plot models that are still null, so calling it on every refresh is cheap
    /// and keeps existing models and their view bindings. Compact thumbnails and detail models are
    /// tracked separately. The logged flags record whether either set needed any creation.
    /// </summary>
    private void EnsurePhaseToolsDashboardPlots()
    {
        bool createdCompact =
            PhaseToolsMagnitudePlot == null
            || PhaseToolsRelativeMagnitudePlot == null
            || PhaseToolsPhasePlot == null
            || PhaseToolsImpulsePlot == null;

        if (PhaseToolsMagnitudePlot == null)
        {
            // Magnitude and relative panels use a ±24 dB range and phase uses ±180°. The detail
            // models below use the same ranges.
            PhaseToolsMagnitudePlot = AnalysisPlotFactory.CreatePhaseToolsLogThumbnailModel(-24, 24, false, "Magnitude");
        }

        if (PhaseToolsRelativeMagnitudePlot == null)
        {
            PhaseToolsRelativeMagnitudePlot = AnalysisPlotFactory.CreatePhaseToolsLogThumbnailModel(-24, 24, true, "Relative");
        }

        if (PhaseToolsPhasePlot == null)
        {
            PhaseToolsPhasePlot = AnalysisPlotFactory.CreatePhaseToolsLogThumbnailModel(-180, 180, false, "Data");
        }

        if (PhaseToolsImpulsePlot == null)
        {
            PhaseToolsImpulsePlot = AnalysisPlotFactory.CreatePhaseToolsImpulseThumbnailModel();
        }

        bool createdDetail =
            _phaseToolsMagnitudePlotDetail == null
            || _phaseToolsRelativeMagnitudePlotDetail == null
            || _phaseToolsPhasePlotDetail == null
            || _phaseToolsImpulsePlotDetail == null;

        if (_phaseToolsMagnitudePlotDetail == null)
        {
            _phaseToolsMagnitudePlotDetail = AnalysisPlotFactory.CreatePhaseToolsLogModel("Magnitude", "Level (dB)", -24, 24, false, "Magnitude");
        }

        if (_phaseToolsRelativeMagnitudePlotDetail == null)
        {
            _phaseToolsRelativeMagnitudePlotDetail = AnalysisPlotFactory.CreatePhaseToolsLogModel("Relative Magnitude (0 dB @ 1 kHz)", "Relative (dB)", -24, 24, true, "Relative");
        }

        if (_phaseToolsPhasePlotDetail == null)
        {
            _phaseToolsPhasePlotDetail = AnalysisPlotFactory.CreatePhaseToolsLogModel("Phase", "Phase (deg)", -180, 180, false, "Data");
        }

        if (_phaseToolsImpulsePlotDetail == null)
        {
            _phaseToolsImpulsePlotDetail = AnalysisPlotFactory.CreatePhaseToolsImpulseModel("Impulse Response");
        }

        LogPhaseToolsRefresh($"EnsurePhaseToolsDashboardPlots createdCompact={createdCompact} createdDetail={createdDetail}");
    }

    /// <summary>Separate model instances for the expanded modal — avoids "already in use" after detaching preview sync models.</summary>
    private void RecreatePhaseToolsExpandedPlotModels()
    {
        LogPhaseToolsRefresh("RecreatePhaseToolsExpandedPlotModels called");
        // Each call makes new clones of the detail models, which therefore need to exist from
        // EnsurePhaseToolsDashboardPlots. The expanded properties are replaced, not updated in
        // place.
        PhaseToolsMagnitudePlotExpanded = ClonePlotModelForExpandedView(_phaseToolsMagnitudePlotDetail);
        PhaseToolsRelativeMagnitudePlotExpanded = ClonePlotModelForExpandedView(_phaseToolsRelativeMagnitudePlotDetail);
        PhaseToolsPhasePlotExpanded = ClonePlotModelForExpandedView(_phaseToolsPhasePlotDetail);
        PhaseToolsImpulsePlotExpanded = ClonePlotModelForExpandedView(_phaseToolsImpulsePlotDetail);
    }

    private PlotModel ClonePlotModelForExpandedView(PlotModel source)
    {
        // A null clone from the factory becomes an InvalidOperationException, so callers never
        // receive a null expanded model.
        return AnalysisPlotFactory.ClonePlotModelForExpandedView(source)
            ?? throw new InvalidOperationException("Phase Tools expanded plot clone failed.");
    }

    /// <summary>
    /// Prefers the magnitude for the currently selected sweep display mode, but only when its
    /// length equals the frequency count. Frequencies are compared by count, not by value.
    /// Otherwise it returns a copy of the result's own magnitude.
    /// </summary>
    private double[] ResolvePhaseToolsMagnitude(double[] freq, SweepMeasurementResult result)
    {
        if (TryGetSweepMagnitudeSeriesForSelectedMode(out double[] selectedFreq, out double[] selectedMag, out _)
            && selectedFreq.Length == freq.Length)
        {
            return selectedMag;
        }

        return (double[])result.MagnitudeDb.Clone();
    }

    /// <summary>
    /// Normalizes magnitude so the bin nearest 1 kHz reads 0 dB. Mismatched or empty input returns
    /// an empty array.
    /// </summary>
    private static double[] BuildRelativeMagnitudeAtOneKhz(IReadOnlyList<double> frequencyHz, IReadOnlyList<double> magnitudeDb)
    {
        if (frequencyHz.Count == 0 || frequencyHz.Count != magnitudeDb.Count)
        {
            return Array.Empty<double>();
        }

        int refIndex = 0;
        double best = double.PositiveInfinity;
        for (int i = 0; i < frequencyHz.Count; i++)
        {
            double diff = Math.Abs(frequencyHz[i] - 1000.0);
            // The strict comparison keeps the earlier bin on ties. For example, with bins at 900
            // and 1100 Hz, 900 is chosen. With mags [2, 5, 4] at 500, 990 and 2000 Hz, the
            // reference is 5 and the output is [-3, 0, -1].
            if (diff < best)
            {
                best = diff;
                refIndex = i;
            }
        }

        double referenceDb = magnitudeDb[refIndex];
        var relative = new double[magnitudeDb.Count];
        for (int i = 0; i < magnitudeDb.Count; i++)
        {
            relative[i] = magnitudeDb[i] - referenceDb;
        }

        return relative;
    }

    private double[] BuildPhaseDegreesForDashboard(SweepMeasurementResult result)
    {
        return ConvertPhaseRadiansToDisplayDegrees(result.PhaseRadians, result.FrequenciesHz);
    }

    /// <summary>
    /// Turns sweep phase into display degrees. The steps are optional pipeline smoothing, then wrap
    /// or unwrap per PhaseToolsWrapMode, then light bin smoothing, then conversion to degrees.
    /// </summary>
    private double[] ConvertPhaseRadiansToDisplayDegrees(IReadOnlyList<double> phaseRadians, IReadOnlyList<double> frequenciesHz)
    {
        if (phaseRadians.Count == 0 || phaseRadians.Count != frequenciesHz.Count)
        {
            return Array.Empty<double>();
        }

        IReadOnlyList<double> smoothed = phaseRadians;
        // Only phase arrays longer than MinCableCaptureInterleavedSamples go through the display
        // pipeline. The unwrapped radian values are fed in as its magnitude input, so no wrap is
        // averaged, and its MagnitudeDb output is read back onto the caller's frequencies as the
        // smoothed phase. Shorter arrays skip this step.
        if (phaseRadians.Count > MinCableCaptureInterleavedSamples)
        {
            SpectrumPlotDisplayPipeline.DisplaySpectrum display = SpectrumPlotDisplayPipeline.BuildDisplaySpectrum(
                frequenciesHz,
                PhaseAnalysisTools.UnwrapRadians(phaseRadians.ToArray()),
                ResolveSweepDisplayQuality(),
                0.0);
            smoothed = SpectrumPlotDisplayPipeline.ResampleLinearLogMagnitude(
                display.FrequenciesHz, display.MagnitudeDb, frequenciesHz);
        }

        // Copies into a fresh array because the wrap loop below writes in place. When no pipeline
        // step ran, smoothed still refers to the caller's phase array, which would otherwise be
        // changed.
        var radians = new double[smoothed.Count];
        for (int i = 0; i < smoothed.Count; i++)
        {
            radians[i] = smoothed[i];
        }

        if (string.Equals(PhaseToolsWrapMode, "Unwrapped", StringComparison.Ordinal))
        {
            radians = PhaseAnalysisTools.UnwrapRadians(radians);
        }
        else
        {
            for (int i = 0; i < radians.Length; i++)
            {
                // atan2 of sine and cosine folds any angle into (-π, π]. For example, 3π/2 becomes
                // -π/2, which is -90°.
                radians[i] = Math.Atan2(Math.Sin(radians[i]), Math.Cos(radians[i]));
            }
        }

        // "Light" smoothing passes 2 bins to Smooth, and any other mode passes 0.
        int smoothBins = string.Equals(PhaseToolsSmoothingMode, "Light", StringComparison.Ordinal) ? 2 : 0;
        radians = PhaseAnalysisTools.Smooth(radians, smoothBins);

        var degrees = new double[radians.Length];
        for (int i = 0; i < radians.Length; i++)
        {
            degrees[i] = radians[i] * (180.0 / Math.PI);
        }

        return degrees;
    }

    /// <summary>
    /// Reduces an IR to at most maxPoints evenly spaced samples, keeping the first and last. Each
    /// time value comes from the actual sample index chosen, so peaks stay at their true times.
    /// Empty input or a non-positive rate gives two empty arrays.
    /// </summary>
    private static (double[] TimeMs, double[] Amplitude) DownsampleIrForDisplay(IReadOnlyList<double> ir, double sampleRate, int maxPoints = 4096)
    {
        if (ir.Count == 0 || sampleRate <= 0)
        {
            return (Array.Empty<double>(), Array.Empty<double>());
        }

        if (ir.Count <= maxPoints)
        {
            // Short input is returned without decimation. A double[] is passed through as the same
            // array instead of being copied.
            return (BuildImpulseTimeAxisMs(ir.Count, sampleRate), ir as double[] ?? ir.ToArray());
        }

        int targetCount = maxPoints;
        var time = new double[targetCount];
        var amp = new double[targetCount];
        int last = ir.Count - 1;
        for (int i = 0; i < targetCount; i++)
        {
            // Spreads indices from 0 to last. For example, 10000 samples with 4096 points gives
            // i=1 → round(2.44)=2 and i=4095 → 9999.
            int sampleIndex = (int)Math.Round(i * (double)last / (targetCount - 1));
            sampleIndex = Math.Clamp(sampleIndex, 0, last);
            amp[i] = ir[sampleIndex];
            time[i] = sampleIndex * 1000.0 / sampleRate;
        }

        return (time, amp);
    }

    /// <summary>
    /// Builds a millisecond axis, one entry per sample. At 48000 Hz sample 48 maps to 1 ms. A
    /// non-positive count or rate gives an empty axis.
    /// </summary>
    private static double[] BuildImpulseTimeAxisMs(int sampleCount, double sampleRate)
    {
        if (sampleCount <= 0 || sampleRate <= 0)
        {
            return Array.Empty<double>();
        }

        var axis = new double[sampleCount];
        for (int i = 0; i < sampleCount; i++)
        {
            axis[i] = i * 1000.0 / sampleRate;
        }

        return axis;
    }

    /// <summary>
    /// Builds the same curve set as RefreshPhaseToolsFromResult without touching any plot.
    /// Frequencies, coherence and IR are cloned so the caller can keep them. Every out array is set
    /// to empty or null first, so a false return still leaves valid outputs.
    /// </summary>
    private bool TryBuildPhaseToolsCurveData(
        SweepMeasurementResult result,
        out double[] freq,
        out double[] mag,
        out double[]? coh,
        out double[] rel,
        out double[] phaseDeg,
        out double[] irMs,
        out double[] ir)
    {
        freq = Array.Empty<double>();
        mag = Array.Empty<double>();
        coh = null;
        rel = Array.Empty<double>();
        phaseDeg = Array.Empty<double>();
        irMs = Array.Empty<double>();
        ir = Array.Empty<double>();
        if (result.PhaseRadians.Length == 0 || result.PhaseRadians.Length != result.FrequenciesHz.Length)
        {
            return false;
        }

        freq = (double[])result.FrequenciesHz.Clone();
        mag = ResolvePhaseToolsMagnitude(freq, result);
        coh = result.MagnitudeCoherenceGamma2.Length == freq.Length
            ? (double[])result.MagnitudeCoherenceGamma2.Clone()
            : null;
        rel = BuildRelativeMagnitudeAtOneKhz(freq, mag);
        phaseDeg = BuildPhaseDegreesForDashboard(result);
        var gatedIrForDash = result.GatedImpulseResponse;
        double[] irSource = gatedIrForDash != null && gatedIrForDash.Length > 0
            ? gatedIrForDash
            : result.ImpulseResponse;
        irMs = BuildImpulseTimeAxisMs(irSource.Length, result.SampleRate);
        ir = irSource.Length > 0 ? (double[])irSource.Clone() : Array.Empty<double>();
        return true;
    }

    /// <summary>
    /// Overlays a snapshot only on the expanded magnitude, phase and impulse plots. The
    /// relative-magnitude slot is passed null, so snapshots are not drawn there.
    /// </summary>
    private void SyncPhaseToolsSnapshotOverlay(PhaseToolsSnapshotItemViewModel item)
    {
        PhaseToolsSnapshotOverlayHelper.SyncSnapshotOverlay(
            PhaseToolsMagnitudePlotExpanded,
            null,
            PhaseToolsPhasePlotExpanded,
            PhaseToolsImpulsePlotExpanded,
            item);
    }

    /// <summary>Re-adds every checked snapshot ghost.</summary>
    private void ReapplyAllPhaseToolsSnapshotOverlays()
    {
        foreach (PhaseToolsSnapshotItemViewModel item in PhaseToolsExpandedSnapshots)
        {
            if (item.IsOverlayVisible)
            {
                SyncPhaseToolsSnapshotOverlay(item);
            }
        }
    }

    /// <summary>
    /// Parses a dB value typed in the UI and returns the fallback for blank or unparseable text.
    /// The Unicode minus sign is replaced with an ASCII hyphen so "−90" parses as -90. Parsing uses
    /// the invariant culture, so a comma decimal such as "1,5" falls back.
    /// </summary>
    private static double ParseUiDbOrDefault(string? text, double fallback)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return fallback;
        }

        string t = text.Trim().Replace("−", "-", StringComparison.Ordinal);
        if (double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
        {
            return v;
        }

        return fallback;
    }

    /// <summary>Log sweep length; non-sweep signals use the test signal duration.</summary>
    private double GetMeasureSweepDurationSeconds()
    {
        // The signal-type check ignores case, so "sweep" also takes the sweep path.
        if (!string.Equals(SelectedSignalType, "Sweep", StringComparison.OrdinalIgnoreCase))
        {
            return MeasureTestSignalDurationSeconds;
        }

        // Sweep length depends on the chosen quality profile and the active sample rate.
        int sr = ResolveActiveMeasureSampleRateHz();
        return SweepQualityProfile.GetDurationSeconds(SelectedSweepQuality, sr);
    }

    /// <summary>
    /// Playback sample rate for timeline / capture budget. Prefer the rate negotiated for the active measure output
    /// (see <see cref="_measurePlaybackSampleRate"/>), not the quality-picker hint.
    /// </summary>
    internal int ResolveActiveMeasureSampleRateHz()
    {
        // Fallback order: negotiated playback rate, then the engine's playback format, then its
        // capture format, then the quality-picker hint. The first positive value wins.
        if (_measurePlaybackSampleRate > 0)
        {
            return _measurePlaybackSampleRate;
        }

        int playWave = _audioEngine.PlaybackWaveFormat?.SampleRate ?? 0;
        if (playWave > 0)
        {
            return playWave;
        }

        int capWave = _audioEngine.CaptureWaveFormat?.SampleRate ?? 0;
        if (capWave > 0)
        {
            return capWave;
        }

        return ResolveSweepQualitySampleRateHint();
    }

    private double GetMeasureCaptureDurationSeconds()
    {
        // Capture runs for the signal duration plus the configured tail, so the capture window is
        // longer than the signal.
        return GetMeasureSweepDurationSeconds() + ResolveSweepCaptureTailSeconds();
    }

    private static AcousticWeightingKind ParseSplWeighting(string? s)
    {
        // Matching is trimmed and case-insensitive. Null, blank or unknown text maps to
        // A-weighting, while for example " c " gives C.
        return s?.Trim().ToUpperInvariant() switch
        {
            "Z" => AcousticWeightingKind.Z,
            "C" => AcousticWeightingKind.C,
            _ => AcousticWeightingKind.A
        };
    }

    private void EnsureSplConfigured(double sampleRate, AcousticWeightingKind w)
    {
        // Reconfigures the meter only when the rate moves by more than 0.5 Hz or the weighting
        // changes, and records the settings it just applied.
        if (Math.Abs(sampleRate - _splConfiguredSampleRate) > 0.5 || w != _splConfiguredWeighting)
        {
            _splMeter.Configure(sampleRate, w);
            _splConfiguredSampleRate = sampleRate;
            _splConfiguredWeighting = w;
        }
    }
}
