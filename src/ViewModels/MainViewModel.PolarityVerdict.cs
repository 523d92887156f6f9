/*
 * Publishes the polarity verdict measured from a sweep and applies the fast, light part of a
 * captured sweep to the display. A session id raised with Interlocked and a cancellation source
 * guard one background polarity worker at a time: every reset or new evaluation raises the id and
 * cancels the previous worker, and the dispatcher-side publish drops any result whose id is no
 * longer current. RefreshPolarityVerdictFromLastMeasurementQuality routes on the quality snapshot
 * to the measuring path, the reset path or RefreshMeasuredPolarityFromSweep. That method skips
 * work when the same result, target mode and hint are already published or in flight.
 * ApplySweepCaptureStateFastLight stores light state at once and leaves array copying to a
 * background commit, which is discarded if a newer display sequence has started.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using OxyPlotCore = OxyPlot;
using OxyPlot.Series;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using MineLix.Models;
using MineLix.Services.Audio;
using MineLix.Services;
using MineLix.Services.Analysis;
using MineLix.Services.Diagnostics;
using MineLix.Services.Ui;

namespace MineLix.ViewModels;

public partial class MainViewModel
{
    /// <summary>
    /// Enters the measuring state. It invalidates any in-flight worker, drops cached results and
    /// shows the measuring text, but keeps _lastStableMeasuredPolarityKind so the next known
    /// verdict can still be compared with the previous sweep.
    /// </summary>
    internal void MarkPolarityVerdictMeasuring()
    {
        // Raising the id first means a publish already queued by an older worker carries a stale
        // id and is counted as skipped in PublishPolarityWorkerResult.
        Interlocked.Increment(ref _polaritySessionId);
        _polarityWorkerCts?.Cancel();
        _polarityWorkerCts = null;
        _polarityPublishedForResult = null;
        _lastMeasuredPolarityReport = null;
        _lastSweepPolarityResult = null;
        _lastSweepMeasurementTrust = null;
        _polarityChangedSinceLastStable = false;
        ApplyNeutralPolarityUi(LastMeasurementQualityKind.Measuring);
        ClearSweepPolarityMiniIrPreview();
    }

    /// <summary>
    /// Same teardown as the measuring state, except that the neutral UI gets Fail (the placeholder
    /// text, not the measuring text) and the delay overlay is refreshed. The last stable kind is
    /// kept.
    /// </summary>
    internal void ClearPolarityVerdictForInvalidCapture()
    {
        Interlocked.Increment(ref _polaritySessionId);
        _polarityWorkerCts?.Cancel();
        _polarityWorkerCts = null;
        _polarityPublishedForResult = null;
        _lastMeasuredPolarityReport = null;
        _lastSweepPolarityResult = null;
        _lastSweepMeasurementTrust = null;
        _polarityChangedSinceLastStable = false;
        ApplyNeutralPolarityUi(LastMeasurementQualityKind.Fail);
        ClearSweepPolarityMiniIrPreview();
        RefreshAnalyzerSweepDelayOverlay();
    }

    /// <summary>
    /// Full reset. Unlike the other teardowns it forgets the last stable kind, so the next known
    /// verdict becomes a new baseline instead of raising a change warning. Every operator line is
    /// set to a dash rather than to the neutral placeholder.
    /// </summary>
    internal void ClearPolarityVerdictForSessionReset()
    {
        Interlocked.Increment(ref _polaritySessionId);
        _polarityWorkerCts?.Cancel();
        _polarityWorkerCts = null;
        _polarityPublishedForResult = null;
        _lastMeasuredPolarityReport = null;
        _lastSweepPolarityResult = null;
        _lastSweepMeasurementTrust = null;
        _lastStableMeasuredPolarityKind = null;
        _polarityChangedSinceLastStable = false;
        OperatorPolarityLine = "—";
        OperatorPolarityStatusKind = OperatorStatusKind.Unknown;
        OperatorPolarityConfidenceLine = "—";
        OperatorCorrelationTrustLine = "—";
        OperatorLastStablePolarityLine = "—";
        ShowOperatorPolarityWarning = false;
        OperatorPolarityWarningLine = string.Empty;
        ClearSweepPolarityMiniIrPreview();
        RefreshAnalyzerSweepDelayOverlay();
    }

    /// <summary>
    /// Measuring and None take the two teardown paths. Any other kind, such as Pass or Fail,
    /// re-evaluates polarity from the last stored sweep result.
    /// </summary>
    internal void RefreshPolarityVerdictFromLastMeasurementQuality()
    {
        LastMeasurementQualityKind kind = _lastMeasurementQualitySnapshot.Kind;
        if (kind == LastMeasurementQualityKind.Measuring)
        {
            MarkPolarityVerdictMeasuring();
            return;
        }

        if (kind == LastMeasurementQualityKind.None)
        {
            ClearPolarityVerdictForSessionReset();
            return;
        }

        RefreshMeasuredPolarityFromSweep(_lastSweepMeasurementResult);
    }

    /// <summary>
    /// Starts or reuses a background polarity evaluation for a sweep result. Must run on the UI
    /// thread, because it reads view-model state and captures the inputs the worker will use.
    /// </summary>
    internal void RefreshMeasuredPolarityFromSweep(SweepMeasurementResult? result)
    {
        LastMeasurementQualityKind quality = _lastMeasurementQualitySnapshot.Kind;
        // With no result or no quality, the state is cleared and the placeholder is shown, but the
        // last stable kind survives, as it does in the measuring path.
        if (result is null || quality == LastMeasurementQualityKind.None)
        {
            Interlocked.Increment(ref _polaritySessionId);
            _polarityWorkerCts?.Cancel();
            _polarityPublishedForResult = null;
            _lastMeasuredPolarityReport = null;
            _lastSweepPolarityResult = null;
            _lastSweepMeasurementTrust = null;
            _polarityChangedSinceLastStable = false;
            ApplyNeutralPolarityUi(LastMeasurementQualityKind.None);
            ClearSweepPolarityMiniIrPreview();
            return;
        }

        if (quality == LastMeasurementQualityKind.Measuring)
        {
            MarkPolarityVerdictMeasuring();
            return;
        }

        SweepPolarityTargetMode modeTarget = SelectedSweepPolarityTargetMode;
        SweepPolarityAutoHint hint = SweepPolarityAutoHint;
        // The key is reference identity of the result plus the target mode and the hint. If all
        // three match and a result was already published, only the visual card is redrawn.
        if (ReferenceEquals(result, _polarityPublishedForResult)
            && _polarityPublishedMode == modeTarget
            && _polarityPublishedHint == hint
            && _lastSweepPolarityResult is not null)
        {
            RefreshSweepPolarityVisualCard();
            return;
        }

        // Same key but nothing published yet, and the worker is still live: a run for exactly this
        // input is in flight, so no second one starts. If that worker was cancelled, control falls
        // through and a fresh run begins.
        if (ReferenceEquals(result, _polarityPublishedForResult)
            && _polarityPublishedMode == modeTarget
            && _polarityPublishedHint == hint
            && _polarityWorkerCts is { IsCancellationRequested: false })
        {
            return;
        }

        // The key is stored before the worker finishes. That is what lets the in-flight check
        // above recognise a pending run, and the id captured here is compared again at publish
        // time.
        long sessionId = Interlocked.Increment(ref _polaritySessionId);
        _polarityWorkerCts?.Cancel();
        var cts = new CancellationTokenSource();
        _polarityWorkerCts = cts;
        _polarityPublishedForResult = result;
        _polarityPublishedMode = modeTarget;
        _polarityPublishedHint = hint;

        ClearSweepPolarityMiniIrPreview();

        // All inputs are captured on the UI thread so the worker reads no view-model fields.
        // isOperatorDisplay is true only in operator mode when the acoustic transfer-function path
        // was not used.
        double corr = ResolvePolarityAlignmentCorrelation(result);
        var frozenResult = result;
        var qualitySnap = quality;
        bool usedAcoustic = _lastSweepUsedAcousticTfPath;
        bool isOperatorDisplay = IsOperatorMode && !usedAcoustic;

        // The token given to Task.Run only stops a start that is already cancelled, so the worker
        // checks cancellation itself both before and after evaluating.
        _ = Task.Run(() =>
        {
            try
            {
                if (cts.IsCancellationRequested)
                    return;
                var swPol = Stopwatch.StartNew();
                SweepPolarityResult polarityResult = SweepPolarityEvaluator.EvaluateStandardSweep(
                    frozenResult,
                    corr,
                    null,
                    modeTarget,
                    hint);
                swPol.Stop();
                SweepMeasurementTrust trust = SweepMeasurementTrustPolicy.Evaluate(
                    frozenResult,
                    corr);

                // A cancel that arrives during the evaluation discards the result here, so no
                // dispatcher work is queued.
                if (cts.IsCancellationRequested)
                    return;

                // Without an application dispatcher, for example during shutdown, the result is
                // dropped silently.
                var dispatcher = System.Windows.Application.Current?.Dispatcher;
                if (dispatcher is null)
                    return;

                // The session check happens inside the publish on the UI thread, so a reset
                // between the end of the worker and this dispatch still wins.
                dispatcher.BeginInvoke(DispatcherPriority.Normal, () =>
                {
                    PublishPolarityWorkerResult(
                        sessionId,
                        polarityResult,
                        trust,
                        frozenResult,
                        corr,
                        qualitySnap,
                        usedAcoustic,
                        isOperatorDisplay);
                    // The elapsed time logged covers only the evaluation call, because the
                    // stopwatch was stopped before trust evaluation and dispatch.
                    ZenveTecDiag.Log(
                        AudioDiagSeverity.Verbose,
                        $"[PolarityWorker] done_ms={swPol.ElapsedMilliseconds} kind={polarityResult.DetectedPolarity} reason={polarityResult.DecisionReason}");
                });
            }
            catch (Exception ex)
            {
                // On failure only the mini IR preview is cleared, and only when the run is not
                // cancelled and its session is still current. The operator lines keep whatever
                // they already show.
                DiagnosticLog.Ui($"[PolarityWorker] failed: {ex.GetType().Name}: {ex.Message}");
                var dispatcher = System.Windows.Application.Current?.Dispatcher;
                if (dispatcher is not null && !cts.IsCancellationRequested)
                {
                    dispatcher.BeginInvoke(DispatcherPriority.Normal, () =>
                    {
                        if (sessionId != Interlocked.Read(ref _polaritySessionId))
                        {
                            // Stale skips are counted here as well. The running count is copied
                            // into the telemetry of the next published result.
                            _stalePolarityResultSkipped++;
                            return;
                        }

                        ClearSweepPolarityMiniIrPreview();
                    });
                }
            }
        }, cts.Token);
    }

    /// <summary>
    /// Runs on the dispatcher. It stores the worker output, updates the change tracking against the
    /// last stable verdict and fills every operator polarity line, then refreshes the dependent
    /// views.
    /// </summary>
    private void PublishPolarityWorkerResult(
        long sessionId,
        SweepPolarityResult polarityResult,
        SweepMeasurementTrust trust,
        SweepMeasurementResult result,
        double corr,
        LastMeasurementQualityKind quality,
        bool usedAcoustic,
        bool isOperatorDisplay)
    {
        // A result from an older session is counted and ignored, so teardown paths never get
        // overwritten by a late worker.
        if (sessionId != Interlocked.Read(ref _polaritySessionId))
        {
            _stalePolarityResultSkipped++;
            return;
        }

        var swPub = Stopwatch.StartNew();
        MeasuredPolarityReport polarityReport = SweepPolarityEvaluator.ToReport(polarityResult);
        // Stores a new result object that copies each listed field. It gets its own telemetry,
        // where the preview point count comes from the preview samples and the stale count is a
        // snapshot of the view-model counter.
        _lastSweepPolarityResult = new SweepPolarityResult
        {
            DetectedPolarity = polarityResult.DetectedPolarity,
            NormalScore = polarityResult.NormalScore,
            InvertedScore = polarityResult.InvertedScore,
            BestScore = polarityResult.BestScore,
            ScoreMargin = polarityResult.ScoreMargin,
            DecisionConfidence = polarityResult.DecisionConfidence,
            IsDecisionValid = polarityResult.IsDecisionValid,
            DecisionReason = polarityResult.DecisionReason,
            ConfidenceTier = polarityResult.ConfidenceTier,
            CanAutoApply = polarityResult.CanAutoApply,
            SelectedTargetMode = polarityResult.SelectedTargetMode,
            ResolvedTargetMode = polarityResult.ResolvedTargetMode,
            CrossoverStatus = polarityResult.CrossoverStatus,
            PrimarySignedPeak = polarityResult.PrimarySignedPeak,
            PrimaryDirectIrPreview = polarityResult.PrimaryDirectIrPreview,
            PolaritySource = polarityResult.PolaritySource,
            DirectIrPolarity = polarityResult.DirectIrPolarity,
            PhaseDualScorePolarity = polarityResult.PhaseDualScorePolarity,
            Telemetry = new SweepPolarityTelemetry
            {
                PolarityWorkerDurationMs = polarityResult.Telemetry.PolarityWorkerDurationMs,
                PolarityBandsEvaluated = polarityResult.Telemetry.PolarityBandsEvaluated,
                PolarityEarlyExitCount = polarityResult.Telemetry.PolarityEarlyExitCount,
                PolarityFftSize = polarityResult.Telemetry.PolarityFftSize,
                MiniIrPreviewPointCount = polarityResult.PrimaryDirectIrPreview.Samples.Count,
                MiniIrUiPublishCount = _miniIrUiPublishCount + 1,
                StalePolarityResultSkipped = _stalePolarityResultSkipped,
            },
        };
        _lastSweepMeasurementTrust = trust;
        _lastMeasuredPolarityReport = polarityReport;

        // A Fail quality is handed to the display helper as Pass. Every other kind passes through
        // unchanged.
        LastMeasurementQualityKind qualityForDisplay = quality == LastMeasurementQualityKind.Fail
            ? LastMeasurementQualityKind.Pass
            : quality;
        PolarityPhaseTrustDisplayHelper.ResolvePolarityDisplay(
            qualityForDisplay,
            polarityReport,
            corr,
            usedAcoustic,
            result,
            isOperatorDisplay);

        OperatorPolarityLine = SweepPolarityEvaluator.FormatOperatorPolarityValue(polarityReport);
        OperatorPolarityStatusKind = PolarityPhaseTrustDisplayHelper.ResolvePolarityStatusKind(polarityReport);
        OperatorPolarityRowLabel = "Cực tính";
        // The source comes from the stored result. Only when that gives no value is it resolved
        // from the decision reason text of the report.
        SweepPolaritySourceKind polSource = _lastSweepPolarityResult?.PolaritySource
            ?? SweepPolaritySourceHelper.Resolve(polarityReport.PolarityDecisionReason);
        // The text appended to the tooltip is fixed. The figures in it are not read from the
        // evaluator here.
        OperatorPolarityTooltip = SweepPolaritySourceHelper.FormatDiagnosticLine(polSource) +
            " · Cực tính multi-band Direct IR + phase fallback (ngưỡng 50%, margin 0.08).";

        SweepOutInSessionLogger.PolarityResult(
            polarityResult.DetectedPolarity,
            polarityResult.DecisionReason,
            polarityResult.BestScore,
            polarityResult.ScoreMargin,
            polarityResult.PrimarySignedPeak,
            polarityResult.PrimaryDirectIrPreview.HasValidWaveform,
            polSource);

        // Publishing a new verdict resets the phase-preview inversion toggle and notifies its
        // button label, so the preview starts from the measured polarity.
        if (_phasePreviewPolarityInverted)
        {
            _phasePreviewPolarityInverted = false;
            OnPropertyChanged(nameof(PhaseToolsPolarityButtonLabel));
        }

        // When a known verdict differs from the stored stable kind, the flag is set but the stable
        // kind stays the old one. Example: stable Positive, new Negative sets the flag; another
        // Negative keeps it set; a Positive clears it. The first known verdict after a reset
        // becomes the stable kind.
        if (polarityReport.IsKnown)
        {
            if (_lastStableMeasuredPolarityKind is MeasuredPolarityKind prev
                && prev != polarityReport.Kind)
                _polarityChangedSinceLastStable = true;
            else
            {
                _lastStableMeasuredPolarityKind = polarityReport.Kind;
                _polarityChangedSinceLastStable = false;
            }
        }
        else
        {
            // An unknown verdict clears the flag but leaves the stable kind, so a later known
            // verdict is still compared with it.
            _polarityChangedSinceLastStable = false;
        }

        OperatorPolarityConfidenceLine = SweepPolarityEvaluator.FormatOperatorConfidenceLine(polarityReport);
        OperatorCorrelationTrustLine = trust.CorrelationDisplayLine;
        // A null stable kind, or any kind other than Positive and Negative, shows a dash.
        OperatorLastStablePolarityLine = _lastStableMeasuredPolarityKind switch
        {
            MeasuredPolarityKind.Positive => "THUẬN",
            MeasuredPolarityKind.Negative => "ĐẢO",
            _ => "—",
        };

        // The change warning takes priority over the correlation warning. The correlation warning
        // is shown only when its formatted text is not blank.
        if (_polarityChangedSinceLastStable)
        {
            ShowOperatorPolarityWarning = true;
            OperatorPolarityWarningLine =
                "Polarity changed since last sweep — check DALVEVO polarity / wiring / inversion.";
        }
        else
        {
            string warn = SweepMeasurementTrustPolicy.FormatCorrelationWarning(trust, polarityResult);
            ShowOperatorPolarityWarning = !string.IsNullOrWhiteSpace(warn);
            OperatorPolarityWarningLine = warn;
        }

        // These refreshes run after every field above is set, so they read the new report and
        // trust.
        RefreshSweepPolarityVisualCard();
        RefreshAnalyzerSweepDelayOverlay();
        RefreshSweepIrDiagnosticsOnly();
        if (IsAnalysisIrChartRowVisible)
            RefreshAnalysisIrChartFromLastSweep();

        swPub.Stop();
        // Only slow publishes are logged: 5 ms or more.
        if (swPub.ElapsedMilliseconds >= 5)
        {
            DiagnosticLog.Ui(
                $"[PolarityPublish] ui_ms={swPub.ElapsedMilliseconds} bands={polarityResult.Telemetry.PolarityBandsEvaluated} " +
                $"fft={polarityResult.Telemetry.PolarityFftSize}");
        }
    }

    /// <summary>
    /// The measuring kind gets the progress text and every other kind gets the placeholder. The
    /// stable kind, the tooltip and the change flag are left untouched.
    /// </summary>
    private void ApplyNeutralPolarityUi(LastMeasurementQualityKind quality)
    {
        OperatorPolarityLine = quality == LastMeasurementQualityKind.Measuring ? "Measuring…" : "CHƯA XÁC ĐỊNH";
        OperatorPolarityStatusKind = OperatorStatusKind.Unknown;
        OperatorPolarityRowLabel = "Cực tính";
        OperatorPolarityConfidenceLine = "—";
        OperatorCorrelationTrustLine = "—";
        OperatorLastStablePolarityLine = "—";
        ShowOperatorPolarityWarning = false;
        OperatorPolarityWarningLine = string.Empty;
    }

    private void TryAutoApplySweepPolarityPreview(MeasuredPolarityReport report, SweepMeasurementTrust trust)
    {
        _ = report;
        _ = trust;
    }

    /// <summary>
    /// Evaluates synchronously on the caller's thread through the acoustic transfer-function
    /// evaluator, with no caching and no session check.
    /// </summary>
    internal MeasuredPolarityReport EvaluatePolarityForDisplay(
        SweepMeasurementResult result,
        double alignmentCorrelation)
        => SweepPolarityEvaluator.EvaluateForAcousticTf(result, alignmentCorrelation);

    /// <summary>
    /// Priority order: the sub-low-band gate snapshot's own correlation first. Next, if external
    /// transfer-function metrics exist, their polarity correlation when finite, otherwise their
    /// correlation at the forced delay, which is returned even if not finite. Last, the sweep
    /// result's own alignment correlation.
    /// </summary>
    private double ResolvePolarityAlignmentCorrelation(SweepMeasurementResult result)
    {
        if (_lastMeasurementQualitySnapshot.UsesSubLowBandQualityGate)
            return _lastMeasurementQualitySnapshot.ResolveQualityAlignmentCorrelation();

        var ext = _lastExternalTfMetrics;
        if (ext is not null)
        {
            double polarity = ext.PolarityAlignmentCorrelation;
            if (double.IsFinite(polarity))
                return polarity;
            return ext.AlignmentCorrelationAtForcedDelay;
        }

        return result.AlignmentCorrelation;
    }

    /// <summary>
    /// True only when quality is Pass, a sweep result exists and the gate helper accepts it with
    /// the same correlation rule the worker uses.
    /// </summary>
    internal bool IsCurrentMeasuredPolarityKnownForFirGate()
    {
        if (_lastMeasurementQualitySnapshot.Kind != LastMeasurementQualityKind.Pass)
            return false;
        var r = _lastSweepMeasurementResult;
        return r is not null
            && MeasurementPolarityGateHelper.IsKnownForFirGate(
                r,
                _lastSweepUsedAcousticTfPath,
                ResolvePolarityAlignmentCorrelation(r),
                _lastMeasuredPolarityReport);
    }

    /// <summary>
    /// Unknown unless quality is Pass and a result exists. Otherwise the kind is delegated with the
    /// same inputs as the FIR gate check above.
    /// </summary>
    internal MeasuredPolarityKind CurrentMeasuredPolarityKind
    {
        get
        {
            if (_lastMeasurementQualitySnapshot.Kind != LastMeasurementQualityKind.Pass)
                return MeasuredPolarityKind.Unknown;
            var r = _lastSweepMeasurementResult;
            if (r is null)
                return MeasuredPolarityKind.Unknown;
            return MeasurementPolarityGateHelper.ResolveKindForFirGate(
                r,
                _lastSweepUsedAcousticTfPath,
                ResolvePolarityAlignmentCorrelation(r),
                _lastMeasuredPolarityReport);
        }
    }

    /// <summary>
    /// Reads only the published report, which is null before the first publish and after any
    /// teardown, so the value is false then.
    /// </summary>
    internal bool OverlayShowsKnownPolarity =>
        _lastMeasuredPolarityReport is { IsKnown: true };

    /// <summary>
    /// Evaluates afresh through the acoustic evaluator and does not read the published report from
    /// the worker.
    /// </summary>
    internal string FormatDelayFinderIrPolarityLine(SweepMeasurementResult r, double alignmentCorrelation)
    {
        MeasuredPolarityReport pol = EvaluatePolarityForDisplay(r, alignmentCorrelation);
        return pol.Kind switch
        {
            MeasuredPolarityKind.Positive => "Impulse polarity: Normal (+)",
            MeasuredPolarityKind.Negative => "Impulse polarity: Inverted (-)",
            _ => "Polarity: Unknown",
        };
    }

    public string DisplayPipelineStatus
    {
        get => _displayPipelineStatus;
        private set
        {
            // An ordinal comparison skips identical values, so no redundant change notification is
            // raised.
            if (string.Equals(_displayPipelineStatus, value, StringComparison.Ordinal))
                return;
            _displayPipelineStatus = value;
            OnPropertyChanged(nameof(DisplayPipelineStatus));
        }
    }

    /// <summary>
    /// Empty whenever no measurement runs. The percentage uses the "0" format, so a progress of
    /// 42.6 reads 43%. Pink noise shows a line only for finite captures; any other signal type gets
    /// an empty string.
    /// </summary>
    public string SweepMeasureProgressLine
    {
        get
        {
            if (!IsMeasuring)
                return string.Empty;
            if (string.Equals(SelectedSignalType, "Sweep", StringComparison.OrdinalIgnoreCase))
                return $"Sweeping… {MeasurementProgress:0}%";
            if (IsPinkNoiseSignalType(SelectedSignalType) && !IsPinkInfiniteCapture)
                return $"Measuring pink noise RTA… {MeasurementProgress:0}%";
            return string.Empty;
        }
    }

    public bool ShowSweepMeasureProgressLine => !string.IsNullOrEmpty(SweepMeasureProgressLine);

    /// <summary>
    /// Covers measurements with no specific line, such as an infinite pink capture, so exactly one
    /// of the two progress lines shows while measuring.
    /// </summary>
    public bool ShowGenericMeasureProgressLine => IsMeasuring && !ShowSweepMeasureProgressLine;

    internal void WarmPreArmedMeasurementDisplayPipeline()
    {
        // The sample rate is parsed and truncated to an int before pre-arming.
        int sr = (int)ParseSampleRateHz(SelectedSampleRate);
        _preArmedDisplayPipeline.PreArmForSweep(
            sr,
            SelectedSweepQuality,
            MaxIrSamplesForLazyWaterfall,
            512);
        DisplayPipelineStatus = "Display pipeline ready — waiting for sweep.";
        ZenveTecDiag.Log("[PreArm] warm-up complete");
    }

    /// <summary>
    /// Resets the fast-plot flag and the display timing at the start of each measurement. The
    /// status text changes only if an earlier pre-arm succeeded.
    /// </summary>
    internal void NotifyMeasureDisplayPipelineArmed()
    {
        _fastMagnitudePlotApplied = false;
        _measureDisplayTiming.Reset();
        if (_preArmedDisplayPipeline.IsArmed)
            DisplayPipelineStatus = "Measuring — display pipeline armed.";
    }

    internal void MarkMeasureDisplaySweepStart() => _measureDisplayTiming.MarkSweepStart();

    internal void MarkMeasureDisplaySweepEnd() => _measureDisplayTiming.MarkSweepEnd();

    /// <summary>
    /// Applies a finished capture on the dispatcher using only cheap steps. Display arrays are
    /// stored directly, while raw and solver arrays stay null until the deferred commit fills them.
    /// </summary>
    private void ApplySweepCaptureStateFastLight(
        SweepMeasurementResult result,
        double[] rawFreq,
        double[] rawSweepDbUncalibrated,
        double[] calibratedDb,
        double[] displayFreq,
        double[] displayDbSmoothed,
        double[]? displayCanonicalDb = null,
        double[]? displayUncalibratedDb = null,
        double[]? displayCoherenceGamma2 = null,
        LastMeasurementQualitySnapshot? precomputedQuality = null)
    {
        var sw = Stopwatch.StartNew();
        // Preview and fine-delay state from the previous capture are cleared before the new result
        // is stored.
        ClearDiagnosticPreviewState();
        ClearPhaseFineDelayState();
        _lastSweepMeasurementResult = result;
        LastSweepValid = true;
        ApplySweepCaptureLevelsFast(result);
        // A precomputed quality snapshot is used when supplied; otherwise quality is finalized
        // from the capture.
        if (precomputedQuality is not null)
            ApplyPrecomputedMeasurementQuality(precomputedQuality);
        else
            FinalizeLastMeasurementQualityFromCapture();
        _lastMeasureReadinessRefMicOk = false;
        HideSweepMeasureFailureOverlay();
        LastSweepErrorSummary = string.Empty;
        // A zero or negative used sample count is stored as 0.
        LastSweepSampleCount = result.UsedSampleCount > 0 ? result.UsedSampleCount : 0;
        _persistedSweepDelayMs = result.TotalMeasuredDelayMs;
        _persistedSweepGateMs = result.GateEndMs;
        _lastMeasuredFreq = displayFreq;
        _lastMeasuredDb = displayDbSmoothed;
        // Optional display arrays are accepted only when non-empty and the same length as
        // displayFreq. For example, 399 canonical points against 400 frequencies gives null.
        _lastMeasuredDisplayCanonicalDb = displayCanonicalDb is not null && displayCanonicalDb.Length > 0 &&
                                          displayCanonicalDb.Length == displayFreq.Length
            ? displayCanonicalDb
            : null;
        _lastMeasuredDisplayUncalibratedDb = displayUncalibratedDb is not null && displayUncalibratedDb.Length > 0 &&
                                             displayUncalibratedDb.Length == displayFreq.Length
            ? displayUncalibratedDb
            : null;
        // Không đánh dấu lock / stage done cho đến deferred worker xong — tránh lazy tier chạy nặng trên dispatcher ngay sau sweep.
        _lastSingleSweepRawFreq = null;
        _lastSingleSweepRawDb = null;
        _lastGalbevelAveragedRawFreq = null;
        _lastGalbevelAveragedRawDb = null;
        _lastMeasuredRawFreq = null;
        _lastMeasuredRawDb = null;
        // Solver inputs read as null in the gap before the background commit runs.
        _lastSolverMeasuredFreq = null;
        _lastSolverMeasuredDb = null;
        // Coherence is stored as a copy, so later changes to the caller's array do not reach it.
        _lastMeasuredCoherenceGamma2 = displayCoherenceGamma2 is not null && displayCoherenceGamma2.Length > 0 &&
                                       displayCoherenceGamma2.Length == displayFreq.Length
            ? (double[])displayCoherenceGamma2.Clone()
            : null;
        QueueDeferredSweepMagnitudeLockCapture(result, displayFreq, rawSweepDbUncalibrated, calibratedDb);
        _freezeMeasuredUntilNextMeasure = true;
        _measuredSeriesSource = MeasuredSeriesSourceKind.SweepMeasured;
        SweepLastSummary = BuildSweepMeasurementSummaryLine(result);
        _lastGalbevelInterPassHfMeanAbsDiffDb = null;
        ApplyBasicDelayBadgeFromResult(result);
        NotifySmartAutoLabFirStateChanged();
        RefreshSafeShellIoDisplay();
        sw.Stop();
        ZenveTecDiag.Log($"[FastLight] applied in {sw.ElapsedMilliseconds} ms");
        LogSweepTrustStateAfterFinalize();
        RefreshSweepTrebleWarningDisplay();

        // The display sequence is read now. If a newer measurement raises it before the commit
        // lands, the commit is dropped.
        int captureSeq = Volatile.Read(ref _measurementDisplaySeq);
        // Coherence from the result is passed on only when its length matches rawFreq; otherwise
        // null is passed.
        QueueDeferredSweepRawStateCommit(
            captureSeq,
            rawFreq,
            rawSweepDbUncalibrated,
            calibratedDb,
            displayFreq,
            displayCanonicalDb,
            result.MagnitudeCoherenceGamma2.Length == rawFreq.Length
                ? result.MagnitudeCoherenceGamma2
                : null);
    }

    /// <summary>
    /// Copies raw arrays off the UI thread and commits them on the dispatcher. Only the latest
    /// request stays active, because the previous source is cancelled and disposed first.
    /// </summary>
    private void QueueDeferredSweepRawStateCommit(
        int seq,
        double[] rawFreq,
        double[] rawSweepDbUncalibrated,
        double[] calibratedDb,
        double[] displayFreq,
        double[]? displayCanonicalDb,
        double[]? coherenceGamma2)
    {
        _deferredRawStateCts?.Cancel();
        _deferredRawStateCts?.Dispose();
        _deferredRawStateCts = new CancellationTokenSource();
        var token = _deferredRawStateCts.Token;

        _ = Task.Run(() =>
        {
            try
            {
                if (token.IsCancellationRequested)
                    return;

                var sw = Stopwatch.StartNew();
                // The worker stores copies, not the caller's arrays. rawFreq and calibratedDb are
                // each cloned twice, so the measured and solver fields never share an array.
                var rawFreqClone = (double[])rawFreq.Clone();
                var rawSweepClone = (double[])rawSweepDbUncalibrated.Clone();
                var calClone = (double[])calibratedDb.Clone();
                var solverFreqClone = (double[])rawFreq.Clone();
                var solverCalClone = (double[])calibratedDb.Clone();
                // The given canonical curve is copied when present. Otherwise the calibrated raw
                // curve is resampled onto the display frequencies.
                var canonical = displayCanonicalDb is not null && displayCanonicalDb.Length > 0
                    ? (double[])displayCanonicalDb.Clone()
                    : SpectrumPlotDisplayPipeline.ResampleLinearLogMagnitude(rawFreqClone, calClone, displayFreq);
                var cohClone = coherenceGamma2 is not null && coherenceGamma2.Length > 0
                    ? (double[])coherenceGamma2.Clone()
                    : null;

                // A cancel at this point throws into the catch below, which only logs it.
                token.ThrowIfCancellationRequested();
                sw.Stop();
                long elapsedMs = sw.ElapsedMilliseconds;

                // The commit runs at Background priority and is discarded if its token was
                // cancelled or the display sequence has moved on.
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
                {
                    if (token.IsCancellationRequested)
                        return;
                    if (seq != Volatile.Read(ref _measurementDisplaySeq))
                        return;

                    _lastSingleSweepRawFreq = rawFreqClone;
                    _lastSingleSweepRawDb = rawSweepClone;
                    _lastMeasuredRawFreq = rawFreqClone;
                    _lastMeasuredRawDb = calClone;
                    _lastSolverMeasuredFreq = solverFreqClone;
                    _lastSolverMeasuredDb = solverCalClone;
                    _lastMeasuredDisplayCanonicalDb = canonical;
                    _lastMeasuredCoherenceGamma2 = cohClone;
                    // The coherence overlay is reapplied once its data exists, which only happens
                    // when the overlay is enabled and the last sweep is valid.
                    if (SweepCoherenceOverlayEnabled && LastSweepValid)
                        ApplySweepCoherenceOverlayVisibility(true);

                    ZenveTecDiag.Log($"[FastLight] raw state committed in {elapsedMs} ms (background)");
                }, DispatcherPriority.Background);
            }
            catch (OperationCanceledException)
            {
                ZenveTecDiag.Log("[FastLight] raw state commit cancelled");
            }
            catch (Exception ex)
            {
                ZenveTecDiag.Log($"[FastLight] raw state commit warning: {ex.Message}");
            }
        }, token);
    }

    /// <summary>
    /// Technician mode leaves the badge alone. A delay of 3.456 shows as "Delay: ~3.46 ms"; a
    /// non-finite delay keeps the old line, but a notification is still raised.
    /// </summary>
    private void ApplyBasicDelayBadgeFromResult(SweepMeasurementResult result)
    {
        if (IsTechnicianMode)
            return;

        if (double.IsFinite(result.TotalMeasuredDelayMs))
            OperatorDelayStatusLine = $"Delay: ~{result.TotalMeasuredDelayMs:0.##} ms";
        OnPropertyChanged(nameof(OperatorDelayStatusLine));
    }

    /// <summary>
    /// After a measurement that has phase data, forces the "Magnitude + Phase" chart mode unless an
    /// IR chart mode is selected.
    /// </summary>
    private void EnsurePostMeasureChartVisibility(bool deferLayoutRefresh = false)
    {
        var resultPhase = _lastSweepMeasurementResult;
        if (resultPhase?.PhaseRadians is not { Length: > 0 })
            return;

        if (AnalysisChartLayoutHelper.IsIrChartMode(SelectedSweepMagnitudePhaseDisplayMode))
            return;

        ShowSweepPhase = true;
        if (!string.Equals(SelectedSweepMagnitudePhaseDisplayMode, "Magnitude + Phase", StringComparison.Ordinal))
        {
            // The flag stays true only while the setter runs, and the finally block resets it even
            // if the setter throws.
            _applyingSweepMagnitudePhaseDisplayMode = true;
            try
            {
                SelectedSweepMagnitudePhaseDisplayMode = "Magnitude + Phase";
            }
            finally
            {
                _applyingSweepMagnitudePhaseDisplayMode = false;
            }
        }

        // Callers that pass true must refresh the layout themselves.
        if (!deferLayoutRefresh)
            RefreshAnalysisChartLayout();
    }
}
