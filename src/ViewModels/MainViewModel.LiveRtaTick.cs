/*
 * Runs one tick of the live RTA (real-time spectrum analyser). On the timer tick, a chain of
 * guards decides whether to analyse at all, trims the capture queue backlog and copies every
 * UI-bound setting into locals. It then starts a Task.Run worker that copies the newest
 * interleaved samples, updates the SPL meter, runs the FFT, shapes the spectrum for display and
 * hands a payload to ScheduleRtaLiveUiWake. The _rtaFftBusy gate keeps at most one worker running;
 * the worker takes it here and always releases it in its finally. The _rtaUnderrunTicks,
 * _rtaSuccessTicks and _rtaSilentStreak counters are shared across ticks, and the session id and
 * dispatch generation let queued UI posts drop themselves when they are stale. Noise
 * transfer-function mode and operator live RTA leave the worker early on their own shorter paths.
 */
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MineLix.Services;
using MineLix.Services.Analysis;
using MineLix.Services.OperatorMeasurement;
using MineLix.Services.Ui;
using NAudio.Wave;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using System.Linq;
using System.Text.Json;
using System.Windows;
using MineLix.Models;
using MineLix.Models.Audio;
using MineLix.Services.Audio;
using MineLix.Services.Diagnostics;
using MineLix.Services.Measurement;

namespace MineLix.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
{
    /// <summary>
    /// Every return before the CompareExchange on _rtaFftBusy leaves the gate untouched, so these
    /// early exits need no cleanup. After the gate is taken, each exit must release it, either
    /// directly or through the worker's finally.
    /// </summary>
    private void OnLiveRtaTick(object? sender, EventArgs e)
    {
        LogRtaTimerTickThrottled();

        // The field is read once into a local, so the token checked here is the same token the
        // worker and the dispatcher closures capture, even if _rtaCts is later replaced or set to
        // null.
        var cts = _rtaCts;
        if (cts is null)
        {
            return;
        }

        var token = cts.Token;
        if (token.IsCancellationRequested)
        {
            return;
        }

        // The plot captured below is passed to the UI posts and the payload, so a null plot stops
        // the tick here.
        if (!IsRtaListening || AnalysisPlot is null)
        {
            return;
        }

        if (IsSweepResultViewActive())
        {
            return;
        }

        // Sweep single-phase: no live FFT until capture ends.
        if (IsMeasuring
            && !IsGalbevelTripleSweepMode
            && string.Equals(SelectedSignalType, "Sweep", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Both chart flags are evaluated now, on the tick, and captured by the later closures. The
        // recovery post and the silent-result post therefore act on the state as it was when the
        // tick began.
        var blockRtaMeasuredChart = IsVocalOnlyChartBlocksRtaFft();
        var allowRtaMeasuredOverwrite = CanRtaOverwriteMeasuredSeries(_freezeMeasuredUntilNextMeasure);

        var plot = AnalysisPlot;
        var queue = _audioEngine.CaptureSampleQueue;
        var capFmt = _audioEngine.CaptureWaveFormat;
        // A missing capture format, or one that reports fewer than one channel, falls back to 2
        // channels. A mono capture format gives 1.
        var channels = capFmt?.Channels is >= 1 ? capFmt.Channels : 2;
        // The selected sample-rate setting is only a fallback. Each use below prefers the capture
        // format's SampleRate when it is positive.
        var sampleRateHz = ParseSampleRateHz(SelectedSampleRate);
        // Even without full analysis, the SPL meter keeps moving while the input monitor or a
        // measurement is active. It is fed one FFT window of interleaved samples; for example, an
        // FFT size of 8192 with 2 channels peeks 16384 samples.
        if (!ShouldRunRtaFftAnalysis())
        {
            if (_inputMonitorActive || IsMeasuring)
            {
                var slimSr = capFmt?.SampleRate > 0 ? capFmt.SampleRate : sampleRateHz;
                var slimProfile = ResolveEffectiveRtaProfile(queue, channels, slimSr);
                var slimFftSize = RtaAnalysisProfileHelper.GetSpec(slimProfile).FftSize;
                TryScheduleSplMeterPeekFromQueue(queue, channels, slimFftSize * channels, slimSr, token);
            }

            return;
        }

        // FFT live só na aba externa — nunca na janela Measured fechada.
        if (IsRtaChartFrozenAfterMeasure() &&
            !IsSidebarLiveRtaMonitorActive() &&
            !LiveRtaMonitorRequested)
        {
            return;
        }

        // The profile, and therefore the FFT size, is resolved against the actual capture rate, so
        // it can differ from the profile that the selected rate alone would give.
        var captureSr = capFmt?.SampleRate > 0 ? capFmt.SampleRate : sampleRateHz;
        var rtaProfile = ResolveEffectiveRtaProfile(queue, channels, captureSr);
        var rtaFftSize = RtaAnalysisProfileHelper.GetSpec(rtaProfile).FftSize;
        // If the queue does not yet hold one full FFT window of frames per channel, no FFT runs
        // this tick.
        if (!FftRtaQueueExample.HasEnoughLatestSamples(queue, rtaFftSize, channels))
        {
            // Because && binds tighter than ||, this logs either while a pink-noise measurement
            // runs or whenever ambient pink RTA is active, whatever the measuring state.
            if (IsMeasuring && IsPinkNoiseSignalType(SelectedSignalType)
                || IsPinkNoiseAmbientRtaActive())
            {
                LogRtaWarmingUpOnce(queue.AvailableFrames(channels), rtaFftSize);
                LogRtaChartSkipOnce("WarmingUp", $"availFrames={queue.AvailableFrames(channels)} need={rtaFftSize}");
            }

            // A successful SPL peek counts as progress, so the starvation streak resets and the
            // recovery logic below does not run.
            if (TryScheduleSplMeterPeekFromQueue(queue, channels, rtaFftSize * channels, captureSr, token))
            {
                Interlocked.Exchange(ref _rtaUnderrunTicks, 0);
                return;
            }

            // The streak counts consecutive ticks that had neither a full window nor an SPL peek.
            var streak = Interlocked.Increment(ref _rtaUnderrunTicks);
            // Recovery is only attempted after 30 starved ticks and only if more than 8 analyses
            // have succeeded before, that is, once the queue had delivered data. Each tick at or
            // past 30 posts another recovery action until one of them resets the streak.
            if (streak >= 30 &&
                Volatile.Read(ref _rtaSuccessTicks) > 8)
            {
                _ = (Application.Current?.Dispatcher.BeginInvoke(() =>
                {
                    // The post can run after listening stopped or the session was cancelled, so
                    // the state is checked again on the UI thread.
                    if (!IsRtaListening || _rtaCts is null || _rtaCts.Token.IsCancellationRequested)
                    {
                        return;
                    }

                    if (ShouldClearRtaChartOnQueueRecovery() &&
                        !blockRtaMeasuredChart &&
                        allowRtaMeasuredOverwrite)
                    {
                        // The measured chart is cleared only when this is allowed and the
                        // vocal-only block is off, using the flags captured on the tick.
                        ClearMeasuredRtaDisplaySnapshot(plot);
                    }

                    // Any exception from Clear is swallowed so that the streak reset below still
                    // happens.
                    try
                    {
                        _audioEngine.CaptureSampleQueue.Clear();
                    }
                    catch
                    {
                        // ignore
                    }

                    Interlocked.Exchange(ref _rtaUnderrunTicks, 0);
                }, DispatcherPriority.Normal));
            }

            // One hint after sustained starvation.
            if (streak == 60)
            {
                // The streak passes 60 only when the recovery branch is skipped, for example when
                // 8 or fewer analyses ever succeeded. In that case the streak keeps rising, and at
                // exactly 60 one status hint is posted.
                var currentApp = Application.Current;
                if (currentApp is null)
                {
                    return;
                }

                _ = currentApp.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (!IsRtaListening || _rtaCts is null || _rtaCts.Token.IsCancellationRequested)
                    {
                        return;
                    }

                    // The flag limits the hint to once, even if the streak reaches 60 again.
                    if (_rtaNoDataMessageShown)
                    {
                        return;
                    }

                    _rtaNoDataMessageShown = true;
                    StatusMessage = "RTA: chờ dữ liệu từ mic — kiểm tra gain, routing, quyền Windows.";
                }), DispatcherPriority.Normal);
            }

            return;
        }

