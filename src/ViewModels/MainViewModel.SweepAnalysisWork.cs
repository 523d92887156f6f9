/*
 * Runs the post-capture stage of a sweep measurement on a worker thread and then hands the outcome
 * to the WPF dispatcher. `RunAnalysis` copies the capture buffer under its lock and builds a mono
 * reference sweep. It computes capture-level and correlation diagnostics, lets
 * `SmartMeasureResolver` choose the final analysis mode, and runs one of three analyzers: external
 * DSP transfer function, acoustic transfer function, or the standard interleaved deconvolution. A
 * result that passes its quality gate is calibrated and resampled onto a display grid. Every
 * failure, exception or cancellation is reduced to a fail message and a null result. Finished
 * values are captured by a Render-priority callback that stores them on `css`, logs the session,
 * plots or marks failure, resumes monitoring and releases the measure gate, with
 * `GateReleaseState` preventing a second release on the success path.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Threading;
using System.Diagnostics;
using System.Runtime;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using OxyPlot;
using OxyPlot.Series;
using MineLix.Models;
using MineLix.Services;
using MineLix.Services.Analysis;
using MineLix.Services.Audio;
using MineLix.Services.Diagnostics;
using MineLix.Services.Measurement;
using MineLix.Services.Ui;

namespace MineLix.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
{
    private sealed partial class SweepAnalysisWork
    {
        /// <summary>
        /// Reads its inputs from fields of this work object (`css`, capture and playback formats,
        /// profile snapshots, tokens, `onComplete`). It changes little shared state directly; most
        /// outcomes reach the view model only through the dispatcher callback queued at its end.
        /// </summary>
        internal void RunAnalysis()
        {
            // All outputs are declared before the try block so that both catch handlers and the UI
            // callback can read whatever was reached before a failure; each stays null, false or
            // zero when its stage never ran.
            css.LogAnalysisStage("Capture completed");
            var timedOut = false;
            var cancelled = false;
            SweepMeasurementResult? res = null;
            string? fail = null;
            double[]? prepFreq = null;
            double[]? prepRaw = null;
            double[]? prepCal = null;
            double[]? prepDisp = null;
            double[]? prepDisplayFreq = null;
            double[]? prepDisplayCanonicalDb = null;
            double[]? prepDisplayUncalibratedDb = null;
            double[]? prepDisplayCoherence = null;
            var prepRawPointCount = 0;
            var prepDisplayPointCount = 0;
            var sweepQualityUiSnapshot = (LastMeasurementQualitySnapshot?)null;
            var postAnalysisUiSnapshot = (SweepPostAnalysisQualitySnapshot?)null;
            SweepCaptureLevelSnapshot? capSnap = null;
            SweepCorrelationDiagnostics? corrDiag = null;
            SweepRawCaptureExportService.DebugCaptureBundle? exportBundle = null;
            float[]? capFloatsForExport = null;
            float[]? referenceMono = null;
            ExternalTfAnalysisMetrics? etfMetrics = null;
            var usedExternalTf = false;
            var usedAcousticTfPath = false;
            SmartMeasureResolution? smResult = null;
            // `effectiveMode` starts as the selected profile and is only replaced once
            // smart-measure resolution runs, so a cancellation before that point reports the
            // selected profile as the mode.
            var effectiveMode = selectedProfileSnap;
            try
            {
                // First cancellation check, before any work: a timeout is reported only when the
                // timeout source fired and the user token did not; otherwise the message says
                // cancelled.
                if (analysisToken.IsCancellationRequested)
                {
                    cancelled = true;
                    fail = analysisTimeoutCts.IsCancellationRequested && !analysisUserToken.IsCancellationRequested ? "Analysis timed out — xem log stage." : "Analysis cancelled.";
                }
                else
                {
                    css.SetAnalysisStage("Preparing buffers");
                    var swBuf = Stopwatch.StartNew();
                    // The lock is held only for the copy; every later step, including the export
                    // bundle, works on this private array.
                    lock (css._sweepCaptureLock)
                    {
                        capFloatsForExport = MainViewModel.CopySweepBufferToArray_NoLock(css._sweepCaptureBuffer);
                    }

                    var captureCopy = capFloatsForExport;
                    css.LogAnalysisStage($"Buffer prepare {swBuf.ElapsedMilliseconds} ms · floats={captureCopy.Length}");
                    DiagnosticLog.SweepTiming(
                        $"sweep_buffer_copy_ms={swBuf.ElapsedMilliseconds} floats={captureCopy.Length} (off UI thread)");
                    // The `capture_duration_mono` field is a per-channel sample count, floats
                    // divided by channel count, with `Math.Max` keeping a zero channel count from
                    // dividing by zero; e.g. 96000 floats at 2 channels logs 48000.
                    DiagnosticLog.MeasureGate(
                        $"ref_mic_ready_ok={css._lastMeasureReadinessRefMicOk} capture_floats={captureCopy.Length} capture_duration_mono≈{captureCopy.Length / Math.Max(1, capCh)} sr={capSr} analysis_attempted=true");
                    SweepSampleRateDiagnostics.LogMeasureSession(
                        requestedSr,
                        playSr,
                        capSr,
                        playbackSettings,
                        sweepDur,
                        captureCopy.Length,
                        capCh,
                        css._audioEngine.PlaybackFormatDescription,
                        css._audioEngine.CaptureFormatDescription);

                    // The reference is generated at the capture rate, so it lines up with captured
                    // samples; it feeds the correlation diagnostics, the standard analyzer when
                    // the reference is internal, and the export bundle.
                    referenceMono = SweepPlaybackReferenceGenerator.GenerateMonoReference(
                        gen,
                        SweepPlaybackReferenceGenerator.ResolveSettings(sweepQuality, sweepDur, capSr),
                        capSr);

                    // `TryCompute` can yield null here; the UI callback then substitutes a
                    // zero-sample placeholder snapshot.
                    capSnap = SweepCaptureLevelSnapshotService.TryCompute(
                        captureCopy,
                        capCh,
                        capSr,
                        sweepDur,
                        refKind,
                        refCh,
                        micCh);

                    var swCorr = Stopwatch.StartNew();
                    // Correlation diagnostics take both `capSnap` and `referenceMono`, so they
                    // must run after those two steps; their result drives mode resolution and is
                    // passed into every analyzer and quality gate below.
                    corrDiag = SweepCorrelationDiagnosticsService.TryCompute(
                        captureCopy,
                        capCh,
                        playCh,
                        capSr,
                        sweepDur,
                        refKind,
                        refCh,
                        micCh,
                        gen,
                        capSnap,
                        sweepQuality,
                        referenceMono,
                        new SweepCorrelationDiagnosticsOptions
                        {
                            ProfileHint = selectedProfileSnap,
                            SkipGccWhenBulkStrong = true
                        });
                    swCorr.Stop();
                    DiagnosticLog.SweepTiming($"corr_diag_total_ms={swCorr.ElapsedMilliseconds} profile={selectedProfileSnap}");

                    // Second cancellation check, after the costly correlation pass; unlike the
                    // first check it also records `timedOut` for the UI.
                    if (analysisToken.IsCancellationRequested)
                    {
                        cancelled = true;
                        timedOut = analysisTimeoutCts.IsCancellationRequested && !analysisUserToken.IsCancellationRequested;
                        fail = timedOut
                            ? "Analysis timed out — xem log stage."
                            : "Analysis cancelled.";
                    }
                    else
                    {
                        // `Resolve` combines the chosen profile, reference kind, correlation
                        // result, the acoustic preference and the smart-measure context into a
                        // final mode and a detected kind.
                        smResult = SmartMeasureResolver.Resolve(
                            selectedProfileSnap,
                            refKind,
                            corrDiag,
                            preferAcousticSnap,
                            smartMeasureContextSnap);
                        effectiveMode = smResult.FinalAnalysisMode;
                        // Salvage rule: when the resolver picked the DSP mode but a successful
                        // correlation looks like a speaker-and-microphone path, the resolution is
                        // rebuilt as an acoustic microphone run in `NormalRoomMic` mode, so the
                        // acoustic branch runs below instead of the DSP one.
                        if (effectiveMode == SweepTestMeasurementMode.ExternalTfDsp &&
                            corrDiag is { Success: true } &&
                            SmartMeasureResolver.LooksLikeAcousticMicPath(corrDiag))
                        {
                            smResult = new SmartMeasureResolution
                            {
                                SelectedProfile = smResult.SelectedProfile,
                                DetectedKind = SmartMeasureDetectedKind.AcousticMic,
                                FinalAnalysisMode = SweepTestMeasurementMode.NormalRoomMic,
                                RunIntent = MeasureRunIntent.AcousticMeasurement,
                                DetectedLabel = SmartMeasureResolver.FormatDetectedLabel(SmartMeasureDetectedKind.AcousticMic),
                                OverrideReason =
                                    "Salvage: speaker/mic path — forcing Acoustic TF (avoid DSP 0.70 gate)."
                            };
                            effectiveMode = SweepTestMeasurementMode.NormalRoomMic;
                            DiagnosticLog.MeasureGate(
                                "SmartMeasure salvage → Acoustic Mic (LooksLikeAcousticMicPath after ExternalTfDsp arm)");
                        }

                        // Invalid routing sets `fail`, which skips the whole deconvolution block;
                        // the resolver's reason is preferred over the generic text.
                        if (smResult.DetectedKind == SmartMeasureDetectedKind.InvalidRouting)
                        {
                            fail = smResult.OverrideReason ?? "Invalid routing — check REF/MIC cables and channels.";
                        }
                    }

                    // Deconvolution runs only with no failure so far and no cancellation;
                    // otherwise the code falls through to the final cancellation check with `res`
                    // still null.
                    if (fail == null && !analysisToken.IsCancellationRequested)
                    {
                        css.SetAnalysisStage("Deconvolving");
                        measureDisplayTiming.MarkDeconvStart();
                        DiagnosticLog.SweepTiming($"StandardSweep deconv worker start +{Environment.TickCount64 - deconvT0} ms");
                        var deconvWorkerSw = Stopwatch.StartNew();

                        try
                        {
                            // Branch choice: DSP mode with an external-channel reference uses the
                            // external transfer-function analyzer; `NormalRoomMic` with an
                            // external-channel reference uses the acoustic analyzer; DSP mode with
                            // any other reference fails outright; every remaining case uses the
                            // standard `SweepMeasurementService` deconvolution.
                            if (effectiveMode == SweepTestMeasurementMode.ExternalTfDsp &&
                                refKind == SweepReferenceSourceKind.ExternalInputChannel)
                            {
                                // Short local aliases feed the positional call; `freqLo` holds
                                // `DefaultSweepGateMs`, the same gate value the other branches
                                // pass directly.
                                var fx = captureCopy;
                                var ncap = capCh;
                                var nplay = playCh;
                                var ps = playSr;
                                var cs = capSr;
                                var d = sweepDur;
                                var g0 = gen;
                                var freqLo = DefaultSweepGateMs;
                                var rk = refKind;
                                var rci = refCh;
                                var mci = micCh;
                                var cd = corrDiag;
                                var smartMeasureEnabled = false;
                                if (!ExternalTfMeasurementService.TryAnalyzeInterleavedCapture(
                                        fx, ncap, nplay, ps, cs, d, g0, freqLo, rk, rci, mci, cd, out res, out var extErr,
                                        out etfMetrics,
                                        smartMeasureEnabled,
                                        null,
                                        delayLockSnap))
                                {
                                    // On failure the analyzer's own text wins; the generic message
                                    // is used only when it returned blank text.
                                    fail = string.IsNullOrWhiteSpace(extErr) ? "External TF analysis failed — xem TF/DSP diagnostics." : extErr;
                                    res = null;
                                }
                                else
                                {
                                    // `usedExternalTf` later makes the UI apply the delay lock
                                    // from the returned metrics.
                                    usedExternalTf = true;
                                    css.LogAnalysisStage(
                                        $"External TF · IR delay={res!.TotalMeasuredDelayMs:0.###} ms · corr@forced={res.AlignmentCorrelation:0.000} · IR peak={res.DeconvolvedIrPeak:0.000e0}");
                                    css.SetAnalysisStage("Building response");
                                }
                            }
                            else if (effectiveMode == SweepTestMeasurementMode.NormalRoomMic &&
                                     refKind == SweepReferenceSourceKind.ExternalInputChannel)
                            {
                                if (!ExternalTfMeasurementService.TryAnalyzeAcousticCapture(
                                        captureCopy,
                                        capCh,
                                        playCh,
                                        playSr,
                                        capSr,
                                        sweepDur,
                                        gen,
                                        DefaultSweepGateMs,
                                        refKind,
                                        refCh,
                                        micCh,
                                        corrDiag,
                                        out res,
                                        out var acErr,
                                        out etfMetrics,
                                        dspPathDelayHintSnap,
                                        delayLockSnap))
                                {
                                    fail = string.IsNullOrWhiteSpace(acErr) ? "Acoustic TF analysis failed." : acErr;
                                    res = null;
                                }
                                else
                                {
                                    usedExternalTf = true;
                                    usedAcousticTfPath = true;
                                    // The logged delay prefers the acoustic metrics' IR-peak delay
                                    // and falls back to the result's total measured delay when no
                                    // metrics came back.
                                    var ch2 = etfMetrics?.IrPeakDelayMs ?? res!.TotalMeasuredDelayMs;
                                    css.LogAnalysisStage(
                                        $"Acoustic TF · chosen delay={ch2:0.###} ms · direct={etfMetrics?.DirectPeakDelayMs:0.###} · strongest={etfMetrics?.StrongestPeakDelayMs:0.###} · IR peak={res!.DeconvolvedIrPeak:0.000e0}");
                                    css.SetAnalysisStage("Building response");
                                }
                            }
                            else if (effectiveMode == SweepTestMeasurementMode.ExternalTfDsp)
                            {
                                // Reached when DSP mode was chosen without an external-channel
                                // reference; the resolver's reason, if any, replaces the default
                                // message.
                                fail = smResult?.OverrideReason ?? "DSP / External TF profile requires External REF on Input 1 (loopback).";
                                res = null;
                            }
                            else if (!SweepMeasurementService.TryAnalyzeInterleavedCapture(
                                         captureCopy,
                                         capCh,
                                         playCh,
                                         playSr,
                                         capSr,
                                         sweepDur,
                                         gen,
                                         DefaultSweepGateMs,
                                         refKind,
                                         refCh,
                                         micCh,
                                         out res,
                                         out var failText,
                                         null,
                                         refKind == SweepReferenceSourceKind.InternalSoftware ? referenceMono : null))
                            {
                                fail = string.IsNullOrWhiteSpace(failText)
                                    ? "Phân tích sweep (căn chỉnh ref/mic hoặc deconvolution) không trả về kết quả — xem log [MeasureGate] / TryAnalyze; thường do corr thấp, mic/ref yếu sau căn chỉnh, hoặc SNR quá thấp."
                                    : failText;
                                res = null;
                            }
                            else
                            {
                                css.LogAnalysisStage(
                                    $"Delay finder · corr={res!.AlignmentCorrelation:0.000} delayMs={res.TotalMeasuredDelayMs:0.###}");
                                css.SetAnalysisStage("Building response");
                            }

                            // Quality gating differs by path: acoustic results use the acoustic
                            // gate, where a Warning still plots but marks the response as loosely
                            // gated; all other results use the post-analysis evaluator. Either
                            // gate can null the result and set `fail`.
                            if (res != null)
                            {
                                var acousticLooseGate = false;
                                if (usedAcousticTfPath)
                                {
                                    var gate = AcousticResponseQualityGateHelper.Evaluate(res, etfMetrics, corrDiag);
                                    if (!gate.AllowsPlot)
                                    {
                                        fail = gate.FailureReason ?? "Acoustic TF response build failed.";
                                        res = null;
                                    }
                                    else
                                    {
                                        acousticLooseGate = gate.Kind == AcousticResponseQualityGateHelper.QualityKind.Warning;
                                    }
                                }
                                else
                                {
                                    // Non-acoustic results go through the post-analysis evaluator.
                                    // Each evaluation gets a fresh id.
                                    var postAnalysis = SweepPostAnalysisQualityEvaluator.Evaluate(
                                        new SweepPostAnalysisQualityEvaluator.EvaluateInput(
                                            res,
                                            ReferenceIsInternal: refMeterInternalSnap || refKind == SweepReferenceSourceKind.InternalSoftware,
                                            CaptureSnapshot: capSnap,
                                            Diagnostics: corrDiag,
                                            SweepStartHz: SweepPostAnalysisQualityEvaluator.ResolveSweepStartHz(sweepQuality),
                                            SweepEndHz: 20000,
                                            SessionId: Guid.NewGuid().ToString("N")));
                                    // The evaluator's snapshot is kept whether or not it allows a
                                    // plot; the success branch of the UI callback applies it.
                                    postAnalysisUiSnapshot = postAnalysis;
                                    if (!postAnalysis.AllowsMagnitudePlot)
                                    {
                                        fail = string.IsNullOrWhiteSpace(postAnalysis.PrimaryFailureMessage)
                                            ? "Kiểm tra chất lượng sau phân tích: capture/SNR trong thời gian sweep không đủ."
                                            : postAnalysis.PrimaryFailureMessage;
                                        res = null;
                                    }
                                    else if (postAnalysis.PhaseValidity is SweepValidityKind.Invalid or SweepValidityKind.Warning)
                                    {
                                        DiagnosticLog.Measure(
                                            $"[SweepA2A] magnitude_ok phase={postAnalysis.PhaseValidity} reason={postAnalysis.PrimaryFailureReason} msg={postAnalysis.PrimaryFailureMessage}");
                                    }
                                }

                                // A cancellation arriving during gating leaves `res` set but skips
                                // preparation; the final check below then discards it.
                                if (res != null && !analysisToken.IsCancellationRequested)
                                {
                                    // Set only when the acoustic path passed its gate with a
                                    // Warning; written here on the worker thread, not in the UI
                                    // callback.
                                    css._lastAcousticTfResponseQualityWarning = usedAcousticTfPath && acousticLooseGate;
                                    var resFinal = res;
                                    // Clones keep the result's own arrays untouched: calibration
                                    // below edits `prepCal` in place, and `prepRaw` stays the
                                    // uncalibrated copy.
                                    prepFreq = (double[])resFinal.FrequenciesHz.Clone();
                                    prepRaw = (double[])resFinal.MagnitudeDb.Clone();
                                    prepCal = (double[])resFinal.MagnitudeDb.Clone();
                                    // Microphone calibration is skipped on the acoustic path, so
                                    // there `prepCal` equals `prepRaw`, and the display is built
                                    // from the raw curve.
                                    if (!usedAcousticTfPath)
                                    {
                                        css._micCalibration.ApplyToMeasuredSpectrum(micProfileSnap, prepFreq, prepCal);
                                    }

                                    var displayBuildSw = Stopwatch.StartNew();
                                    css.LogAnalysisStage("Building display response");
                                    // The display spectrum may have fewer points than the analysis
                                    // grid; its frequencies become the grid for every curve
                                    // resampled below.
                                    var displaySpectrum = SpectrumPlotDisplayPipeline.BuildDisplaySpectrum(
                                        prepFreq,
                                        usedAcousticTfPath ? prepRaw : prepCal,
                                        sweepQuality,
                                        0d);
                                    prepDisplayFreq = displaySpectrum.FrequenciesHz;
                                    prepDisp = displaySpectrum.MagnitudeDb;
                                    prepRawPointCount = displaySpectrum.RawPointCount;
                                    prepDisplayPointCount = displaySpectrum.FrequenciesHz.Length;

                                    // The calibrated and uncalibrated curves are resampled onto
                                    // the display frequencies so they line up point for point with
                                    // `prepDisp`.
                                    prepDisplayCanonicalDb = SpectrumPlotDisplayPipeline.ResampleLinearLogMagnitude(
                                        prepFreq, prepCal, prepDisplayFreq);
                                    prepDisplayUncalibratedDb = SpectrumPlotDisplayPipeline.ResampleLinearLogMagnitude(
                                        prepFreq, prepRaw, prepDisplayFreq);
                                    // Coherence is resampled only when it has one value per
                                    // analysis frequency; otherwise it stays null and the plot
                                    // gets no coherence curve.
                                    if (resFinal.MagnitudeCoherenceGamma2.Length == prepFreq.Length)
                                    {
                                        prepDisplayCoherence = SpectrumPlotDisplayPipeline.ResampleLinearLogMagnitude(
                                            prepFreq, resFinal.MagnitudeCoherenceGamma2, prepDisplayFreq);
                                    }

                                    css.LogAnalysisStage(
                                        $"Response ready · raw={prepRawPointCount} · display={prepDisplayPointCount} · {displayBuildSw.ElapsedMilliseconds} ms · downsample={(displaySpectrum.DownsampleEnabled ? "enabled" : "grid")}");

                                    // The UI quality snapshot is computed only for results that
                                    // passed gating and were prepared.
                                    sweepQualityUiSnapshot = LastMeasurementQualityEvaluator.EvaluateFromCapture(
                                        refMeterInternalSnap,
                                        resFinal,
                                        corrDiag,
                                        capSnap,
                                        phaseRegionSnap);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            fail = ShortError(ex);
                            res = null;
                        }

                        DiagnosticLog.SweepTiming(
                            $"StandardSweep post_copy_worker_ms={deconvWorkerSw.ElapsedMilliseconds} (TryAnalyze + cal/smooth) total_since_finalize_start_ms={Environment.TickCount64 - deconvT0}");

                        DiagnosticLog.SweepTiming($"StandardSweep deconv complete +{Environment.TickCount64 - deconvT0} ms");

                        measureDisplayTiming.MarkDeconvEnd();

                        // The export bundle is built from the raw capture copy whenever the copy
                        // and reference exist, failures included; the failure branch of the UI
                        // callback uses it for an untrusted diagnostic preview.
                        if (capFloatsForExport != null && referenceMono != null)
                        {
                            exportBundle = SweepRawCaptureExportService.BuildBundleFromCaptureCopy(
                                capFloatsForExport,
                                capCh,
                                capSr,
                                refKind,
                                refCh,
                                micCh,
                                referenceMono);
                        }
                    }
                }

                // Final cancellation check: a cancellation that lands after a successful analysis
                // discards the result, but only when no earlier failure message was set, so that
                // message is not overwritten.
                if (analysisToken.IsCancellationRequested && fail == null)
                {
                    cancelled = true;
                    timedOut = analysisTimeoutCts.IsCancellationRequested && !analysisUserToken.IsCancellationRequested;
                    fail = timedOut
                        ? "Analysis timed out — xem log stage."
                        : "Analysis cancelled.";
                    res = null;
                }
            }
            catch (Exception ex)
            {
                fail = ShortError(ex);
                res = null;
            }

            DiagnosticLog.MeasureGate(
                $"ref_mic_ready_ok={css._lastMeasureReadinessRefMicOk} analysis_attempted=true success={res != null} fail_reason={fail ?? "none"} timed_out={timedOut}");

            // These locals are what the dispatcher lambda captures; none is changed after this
            // point.
            var failSnap = fail;
            var resultSnap = res;
            var prepFreqSnap = prepFreq;
            var prepRawSnap = prepRaw;
            var prepCalSnap = prepCal;
            var prepDispSnap = prepDisp;
            var prepDisplayFreqSnap = prepDisplayFreq;
            var prepDisplayCanonicalDbSnap = prepDisplayCanonicalDb;
            var prepDisplayUncalibratedDbSnap = prepDisplayUncalibratedDb;
            var prepDisplayCoherenceSnap = prepDisplayCoherence;
            var prepQualitySnapSnap = sweepQualityUiSnapshot;
            var prepPostAnalysisQualitySnapSnap = postAnalysisUiSnapshot;
            var prepRawPointCountSnap = prepRawPointCount;
            var prepDisplayPointCountSnap = prepDisplayPointCount;
            var timedOutSnap = timedOut;
            var cancelledSnap = cancelled;
            // When no capture snapshot was computed, a placeholder with zero interleaved samples
            // and the capture format is used, so the UI callback can read RMS and sample count
            // without null checks.
            var captureSnapshotSnap = capSnap ?? new SweepCaptureLevelSnapshot
            {
                CaptureChannels = capCh,
                InterleavedSampleCount = 0,
                SampleRate = capSr
            };
            // The failure stage is derived from the message text and is null when there was no
            // failure; the UI stores null as an empty string.
            var analysisFailureStageSnap = failSnap == null
                ? null
                : AnalysisFailureStageClassifier.Classify(failSnap);
            var correlationDiagnosticsSnap = corrDiag;
            var debugCaptureBundleSnap = exportBundle;
            var usedExternalTfPathSnap = usedExternalTf;
            var usedAcousticTfPathSnap = usedAcousticTfPath;
            var externalTfMetricsSnap = etfMetrics;
            var smartResolutionSnap = smResult;
            var effectiveModeSnap = effectiveMode;

            // Render priority runs this before Background-priority work already queued on the
            // dispatcher; it stores results, then picks exactly one of the cancellation, success,
            // failure or fallback branches.
            Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                // Finalizing is cleared first, so the flow state synced at the end no longer shows
                // finalisation.
                css._measurementFlowTracker.Finalizing = false;

                if (smartResolutionSnap != null)
                {
                    // A null resolution (analysis stopped before resolving) leaves the previously
                    // stored resolution in place.
                    css.StoreSmartMeasureResolution(smartResolutionSnap);
                }

                css.ApplySweepCaptureLevelSnapshot(captureSnapshotSnap);
                css.StoreSweepCorrelationDiagnostics(correlationDiagnosticsSnap);
                css.StoreSweepDebugCaptureBundle(debugCaptureBundleSnap);
                css._lastSweepAnalysisFailureStage = analysisFailureStageSnap ?? string.Empty;
                css._lastExternalTfMetrics = externalTfMetricsSnap;
                css._lastSweepUsedExternalTfPath = usedExternalTfPathSnap;
                css._lastSweepUsedAcousticTfPath = usedAcousticTfPathSnap;

                var sessionWallMs = css._measureWallClock?.ElapsedMilliseconds ?? 0;
                // Success needs both a result and an empty failure message; with neither, the
                // session log records `no_result`.
                var sessionSuccess = resultSnap != null && string.IsNullOrEmpty(failSnap);
                var sessionFailSnap = failSnap ?? (resultSnap == null ? "no_result" : null);
                // NaN marks delay and correlation as absent when there is no result.
                var sessionTrueDelayMs = resultSnap?.TotalMeasuredDelayMs ?? double.NaN;
                var sessionRefMicCorr = resultSnap?.AlignmentCorrelation ?? double.NaN;
                var sessionForcedTfCorr = externalTfMetricsSnap?.AlignmentCorrelationAtForcedDelay;
                var sessionRefRms = MainViewModel.LinearToDbfs(captureSnapshotSnap.RefRmsLinear);
                var sessionMicRms = MainViewModel.LinearToDbfs(captureSnapshotSnap.MicRmsLinear);
                var sessionRefGen = correlationDiagnosticsSnap?.RefVsGeneratedSweepCorrelation;
                var sessionMicGen = correlationDiagnosticsSnap?.MicVsGeneratedSweepCorrelation;
                // The reference-to-microphone correlation prefers the value after best-delay
                // alignment and falls back to the raw one.
                var sessionRefMic = correlationDiagnosticsSnap?.RefVsMicCorrelationAfterBestDelay
                                    ?? correlationDiagnosticsSnap?.RefVsMicCorrelationRaw;
                // The logged mode is the resolver's final mode, or `effectiveMode` when resolution
                // never ran.
                var sessionMode = smartResolutionSnap?.FinalAnalysisMode.ToString() ?? effectiveModeSnap.ToString();
                var sessionSampleCount = captureSnapshotSnap.InterleavedSampleCount;

                SweepOutInSessionLogger.SessionResult(
                    sessionSuccess,
                    sessionFailSnap,
                    sessionTrueDelayMs,
                    sessionRefMicCorr,
                    sessionForcedTfCorr,
                    sessionRefRms,
                    sessionMicRms,
                    sessionRefGen,
                    sessionMicGen,
                    sessionRefMic,
                    sessionMode,
                    sessionSampleCount,
                    sessionWallMs,
                    usedExternalTfPathSnap,
                    correlationDiagnosticsSnap?.BestDelayMs,
                    usedAcousticTfPathSnap);

                // The delay lock is updated only after an external or acoustic transfer-function
                // analysis, using its metrics and result.
                if (usedExternalTfPathSnap)
                {
                    css.ApplyDelayLockFromAnalysis(externalTfMetricsSnap, resultSnap);
                }

                var gateState = new GateReleaseState { measureGateReleasedEarly = false };

                // Handles a cancellation that carries neither a result nor a message: the session
                // closes with `plotSuccess` true and `cancelled` only when it did not time out,
                // the gate is released, and the callback returns before the other branches.
                if (cancelledSnap && resultSnap == null && string.IsNullOrEmpty(failSnap))
                {
                    css.CompleteSweepAnalysisSession(
                        false,
                        timedOutSnap,
                        plotSuccess: true,
                        cancelled: !timedOutSnap,
                        cancelledSnap
                            ? (timedOutSnap ? "Analysis timed out — xem log stage." : "Analysis cancelled.")
                            : null);
                    ReleaseGateIfOwned();
                    if (onComplete != null)
                    {
                        css.ResumeMonitorAfterMeasureIfNeeded();
                    }

                    css.SyncMeasurementFlowState();
                    return;
                }

                // The success branch needs the result and all five core arrays; the canonical,
                // uncalibrated and coherence curves may be null.
                if (resultSnap != null &&
                    prepFreqSnap != null &&
                    prepRawSnap != null &&
                    prepCalSnap != null &&
                    prepDispSnap != null &&
                    prepDisplayFreqSnap != null)
                {
                    // The incremented sequence number is passed to every deferred refresh queued
                    // below, tagging them with this measurement.
                    var measureSeq = Interlocked.Increment(ref css._measurementDisplaySeq);
                    css._isDeepMeasurementDisplayReady = false;
                    css.OnPropertyChanged(nameof(IsDeepMeasurementDisplayReady));
                    css.DisplayPipelineStatus = "Sweep captured — rendering fast plot...";
                     ZenveTecDiag.Log($"[Measure] sweep completed — fast display seq={measureSeq}");

                    css.SetAnalysisStage(MainViewModel.SweepPlotStageName);
                    var sweepPlotted = false;
                    // If applying or plotting throws, the capture state is applied again with the
                    // same arrays so the data is still stored, the plot failure is recorded, and
                    // `sweepPlotted` stays false.
                    try
                    {
                        css.ApplySweepCaptureStateFastLight(
                            resultSnap,
                            prepFreqSnap,
                            prepRawSnap,
                            prepCalSnap,
                            prepDisplayFreqSnap,
                            prepDispSnap,
                            prepDisplayCanonicalDbSnap,
                            prepDisplayUncalibratedDbSnap,
                            prepDisplayCoherenceSnap,
                            prepQualitySnapSnap);
                        css.ApplyPostAnalysisQualitySnapshot(prepPostAnalysisQualitySnapSnap);
                        // In operator mode an earlier measured delay lock is cleared unless the
                        // helper says it should be kept across a re-measure.
                        if (css.IsOperatorMode &&
                            !OperatorAutoPanelUiHelper.ShouldPreserveDelayLockOnRemeasure(
                                css.IsOperatorMode,
                                css._operatorAutoPhaseTrackingActive,
                                css._operatorMeasuredDelayLockTrust))
                        {
                            css.ClearOperatorMeasuredDelayLock();
                        }

                        // The operator delay is inserted before the fast plot is drawn.
                        css.TryOperatorAutoInsertDelayForFastPlot();
                        var displayCohFinal = prepDisplayCoherenceSnap;
                        sweepPlotted = css.TryApplyFastPlotAfterMeasurement(
                            prepDisplayFreqSnap,
                            prepDispSnap,
                            displayCohFinal,
                            resultSnap,
                            prepRawPointCountSnap,
                            prepDisplayPointCountSnap);
                        css.ApplySweepMeasurementSuccessUiLight(
                            resultSnap,
                            prepRawPointCountSnap,
                            prepDisplayPointCountSnap,
                            sweepPlotted,
                            timedOutSnap);
                    }
                    catch (Exception ex)
                    {
                        css.ApplySweepCaptureStateFastLight(
                            resultSnap,
                            prepFreqSnap,
                            prepRawSnap,
                            prepCalSnap,
                            prepDisplayFreqSnap,
                            prepDispSnap,
                            prepDisplayCanonicalDbSnap,
                            prepDisplayUncalibratedDbSnap,
                            prepDisplayCoherenceSnap,
                            prepQualitySnapSnap);
                        var plotFail = SpectrumPlotValidation.FormatExceptionPlotDiagnostics(
                            ex,
                            prepDisplayFreqSnap,
                            prepDispSnap);
                        css.RecordLastSweepPlotFailure(MainViewModel.SweepPlotStageName, plotFail);
                        DiagnosticLog.Ui("sweep_apply_ui_exception " + plotFail);
                    }

                    if (sweepPlotted)
                    {
                        css.DisplayPipelineStatus = "Measurement displayed — deep analysis updating...";
                    }

                     // The gate is released right after the fast plot, before the heavier deferred
                     // work; the flag set here skips the second release at the end.
                     ReleaseGateEarly(ref gateState);

                     // Copies captured by the nested Background-priority callback.
                     var timedOutDeferred = timedOutSnap;
                     var plotOkDeferred = sweepPlotted;
                     var resultDeferred = resultSnap;
                     var measureSeqDeferred = measureSeq;
                     // Background priority queues session completion, deferred refreshes and the
                     // session save behind the current Render-priority work, so the fast plot is
                     // applied first.
                     Application.Current?.Dispatcher.BeginInvoke(() =>
                     {
                         css.CompleteSweepAnalysisSession(
                             analysisSuccess: true,
                             timedOut: timedOutDeferred,
                             plotSuccess: plotOkDeferred,
                             cancelled: false,
                             failureReason: null,
                             diagnosticPreviewSuccess: false);
                         css.QueueDelayFinderEtcRefresh(measureSeqDeferred, "after-fastplot");
                         css.QueueDeferredPostMeasureUi(measureSeqDeferred, resultDeferred, "after-fastplot");
                         css.QueueDeepMeasurementDisplayRefresh(measureSeqDeferred, resultDeferred, "measure-complete");
                         css.ScheduleLazySweepHeavyDiagnostics(resultDeferred);
                         // The impulse response is written off the UI thread as IEEE-float mono at
                         // the capture rate. Two sweeps finishing in the same second share a name.
                         _ = Task.Run(() =>
                         {
                             try
                             {
                                 // Invariant culture keeps the timestamp format fixed whatever the
                                 // UI culture is.
                                 string tag = DateTime.Now.ToString("yyyyMMdd_HHmmss", System.Globalization.CultureInfo.InvariantCulture);
                                 // `CreateDirectory` returns the existing folder if it already
                                 // exists, so this also works on later sweeps.
                                 string folder = Directory.CreateDirectory(StorageRoot.Sub("MeasurementsSession")).FullName;
                                 string targetIrWav = Path.Combine(folder, $"sweep_{tag}_ref_as_ir.wav");
                                 // Impulse response samples are narrowed from double to float and
                                 // written as one channel.
                                 SweepRawCaptureExportService.WriteFloatWav(targetIrWav, Array.ConvertAll(resultDeferred.ImpulseResponse, x => (float)x), 1, capSr);
                                 ZenveTecDiag.Log($"[SweepIR] saved target IR wav → {targetIrWav}");
                             }
                             catch (Exception ex)
                             {
                                 ZenveTecDiag.Log("[SweepIR] target IR save skipped " + ex.Message);
                             }
                         });
                         // The full session is saved without overwriting the last good routing;
                         // this runs as soon as the WAV task is started, without waiting for it.
                         css._sessionCoordinator.SaveCoordinator.TrySaveFullSession("sweep", overwriteLastGoodRouting: false);
                     }, DispatcherPriority.Background);
                }
                else if (!string.IsNullOrEmpty(failSnap))
                {
                    // A diagnostic preview is tried only when an export bundle exists and the
                    // failure is classified as a correlation-quality failure; its outcome is
                    // reported to the failure UI and the session.
                    var previewSaved = false;
                    if (debugCaptureBundleSnap != null &&
                        AnalysisFailureStageClassifier.IsCorrelationQualityFailure(failSnap))
                    {
                        previewSaved = css.TryApplyDiagnosticPreviewUntrusted(debugCaptureBundleSnap, failSnap);
                    }

                    // The failed sweep is marked first; then the diagnostics snapshot is
                    // refreshed, and the session is closed with `cancelled` true only for a user
                    // cancel.
                    css.MarkSweepFailedWithOptionalPreview(
                        failSnap,
                        diagnosticDetail: $"TryAnalyze/finalize: {failSnap}",
                        previewApplied: previewSaved);
                    css.RefreshMeasurementDiagnosticsSnapshot($"Sweep — {analysisFailureStageSnap}");
                    css.CompleteSweepAnalysisSession(
                        false,
                        timedOutSnap,
                        plotSuccess: false,
                        cancelled: cancelledSnap && !timedOutSnap,
                        failureReason: failSnap,
                        diagnosticPreviewSuccess: previewSaved);
                }
                else
                {
                    // Fallback when there is neither a plottable result nor a message: the session
                    // closes as not successful but with `plotSuccess` true, and a timeout still
                    // gets its message.
                    css.CompleteSweepAnalysisSession(
                        false,
                        timedOutSnap,
                        plotSuccess: true,
                        cancelled: cancelledSnap,
                        failureReason: timedOutSnap
                            ? "Analysis timed out — xem log stage."
                            : null);
                }

                // Every branch that reaches here releases the gate here, except the success
                // branch, which already released it early.
                if (!gateState.measureGateReleasedEarly)
                {
                    ReleaseGateIfOwned();
                }

                // Monitoring is resumed only when a completion callback was supplied.
                if (onComplete != null)
                {
                    css.ResumeMonitorAfterMeasureIfNeeded();
                }

                // Synced last, so the flow state reflects everything set above.
                css.SyncMeasurementFlowState();
            }, DispatcherPriority.Render);
        }

        /// <summary>
        /// Idempotent: the first call releases the gate and sets the flag; later calls return at
        /// once. The state is passed by ref so the caller's final check sees the flag.
        /// </summary>
        internal void ReleaseGateEarly(ref GateReleaseState gateState)
        {
            if (gateState.measureGateReleasedEarly)
            {
                return;
            }

            gateState.measureGateReleasedEarly = true;
            ReleaseGateIfOwned();
        }
    }
}
