/*
 * Runs the FULL/SUB phase-match analysis. RunPhaseMatchAnalysisAsync snapshots the captured traces
 * and the align band, runs SubAlignAnalyzer on the thread pool under a 5-second self-cancelling
 * token, then hands the outcome to the UI dispatcher. There, FinishPhaseMatchAnalysisOnUi
 * publishes a recommendation or a failure reason. A generation counter shared with
 * ResetPhaseMatchWorkflowState lets a newer run or a reset silently drop a late outcome, and
 * _phaseMatchAnalysisCts belongs to whichever run holds the current generation. The remaining
 * helpers report faults of detached tasks, gate captures on measurement quality, build failure
 * text and write "[PhaseMatch]" diagnostic lines.
 */
using System;

using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.Versioning;
using System.Threading;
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
        /// <summary>
        /// Attaches a fault-only continuation to a detached analysis task, so exceptions escaping
        /// it are logged and turned into a failure status instead of staying unobserved.
        /// </summary>
        private void ObservePhaseMatchAnalysisTask(Task task)
        {
            task.ContinueWith(
                t =>
                {
                    // With OnlyOnFaulted this body only runs for faults; the null check keeps the
                    // loop below from throwing if Exception is absent.
                    if (!t.IsFaulted || t.Exception is null)
                        return;
                    // Flatten unwraps nested AggregateExceptions so each inner failure gets its
                    // own log line.
                    foreach (var ex in t.Exception.Flatten().InnerExceptions)
                        LogPhaseMatch($"unhandledTaskException exception={ex.Message}");
                    // The status check and the publish touch view-model state, so they run on the
                    // UI thread.
                    UiAppDispatcher.BeginInvoke(() =>
                    {
                        // A run that already produced a valid analysis or reached a terminal
                        // status keeps it; the fault is then only logged.
                        if (HasValidPhaseMatchAnalysis || IsPhaseMatchStatusTerminal())
                            return;
                        FinalizePhaseMatchAnalysisFailure(ShortError(t.Exception.GetBaseException()));
                    });
                },
                CancellationToken.None,
                TaskContinuationOptions.OnlyOnFaulted,
                TaskScheduler.Default);
        }

        /// <summary>
        /// Performs one analysis run; autoTriggered only changes the log line here.
        /// </summary>
        private async Task RunPhaseMatchAnalysisAsync(bool autoTriggered)
        {
            LogPhaseMatch(
                $"analyzeEnter thread={Environment.CurrentManagedThreadId} dispatcher={UiAppDispatcher.CheckAccess()}");
            // Both captures are required; without them a failure is published on the UI thread
            // before any generation or token is created.
            if (_subAlignFullTrace is null || _subAlignSubTrace is null)
            {
                await PublishPhaseMatchAnalysisFailureOnUiAsync("missing FULL or SUB trace").ConfigureAwait(false);
                return;
            }

            // Re-entrancy guard: a second call during a run returns without touching that run's
            // generation or token source.
            if (_isPhaseMatchAnalyzing)
            {
                LogPhaseMatch("analyzeBlocked reason=already_analyzing");
                return;
            }

            // The generation is taken before the old token source is disposed, so an older run
            // finishing later sees a mismatch in FinishPhaseMatchAnalysisOnUi and is dropped.
            var generation = Interlocked.Increment(ref _phaseMatchAnalysisGeneration);
            CancelPhaseMatchAnalysisRun();
            // The token cancels itself after 5000 ms, and that cancellation is what the timeout
            // catch below reports as "analysis timeout".
            _phaseMatchAnalysisCts = new CancellationTokenSource(
                TimeSpan.FromMilliseconds(5000d));
            var analysisToken = _phaseMatchAnalysisCts.Token;

            var band = ResolvePhaseMatchAlignBand();
            var bandLow = band.LowHz;
            var bandHigh = band.HighHz;
            // Local copies keep the background lambda on these traces even if the fields are
            // replaced during the run.
            var fullRef = _subAlignFullTrace;
            var subRef = _subAlignSubTrace;

            // Set before the status and UI refresh so IsPhaseMatchStatusAnalyzing and the button
            // states already see the run as active.
            _isPhaseMatchAnalyzing = true;
            SetPhaseMatchStatus(
                "PhaseMatch_Status_Analyzing",
                false,
                bandLow.ToString("0", CultureInfo.InvariantCulture),
                bandHigh.ToString("0", CultureInfo.InvariantCulture));
            RefreshSubAlignUi();
            LogPhaseMatch(
                $"analyzeStart band={bandLow:0}-{bandHigh:0}Hz autoTriggered={(autoTriggered ? "true" : "false")}");

            SubAlignAnalysisResult? result = null;
            var failureReason = string.Empty;
            try
            {
                LogPhaseMatch("analyzeComputeStart");
                try
                {
                    // ConfigureAwait(false) lets the code after the await continue off the UI
                    // thread, which is why the final hand-off goes through the dispatcher.
                    result = await Task.Run(
                        () =>
                        {
                            var stopwatch = Stopwatch.StartNew();
                            // The analyzer works on clones rather than on the trace objects the UI
                            // holds.
                            var fullAnalysis = SubAlignTraceCaptureHelper.CloneForAnalysis(fullRef);
                            var subAnalysis = SubAlignTraceCaptureHelper.CloneForAnalysis(subRef);
                            LogPhaseMatch(
                                $"analyzeStage=clone ms={stopwatch.ElapsedMilliseconds}");
                            return SubAlignAnalyzer.AnalyzeForPhaseMatch(
                                fullAnalysis,
                                subAnalysis,
                                bandLow,
                                bandHigh,
                                analysisToken);
                        },
                        analysisToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (analysisToken.IsCancellationRequested)
                {
                    // This counts as a timeout only when this run's token fired; any other
                    // OperationCanceledException falls through to the generic catch below.
                    failureReason = "analysis timeout";
                    LogPhaseMatch($"analyzeTimeout afterMs={5000}");
                }
                catch (Exception ex)
                {
                    // Any other exception becomes a short failure reason and leaves result null.
                    failureReason = ShortError(ex);
                    LogPhaseMatch($"analyzeException exception={ex.Message}");
                    ZenveTecDiag.LogException(ex, "[PhaseMatch] analyzeCompute");
                }

                if (result is not null)
                {
                    // InsufficientData (no FULL/SUB overlap in the band) is a returned result but
                    // counts as a failure. PublishPhaseMatchAnalysisResult routes it the same way.
                    var resultType = result.Status == SubAlignMatchStatus.InsufficientData
                        ? "Fail"
                        : "Success";
                    LogPhaseMatch(
                        $"analyzeComputeEnd resultType={resultType} binsUsed={result.BinsUsed}");
                }
            }
            catch (Exception ex)
            {
                // If result was already assigned before this exception, it is still published,
                // because FinishPhaseMatchAnalysisOnUi checks result before failureReason.
                failureReason = ShortError(ex);
                LogPhaseMatch($"analyzeException exception={ex.Message}");
                ZenveTecDiag.LogException(ex, "[PhaseMatch] analyzeOuter");
            }

            // Values are copied into locals for the dispatcher closure; the band is the one
            // resolved at run start.
            var capturedResult = result;
            var capturedFailure = failureReason;
            var capturedGeneration = generation;
            // BeginInvoke does not wait, so this method's task completes before the UI callback
            // runs, and _isPhaseMatchAnalyzing stays true until then.
            UiAppDispatcher.BeginInvoke(
                () => FinishPhaseMatchAnalysisOnUi(
                    capturedGeneration,
                    capturedResult,
                    capturedFailure,
                    bandLow,
                    bandHigh),
                System.Windows.Threading.DispatcherPriority.Normal);
        }

        /// <summary>
        /// UI-thread completion of a run. It drops superseded outcomes, disposes the token source,
        /// then publishes a result, a failure reason or a fallback failure.
        /// </summary>
        private void FinishPhaseMatchAnalysisOnUi(
            int generation,
            SubAlignAnalysisResult? result,
            string failureReason,
            double bandLowHz,
            double bandHighHz)
        {
            // A newer run or ResetPhaseMatchWorkflowState bumped the generation and already
            // disposed this run's token source. This outcome is discarded, and the newer run's
            // token source and flags are left to that owner.
            if (generation != Volatile.Read(ref _phaseMatchAnalysisGeneration))
                return;
            // Only the current generation reaches this line, so the token source released here is
            // this run's own.
            CancelPhaseMatchAnalysisRun();

            if (result is not null)
            {
                LogPhaseMatch("publishStart dispatcher=true");
                PublishPhaseMatchAnalysisResult(result, bandLowHz, bandHighHz);
                LogPhaseMatch(
                    $"publishSuccess status=\"{PhaseMatchWorkflowStatus}\"");
            }
            else if (!string.IsNullOrWhiteSpace(failureReason))
            {
                PublishPhaseMatchAnalysisFailure(failureReason, bandLowHz, bandHighHz);
            }
            else if (IsPhaseMatchStatusAnalyzing()
                     && !HasValidPhaseMatchAnalysis)
            {
                // Fallback: neither a result nor a reason arrived while the status still reads
                // analyzing without a valid analysis, so the run is closed with a generic failure
                // instead of staying stuck.
                PublishPhaseMatchAnalysisFailure(
                    "analysis did not complete",
                    bandLowHz,
                    bandHighHz);
            }

            // Cleared after any publish path, so the log line and RefreshSubAlignUi below see the
            // run as finished.
            _isPhaseMatchAnalyzing = false;
            LogPhaseMatch(
                $"analyzeFinally status=\"{PhaseMatchWorkflowStatus}\" " +
                $"hasValid={HasValidPhaseMatchAnalysis} canPreview={CanApplySubAlignVirtualDelay} " +
                $"isAnalyzing={_isPhaseMatchAnalyzing}");
            RefreshSubAlignUi();
        }

        /// <summary>
        /// Publishes a failure on the UI thread, synchronously when already there; otherwise the
        /// returned Task completes once the dispatcher has run the publish.
        /// </summary>
        private Task PublishPhaseMatchAnalysisFailureOnUiAsync(string reason)
        {
            if (UiAppDispatcher.CheckAccess())
            {
                PublishPhaseMatchAnalysisFailure(reason);
                return Task.CompletedTask;
            }

            return UiAppDispatcher.InvokeAsync(
                    () => PublishPhaseMatchAnalysisFailure(reason),
                    System.Windows.Threading.DispatcherPriority.Normal)
                .Task;
        }

        /// <summary>
        /// Cancels, disposes and clears the current token source; a null field makes every step a
        /// no-op.
        /// </summary>
        private void CancelPhaseMatchAnalysisRun()
        {
            try
            {
                // Any exception from Cancel is swallowed so disposal and clearing still happen.
                _phaseMatchAnalysisCts?.Cancel();
            }
            catch
            {
                // ignore
            }

            _phaseMatchAnalysisCts?.Dispose();
            _phaseMatchAnalysisCts = null;
        }

        private void PublishPhaseMatchAnalysisResult(
            SubAlignAnalysisResult result,
            double bandLowHz,
            double bandHighHz)
        {
            // InsufficientData is published as a failure, using the reason built from the result
            // itself.
            if (result.Status == SubAlignMatchStatus.InsufficientData)
            {
                PublishPhaseMatchAnalysisFailure(
                    BuildPhaseMatchFailureReason(result, bandLowHz, bandHighHz));
                return;
            }

            _subAlignAnalysisResult = result;
            _isPhaseMatchAnalyzing = false;
            SetPhaseMatchRecommendationStatus(result);
            LogPhaseMatch(
                $"recommendation target={result.RecommendedDelayTarget} " +
                $"delayMs={result.RecommendedDelayMs:0.##} " +
                $"polarity={FormatPolarityForLog(result.PolarityRecommendation)} " +
                $"confidence={result.Confidence}");
            LogPhaseMatch($"analyzeSuccess recommendation={PhaseMatchWorkflowStatus}");
            RefreshSubAlignUi();
            // The overlay is shown last, after the stored result and status have refreshed the UI.
            ShowPhaseMatchResultOverlay();
        }

        /// <summary>
        /// Previews the recommended virtual delay on the chart and turns the overlay on; it does
        /// nothing without a valid analysis.
        /// </summary>
        private void TryApplyPhaseMatchChartOverlay()
        {
            if (!HasValidPhaseMatchAnalysis)
                return;

            LogPhaseMatch("overlayStart");
            try
            {
                ApplyPhaseMatchVirtualDelayPreview(useRecommendation: true);
                ShowSubAlignOverlay = true;
                LogPhaseMatch("overlaySuccess");
            }
            catch (Exception ex)
            {
                LogPhaseMatch($"overlayFail exception={ex.Message}");
                ZenveTecDiag.LogException(ex, "[PhaseMatch] overlay");
                // On any exception the overlay is hidden; the preview is marked failed only if the
                // analysis is still valid at that point.
                ShowSubAlignOverlay = false;
                if (HasValidPhaseMatchAnalysis)
                    MarkPhaseMatchOverlayPreviewFailed();
            }
        }

        private void FinalizePhaseMatchAnalysisFailure(string reason)
        {
            PublishPhaseMatchAnalysisFailure(reason);
        }

        /// <summary>
        /// A run counts as active when the flag is set or the status key is either analyzing key,
        /// so an analyzing status without the flag also counts.
        /// </summary>
        private bool IsPhaseMatchStatusAnalyzing()
        {
            return _isPhaseMatchAnalyzing
                   || _phaseMatchStatusKey is "PhaseMatch_Status_Analyzing"
                       or "PhaseMatch_Status_SubCapturedAnalyzing";
        }

        private bool IsPhaseMatchStatusTerminal()
        {
            return _phaseMatchWorkflowTerminal || HasValidPhaseMatchAnalysis;
        }

        /// <summary>
        /// Order of precedence: the analyzer's ConfidenceReason, then a null result, then fewer
        /// than 3 bins, else a generic hint. Example: a blank reason with BinsUsed 2 over 80–120 Hz
        /// gives "Not enough FULL/SUB overlap in 80–120 Hz".
        /// </summary>
        private static string BuildPhaseMatchFailureReason(
            SubAlignAnalysisResult? result,
            double bandLowHz,
            double bandHighHz)
        {
            // For a null result the null-conditional makes this check false, so control reaches
            // the null check below.
            if (!string.IsNullOrWhiteSpace(result?.ConfidenceReason))
                return result.ConfidenceReason;
            if (result is null)
                return "analysis returned no result";
            if (result.BinsUsed < 3)
            {
                return $"Not enough FULL/SUB overlap in {bandLowHz:0}–{bandHighHz:0} Hz";
            }

            return "check crossover band / phase data";
        }

        private void SetPhaseMatchBusy(bool busy, PhaseMatchCaptureTarget target)
        {
            _isPhaseMatchBusy = busy;
            _phaseMatchCaptureTarget = target;
            LogPhaseMatch($"busy={(busy ? "true" : "false")}");
        }

        /// <summary>
        /// Bumps the generation first so an in-flight run's completion discards itself, then
        /// cancels that run's token so the analyzer can stop early.
        /// </summary>
        internal void ResetPhaseMatchWorkflowState(bool logReset)
        {
            Interlocked.Increment(ref _phaseMatchAnalysisGeneration);
            CancelPhaseMatchAnalysisRun();
            SetPhaseMatchBusy(false, PhaseMatchCaptureTarget.None);
            _restrictSweepPhaseToSubBand = false;
            _isPhaseMatchAnalyzing = false;
            SetPhaseMatchStatus("PhaseMatch_Status_Ready");
            if (logReset)
            {
                LogPhaseMatch("reset");
                LogPhaseMatchSmartAutoProfile();
            }
        }

        private static void LogPhaseMatchSmartAutoProfile()
        {
            LogPhaseMatch(
                $"mode=SmartAuto alignBand={80d:0}-{120d:0}Hz");
            LogPhaseMatch(
                $"fullRange={50d:0}-{20000d:0}Hz");
            LogPhaseMatch(
                $"subRange={AutoEqWizardDefaultMaxWallClockSeconds:0}-{120d:0}Hz");
        }

        private void UpdatePhaseMatchButtonStates()
        {
            RefreshSubAlignUi();
        }

        /// <summary>
        /// A phase-match sweep needs no running measurement or cable test, no busy phase-match
        /// step, no pending capture target, and CanMeasure to pass.
        /// </summary>
        private bool CanMeasurePhaseMatchSweep()
        {
            return !IsMeasuring
                   && !IsPhaseMatchBusy
                   && _phaseMatchCaptureTarget == PhaseMatchCaptureTarget.None
                   && !IsCableTestRunning
                   && CanMeasure();
        }

        /// <summary>
        /// Keeps Perfect or Good as they are and reports every other kind as Warning.
        /// </summary>
        private LastMeasurementQualityKind ResolvePhaseMatchCaptureQualityKind()
        {
            if (_lastMeasurementQualitySnapshot.Kind is LastMeasurementQualityKind.Perfect or LastMeasurementQualityKind.Good)
                return _lastMeasurementQualitySnapshot.Kind;

            return LastMeasurementQualityKind.Warning;
        }

        /// <summary>
        /// A capture needs a valid, capturable last sweep; Perfect or Good quality accepts it at
        /// once.
        /// </summary>
        private bool IsPhaseMatchCaptureQualityAcceptable()
        {
            if (!LastSweepValid || _lastSweepMeasurementResult is null ||
                !SubAlignTraceCaptureHelper.CanCapture(_lastSweepMeasurementResult))
            {
                return false;
            }

            var snapshotKind = _lastMeasurementQualitySnapshot.Kind;
            if (snapshotKind is LastMeasurementQualityKind.Perfect or LastMeasurementQualityKind.Good)
                return true;

            // Below Good, only SUB captures can pass, and only when the sweep resolves to sub mode
            // and its band metrics show sub-band spectrum evidence.
            if (_phaseMatchCaptureTarget != PhaseMatchCaptureTarget.Sub)
                return false;

            var sweep = _lastSweepMeasurementResult;
            var context = SubLowBandQualityGateHelper.ResolveContext(sweep, null, _lastMeasurementQualitySnapshot.MicBand);
            if (!context.IsSubMode)
                return false;

            var metrics = SubLowBandQualityGateHelper.ComputeBandMetrics(
                sweep,
                context,
                _lastMeasurementQualitySnapshot.RefPeakDbfs,
                _lastMeasurementQualitySnapshot.RefRmsDbfs,
                _lastMeasurementQualitySnapshot.MicPeakDbfs,
                _lastMeasurementQualitySnapshot.MicRmsDbfs,
                sweep.AlignmentCorrelation);
            if (!SubLowBandQualityGateHelper.HasSubBandSpectrumEvidence(metrics))
                return false;

            // The override is logged so a below-Good capture that was still accepted can be
            // traced.
            LogPhaseMatch(
                $"subCapture qualityOverride magBins={metrics.MagnitudeValidBins} " +
                $"avgMag={metrics.AverageMagnitudeDb:0.#} quality={_lastMeasurementQualitySnapshot.Kind}");
            return true;
        }

        private static string FormatPolarityForLog(SubAlignPolarityRecommendation polarity)
        {
            // Anything other than InvertSub is logged as "Normal".
            return polarity == SubAlignPolarityRecommendation.InvertSub ? "Inverted" : "Normal";
        }

        private static void LogPhaseMatch(string message)
        {
            ZenveTecDiag.Log("[PhaseMatch] " + message);
        }

        /// <summary>
        /// A blank polarity line is logged as "Normal"; any other line is trimmed.
        /// </summary>
        private static string ShortPolarityForLog(string polarityLine)
        {
            return string.IsNullOrWhiteSpace(polarityLine) ? "Normal" : polarityLine.Trim();
        }
    }
}