        // A full window is available, so any starvation streak ends here.
        Interlocked.Exchange(ref _rtaUnderrunTicks, 0);

        var latestSeq = queue.LatestWriteSequence;
        var availFrames = queue.AvailableFrames(channels);
        // This first stale-sequence check uses the queue's latest write sequence. The worker
        // repeats the check against the sequence of the data it actually copied.
        if (ShouldSkipRtaStaleSequenceDuringPinkMeasure(latestSeq, availFrames, rtaFftSize))
        {
            return;
        }

        // The count is in interleaved samples, not frames. For example, an FFT size of 8192 with 2
        // channels needs 16384 samples.
        var fftNeedCount = rtaFftSize * channels;
        var avail = queue.AvailableSamples;
        // The backlog is trimmed because analysis only reads the newest samples. In noise
        // transfer-function measuring, up to 24 windows are tolerated and the queue is cut back to
        // 12; otherwise more than 4 windows are cut back to 2.
        if (_operatorMeasurementMode == OperatorMeasurementMode.PinkNoiseTransferFunction
            && (IsMeasuring || IsNoiseTfRunning))
        {
            if (avail > fftNeedCount * 24)
            {
                // Example with fftNeedCount 16384: avail 400000 is above 393216, so 400000 −
                // 196608 = 203392 samples are dropped.
                var dropNoiseTf = avail - fftNeedCount * 12;
                RtaCaptureDiagnostics.LogDiscardOldestThrottled(dropNoiseTf, avail, fftNeedCount);
                queue.DiscardOldest(dropNoiseTf);
            }
        }
        else if (avail > fftNeedCount * 4)
        {
            // Example with fftNeedCount 16384: avail 70000 is above 65536, so 70000 − 32768 =
            // 37232 samples are dropped, leaving exactly two windows.
            var drop = avail - fftNeedCount * 2;
            RtaCaptureDiagnostics.LogDiscardOldestThrottled(drop, avail, fftNeedCount);
            queue.DiscardOldest(drop);
        }

        // The session id is captured here; UI posts compare it with the current value and do
        // nothing if a new session has started since.
        var rtaSessionSnap = Volatile.Read(ref _rtaSessionId);
        UiPerformanceCounters.RecordLiveRtaAnalysisRequested();

        // _rtaFftBusy acts as a 0/1 gate taken atomically. If the previous worker is still
        // running, this tick is dropped rather than queued, so analysis never runs concurrently.
        if (Interlocked.CompareExchange(ref _rtaFftBusy, 1, 0) != 0)
        {
            UiPerformanceCounters.RecordLiveRtaAnalysisSkippedBusy();
            if (IsPinkNoiseMeasureActive())
            {
                LogRtaChartSkipOnce("FftBusy");
            }

            return;
        }

        UiPerformanceCounters.RecordLiveRtaAnalysisStarted();

        // Snapshot UI-bound settings on UI thread to avoid cross-thread DependencyProperty access.
        var smoothingText = SelectedSmoothing;
        var presetSnapshot = SelectedTargetPreset;

