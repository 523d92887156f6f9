/*
 * Runs one tick of live real-time analyser (RTA) analysis and two measurement follow-ups for the
 * main view model. RunRtaFftAnalysisWorker copies the newest interleaved block from the audio
 * queue and feeds the SPL meters. It then takes one of three routes: the noise-TF route, the slim
 * operator live-RTA route, or the full route. The full route adds mic calibration, smoothing,
 * octave banding, accumulators, error insights and coherence, and ends in one payload handed to
 * ScheduleRtaLiveUiWake. The routes share state through interlocked fields (success and silent
 * counters, dispatch generation, session id, busy flag), and the UI is only touched through
 * dispatcher posts. ScheduleMeasurementDiagnosticsSummary builds report text on the thread pool,
 * and FinalizeLiveMeasurementAsync runs sweep analysis off the UI thread before completing the
 * run.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MathNet.Numerics.LinearAlgebra.Double;
using NAudio.Wave;
using OxyPlot;
using OxyPlot.Series;
using Microsoft.Win32;
using MineLix.Models;
using MineLix.Services.Analysis;
using MineLix.Services.Audio;
using MineLix.Services.Diagnostics;
using MineLix.Services.Measurement;
using MineLix.Services.Ui;

namespace MineLix.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
{
    /// <summary>Worker FFT cho RTA live: phân tích buffer mới nhất, cập nhật SPL/meter và đẩy kết quả lên UI.</summary>
    private void RunRtaFftAnalysisWorker(
        long rtaSessionSnap,
        bool allowRtaMeasuredOverwrite,
        OxyPlot.PlotModel plot,
        int rtaFftSize,
        int channels,
        CancellationToken token,
        AudioBufferQueue queue,
        double sampleRateForWorker,
        string splWeightSnap,
        double splOffsetSnap,
        string splTimeSnap,
        bool operatorLiveRtaSnap,
        bool noiseTfModeSnap,
        bool isMeasuringSnap,
        bool noiseTfRunningSnap,
        bool noiseTfRtaUnderlaySnap,
        string rtaLiveSourceSnap,
        bool isSmaartAsioSnap,
        int asioMicChSnap,
        int asioRefChSnap,
        int sweepMicChSnap,
        int sweepRefSelSnap,
        string smoothingText,
        Application app,
        bool rtaVocalOnlySweep,
        bool micCalBandUxSnap,
        bool pinkMeasureSnap,
        bool applyMicCalToRtaSnap,
        MicCalibrationProfile? micProfileSnap,
        bool applyRtaTemporalSmooth,
        RtaDisplayResolution rtaResolutionSnap,
        string rtaTemporalSpeedSnap,
        string signalTypeSnap,
        bool ambientLiveSnap,
        bool pinkRtaPlayActiveSnap,
        bool accumulatePinkRoomEq,
        TargetCurvePresetItem? presetSnapshot,
        bool needRtaCoherenceWorkerSnap,
        bool shouldUpdateRtaChart,
        bool wizardPinkCaptureSnap,
        bool liveRtaChartPaintSnap,
        bool cacheAmbientWhileHidden,
        bool lastSweepSnap)
    {
        // The stopwatch is stopped once the FFT returns, so the analyzer time covers the copy, the
        // SPL update and the FFT. Early returns before that point leave it running until the
        // finally block reads it.
        var swAnalyzer = Stopwatch.StartNew();
        // The count is interleaved samples, not frames. For example, an FFT size of 8192 with 2
        // channels gives 16384 floats.
        int frameCount = rtaFftSize * channels;
        // The pool may hand back a larger array, so every later use is sliced to frameCount. The
        // array is returned in the finally block on every exit path.
        float[]? rentedInterleaved = ArrayPool<float>.Shared.Rent(frameCount);
        try
        {
            if (token.IsCancellationRequested)
            {
                return;
            }

            long sampleSequence;
            int queueBeforeTick;
            // TryCopyLatest returns how many samples it copied. Any count short of a full FFT
            // block means the queue is still filling, so the tick only logs and exits.
            if (queue.TryCopyLatest(frameCount, rentedInterleaved.AsSpan(0, frameCount), out sampleSequence,
                    out queueBeforeTick) < frameCount)
            {
                LogRtaWarmingUpOnce(queue.AvailableFrames(channels), rtaFftSize);
                return;
            }

            if (ShouldSkipRtaStaleSequenceDuringPinkMeasure(
                    sampleSequence,
                    queue.AvailableFrames(channels),
                    rtaFftSize))
                return;

            var samples = rentedInterleaved.AsSpan(0, frameCount);

            // The analyzer and SPL configuration are fetched on each tick with the snapshot rate
            // and FFT size, so a changed setting takes effect on the next tick.
            var analyzer = EnsureFftAnalyzer(sampleRateForWorker, rtaFftSize);
            EnsureSplConfigured(sampleRateForWorker, ParseSplWeighting(splWeightSnap));
            _splMeter.CalibrationOffsetDb = splOffsetSnap;
            _splMeter.TimeWeighting = string.Equals(splTimeSnap, "Slow", StringComparison.OrdinalIgnoreCase)
                ? SplTimeWeightingKind.Slow
                : SplTimeWeightingKind.Fast;
            // The meter is fed the whole interleaved block before the routes split, so SPL keeps
            // updating in noise-TF, silent and live modes alike.
            _splMeter.ProcessInterleaved(samples, channels);
            // Đa mic SPL — cùng pass với mic chính (reference = không thêm DSP, cùng buffer).
            ProcessMultiSplFromInterleaved(samples, channels, sampleRateForWorker);
            var splLine = FormatSplMeterSummary(_splMeter, splWeightSnap, splTimeSnap, splOffsetSnap);
            // The meter snapshot is labelled "rta" for operator live RTA and "spl" for everything
            // else.
            var meterSnap = ComputeLiveMeterSnapshot(samples, channels,
                operatorLiveRtaSnap ? "rta" : "spl");
            // The noise transfer-function route replaces the normal RTA pipeline and always
            // returns at the end of this block.
            if (noiseTfModeSnap && (isMeasuringSnap || noiseTfRunningSnap))
            {
                if (TryProcessNoiseTfWorkerTick(samples, channels, sampleRateForWorker, rtaFftSize, meterSnap))
                    Interlocked.Increment(ref _rtaSuccessTicks);
                RequestCoalescedMeterUiUpdate(splLine, meterSnap, splOffsetSnap);
                // While measuring, the optional underlay spectrum is only computed when the
                // success counter is a multiple of 3 (ticks 3, 6, 9, and so on). When not
                // measuring it is computed on every tick.
                if (noiseTfRtaUnderlaySnap && (!isMeasuringSnap || (Volatile.Read(ref _rtaSuccessTicks) % 3) == 0))
                {
                    var underlayMix = RtaLiveSourceHelper.ResolveChannelIndex(
                        rtaLiveSourceSnap, channels, isSmaartAsioSnap, asioMicChSnap, asioRefChSnap,
                        sweepMicChSnap, sweepRefSelSnap);
                    var r = FftRtaQueueExample.TryAnalyzeMicChannelInterleaved(
                        samples, analyzer, channels, underlayMix, FftSmoothingMode.None, token);
                    if (r.Status == RtaAnalyzeStatus.Ok && r.Spectrum is { FrequenciesHz: { Length: > 0 } hzA, MagnitudeDb: { Length: > 0 } magA }
                        && hzA.Length == magA.Length)
                    {
                        // When the sample rate is not positive, Nyquist falls back to 24000 Hz,
                        // the value for a 48 kHz rate.
                        var nyq = sampleRateForWorker > 0 ? sampleRateForWorker * 0.5 : 24000.0;
                        _ = TryPublishLiveRtaFftFrame(hzA, magA, sampleRateForWorker, rtaFftSize, nyq);
                    }
                }

                return;
            }

            var peakLin = meterSnap.MicPeak;
            var refLin = meterSnap.RefPeak;
            // A peak that is zero, negative, NaN or infinite becomes negative infinity instead of
            // being passed to the dBFS conversion.
            var micDbLv = double.IsFinite(peakLin) && peakLin > 0
                ? InputChannelLevelHelper.LinearToDbfs(peakLin)
                : double.NegativeInfinity;
            var refDbLv = double.IsFinite(refLin) && refLin > 0
                ? InputChannelLevelHelper.LinearToDbfs(refLin)
                : double.NegativeInfinity;
            RtaLiveDiagnostics.LogCaptureThrottled(
                frameCount / Math.Max(1, channels),
                channels,
                micDbLv,
                meterSnap.MicDbfs,
                refDbLv,
                meterSnap.RefDbfs);

            var liveBand = LiveSignalClassifier.ClassifyCold(meterSnap.MicDbfs, meterSnap.MicPeak);

            // Maps the smoothing preset to the fraction used by the Gaussian log smoother. The
            // wizard default gives 1/6, "1/6 oct" gives 1/12, and any other text gives 0, which
            // later selects the unsmoothed copy in Raw resolution.
            double fractionalFraction = smoothingText switch
            {
                var s when string.Equals(s, AutoEqWizardDefaultSmoothing, StringComparison.OrdinalIgnoreCase) => 1.0 / 6.0,
                var s when string.Equals(s, "1/6 oct", StringComparison.OrdinalIgnoreCase) => 1.0 / 12.0,
                _ => 0.0
            };

            // micIdx is always the configured mic channel, while mix is the channel chosen by the
            // live-source setting. When they differ, the mic is analysed again further down so the
            // raw paths stay mic-based.
            var micIdx = isSmaartAsioSnap ? asioMicChSnap : sweepMicChSnap;
            var mix = RtaLiveSourceHelper.ResolveChannelIndex(
                rtaLiveSourceSnap, channels, isSmaartAsioSnap, asioMicChSnap, asioRefChSnap,
                sweepMicChSnap, sweepRefSelSnap);
            var result = FftRtaQueueExample.TryAnalyzeMicChannelInterleaved(
                samples,
                analyzer,
                channels,
                mix,
                FftSmoothingMode.None,
                token);

            swAnalyzer.Stop();
            Interlocked.Exchange(ref _rtaLastAnalyzerElapsedMs, swAnalyzer.ElapsedMilliseconds);
            PerformanceModuleProfiler.Record(PerformanceMonitorModule.RtaFft, swAnalyzer.Elapsed.TotalMilliseconds);
            // Cancellation is checked again after the FFT so a stopped session publishes nothing
            // from this tick.
            if (token.IsCancellationRequested)
                return;

            if (result.Status == RtaAnalyzeStatus.NotEnoughSamples)
                return;

            // Silence is handled separately for operator live RTA, which stays on the worker
            // thread, and for the other modes, which post a dispatcher update.
            if (result.Status == RtaAnalyzeStatus.Silent)
            {
                // 2+ silent ticks liên tiếp mới clear queue — tránh xoá
                // 1 packet lẻ trong noise floor của cùng tick để FFT tick sau xử lý.
                var streak = Interlocked.Increment(ref _rtaSilentStreak);
                if (operatorLiveRtaSnap)
                {
                    RequestCoalescedLiveRtaMeterUiUpdate(splLine, meterSnap, splOffsetSnap);
                    // The streak counter is only reset after the queue is cleared, so the next
                    // clear again needs two silent ticks in a row.
                    if (streak >= 2)
                    {
                        try
                        {
                            queue.Clear();
                        }
                        catch
                        {
                            // best-effort
                        }

                        Interlocked.Exchange(ref _rtaSilentStreak, 0);
                    }

                    return;
                }

                // Each posted silent update takes a new generation number. If a newer post is
                // queued before this one runs, this one does nothing, so only the latest silent
                // state reaches the UI.
                var generation = Interlocked.Increment(ref _rtaUiDispatchGeneration);
                app.Dispatcher.BeginInvoke(() =>
                {
                    if (generation != Volatile.Read(ref _rtaUiDispatchGeneration))
                        return;
                    // Drops the update if the RTA session was restarted, or if listening stopped
                    // between the post and its execution.
                    if (rtaSessionSnap != Volatile.Read(ref _rtaSessionId))
                        return;
                    if (token.IsCancellationRequested || !IsRtaListening)
                        return;
                    // Chỉ xoá track measured khi đang thực sự measure thu RTA — không xoá khi đang play pulse/pink.
                    if (!rtaVocalOnlySweep && allowRtaMeasuredOverwrite && !IsAutoEqWizardCapturing)
                        ClearMeasuredRtaDisplaySnapshot(plot);
                    ApplySplBindingsToUi(splLine, _splMeter, splOffsetSnap);
                    ApplyLiveMeterSnapshot(meterSnap);
                    MicCalOneKhzBandLevelText = micCalBandUxSnap ? "1 kHz cal level: —" : string.Empty;
                    // Uses the streak value captured on the worker when the post was made, not the
                    // current value of the field.
                    if (streak >= 2)
                    {
                        try
                        {
                            queue.Clear();
                        }
                        catch
                        {
                            /* best-effort */
                        }

                        Interlocked.Exchange(ref _rtaSilentStreak, 0);
                    }
                }, DispatcherPriority.Render);
                return;
            }

            // Any non-silent result resets the silence streak, which keeps the two-tick rule
            // counting consecutive ticks only.
            Interlocked.Exchange(ref _rtaSilentStreak, 0);

            var raw = result.Spectrum;
            if (raw == null)
                return;

            // The analysed sequence is recorded only after a non-silent spectrum has been
            // obtained.
            Volatile.Write(ref _lastRtaAnalyzedSequence, sampleSequence);
            ClearRtaDisplayPauseMessage();

            var freqs = raw.FrequenciesHz;
            var dbFs = raw.MagnitudeDb;

            // Collects the min and max of the finite bins for the throttled pink log. If no bin is
            // finite, min stays +∞ and max stays −∞.
            if (pinkMeasureSnap)
            {
                double dMin = double.PositiveInfinity;
                double dMax = double.NegativeInfinity;
                for (var d = 0; d < dbFs.Length; d++)
                {
                    var val = dbFs[d];
                    if (!double.IsFinite(val)) continue;
                    if (val < dMin) dMin = val;
                    if (val > dMax) dMax = val;
                }
                LogPinkRtaFftOkThrottled(dbFs.Length, dMin, dMax, liveBand, sampleSequence);
            }

            // Calibration is given these copies, so the analyzer's own arrays are not what it
            // operates on and stay available unchanged.
            var displayFrequencies = (double[])freqs.Clone();
            var displayDbFs = (double[])dbFs.Clone();
            if (applyMicCalToRtaSnap && micProfileSnap != null)
                _micCalibration.ApplyToMeasuredSpectrum(micProfileSnap, displayFrequencies, displayDbFs);

            // Operator live RTA stops after its slim tick, so everything below runs only for the
            // other modes.
            if (operatorLiveRtaSnap)
            {
                _ = TryCompleteLiveRtaSlimWorkerTick(
                    displayFrequencies,
                    displayDbFs,
                    sampleRateForWorker,
                    rtaFftSize,
                    splLine,
                    meterSnap,
                    splOffsetSnap);
                return;
            }

            // The Raw arrays feed the 1 kHz band readout, the pink and wizard accumulators and the
            // error analysis. The chart uses the mix-channel arrays.
            double[] displayFrequenciesRaw;
            double[] displayDbRaw;
            if (micIdx != mix)
            {
                var micAlt = FftRtaQueueExample.TryAnalyzeMicChannelInterleaved(
                    samples,
                    analyzer,
                    channels,
                    micIdx,
                    FftSmoothingMode.None,
                    token);
                var rawAlt = micAlt.Spectrum;
                if (rawAlt != null)
                {
                    displayFrequenciesRaw = (double[])rawAlt.FrequenciesHz.Clone();
                    displayDbRaw = (double[])rawAlt.MagnitudeDb.Clone();
                }
                else
                {
                    // If the mic-only FFT gives no spectrum, the fallback copies the display
                    // arrays, which already carry calibration when applyMicCalToRtaSnap is set.
                    displayFrequenciesRaw = (double[])displayFrequencies.Clone();
                    displayDbRaw = (double[])displayDbFs.Clone();
                }

                // Calibration is applied here only when the arrays are not already calibrated
                // copies. It runs when a fresh mic spectrum exists, or when display calibration
                // was off.
                if (micProfileSnap != null && (rawAlt != null || !applyMicCalToRtaSnap))
                    _micCalibration.ApplyToMeasuredSpectrum(micProfileSnap, displayFrequenciesRaw, displayDbRaw);
            }
            else
            {
                displayFrequenciesRaw = displayFrequencies;
                displayDbRaw = displayDbFs;
            }

            string? micCalOneKhzLineToApply = null;
            if (micCalBandUxSnap)
            {
                // Reads the one-third-octave band power around 1 kHz from the raw mic spectrum.
                var bl = CalToneBandLevelHelper.ComputeOneThirdOctavePowerDbFromFft(displayFrequenciesRaw, displayDbRaw, 1000.0);
                if (double.IsFinite(bl))
                {
                    // For example, a band level of −20 dB with an offset of 114 dB shows "94 dB
                    // SPL". An offset whose magnitude is below 1e-9 gets the relative unit label
                    // instead.
                    var shown = bl + splOffsetSnap;
                    var unit = Math.Abs(splOffsetSnap) < 1e-9 ? "dB (tương đối)" : "dB SPL";
                    micCalOneKhzLineToApply = $"1 kHz cal level: {shown:0.#} {unit}";
                }
            }

            var displayDbInterpolated = MeasuredSpectrumDisplay.ApplyGaussianLogSmooth(
                displayFrequencies,
                displayDbFs,
                fractionalFraction);

            var chartBaseFreqs = displayFrequencies;
            var chartDbInterpolated = displayDbInterpolated;
            // With temporal smoothing on, the chart input is chosen by resolution. Raw resolution
            // keeps the FFT axis, using the smoothed curve only when the fraction is above 0.
            // Other resolutions try fractional-octave banding, which replaces both the axis and
            // the values. If banding fails, the unsmoothed copy is used on the original axis.
            if (applyRtaTemporalSmooth)
            {
                var nyq = sampleRateForWorker > 0 ? sampleRateForWorker * 0.5 : 24000.0;
                if (operatorLiveRtaSnap)
                {
                    chartBaseFreqs = displayFrequencies;
                    chartDbInterpolated = (double[])displayDbFs.Clone();
                }
                else if (rtaResolutionSnap == RtaDisplayResolution.Raw)
                {
                    chartBaseFreqs = displayFrequencies;
                    chartDbInterpolated = fractionalFraction > 0
                        ? displayDbInterpolated
                        : (double[])displayDbFs.Clone();
                }
                else if (ApplyRtaFractionalOctaveBanding(
                             displayFrequencies,
                             displayDbFs,
                             rtaResolutionSnap,
                             nyq,
                             out var rbBase,
                             out var rbHex,
                             out _))
                {
                    chartBaseFreqs = rbBase;
                    chartDbInterpolated = rbHex;
                    LogRtaBandingOncePerSession(rbBase.Length, 20.0, Math.Min(20000.0, nyq));
                }
                else
                {
                    chartDbInterpolated = (double[])displayDbFs.Clone();
                }
            }

            var chartDbForAvg = chartDbInterpolated;
            double rtaUiTickDt = 0;
            // Averaging state is kept across ticks in _rtaSpectrumDisplaySmoother, so it is first
            // reset whenever the rate, FFT size, smoothing, resolution or speed setting has
            // changed.
            if (applyRtaTemporalSmooth && !operatorLiveRtaSnap)
            {
                MaybeResetRtaDisplaySmoothForPipelineChange(
                    sampleRateForWorker,
                    rtaFftSize,
                    smoothingText,
                    rtaResolutionSnap,
                    rtaTemporalSpeedSnap);
                // A mic level jump resets the running average only when relative normalization is
                // skipped for this signal mode and the tracker reports a reset. This keeps the old
                // level from blending into the new one.
                if (RtaMicAmplitudeDisplayHelper.ShouldSkipRelativeNormalizationForLiveMicRta(
                        IsPinkNoiseSignalType(signalTypeSnap),
                        pinkMeasureSnap,
                        ambientLiveSnap && pinkRtaPlayActiveSnap,
                        ambientLiveSnap,
                        IsRtaListening,
                        false)
                    && _rtaInputLevelChangeTracker.TryDetectLevelChange(meterSnap.MicDbfs, out var deltaDb, out var reset)
                    && reset)
                {
                    _rtaSpectrumDisplaySmoother.Reset();
                    ResetPinkMeasureVisualDisplayState();
                    ZenveTecDiag.Log(
                        $"[RTA] inputLevelChange detected deltaDb={deltaDb:0.##} resettingAverage=true");
                }

                RtaChartTemporalAveragingHelper.Apply(_rtaSpectrumDisplaySmoother, rtaTemporalSpeedSnap);
                // The time step from the tick timing is also reused below as the coherence
                // smoothing step.
                rtaUiTickDt = ComputeRtaTemporalSmoothDtSeconds();
                chartDbForAvg = _rtaSpectrumDisplaySmoother.SmoothDb(
                    chartBaseFreqs,
                    chartDbInterpolated,
                    rtaUiTickDt);
            }

            // Accumulators receive the raw mic spectrum, not the display-smoothed curve.
            if (accumulatePinkRoomEq && !rtaVocalOnlySweep)
            {
                TryPushPinkRoomEqAccumulatorFrame(displayFrequenciesRaw, displayDbRaw, meterSnap, sampleRateForWorker,
                    rtaFftSize);
            }

            if (IsAutoEqWizardPinkAccumulationActive)
            {
                TryPushAutoEqWizardAccumulatorFrame(displayFrequenciesRaw, displayDbRaw, meterSnap.MicDbfs,
                    meterSnap.MicPeak, sampleRateForWorker, rtaFftSize);
            }

            // Every non-silent full-route tick advances the success counter, which also paces the
            // underlay and insight throttles.
            var successTick = Interlocked.Increment(ref _rtaSuccessTicks);
            // Response-error insights are computed only on every 4th success tick (4, 8, 12, and
            // so on) while measuring with a target preset. On other ticks both insight strings
            // stay null.
            var needMeasureFpsTick = !rtaVocalOnlySweep && IsMeasuring && presetSnapshot != null &&
                                     (successTick % 4) == 0;
            string? worstPeak = null;
            string? worstBroad = null;
            if (needMeasureFpsTick)
            {
                // The target curve is built on 180 log-spaced points between 20 Hz and 20 kHz and
                // compared with the raw mic spectrum.
                var tgt = _targetCurveService.BuildLogSpaced(presetSnapshot!.Preset, 20, 20000.0,
                    180);
                var errAnalysis = _responseErrorAnalyzer.Analyze(
                    displayFrequenciesRaw,
                    displayDbRaw,
                    tgt.FrequenciesHz,
                    tgt.MagnitudeDb);
                // The sample rate prefers the measure capture rate, then the engine's capture
                // format, and finally 0 when neither is known.
                var capSr = _measureCaptureSampleRate > 0
                    ? _measureCaptureSampleRate
                    : _audioEngine.CaptureWaveFormat?.SampleRate ?? 0;
                var hfR = EvaluateHighFrequencyReliability();
                var diagRange = DiagnosticFrequencyRangeHelper.Compute(
                    capSr,
                    hfR.Suspected,
                    IsMicCalibrationLoaded,
                    _lastGalbevelInterPassHfMeanAbsDiffDb);
                worstPeak = ResponseErrorInsightFormatter.FormatTopPeakInsight(errAnalysis, diagRange);
                worstBroad = ResponseErrorInsightFormatter.FormatBroadRegionInsight(errAnalysis, diagRange);
            }

            var nyquistForYBaseline = sampleRateForWorker > 0 ? sampleRateForWorker * 0.5 : 24000.0;
            var publishedLiveRta = operatorLiveRtaSnap && TryPublishLiveRtaFftFrame(
                displayFrequencies,
                displayDbFs,
                sampleRateForWorker,
                rtaFftSize,
                nyquistForYBaseline);
            // The payload receives its own copies, so later ticks and the smoother can change
            // their buffers without altering arrays already queued for the UI.
            var chartFreqsOut = (double[])chartBaseFreqs.Clone();
            var chartMagsOut = applyRtaTemporalSmooth
                ? (double[])chartDbForAvg.Clone()
                : (double[])displayDbInterpolated.Clone();
            var micCal94FreqOut = (double[])chartBaseFreqs.Clone();
            var micCal94BandOut = applyRtaTemporalSmooth
                ? (double[])chartDbForAvg.Clone()
                : (double[])displayDbInterpolated.Clone();
            double[]? liveRtaCohGammaOut = null;
            if (needRtaCoherenceWorkerSnap)
            {
                var cohSpan = samples;
                float[]? cohRented = null;
                // Coherence can use up to four FFT lengths of history, capped by what the queue
                // holds. For example, 8192 × 4 × 2 gives 65536 samples. A larger buffer is rented
                // only when that exceeds the current block.
                var cohFrameCount = Math.Min(rtaFftSize * 4 * channels, queue.AvailableSamples);
                if (cohFrameCount > frameCount)
                {
                    cohRented = ArrayPool<float>.Shared.Rent(cohFrameCount);
                    var cohGot = queue.TryCopyLatest(cohFrameCount, cohRented.AsSpan(0, cohFrameCount), out _, out _);
                    // If the longer copy comes back shorter than one FFT block, coherence falls
                    // back to the block already analysed.
                    if (cohGot >= frameCount)
                        cohSpan = cohRented.AsSpan(0, cohGot);
                }

                try
                {
                    if (TryBuildLiveRtaCoherenceGamma2(
                            cohSpan,
                            channels,
                            isSmaartAsioSnap,
                            asioRefChSnap,
                            asioMicChSnap,
                            sweepMicChSnap,
                            sweepRefSelSnap,
                            sampleRateForWorker,
                            rtaFftSize,
                            chartBaseFreqs,
                            applyRtaTemporalSmooth ? rtaUiTickDt : 0.0,
                            out var g2))
                        liveRtaCohGammaOut = g2;
                }
                finally
                {
                    // The coherence buffer is returned here separately from the main buffer, even
                    // when the coherence build throws.
                    if (cohRented != null)
                        ArrayPool<float>.Shared.Return(cohRented);
                }
            }

            // This is the only UI hand-off on the full route, and every value the UI needs is
            // carried in the payload. PaintChart is true only when chart updates are wanted and at
            // least one painting mode is active.
            ScheduleRtaLiveUiWake(new RtaLiveUiWakePayload
            {
                SessionId = rtaSessionSnap,
                Freqs = displayFrequencies,
                RawMags = displayDbFs,
                ChartFreqs = chartFreqsOut,
                ChartMags = chartMagsOut,
                ChartCoh = liveRtaCohGammaOut,
                SplLine = splLine,
                MeterSnap = meterSnap,
                SplOffsetDb = splOffsetSnap,
                MicBand = liveBand,
                PaintChart = shouldUpdateRtaChart &&
                             (ambientLiveSnap || pinkMeasureSnap || wizardPinkCaptureSnap || liveRtaChartPaintSnap),
                CacheHidden = cacheAmbientWhileHidden,
                PinkMeasure = pinkMeasureSnap,
                OperatorLiveRta = operatorLiveRtaSnap,
                LiveRtaChartPaint = liveRtaChartPaintSnap,
                AmbientLive = ambientLiveSnap,
                WizardPinkCapture = wizardPinkCaptureSnap,
                RtaVocalOnlySweep = rtaVocalOnlySweep,
                AllowRtaMeasuredOverwrite = allowRtaMeasuredOverwrite,
                LastSweepValid = lastSweepSnap,
                MicCalBandUx = micCalBandUxSnap,
                MicCalOneKhzBandLine = micCalOneKhzLineToApply,
                OperatorLiveRtaPublished = publishedLiveRta,
                SuccessCount = successTick,
                PeakInsight = worstPeak,
                BroadInsight = worstBroad,
                MicCal94Freq = micCal94FreqOut,
                MicCal94Band = micCal94BandOut,
                Plot = plot,
                Token = token
            });
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed so a failing tick does not end the worker.
            // Cancellation is ignored without logging.
            ZenveTecDiag.Log($"[RTA] analyzer error {ex.GetType().Name}: {ex.Message}");
            ZenveTecDiag.LogException(ex, "[RTA] analyzer error");
        }
        finally
        {
            ArrayPool<float>.Shared.Return(rentedInterleaved);
            UiPerformanceCounters.RecordLiveRtaAnalysisCompleted(swAnalyzer.ElapsedTicks);
            // Resets the busy flag to 0 on every exit path, including early returns and
            // exceptions.
            Interlocked.Exchange(ref _rtaFftBusy, 0);
        }
    }

    /// <summary>
    /// Builds the measurement diagnostics text on the thread pool from values captured by the
    /// caller. It then posts the text to the UI at Background priority, or a short error line if
    /// building fails.
    /// </summary>
    private void ScheduleMeasurementDiagnosticsSummary(
        bool rtaListening,
        string rtaSmooth,
        string capDesc,
        int capSr,
        int capCh,
        int playSr,
        string stageLabel,
        double[]? lastF,
        double[]? lastDb,
        double[]? trf,
        double[]? trd,
        double[]? srf,
        double[]? srd,
        int solBinsLen,
        int dispBinsLen,
        bool hfSuspected,
        bool micCalLoaded,
        double? galbevelHfPass,
        Stopwatch sw)
    {
        // Runs on the dispatcher. The elapsed time it logs was measured on the worker when the
        // report finished, not when the UI applied it.
        void ApplyDiagnosticsUi(string text, long ms)
        {
            MeasurementDiagnosticsText = text;
            DiagnosticLog.Measure($"diagnostics_summary_finished +{ms} ms");
        }

        _ = Task.Run(() =>
        {
            try
            {
                var report = MineLix.Services.Measurement.MeasurementDiagnosticsFormatter.BuildReport(
                    "WASAPI (NAudio WasapiCapture)", capDesc, capSr, capCh, playSr, stageLabel, lastF, lastDb,
                    rtaListening
                        ? "RTA: FFT không gộp dải octave; hiển thị = Gaussian log-Hz theo preset (" + rtaSmooth +
                          "); solver = phổ sau .cal (không suy giảm tre nhân tạo)."
                        : null);

                var extra = string.Empty;
                // Only one raw section is appended. The first pair of arrays is used when both are
                // present with equal lengths, otherwise the second pair under the same check.
                if (trf != null && trd != null && trf.Length == trd.Length)
                    extra = "\n\n--- Galbevel raw avg (trước .cal) ---\n" +
                            MineLix.Services.Measurement.MeasurementDiagnosticsFormatter.BuildReport(
                                "WASAPI (NAudio WasapiCapture)", capDesc, capSr, capCh, playSr,
                                "Deconv → log-grid avg (raw)", trf, trd, null);
                else if (srf != null && srd != null && srf.Length == srd.Length)
                    extra = "\n\n--- Sweep deconv (trước .cal) ---\n" +
                            MineLix.Services.Measurement.MeasurementDiagnosticsFormatter.BuildReport(
                                "WASAPI (NAudio WasapiCapture)", capDesc, capSr, capCh, playSr,
                                "TryAnalyze output (raw)", srf, srd, null);

                // The paths note is added only when the solver and display bin counts are both
                // positive and differ.
                if (solBinsLen > 0 && dispBinsLen > 0 && solBinsLen != dispBinsLen)
                    report +=
                        $"\n\n--- Paths ---\nDisplay (Measured): {dispBinsLen} FFT bins (sau .cal, làm mượt nhẹ).\nSolver input: {solBinsLen} điểm (lưới log / xử lý EQ).";

                var diagBand = DiagnosticFrequencyRangeHelper.Compute(
                    capSr,
                    hfSuspected,
                    micCalLoaded,
                    galbevelHfPass);
                report +=
                    $"\n\n--- Diagnostic band (cards / peak text) ---\n{diagBand.SummaryNote}\nValidTuningMaxHz ≈ {diagBand.ValidTuningMaxHz:0} Hz · ValidDiagnosticMaxHz ≈ {diagBand.ValidDiagnosticMaxHz:0} Hz";

                var text = report + extra;
                var ms = sw.ElapsedMilliseconds;
                Application.Current?.Dispatcher.BeginInvoke(() => ApplyDiagnosticsUi(text, ms), DispatcherPriority.Background);
            }
            catch (Exception ex)
            {
                Application.Current?.Dispatcher.BeginInvoke(() =>
                    MeasurementDiagnosticsText = $"Diagnostics: {ShortError(ex)}");
            }
        });
    }

    /// <summary>
    /// Finishes a live measurement. Non-sweep signals complete at once. Sweeps are analysed on the
    /// thread pool with a snapshot of every input, and the run is completed afterwards.
    /// </summary>
    private async Task FinalizeLiveMeasurementAsync(
        MineLix.Models.SweepTestMeasurementMode selectedProfileSnap,
        CancellationToken analysisToken,
        CancellationTokenSource? analysisTimeoutCts,
        CancellationToken analysisUserToken,
        int capCh,
        int capSr,
        int requestedSr,
        int playSr,
        MineLix.Services.Measurement.SweepQualitySettings playbackSettings,
        double sweepDur,
        MineLix.Models.SweepQuality sweepQuality,
        MineLix.Services.Audio.SignalGeneratorService gen,
        MineLix.Models.SweepReferenceSourceKind refKind,
        int refCh,
        int micCh,
        int playCh,
        bool preferAcousticSnap,
        MineLix.Models.SmartMeasureResolveContext smartMeasureContextSnap,
        Action? onComplete,
        MicCalibrationProfile? micProfileSnap,
        long deconvT0,
        MineLix.Services.Ui.MeasureDisplayTimingTracker measureDisplayTiming,
        double? dspPathDelayHintSnap,
        DelayLockContext? delayLockSnap,
        bool refMeterInternalSnap,
        PhaseRegionBounds? phaseRegionSnap)
    {
        var css = this;

        // For non-sweep signals, onComplete is invoked directly within this call rather than
        // posted.
        if (!string.Equals(css.SelectedSignalType, "Sweep", StringComparison.OrdinalIgnoreCase))
        {
            css.CompleteMeasureRun("finalize complete");
            onComplete?.Invoke();
            return;
        }

        // The sweep is analysed off the UI thread. RunAnalysis posts its result to the dispatcher
        // at Render priority before it returns.
        var work = new SweepAnalysisWork
        {
            css = css,
            selectedProfileSnap = selectedProfileSnap,
            analysisToken = analysisToken,
            analysisTimeoutCts = analysisTimeoutCts,
            analysisUserToken = analysisUserToken,
            capCh = capCh,
            capSr = capSr,
            requestedSr = requestedSr,
            playSr = playSr,
            playbackSettings = playbackSettings,
            sweepDur = sweepDur,
            sweepQuality = sweepQuality,
            gen = gen,
            refKind = refKind,
            refCh = refCh,
            micCh = micCh,
            playCh = playCh,
            preferAcousticSnap = preferAcousticSnap,
            smartMeasureContextSnap = smartMeasureContextSnap,
            onComplete = onComplete,
            micProfileSnap = micProfileSnap,
            deconvT0 = deconvT0,
            measureDisplayTiming = measureDisplayTiming,
            dspPathDelayHintSnap = dspPathDelayHintSnap,
            delayLockSnap = delayLockSnap,
            refMeterInternalSnap = refMeterInternalSnap,
            phaseRegionSnap = phaseRegionSnap,
            measureRunSessionId = css._measureRunSessionId,
        };
        // ConfigureAwait(true) resumes on the captured context, so CompleteMeasureRun runs there,
        // on the UI thread when called from it.
        await Task.Run(work.RunAnalysis).ConfigureAwait(true);
        css.CompleteMeasureRun("finalize complete");
        if (onComplete != null)
        {
            var callback = onComplete;
            // Background priority is lower than Render, so the callback runs after higher-priority
            // dispatcher work such as the analysis result post.
            Application.Current?.Dispatcher.BeginInvoke(callback, DispatcherPriority.Background);
        }
    }
}
