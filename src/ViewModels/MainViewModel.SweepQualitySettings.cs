/*
 * Handles the sweep side of the main view model: checks after a phase operation that the measured
 * magnitude did not change, draws a finished sweep onto the analysis charts, fills the polarity
 * card and delay overlay, and turns the selected sweep quality into labels, durations, frequency
 * ranges, tails and timeouts. A measured result enters through TryUpdateSweepPlotAfterMeasurement,
 * which validates the points, updates the chart and then syncs each overlay, recording the failing
 * stage if any step fails. The methods share state: _sweepMagnitudeLock, _lastMeasuredDb,
 * _lastSweepMeasurementResult, SelectedSweepQuality and the sample-rate hint. Quality setup must
 * rebuild the option labels before the legacy duration fields are synced from the chosen quality.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using NAudio.Wave;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Wpf;
using MathNet.Numerics;
using MineLix.Models;
using MineLix.Services.Analysis;
using MineLix.Services.Diagnostics;
using MineLix.Services.Export;
using MineLix.Services.Measurement;
using MineLix.Services.Ui;
using MineLix.Services.Audio;
using MineLix.Services;

namespace MineLix.ViewModels;
public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
{
    /// <summary>
    /// With no item selected, the mode falls back to Auto, so callers never see a null mode.
    /// </summary>
    internal SweepPolarityTargetMode SelectedSweepPolarityTargetMode =>
        SelectedSweepPolarityTargetModeItem?.Mode ?? SweepPolarityTargetMode.Auto;

    /// <summary>
    /// The caller takes the hash, the measured dB and the lock magnitudes before a phase operation
    /// and passes them in afterwards. Three independent comparisons run, and each is skipped when
    /// its before-value is null. Except for one restore of _lastMeasuredDb, the method only logs
    /// warnings and never throws.
    /// </summary>
    private void VerifySweepMagnitudeLockAfterPhaseOp(
        string operation,
        string? hashBefore,
        double[]? measuredDbBefore,
        double[]? lockMagBefore)
    {
        // The hash is computed with the current mic-calibration display flag, so the before and
        // after hashes are only comparable if that flag did not change between them.
        var hashAfter = _sweepMagnitudeLock?.ComputeMagnitudeHash(IsSweepDisplayMicCalibrationEnabled);
        SweepMagnitudeInvariantPolicy.LogInvariantAfter(hashAfter);
        // An ordinal comparison of the two hashes; if no lock exists, either hash is null and the
        // check is skipped.
        if (hashBefore is not null && hashAfter is not null && !string.Equals(hashBefore, hashAfter, StringComparison.Ordinal))
        {
            SweepMagnitudeInvariantPolicy.LogMagnitudeChangedWarning(operation);
        }

        if (lockMagBefore is not null)
        {
            var after = _sweepMagnitudeLock?.ResolveMagnitudeDb(IsSweepDisplayMicCalibrationEnabled);
            if (after is not null
                && !SweepMeasuredMagnitudeInvariantLock.MagnitudesEqual(lockMagBefore, after))
            {
                SweepMagnitudeInvariantPolicy.LogMagnitudeChangedWarning($"{operation}:lock");
            }
        }

        // Arrays of different length are not compared at all, so only a same-length change of
        // values is reported here.
        if (measuredDbBefore is not null
            && _lastMeasuredDb is { Length: > 0 } lmd
            && measuredDbBefore.Length == lmd.Length
            && !SweepMeasuredMagnitudeInvariantLock.MagnitudesEqual(measuredDbBefore, lmd))
        {
            SweepMagnitudeInvariantPolicy.LogMagnitudeChangedWarning($"{operation}:lastMeasuredDb");
            // The value is restored only when a lock and its before-snapshot both exist; otherwise
            // the drift is logged but left in place.
            if (_sweepMagnitudeLock is not null && lockMagBefore is not null)
            {
                // The snapshot is cloned, so later edits to _lastMeasuredDb cannot alter the array
                // the caller passed in.
                _lastMeasuredDb = (double[])lockMagBefore.Clone();
                SweepMagnitudeInvariantPolicy.LogMutationBlocked("RestoreLastMeasuredDbFromLock");
            }
        }
    }

    /// <summary>Display-only magnitude source from capture lock (does not recompute stage dB).</summary>
    private bool TryResolveLockedSweepMagnitudeDisplaySource(out double[] displayFreqHz, out double[] magnitudeDbUnsmoothed)
    {
        // Both outputs start empty, so a false return on a missing lock or an invalid sweep still
        // gives non-null arrays.
        displayFreqHz = Array.Empty<double>();
        magnitudeDbUnsmoothed = Array.Empty<double>();
        var lockState = _sweepMagnitudeLock;
        if (lockState is null || !LastSweepValid)
        {
            return false;
        }

        // A copy is returned, so a caller that edits the frequencies cannot change the lock's own
        // array.
        displayFreqHz = (double[])lockState.DisplayFrequencyHz.Clone();
        magnitudeDbUnsmoothed = lockState.ResolveMagnitudeDb(IsSweepDisplayMicCalibrationEnabled).ToArray();
        // A frequency/magnitude length mismatch returns false, but the mismatched arrays stay in
        // the outputs.
        return magnitudeDbUnsmoothed.Length == displayFreqHz.Length;
    }

    internal int LastSweepPlotRawPointCount => _lastSweepPlotRawPointCount;

    internal int LastSweepPlotDisplayPointCount => _lastSweepPlotDisplayPointCount;

    /// <summary>
    /// Creates only the chart models that are missing, and returns at once when both exist. A phase
    /// chart that already existed has invalid annotations purged. The magnitude chart is purged
    /// whenever it is non-null, including just after it is created. Layout is refreshed last, once
    /// both models are in place.
    /// </summary>
    internal void EnsureAnalysisPlotInitialized()
    {
        if (AnalysisPlot is not null && AnalysisPhasePlot is not null)
        {
            return;
        }

        if (AnalysisPlot is null)
        {
            // A new magnitude chart starts with the Flat target preset, and the target overlay is
            // refreshed at once so it matches the current settings.
            AnalysisPlot = AnalysisPlotFactory.CreateModel(_targetCurveService, Services.Analysis.TargetCurvePreset.Flat);
            RefreshTargetPlotUnified();
        }

        if (AnalysisPhasePlot is null)
        {
            AnalysisPhasePlot = AnalysisPlotFactory.CreateAnalysisPhaseChartModel();
        }
        else
        {
            AnalysisPlotFactory.PurgeInvalidPhaseChartAnnotations(AnalysisPhasePlot);
        }

        if (AnalysisPlot is not null)
        {
            AnalysisPlotFactory.PurgeInvalidPhaseChartAnnotations(AnalysisPlot);
        }

        RefreshAnalysisChartLayout();
        DiagnosticLog.Ui("EnsureAnalysisPlotInitialized created AnalysisPlot synchronously");
    }

    /// <summary>
    /// Called at the start of each plot attempt, so a failure from an earlier sweep does not stay
    /// visible after a later success.
    /// </summary>
    private void ClearLastSweepPlotFailure()
    {
        HasLastSweepPlotFailure = false;
        LastSweepPlotFailureStage = string.Empty;
        LastSweepPlotFailureReason = string.Empty;
    }

    /// <summary>
    /// Sets all three failure properties together and logs the failure to both the analysis stage
    /// log and the UI diagnostic log.
    /// </summary>
    private void RecordLastSweepPlotFailure(string stage, string reason)
    {
        HasLastSweepPlotFailure = true;
        LastSweepPlotFailureStage = stage;
        LastSweepPlotFailureReason = reason;
        LogAnalysisStage($"{stage} FAILED: {reason}");
        DiagnosticLog.Ui($"sweep_plot_failure stage={stage} reason={reason}");
    }

    /// <summary>
    /// Each step that fails records its stage and reason and returns false, and the outer catch
    /// turns any exception into a recorded failure. Overlay syncs are wrapped one by one, so a
    /// broken overlay is logged and skipped without failing the plot.
    /// </summary>
    private bool TryUpdateSweepPlotAfterMeasurement(
        double[] frequenciesHz,
        double[] displayMagnitudeDb,
        IReadOnlyList<double>? magnitudeCoherenceGamma2,
        int rawPointCount,
        int displayPointCount)
    {
        ClearLastSweepPlotFailure();
        try
        {
            EnsureAnalysisPlotInitialized();
            if (AnalysisPlot is null)
            {
                RecordLastSweepPlotFailure(SweepPlotStageName, "AnalysisPlot null after EnsureAnalysisPlotInitialized");
                return false;
            }

            // Only the filtered plotFreq/plotDb reach the chart; the unfiltered input arrays are
            // kept for exception diagnostics.
            if (!SpectrumPlotValidation.TryFilter(
                    frequenciesHz,
                    displayMagnitudeDb,
                    out var plotFreq,
                    out var plotDb,
                    out var validationReport))
            {
                RecordLastSweepPlotFailure(SweepPlotStageName, validationReport.FormatSummary());
                return false;
            }

            DiagnosticLog.Ui($"sweep_plot validate ok: {validationReport.FormatSummary()}");

            if (!TryUpdateMeasuredSpectrumOnChart(
                    plotFreq,
                    plotDb,
                    adjustDbAxisToFit: true,
                    MeasuredSeriesSourceKind.SweepMeasured,
                    magnitudeCoherenceGamma2))
            {
                RecordLastSweepPlotFailure(SweepPlotStageName, "TryUpdateMeasuredSpectrumOnChart returned false");
                return false;
            }

            // The magnitude series is hidden only when the mode string is exactly "Phase only"
            // (ordinal, so case matters); every other value shows it.
            var phaseChartVisible = !string.Equals(
                SelectedSweepMagnitudePhaseDisplayMode,
                "Phase only",
                StringComparison.Ordinal);
            AnalysisPlotFactory.SetSweepDisplaySeriesVisibility(
                AnalysisPlot,
                showMagnitudeSeries: phaseChartVisible,
                showCoherenceSeries: ShouldShowSweepCoherenceOnChart(phaseChartVisible));
            RefreshSweepPhaseDisplay();

            // The Galbevel locked target overlay is refreshed only in triple-sweep mode.
            if (IsGalbevelTripleSweepMode)
            {
                RefreshGalbevelLockedTargetOverlay();
            }

            try
            {
                SyncRawMeasuredOverlay();
            }
            catch (Exception ex)
            {
                DiagnosticLog.Ui($"sweep_plot SyncRawMeasuredOverlay skipped: {SpectrumPlotValidation.FormatExceptionPlotDiagnostics(ex, frequenciesHz, displayMagnitudeDb)}");
            }

            try
            {
                SyncSolverMeasuredOverlay();
            }
            catch (Exception ex)
            {
                DiagnosticLog.Ui($"sweep_plot SyncSolverMeasuredOverlay skipped: {SpectrumPlotValidation.FormatExceptionPlotDiagnostics(ex, frequenciesHz, displayMagnitudeDb)}");
            }

            try
            {
                ManualEq.RefreshAllOverlays();
            }
            catch (Exception ex)
            {
                DiagnosticLog.Ui($"sweep_plot ManualEq.RefreshAllOverlays skipped: {SpectrumPlotValidation.FormatExceptionPlotDiagnostics(ex, frequenciesHz, displayMagnitudeDb)}");
            }

            // Passing true makes OxyPlot re-read the series data rather than only redraw.
            AnalysisPlot.InvalidatePlot(true);
            // A count of zero or less falls back to the number of validated points: for example,
            // rawPointCount 0 with 512 valid points logs raw=512.
            var rawDensity = rawPointCount > 0 ? rawPointCount : validationReport.ValidCount;
            var displayDensity = displayPointCount > 0 ? displayPointCount : validationReport.ValidCount;
            LogAnalysisStage($"{SweepPlotStageName} OK · raw={rawDensity} · display={displayDensity} points · downsample=enabled");
            return true;
        }
        catch (Exception exception)
        {
            var reason = SpectrumPlotValidation.FormatExceptionPlotDiagnostics(exception, frequenciesHz, displayMagnitudeDb);
            RecordLastSweepPlotFailure(SweepPlotStageName, reason);
            return false;
        }
    }

    /// <summary>
    /// A thin forward to ApplySweepCaptureStateFastLight with the same six arrays.
    /// </summary>
    private void ApplySweepCaptureStateBeforePlot(
        SweepMeasurementResult result,
        double[] rawFreq,
        double[] rawSweepDbUncalibrated,
        double[] calibratedDb,
        double[] displayFreq,
        double[] displayDbSmoothed)
    {
        // The optional display extras are left null on this path.
        ApplySweepCaptureStateFastLight(
            result,
            rawFreq,
            rawSweepDbUncalibrated,
            calibratedDb,
            displayFreq,
            displayDbSmoothed);
    }

    /// <summary>
    /// Running it again does nothing once the list is filled. The order of the adds fixes each
    /// item's index, and index 0 (AUTO) becomes the default selection.
    /// </summary>
    private void InitializeSweepPolarityTargetModeOptions()
    {
        if (SweepPolarityTargetModeOptions.Count > 0)
        {
            return;
        }

        SweepPolarityTargetModeOptions.Add(new SweepPolarityTargetModeUiItem(SweepPolarityTargetMode.Auto, "AUTO"));
        SweepPolarityTargetModeOptions.Add(new SweepPolarityTargetModeUiItem(SweepPolarityTargetMode.Sub, "SUB"));
        SweepPolarityTargetModeOptions.Add(new SweepPolarityTargetModeUiItem(SweepPolarityTargetMode.BassWoofer, "BASS"));
        SweepPolarityTargetModeOptions.Add(new SweepPolarityTargetModeUiItem(SweepPolarityTargetMode.FullTwoWay, "FULL 2-WAY"));
        SweepPolarityTargetModeOptions.Add(new SweepPolarityTargetModeUiItem(SweepPolarityTargetMode.Treble, "TREBLE"));
        SweepPolarityTargetModeOptions.Add(new SweepPolarityTargetModeUiItem(SweepPolarityTargetMode.CrossoverCheck, "CROSSOVER"));
        SelectedSweepPolarityTargetModeItem = SweepPolarityTargetModeOptions[0];
    }

    /// <summary>
    /// Does nothing when the hint is unchanged. When a last sweep exists and its quality is Pass or
    /// Fail, polarity is computed again from that sweep; otherwise only the card is redrawn from
    /// the stored polarity result.
    /// </summary>
    internal void SetSweepPolarityAutoHintFromPreset(SweepPolarityAutoHint hint, string reason)
    {
        if (SweepPolarityAutoHint == hint)
        {
            return;
        }

        SweepPolarityAutoHint = hint;
        if (_lastSweepMeasurementResult is not null
            && _lastMeasurementQualitySnapshot.Kind is LastMeasurementQualityKind.Pass or LastMeasurementQualityKind.Fail)
        {
            RefreshMeasuredPolarityFromSweep(_lastSweepMeasurementResult);
        }
        else
        {
            RefreshSweepPolarityVisualCard();
        }
    }

    /// <summary>
    /// Resets the card and the delay overlay to a neutral, unknown-polarity state with empty point
    /// collections. The mode hint is still built from the selected mode and the auto hint, so the
    /// card keeps naming the target while it has no waveform.
    /// </summary>
    private void ClearSweepPolarityMiniIrPreview()
    {
        SweepPolarityCardAccent = SweepDelayOverlayPolarityAccentKind.Neutral;
        SweepPolarityCardImpulseDirection = 0;
        SweepPolarityCardHasWaveform = false;
        SweepPolarityCardMuteWaveform = false;
        SweepPolarityCardWaveformPoints = new PointCollection();
        SweepPolarityCardMainPeakPoints = new PointCollection();
        SweepPolarityCardModeHint = SweepPolarityTargetCatalog.FormatCardHint(
            SelectedSweepPolarityTargetMode,
            SweepPolarityTargetCatalog.Resolve(SelectedSweepPolarityTargetMode, SweepPolarityAutoHint));
        AnalyzerSweepDelayOverlayPolarityAccent = SweepDelayOverlayPolarityAccentKind.Neutral;
        AnalyzerSweepDelayOverlayLine2 = PolarityPhaseTrustDisplayHelper.FormatPanelValue(MeasuredPolarityKind.Unknown);
        AnalyzerSweepDelayOverlayLine2StatusKind = OperatorStatusKind.Unknown;
        NotifyChartDelayPanelDisplayChanged();
    }

    /// <summary>
    /// Maps the stored polarity result onto the card and the analyzer delay overlay. A blank mode
    /// hint from the helper falls back to the catalog text for the selected mode. Fresh point
    /// collections are built on each call rather than editing the old ones.
    /// </summary>
    private void RefreshSweepPolarityVisualCard()
    {
        var visual = SweepPolarityVisualCardHelper.From(_lastSweepPolarityResult);
        SweepPolarityCardAccent = visual.Accent;
        SweepPolarityCardImpulseDirection = visual.ImpulseDirection;
        SweepPolarityCardModeHint = string.IsNullOrWhiteSpace(visual.ModeHint)
            ? SweepPolarityTargetCatalog.FormatCardHint(
                SelectedSweepPolarityTargetMode,
                SweepPolarityTargetCatalog.Resolve(SelectedSweepPolarityTargetMode, SweepPolarityAutoHint))
            : visual.ModeHint;
        SweepPolarityCardHasWaveform = visual.HasWaveform;
        SweepPolarityCardMuteWaveform = visual.MuteWaveformColor;

        // Side-lobe points fill the waveform collection; the main-peak points go into a separate
        // collection.
        var accent = new PointCollection(visual.SideLobePoints.Count);
        foreach (var point in visual.SideLobePoints)
        {
            accent.Add(point);
        }

        SweepPolarityCardWaveformPoints = accent;
        var mainPeak = new PointCollection(visual.MainPeakPoints.Count);
        foreach (var point in visual.MainPeakPoints)
        {
            mainPeak.Add(point);
        }

        SweepPolarityCardMainPeakPoints = mainPeak;
        AnalyzerSweepDelayOverlayPolarityAccent = visual.Accent;
        AnalyzerSweepDelayOverlayLine2 = PolarityPhaseTrustDisplayHelper.FormatPanelValue(visual.Kind);
        // Positive maps to Ready, Negative and Mixed to Warning, and any other kind to Unknown.
        AnalyzerSweepDelayOverlayLine2StatusKind = visual.Kind switch
        {
            MeasuredPolarityKind.Positive => OperatorStatusKind.Ready,
            MeasuredPolarityKind.Negative => OperatorStatusKind.Warning,
            MeasuredPolarityKind.Mixed => OperatorStatusKind.Warning,
            _ => OperatorStatusKind.Unknown
        };
        NotifyChartDelayPanelDisplayChanged();
        // The mini-IR publish count goes up only when a waveform was actually produced.
        if (visual.HasWaveform)
        {
            _miniIrUiPublishCount++;
        }
    }

    /// <summary>UI gate only.</summary>
    public bool CanChangeSweepQuality => !IsMeasuring && !IsMeasureRunGateBusy && !IsSweepFinalizeInFlight;

    /// <summary>
    /// Requires both Sweep operator mode and the signal type "Sweep", compared without regard to
    /// case.
    /// </summary>
    public bool ShowSweepQualitySelector =>
        _operatorMeasurementMode == OperatorMeasurementMode.Sweep
        && string.Equals(SelectedSignalType, "Sweep", StringComparison.OrdinalIgnoreCase);

    public string OperatorSweepQualityTooltip => Loc.T("Operator_SweepQualityTooltip");

    /// <summary>
    /// After a valid sweep, the display uses the quality that sweep ran with, so changing the
    /// selector does not change how plotted data is framed; before that, the current selection is
    /// used.
    /// </summary>
    internal SweepQuality ResolveSweepDisplayQuality()
    {
        if (!LastSweepValid)
        {
            return SelectedSweepQuality;
        }

        return _lastMeasureSweepQuality;
    }

    /// <summary>
    /// Prefers the rate of the last measured result; a missing result or a rate of zero or less
    /// falls back to the quality sample-rate hint.
    /// </summary>
    internal double ResolveSweepDisplaySampleRateHz()
    {
        var result = _lastSweepMeasurementResult;
        if (result is not null && result.SampleRate > 0)
        {
            return result.SampleRate;
        }

        return ResolveSweepQualitySampleRateHint();
    }

    /// <summary>
    /// ShowSweepQualitySelector already requires Sweep mode, so this guard returns exactly when the
    /// operator mode is not Sweep. The start frequency comes from the quality and the end from the
    /// sample rate, and both charts get the same range.
    /// </summary>
    internal void ApplySweepProfileFrequencyAxis(string reason = "Sweep")
    {
        if (!ShowSweepQualitySelector && _operatorMeasurementMode != OperatorMeasurementMode.Sweep)
        {
            return;
        }

        var quality = ResolveSweepDisplayQuality();
        var startHz = SweepFrequencyRangePolicy.ResolveDisplayStartHz(quality);
        var endHz = SweepFrequencyRangePolicy.ResolveDisplayEndHz(ResolveSweepDisplaySampleRateHz());
        AudioChartAxisRangeHelper.EnsureFrequencyAxisRange(AnalysisPlot, startHz, endHz, reason);
        AudioChartAxisRangeHelper.EnsureFrequencyAxisRange(AnalysisPhasePlot, startHz, endHz, reason);
    }

    /// <summary>
    /// Labels are rebuilt before the legacy fields are synced, so duration and hi-res flag follow
    /// the restored selection.
    /// </summary>
    internal void InitializeSweepQualityOptions()
    {
        RefreshSweepQualityOptionLabels();
        SyncLegacySweepDurationFieldsFromQuality();
    }

    internal void RefreshSweepQualityOptionLabels()
    {
        // The selection is taken before Clear and set again after the rebuild, so rebuilding the
        // list keeps the current quality.
        var selected = SelectedSweepQuality;
        var sampleRateHint = ResolveSweepQualitySampleRateHint();
        SweepQualityOptions.Clear();
        foreach (var settings in SweepQualityProfile.AllSettings)
        {
            SweepQualityOptions.Add(new SweepQualityUiItem(
                settings.Quality,
                SweepQualityProfile.FormatLocalizedCompactDisplayLabel(settings.Quality, sampleRateHint)));
        }

        SelectedSweepQuality = selected;
        NotifySweepQualityUiChanged();
    }

    internal SweepQualitySettings ResolveActiveSweepQualitySettings() =>
        SweepQualityProfile.Get(SelectedSweepQuality);

    /// <summary>
    /// The parsed selector value is cast to int, which truncates it. If the result is zero or less,
    /// the playback format's rate is used, then the capture format's, then 48000 Hz.
    /// </summary>
    internal int ResolveSweepQualitySampleRateHint()
    {
        var fromSelector = (int)ParseSampleRateHz(SelectedSampleRate);
        if (fromSelector > 0)
        {
            return fromSelector;
        }

        return _audioEngine.PlaybackWaveFormat?.SampleRate
            ?? _audioEngine.CaptureWaveFormat?.SampleRate
            ?? 48_000;
    }

    internal double ResolveSweepCaptureTailSeconds()
    {
        var settings = ResolveActiveSweepQualitySettings();
        var tail = settings.CaptureTailSeconds;
        // Reference selections 1 and 2 add 2 seconds to the profile tail; for example, a 1.0 s
        // tail becomes 3.0 s.
        if (SweepReferenceSelectionIndex is 1 or 2)
        {
            tail += 2.0d;
        }

        return tail;
    }

    internal int ResolveSweepMeasurementTimeoutMs(int sampleRate)
    {
        var timeoutSeconds = SweepQualityProfile.GetMeasurementTimeoutSeconds(SelectedSweepQuality, sampleRate);
        // Rounding up means the timeout is never shorter than the profile value: 12.0004 s becomes
        // 12001 ms.
        return (int)Math.Ceiling(timeoutSeconds * 1000.0);
    }

    internal void LogActiveSweepQuality(int sampleRate)
    {
        ZenveTecDiag.Log(SweepQualityProfile.FormatRequiredLogLine(SelectedSweepQuality, sampleRate));
    }

    /// <summary>
    /// Writes the legacy duration and hi-res fields from the selected quality. Every quality except
    /// Fast64k sets UseHiResSweep to true.
    /// </summary>
    private void SyncLegacySweepDurationFieldsFromQuality()
    {
        var sampleRate = ResolveSweepQualitySampleRateHint();
        var duration = SweepQualityProfile.GetDurationSeconds(SelectedSweepQuality, sampleRate);
        MeasureDurationValue = duration;
        UseHiResSweep = SelectedSweepQuality != SweepQuality.Fast64k;
    }

    /// <summary>
    /// A parsable quality name wins; otherwise the quality is derived from the legacy hi-res flag,
    /// duration and sample-rate hint. Either way, the legacy fields are then rewritten from the
    /// resulting quality.
    /// </summary>
    internal void ApplySweepQualityFromSettings(string? sweepQualityName, bool useHiResSweep, double measureDurationValue)
    {
        if (SweepQualityProfile.TryParse(sweepQualityName, out var quality))
        {
            SelectedSweepQuality = quality;
        }
        else
        {
            SelectedSweepQuality = SweepQualityProfile.MigrateFromLegacy(
                useHiResSweep,
                measureDurationValue,
                ResolveSweepQualitySampleRateHint());
        }

        SyncLegacySweepDurationFieldsFromQuality();
    }

    /// <summary>
    /// Raises changes for the three quality UI properties and then updates the precision sweep
    /// level UI.
    /// </summary>
    private void NotifySweepQualityUiChanged()
    {
        OnPropertyChanged(nameof(CanChangeSweepQuality));
        OnPropertyChanged(nameof(ShowSweepQualitySelector));
        OnPropertyChanged(nameof(OperatorSweepQualityTooltip));
        NotifyPrecisionSweepLevelUi();
    }

    /// <summary>
    /// Only CanChangeSweepQuality depends on the measuring state, so only it is raised here.
    /// </summary>
    private void NotifySweepQualityUiOnMeasureStateChanged()
    {
        OnPropertyChanged(nameof(CanChangeSweepQuality));
    }

    /// <summary>
    /// Unwinds a sweep whose capture buffer never filled. The finalize flag is cleared atomically
    /// first, then progress, display, RTA and audio are stopped before IsMeasuring is cleared. The
    /// user sees the quality-specific message, while the invalid-sweep detail keeps the required
    /// and available counts. The quality gate is raised last, after all the state it reads has
    /// changed.
    /// </summary>
    internal void HandleSweepCaptureBufferTimeout(int required, int have)
    {
        Interlocked.Exchange(ref _sweepFinalizeInFlight, 0);
        StopMeasureProgressHost();
        MarkMeasureDisplaySweepEnd();
        StopLiveRta();
        TryStopAudioForMeasure();
        IsMeasuring = false;
        var message = SweepQualityProfile.FormatCaptureTimeoutUserMessage(SelectedSweepQuality);
        PushToast(message);
        StatusMessage = message;
        MarkSweepInvalid(message, $"buffer_timeout required={required} have={have}");
        NotifySweepQualityUiOnMeasureStateChanged();
    }

    /// <summary>True only for a real moderate/weak Sweep — not simulation or electrical E2E.</summary>
    internal bool ShouldConfirmLowQualitySuggestEq =>
        LastSweepValid
        && !IsDspPathValidationPass()
        && !IsElectricalLoopbackValidationPass()
        && (_lastSweepCaptureCorrelation < AdvisorCorrGoodThreshold
            || _lastSweepCaptureMicBand is LiveSignalBand.NoSignal or LiveSignalBand.Low or LiveSignalBand.Clip);
}