        var app = Application.Current;
        if (app is null)
        {
            // Without a WPF Application no worker is started, so the pending counter and the gate
            // are released here.
            UiPerformanceCounters.SetPendingAnalysis(0);
            Interlocked.Exchange(ref _rtaFftBusy, 0);
            return;
        }

        var sampleRateForWorker = capFmt?.SampleRate > 0 ? capFmt.SampleRate : sampleRateHz;
        // Every view-model value the worker needs is copied into a local on this thread, so the
        // background code reads no bound properties through these values. Any new worker input
        // should be snapshotted the same way.
        var splWeightSnap = SelectedWeighting;
        var splTimeSnap = SelectedTimeWeighting;
        var splOffsetSnap = SplOffsetDb;
        var micProfileSnap = _micCalibrationProfile;
        var rtaVocalOnlySweep = blockRtaMeasuredChart;
        var micCalBandUxSnap = IsSplMicCalChartSuppressionActive;
        var signalTypeSnap = SelectedSignalType;
        var measuredSourceSnap = _measuredSeriesSource;
        var isSmaartAsioSnap = IsSmaartAsioMeasurementSetup;
        var routingSnap = ResolveAppliedRoutingSnapshot();
        // The channel indices come from the applied routing snapshot when there is one; otherwise
        // each index is resolved separately.
        var asioRefChSnap = routingSnap?.RefInputChannelIndex ?? ResolveAppliedRefInputChannelIndex();
        var asioMicChSnap = routingSnap?.MicInputChannelIndex ?? ResolveAppliedMicInputChannelIndex();
        var sweepMicChSnap = SweepMicInputChannelIndex;
        var sweepRefSelSnap = SweepReferenceSelectionIndex;
        var rtaLiveSourceSnap = SelectedRtaLiveSourceId;
        var applyMicCalToRtaSnap = ShouldApplyMicCalibrationToRtaDisplay();
        var applyRtaTemporalSmooth = ShouldApplyRtaTemporalSmooth(signalTypeSnap, measuredSourceSnap);
        var rtaResolutionSnap = SelectedRtaDisplayResolution;
        var isMeasuringSnap = IsMeasuring;
        var operatorModeSnap = _operatorMeasurementMode;
        var noiseTfModeSnap = operatorModeSnap == OperatorMeasurementMode.PinkNoiseTransferFunction;
        var noiseTfRunningSnap = IsNoiseTfRunning;
        // Room-EQ frames are accumulated only while pink noise is being measured outside noise
        // transfer-function mode.
        var accumulatePinkRoomEq = IsPinkNoiseSignalType(signalTypeSnap) && isMeasuringSnap && !noiseTfModeSnap;
        // This flag selects the slim operator path in the worker: live RTA requested, no
        // measurement running and not a sweep mode.
        var operatorLiveRtaSnap = LiveRtaMonitorRequested
                                  && !isMeasuringSnap
                                  && !OperatorModeSeparationPolicy.IsSweepMode(_operatorMeasurementMode);
        // The noise transfer-function underlay spectrum is published only in that mode, when live
        // RTA is requested, while measuring or running, and never in sweep mode.
        var noiseTfRtaUnderlaySnap = noiseTfModeSnap
            && LiveRtaMonitorRequested
            && (isMeasuringSnap || noiseTfRunningSnap)
            && !OperatorModeSeparationPolicy.IsSweepMode(_operatorMeasurementMode);
        var shouldUpdateRtaChart = ShouldUpdateRtaMeasuredChart();
        var ambientLiveSnap = AmbientRtaLiveEnabled;
        var pinkRtaPlayActiveSnap = PinkRtaPlayActive;
        var wizardPinkCaptureSnap = IsAutoEqWizardPinkAccumulationActive;
        var pinkMeasureSnap = IsPinkNoiseSignalType(signalTypeSnap) && isMeasuringSnap;
        var rtaTemporalSpeedSnap = ResolveEffectiveRtaTemporalSpeedForDisplay();
        var lastSweepSnap = LastSweepValid;
        var cacheAmbientWhileHidden = ShouldCacheAmbientRtaWhileHidden();
        var liveRtaChartPaintSnap = IsLiveRtaSplPipelineActive() || operatorLiveRtaSnap;
        // Coherence is computed only outside the operator path, in technician mode with the
        // overlay enabled, and for pink noise or a measured series sourced from the RTA.
        var needRtaCoherenceWorkerSnap = !operatorLiveRtaSnap
            && IsTechnicianMode && TechnicianRtaCoherenceOverlayEnabled
            && (IsPinkNoiseSignalType(signalTypeSnap) || measuredSourceSnap == MeasuredSeriesSourceKind.RtaMeasured);
        // CancellationToken.None makes sure the delegate always starts. If a token were passed to
        // Task.Run and cancelled before the task started, the delegate would never run, and its
        // finally would never release _rtaFftBusy. Cancellation is instead checked inside using
        // the captured token.
        _ = Task.Run(() =>
        {
            var sw = Stopwatch.StartNew();
            var neededSamples = fftNeedCount;
            // ArrayPool may hand back a larger array, so only the first neededSamples elements are
            // used, through spans. The array is returned in the outer finally.
            var rented = System.Buffers.ArrayPool<float>.Shared.Rent(neededSamples);
            try
            {
                // This return still passes through the finally, so the buffer and the gate are
                // released.
                if (token.IsCancellationRequested)
                {
                    return;
                }

                // copiedSequence tags the data copied here. It feeds the second stale check and
                // _lastRtaAnalyzedSequence.
                var copiedSamples = queue.TryCopyLatest(
                    neededSamples,
                    rented.AsSpan(0, neededSamples),
                    out var copiedSequence,
                    out _);
                // The queue can shrink between the tick's check and this copy, for example when a
                // recovery post clears it.
                if (copiedSamples < neededSamples)
                {
                    LogRtaWarmingUpOnce(queue.AvailableFrames(channels), rtaFftSize);
                    return;
                }

                if (ShouldSkipRtaStaleSequenceDuringPinkMeasure(
                        copiedSequence,
                        queue.AvailableFrames(channels),
                        rtaFftSize))
                {
                    return;
                }

                var copiedInterleaved = rented.AsSpan(0, neededSamples);

                // The analyzer is obtained for the worker's rate and the profile's FFT size, so a
                // change in profile or capture rate is reflected here.
                var fft = EnsureFftAnalyzer(sampleRateForWorker, rtaFftSize);

                // The meter is reconfigured from snapshots on each tick. Any time-weighting text
                // other than "Slow" (compared case-insensitively) selects Fast.
                EnsureSplConfigured(sampleRateForWorker, ParseSplWeighting(splWeightSnap));
                _splMeter.CalibrationOffsetDb = splOffsetSnap;
                _splMeter.TimeWeighting = string.Equals(splTimeSnap, "Slow", StringComparison.OrdinalIgnoreCase)
                    ? SplTimeWeightingKind.Slow
                    : SplTimeWeightingKind.Fast;
                // The SPL meters are fed before the path branches, so the meter advances on every
                // worker run that gets this far, whichever path follows.
                _splMeter.ProcessInterleaved(copiedInterleaved, channels);
                ProcessMultiSplFromInterleaved(copiedInterleaved, channels, sampleRateForWorker);
                var splLine = FormatSplMeterSummary(_splMeter, splWeightSnap, splTimeSnap, splOffsetSnap);

                // The meter snapshot is labelled "rta" on the operator path and "spl" on all other
                // paths.
                var meterSnap = ComputeLiveMeterSnapshot(copiedInterleaved, channels,
                    operatorLiveRtaSnap ? "rta" : "spl");

                // The noise transfer-function path handles its own tick, updates the meter UI,
                // optionally publishes an underlay spectrum and then returns. Display smoothing,
                // accumulators and the payload below are skipped.
                if (noiseTfModeSnap && (isMeasuringSnap || noiseTfRunningSnap))
                {
                    if (TryProcessNoiseTfWorkerTick(
                            copiedInterleaved,
                            channels,
                            sampleRateForWorker,
                            rtaFftSize,
                            meterSnap))
                    {
                        // The success counter advances only when the transfer-function worker
                        // reports success. It also feeds the underlay throttle below.
                        Interlocked.Increment(ref _rtaSuccessTicks);
                    }

                    RequestCoalescedMeterUiUpdate(splLine, meterSnap, splOffsetSnap);

                    // While measuring, the underlay is published only when the success count is a
                    // multiple of 3, for example at counts 3, 6 and 9. When not measuring
                    // (transfer function running only), it is published on every tick.
                    if (noiseTfRtaUnderlaySnap
                        && (!isMeasuringSnap || (Volatile.Read(ref _rtaSuccessTicks) % 3 == 0)))
                    {
                        var overlayCh = RtaLiveSourceHelper.ResolveChannelIndex(
                            rtaLiveSourceSnap,
                            channels,
                            isSmaartAsioSnap,
                            asioMicChSnap,
                            asioRefChSnap,
                            sweepMicChSnap,
                            sweepRefSelSnap);
                        var overlayResult = FftRtaQueueExample.TryAnalyzeMicChannelInterleaved(
                            copiedInterleaved,
                            fft,
                            channels,
                            overlayCh,
                            FftSmoothingMode.None,
                            token);
                        // A frame is published only when the analysis succeeded and the frequency
                        // and magnitude arrays are both non-empty and of equal length.
                        if (overlayResult.Status == RtaAnalyzeStatus.Ok
                            && overlayResult.Spectrum is { } overlaySpec
                            && overlaySpec.FrequenciesHz is { Length: > 0 } overlayHz
                            && overlaySpec.MagnitudeDb is { Length: > 0 } overlayMags
                            && overlayHz.Length == overlayMags.Length)
                        {
                            // A non-positive rate falls back to a Nyquist frequency of 24000 Hz.
                            var overlayNyq = sampleRateForWorker > 0d ? sampleRateForWorker * 0.5d : 24000d;
                            TryPublishLiveRtaFftFrame(overlayHz, overlayMags, sampleRateForWorker, rtaFftSize, overlayNyq);
                        }
                    }

                    return;
                }

                // Peaks that are not finite or not positive map to negative infinity instead of
                // being passed to the dBFS conversion.
                var peakLin = double.IsFinite(meterSnap.MicPeak) && meterSnap.MicPeak > 0f
                    ? InputChannelLevelHelper.LinearToDbfs(meterSnap.MicPeak)
                    : double.NegativeInfinity;
                var peakRefLin = double.IsFinite(meterSnap.RefPeak) && meterSnap.RefPeak > 0f
                    ? InputChannelLevelHelper.LinearToDbfs(meterSnap.RefPeak)
                    : double.NegativeInfinity;
                // The frame count is samples divided by channels; Math.Max avoids a division by
                // zero.
                RtaLiveDiagnostics.LogCaptureThrottled(
                    neededSamples / Math.Max(1, channels),
                    channels,
                    peakLin,
                    meterSnap.MicDbfs,
                    peakRefLin,
                    meterSnap.RefDbfs);

                var liveBand = LiveSignalClassifier.ClassifyCold(meterSnap.MicDbfs, meterSnap.MicPeak);

                // A smoothing setting equal to the wizard default gives sigma 1/6, "1/6 oct" gives
                // 1/12, and any other text gives 0. The texts are compared case-insensitively.
                var gaussSigma = smoothingText switch
                {
                    _ when string.Equals(smoothingText, AutoEqWizardDefaultSmoothing, StringComparison.OrdinalIgnoreCase) => 1.0d / 6.0d,
                    _ when string.Equals(smoothingText, "1/6 oct", StringComparison.OrdinalIgnoreCase) => 1.0d / 12.0d,
                    _ => 0d,
                };
                // This is the mic channel the displayed channel is compared against: the ASIO mic
                // index in that setup, otherwise the sweep mic index.
                var overlaySweepMicCh = isSmaartAsioSnap ? asioMicChSnap : sweepMicChSnap;
                var rtaAnalyzeCh = RtaLiveSourceHelper.ResolveChannelIndex(
                    rtaLiveSourceSnap,
                    channels,
                    isSmaartAsioSnap,
                    asioMicChSnap,
                    asioRefChSnap,
                    sweepMicChSnap,
                    sweepRefSelSnap);
                // The FFT runs without smoothing; Gaussian, banding and temporal smoothing are
                // applied later to separate copies.
                var rtaAnalyzeResult = FftRtaQueueExample.TryAnalyzeMicChannelInterleaved(
                    copiedInterleaved,
                    fft,
                    channels,
                    rtaAnalyzeCh,
                    FftSmoothingMode.None,
                    token);
                // The stopwatch started when the worker began, so the recorded time covers the
                // buffer rent, the copy, the SPL work and the FFT, but not the display shaping
                // that follows.
                sw.Stop();
                Interlocked.Exchange(ref _rtaLastAnalyzerElapsedMs, sw.ElapsedMilliseconds);
                PerformanceModuleProfiler.Record(Models.PerformanceMonitorModule.RtaFft, sw.Elapsed.TotalMilliseconds);

                if (token.IsCancellationRequested)
                {
                    return;
                }

                // NotEnoughSamples ends the tick without touching the silent streak or the success
                // count.
                if (rtaAnalyzeResult.Status == RtaAnalyzeStatus.NotEnoughSamples)
                {
                    return;
                }

                // Silence is counted across ticks. On the second consecutive silent result the
                // queue is cleared and the streak restarts. The operator path does this here on
                // the worker; the other paths do it inside the UI post.
                if (rtaAnalyzeResult.Status == RtaAnalyzeStatus.Silent)
                {
                    var silentStreak = Interlocked.Increment(ref _rtaSilentStreak);
                    if (operatorLiveRtaSnap)
                    {
                        RequestCoalescedLiveRtaMeterUiUpdate(splLine, meterSnap, splOffsetSnap);
                        if (silentStreak >= 2)
                        {
                            try
                            {
                                queue.Clear();
                            }
                            catch
                            {
                                // ignore
                            }

                            Interlocked.Exchange(ref _rtaSilentStreak, 0);
                        }

                        return;
                    }

                    // Each silent post takes a new generation number. If the generation has moved
                    // on by the time the post runs, a later post has replaced it and this one does
                    // nothing.
                    var silentDispatchGen = Interlocked.Increment(ref _rtaUiDispatchGeneration);
                    _ = app.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (silentDispatchGen != Volatile.Read(ref _rtaUiDispatchGeneration))
                        {
                            return;
                        }

                        if (rtaSessionSnap != Volatile.Read(ref _rtaSessionId))
                        {
                            return;
                        }

                        if (token.IsCancellationRequested || !IsRtaListening)
                        {
                            return;
                        }

                        // The measured chart is cleared only when the vocal-only block is off,
                        // overwriting is allowed and the wizard is not capturing.
                        if (!rtaVocalOnlySweep && allowRtaMeasuredOverwrite && !IsAutoEqWizardCapturing)
                        {
                            ClearMeasuredRtaDisplaySnapshot(plot);
                        }

                        ApplySplBindingsToUi(splLine, _splMeter, splOffsetSnap);
                        ApplyLiveMeterSnapshot(meterSnap);
                        // While the mic-calibration band display is active, the 1 kHz label shows
                        // a placeholder during silence; otherwise it is blanked.
                        if (micCalBandUxSnap)
                        {
                            MicCalOneKhzBandLevelText = "1 kHz cal level: —";
                        }
                        else
                        {
                            MicCalOneKhzBandLevelText = string.Empty;
                        }

                        if (silentStreak >= 2)
                        {
                            try
                            {
                                queue.Clear();
                            }
                            catch
                            {
                                // ignore
                            }

                            Interlocked.Exchange(ref _rtaSilentStreak, 0);
                        }
                    }), DispatcherPriority.Render);
                    return;
                }

                // Any non-silent result ends the silent streak.
                Interlocked.Exchange(ref _rtaSilentStreak, 0);

                // A result that is neither silent nor short of samples but has no spectrum ends
                // the tick without counting a success.
                if (rtaAnalyzeResult.Spectrum is not { } r)
                {
                    return;
                }

                // This records the sequence of the data that actually produced a spectrum.
                Volatile.Write(ref _lastRtaAnalyzedSequence, copiedSequence);
                ClearRtaDisplayPauseMessage();
                // The result arrays are cloned so that the in-place calibration and the later
                // steps work on this tick's own arrays.
                var rtaFreqCopy = (double[])r.FrequenciesHz.Clone();
                var rtaRawMagCopy = (double[])r.MagnitudeDb.Clone();
                // Only finite magnitudes enter the min/max used for the pink log. If none are
                // finite, rmin stays at +∞ and rmax at −∞.
                if (pinkMeasureSnap)
                {
                    var rmin = double.PositiveInfinity;
                    var rmax = double.NegativeInfinity;
                    for (var ri = 0; ri < rtaRawMagCopy.Length; ri++)
                    {
                        if (double.IsFinite(rtaRawMagCopy[ri]))
                        {
                            if (rtaRawMagCopy[ri] < rmin)
                            {
                                rmin = rtaRawMagCopy[ri];
                            }

                            if (rtaRawMagCopy[ri] > rmax)
                            {
                                rmax = rtaRawMagCopy[ri];
                            }
                        }
                    }

                    LogPinkRtaFftOkThrottled(rtaRawMagCopy.Length, rmin, rmax, liveBand, copiedSequence);
                }

                // magForPeakDetect is calibrated in place when calibration applies; rtaRawMagCopy
                // stays uncalibrated.
                var magForPeakDetect = (double[])rtaRawMagCopy.Clone();
                if (applyMicCalToRtaSnap && micProfileSnap is not null)
                {
                    _micCalibration.ApplyToMeasuredSpectrum(
                        micProfileSnap,
                        rtaFreqCopy,
                        magForPeakDetect);
                }

                // The operator path finishes with the calibrated spectrum and skips display
                // smoothing, accumulators, insights and the payload.
                if (operatorLiveRtaSnap)
                {
                    TryCompleteLiveRtaSlimWorkerTick(
                        rtaFreqCopy,
                        magForPeakDetect,
                        sampleRateForWorker,
                        rtaFftSize,
                        splLine,
                        meterSnap,
                        splOffsetSnap);
                    return;
                }

                double[] rtaFreqForChart;
                double[] rtaMagForChart;

                // When the RTA source channel is not the sweep mic channel, the mic channel is
                // analysed again. Accumulators, insights and the 1 kHz band use that spectrum,
                // while the display uses the source channel. The calibration here depends only on
                // a profile being loaded; a fallback copy that is already calibrated is not
                // calibrated again.
                if (rtaAnalyzeCh != overlaySweepMicCh)
                {
                    // If this second analysis returns no spectrum, copies of the source-channel
                    // arrays are used instead.
                    var cohAnalyze = FftRtaQueueExample.TryAnalyzeMicChannelInterleaved(
                        copiedInterleaved,
                        fft,
                        channels,
                        overlaySweepMicCh,
                        FftSmoothingMode.None,
                        token);
                    if (cohAnalyze.Spectrum is { } cohSpec)
                    {
                        rtaFreqForChart = (double[])cohSpec.FrequenciesHz.Clone();
                        rtaMagForChart = (double[])cohSpec.MagnitudeDb.Clone();
                    }
                    else
                    {
                        rtaFreqForChart = (double[])rtaFreqCopy.Clone();
                        rtaMagForChart = (double[])magForPeakDetect.Clone();
                    }

                    // Worked cases with a profile loaded: if the mic analysis succeeded, its fresh
                    // spectrum is calibrated. If it failed and calibration was applied at 525, the
                    // fallback copy is already calibrated and is skipped. If it failed and
                    // calibration was not applied there, the raw fallback copy is calibrated here.
                    if (micProfileSnap is not null && (cohAnalyze.Spectrum is not null || !applyMicCalToRtaSnap))
                    {
                        _micCalibration.ApplyToMeasuredSpectrum(
                            micProfileSnap,
                            rtaFreqForChart,
                            rtaMagForChart);
                    }
                }
                else
                {
                    // When the channels match, the same array instances serve both the
                    // accumulators and display shaping, so nothing is analysed twice.
                    rtaFreqForChart = rtaFreqCopy;
                    rtaMagForChart = magForPeakDetect;
                }

                string? micCalBandLabelText = null;

                if (micCalBandUxSnap)
                {
                    // This is the one-third-octave power around 1000 Hz, taken from the
                    // mic-channel spectrum rather than the displayed one.
                    var oneK = CalToneBandLevelHelper.ComputeOneThirdOctavePowerDbFromFft(
                        rtaFreqForChart,
                        rtaMagForChart,
                        1000.0);
                    if (double.IsFinite(oneK))
                    {
                        // The label adds the SPL offset. For example, a band level of −30 dB with
                        // a 124 dB offset shows 94 "dB SPL"; an offset whose magnitude is below
                        // 1e-9 uses the relative-unit label instead.
                        var displayDb = oneK + splOffsetSnap;
                        var unit = Math.Abs(splOffsetSnap) < 1e-9 ? "dB (tương đối)" : "dB SPL";
                        micCalBandLabelText = $"1 kHz cal level: {displayDb:0.#} {unit}";
                    }
                }

                // The Gaussian smoothing works on the calibrated source-channel spectrum with the
                // sigma chosen above. Its output is the chart magnitude when temporal smoothing is
                // off.
                var rtaMagSmoothed = MeasuredSpectrumDisplay.ApplyGaussianLogSmooth(
                    rtaFreqCopy,
                    magForPeakDetect,
                    gaussSigma);

                double[] rtaChartFreq = rtaFreqCopy;
                double[] rtaChartMag = rtaMagSmoothed;
                // With temporal smoothing on, Raw resolution keeps the Gaussian result when sigma
                // is positive and the calibrated magnitudes otherwise. Other resolutions replace
                // both axes with fractional-octave bands, and if banding fails they fall back to
                // the calibrated magnitudes.
                if (applyRtaTemporalSmooth)
                {
                    var nyq = sampleRateForWorker > 0 ? sampleRateForWorker * 0.5d : 24_000d;
                    if (operatorLiveRtaSnap)
                    {
                        rtaChartFreq = rtaFreqCopy;
                        rtaChartMag = (double[])magForPeakDetect.Clone();
                    }
                    else if (rtaResolutionSnap == RtaDisplayResolution.Raw)
                    {
                        rtaChartMag = gaussSigma > 0d
                            ? rtaMagSmoothed
                            : (double[])magForPeakDetect.Clone();
                    }
                    else if (ApplyRtaFractionalOctaveBanding(
                                 rtaFreqCopy,
                                 magForPeakDetect,
                                 rtaResolutionSnap,
                                 nyq,
                                 out var bandedFreq,
                                 out var bandedMag,
                                 out _))
                    {
                        rtaChartFreq = bandedFreq;
                        rtaChartMag = bandedMag;
                        // The banding log reports the band count and a range of 20 Hz up to the
                        // smaller of 20 kHz and the Nyquist frequency.
                        LogRtaBandingOncePerSession(
                            bandedFreq.Length,
                            20d,
                            Math.Min(20000d, nyq));
                    }
                    else
                    {
                        rtaChartMag = (double[])magForPeakDetect.Clone();
                    }
                }

                var rtaChartSmoothed = rtaChartMag;
                var rtaSmoothDtSeconds = 0.0d;
                if (applyRtaTemporalSmooth && !operatorLiveRtaSnap)
                {
                    // The parameters that define the spectrum's shape are passed here, so the
                    // smoother state can be reset when any of them changes.
                    MaybeResetRtaDisplaySmoothForPipelineChange(
                        sampleRateForWorker,
                        rtaFftSize,
                        smoothingText,
                        rtaResolutionSnap,
                        rtaTemporalSpeedSnap);
                    // The level tracker is consulted only when the helper says relative
                    // normalization is skipped. A detected input-level change resets the smoother
                    // and the pink visual state, so the average restarts instead of blending the
                    // old and new levels.
                    if (RtaMicAmplitudeDisplayHelper.ShouldSkipRelativeNormalizationForLiveMicRta(
                            IsPinkNoiseSignalType(signalTypeSnap),
                            pinkMeasureSnap,
                            ambientLiveSnap && pinkRtaPlayActiveSnap,
                            ambientLiveSnap,
                            IsRtaListening)
                        && _rtaInputLevelChangeTracker.TryDetectLevelChange(meterSnap.MicDbfs, out var levelDeltaDb, out var levelChange)
                        && levelChange)
                    {
                        _rtaSpectrumDisplaySmoother.Reset();
                        ResetPinkMeasureVisualDisplayState();
                        ZenveTecDiag.Log(
                            $"[RTA] inputLevelChange detected deltaDb={levelDeltaDb:0.##} resettingAverage=true");
                    }

                    // The speed setting is applied to the smoother before each call, and the
                    // elapsed time passed to SmoothDb comes from
                    // ComputeRtaTemporalSmoothDtSeconds.
                    RtaChartTemporalAveragingHelper.Apply(
                        _rtaSpectrumDisplaySmoother,
                        rtaTemporalSpeedSnap);
                    rtaSmoothDtSeconds = ComputeRtaTemporalSmoothDtSeconds();
                    rtaChartSmoothed = _rtaSpectrumDisplaySmoother.SmoothDb(
                        rtaChartFreq,
                        rtaChartMag,
                        rtaSmoothDtSeconds);
                }

                // The accumulators receive the mic-channel spectrum before any Gaussian, band or
                // temporal smoothing.
                if (accumulatePinkRoomEq && !rtaVocalOnlySweep)
                {
                    TryPushPinkRoomEqAccumulatorFrame(
                        rtaFreqForChart,
                        rtaMagForChart,
                        meterSnap,
                        sampleRateForWorker,
                        rtaFftSize);
                }

                if (IsAutoEqWizardPinkAccumulationActive)
                {
                    TryPushAutoEqWizardAccumulatorFrame(
                        rtaFreqForChart,
                        rtaMagForChart,
                        meterSnap.MicDbfs,
                        meterSnap.MicPeak,
                        sampleRateForWorker,
                        rtaFftSize);
                }

                // This shared success count drives the insight throttle below; it is also sent
                // with the payload.
                var ok = Interlocked.Increment(ref _rtaSuccessTicks);

                // Throttle insight strings to every 4th tick.
                var computeInsight = !rtaVocalOnlySweep
                    && IsMeasuring
                    && presetSnapshot is not null
                    && (ok % 4) == 0;
                // Insights are computed only when the vocal-only block is off, a measurement runs,
                // a preset is set and the success count is a multiple of 4, for example 4, 8 and
                // 12.
                string? peakInsightLive = null;
                string? broadInsightLive = null;
                if (computeInsight)
                {
                    // The target curve is sampled at 180 log-spaced points from 20 Hz to 20 kHz
                    // and compared with the mic-channel spectrum.
                    var s6 = _targetCurveService.BuildLogSpaced(presetSnapshot!.Preset, 20, 20000, 180);
                    var r6 = _responseErrorAnalyzer.Analyze(rtaFreqForChart, rtaMagForChart, s6.FrequenciesHz, s6.MagnitudeDb);
                    // Feed the actual capture rate to the trusted-range helper.
                    var hfCheckLive = EvaluateHighFrequencyReliability();
                    // The trusted range uses the measurement capture rate when it is set, then the
                    // current capture format's rate, and 0 if neither is available.
                    var trustedRange = DiagnosticFrequencyRangeHelper.Compute(
                        _measureCaptureSampleRate > 0 ? _measureCaptureSampleRate : (_audioEngine.CaptureWaveFormat?.SampleRate ?? 0),
                        hfCheckLive.Suspected,
                        IsMicCalibrationLoaded,
                        _lastGalbevelInterPassHfMeanAbsDiffDb
                    );
                    peakInsightLive = ResponseErrorInsightFormatter.FormatTopPeakInsight(r6, trustedRange);
                    broadInsightLive = ResponseErrorInsightFormatter.FormatBroadRegionInsight(r6, trustedRange);
                }

                var capturePeakHz = sampleRateForWorker > 0 ? sampleRateForWorker * 0.5d : 24000d;
                var operatorFftPublished = operatorLiveRtaSnap
                    && TryPublishLiveRtaFftFrame(
                        rtaFreqCopy,
                        magForPeakDetect,
                        sampleRateForWorker,
                        rtaFftSize,
                        capturePeakHz);

                // The chart and mic-calibration consumers each get their own clones. Both use the
                // temporally smoothed magnitudes when temporal smoothing is on, and the
                // Gaussian-smoothed ones otherwise.
                var measuredFreq = (double[])rtaChartFreq.Clone();
                var measuredMag = applyRtaTemporalSmooth
                    ? (double[])rtaChartSmoothed.Clone()
                    : (double[])rtaMagSmoothed.Clone();
                var micCalFreq = (double[])rtaChartFreq.Clone();
                var micCalMag = applyRtaTemporalSmooth
                    ? (double[])rtaChartSmoothed.Clone()
                    : (double[])rtaMagSmoothed.Clone();

                // The coherence worker reads a longer window from the live RTA capture queue when available.
                double[]? coherenceGamma2Single = null;
                if (needRtaCoherenceWorkerSnap)
                {
                    Span<float> coherenceInterleaved = copiedInterleaved;
                    float[]? coherenceRented = null;
                    // The coherence window is up to 4 FFT windows, capped by what the queue holds.
                    // For example, with FFT 8192 and 2 channels it wants 65536 samples; if only
                    // 30000 are available it reads 30000. If the wanted count does not exceed this
                    // tick's window, or the copy returns too little, the tick's window is used.
                    var coherenceWanted = Math.Min(rtaFftSize * 4 * channels, queue.AvailableSamples);
                    if (coherenceWanted > neededSamples)
                    {
                        coherenceRented = System.Buffers.ArrayPool<float>.Shared.Rent(coherenceWanted);
                        var coherenceCopied = queue.TryCopyLatest(
                            coherenceWanted,
                            coherenceRented.AsSpan(0, coherenceWanted),
                            out _,
                            out _);
                        if (coherenceCopied >= neededSamples)
                        {
                            coherenceInterleaved = coherenceRented.AsSpan(0, coherenceCopied);
                        }
                    }

                    try
                    {
                        // The temporal smoothing interval is passed only when temporal smoothing
                        // is active; otherwise 0 is passed.
                        if (TryBuildLiveRtaCoherenceGamma2(
                                coherenceInterleaved,
                                channels,
                                isSmaartAsioSnap,
                                asioRefChSnap,
                                asioMicChSnap,
                                sweepMicChSnap,
                                sweepRefSelSnap,
                                sampleRateForWorker,
                                rtaFftSize,
                                rtaChartFreq,
                                applyRtaTemporalSmooth ? rtaSmoothDtSeconds : 0.0d,
                                out var liveGamma2))
                        {
                            coherenceGamma2Single = liveGamma2;
                        }
                    }
                    finally
                    {
                        // The extra coherence buffer is returned in its own finally, independently
                        // of the main rented buffer.
                        if (coherenceRented is not null)
                        {
                            System.Buffers.ArrayPool<float>.Shared.Return(coherenceRented);
                        }
                    }
                }

                var bandLive = liveBand;
                // The chart is painted only when chart updates are allowed and at least one live
                // mode (ambient, pink measure, wizard pink capture or the live pipeline) is
                // active.
                var paintAmbientRta = shouldUpdateRtaChart
                    && (ambientLiveSnap || pinkMeasureSnap || wizardPinkCaptureSnap || liveRtaChartPaintSnap);
                var cacheAmbientHidden = cacheAmbientWhileHidden;
                // The payload carries the session id and token captured on the tick, together with
                // arrays that belong only to this tick.
                ScheduleRtaLiveUiWake(new RtaLiveUiWakePayload
                {
                    SessionId = rtaSessionSnap,
                    Freqs = rtaFreqCopy,
                    RawMags = magForPeakDetect,
                    ChartFreqs = measuredFreq,
                    ChartMags = measuredMag,
                    ChartCoh = coherenceGamma2Single,
                    SplLine = splLine,
                    MeterSnap = meterSnap,
                    SplOffsetDb = splOffsetSnap,
                    MicBand = bandLive,
                    PaintChart = paintAmbientRta,
                    CacheHidden = cacheAmbientHidden,
                    PinkMeasure = pinkMeasureSnap,
                    OperatorLiveRta = operatorLiveRtaSnap,
                    LiveRtaChartPaint = liveRtaChartPaintSnap,
                    AmbientLive = ambientLiveSnap,
                    WizardPinkCapture = wizardPinkCaptureSnap,
                    RtaVocalOnlySweep = rtaVocalOnlySweep,
                    AllowRtaMeasuredOverwrite = allowRtaMeasuredOverwrite,
                    LastSweepValid = lastSweepSnap,
                    MicCalBandUx = micCalBandUxSnap,
                    MicCalOneKhzBandLine = micCalBandLabelText,
                    OperatorLiveRtaPublished = operatorFftPublished,
                    SuccessCount = ok,
                    PeakInsight = peakInsightLive,
                    BroadInsight = broadInsightLive,
                    MicCal94Freq = micCalFreq,
                    MicCal94Band = micCalMag,
                    Plot = plot,
                    Token = token,
                });
            }
            catch (OperationCanceledException)
            {
                // ignored
            }
            catch (Exception ex)
            {
                // Other exceptions are logged and not rethrown, because the task's result is
                // discarded and nothing else would observe them.
                ZenveTecDiag.Log($"[RTA] analyzer error {ex.GetType().Name}: {ex.Message}");
                ZenveTecDiag.LogException(ex, "[RTA] analyzer error");
            }
            finally
            {
                // The gate is released last, after the buffer is returned and the timing is
                // recorded, so the next tick can start a worker only once this cleanup is done.
                System.Buffers.ArrayPool<float>.Shared.Return(rented);
                UiPerformanceCounters.RecordLiveRtaAnalysisCompleted(sw.ElapsedTicks);
                Interlocked.Exchange(ref _rtaFftBusy, 0);
            }
        }, CancellationToken.None);
    }
}
