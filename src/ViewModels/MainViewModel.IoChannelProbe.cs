/*
 * Runs the I/O test center's single-channel probes for MIC, OUT and REF. Each entry point goes
 * through RunIoChannelProbeAsync, which refuses to start while audio is busy or routing is
 * invalid, marks the channel busy and Testing, runs a per-channel core under a total timeout, and
 * always tears the session down in its finally block. A core stops live monitoring, opens output
 * (and input where a signal must be heard), plays a sine test tone fed chunk by chunk from a
 * background loop, optionally captures one input channel, then sets the channel's probe state and
 * shows a toast. Tone state is held in shared fields: the tone token source, the feed task, the
 * sample index and the phase. StopIoChannelTestToneInternal resets all of them.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using NAudio.Wave;
using OxyPlot;
using OxyPlot.Series;
using MineLix.Models;
using MineLix.Models.AutoEq;
using MineLix.Services.Analysis;
using MineLix.Services.Analysis.AutoEq;
using MineLix.Services.Audio;
using MineLix.Services.Diagnostics;
using MineLix.Services.Measurement;
using MineLix.Services.Ui;
using MineLix.Views;

namespace MineLix.ViewModels
{
    public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
    {
        /// <summary>
        /// Raises change notifications for every readiness and badge property the main view binds
        /// to, then re-queries MeasureCommand so its enabled state follows the new readiness.
        /// </summary>
        private void NotifyIoTestCenterUiChanged()
        {
            OnPropertyChanged(nameof(IoTestCenterReadyToMeasure));
            OnPropertyChanged(nameof(MainIoReadinessLine));
            OnPropertyChanged(nameof(ShowMainIoReadinessWarning));
            OnPropertyChanged(nameof(MainIoBadgeMicText));
            OnPropertyChanged(nameof(MainIoBadgeOutText));
            OnPropertyChanged(nameof(MainIoBadgeRefText));
            OnPropertyChanged(nameof(MainIoBadgeReadyText));
            MeasureCommand.NotifyCanExecuteChanged();
        }

        /// <summary>
        /// These flags are written only by the setBusy callbacks passed to RunIoChannelProbeAsync.
        /// </summary>
        public bool IsMicTestBusy => _isMicTestBusy;
        public bool IsOutTestBusy => _isOutTestBusy;
        public bool IsRefTestBusy => _isRefTestBusy;
        public string CurrentIoTestName => _currentIoTestName;
        /// <summary>
        /// RunIoChannelProbeAsync refuses to start while this is true, so a channel probe never
        /// overlaps a one-shot test or a 1 kHz check that is running or switching state.
        /// </summary>
        internal bool IsIoTestCenterAudioBusy =>
            IsIoTestCenterOneShotAudioBusy || _isIo1kHzCheckRunning || _isIo1kHzCheckTransitioning;

        /// <summary>
        /// The MIC probe gets the largest budget, 22 s, because it opens output and input, waits,
        /// and captures. Its step limits add up to more than that (3 + 5 + 12 + 8 s), so the total
        /// token can end the run before every step reaches its own timeout.
        /// </summary>
        internal async Task RunMicOnlyTestAsync() =>
            await RunIoChannelProbeAsync(
                logPrefix: "MIC-TEST",
                totalTimeoutMs: 22000,
                setBusy: v =>
                {
                    _isMicTestBusy = v;
                },
                setTesting: () =>
                {
                    SetMicProbeState(IoTestCenterChannelProbeState.Testing, "Testing");
                },
                runCore: RunMicOnlyProbeCoreAsync).ConfigureAwait(true);

        /// <summary>
        /// The OUT probe has a 10 s budget: up to 3 s for teardown, 5 s to open output, and then
        /// about 1.5 s of tone. No input is opened.
        /// </summary>
        internal async Task RunOutputOnlyTestAsync() =>
            await RunIoChannelProbeAsync(
                logPrefix: "OUT-TEST",
                totalTimeoutMs: 10000,
                setBusy: v =>
                {
                    _isOutTestBusy = v;
                },
                setTesting: () =>
                {
                    SetOutProbeState(IoTestCenterChannelProbeState.Testing, "Testing");
                },
                runCore: RunOutputOnlyProbeCoreAsync).ConfigureAwait(true);

        /// <summary>
        /// The REF probe has a 12 s budget, which covers both the internal-reference path (tone
        /// only) and the external path (tone plus capture).
        /// </summary>
        internal async Task RunRefOnlyTestAsync() =>
            await RunIoChannelProbeAsync(
                logPrefix: "REF-TEST",
                totalTimeoutMs: 12000,
                setBusy: v =>
                {
                    _isRefTestBusy = v;
                },
                setTesting: () =>
                {
                    SetRefProbeState(IoTestCenterChannelProbeState.Testing, "Testing");
                },
                runCore: RunRefOnlyProbeCoreAsync).ConfigureAwait(true);

        /// <summary>
        /// Shared wrapper for the three probes. runCore gets the total-timeout token and returns
        /// whether the channel passed. Busy flags, the test name and tone resources are always
        /// released in the finally block.
        /// </summary>
        private async Task RunIoChannelProbeAsync(
            string logPrefix,
            int totalTimeoutMs,
            Action<bool> setBusy,
            Action setTesting,
            Func<CancellationToken, Task<bool>> runCore)
        {
            // Returns before any state changes, so the busy flag and the Testing state are never
            // set for a rejected request.
            if (IsMeasuring || IsIoTestCenterAudioBusy)
            {
                PushToast("Audio đang bận — chờ test khác hoàn tất.");
                return;
            }

            if (!TryValidateOperatorIoRoutingForAction(out var routingErr))
            {
                PushToast(routingErr!);
                return;
            }

            // The total budget starts counting here, before the busy flag is set, and the source
            // is disposed when the method returns.
            using var totalCts = new CancellationTokenSource(totalTimeoutMs);
            setBusy(true);
            // Any prefix other than the three known ones is used unchanged as the display name.
            _currentIoTestName = logPrefix switch
            {
                "MIC-TEST" => "MIC",
                "OUT-TEST" => "OUT",
                "REF-TEST" => "REF",
                _ => logPrefix
            };
            // The first notification publishes the busy flag and test name; the second, after
            // setTesting, publishes the Testing state.
            NotifyIoTestCenterChannelProbeUi();
            setTesting();
            NotifyIoTestCenterChannelProbeUi();
            RefreshIoTestCenterStatus();

            try
            {
                DiagnosticLog.Audio($"[{logPrefix}] begin");
                // ConfigureAwait(true) keeps each continuation on the captured context, so probe
                // states and toasts are set from the same thread that started the probe.
                var ok = await runCore(totalCts.Token).ConfigureAwait(true);
                // Steps run through RunIoChannelStepWithTimeoutAsync never throw, even when the
                // total token fires; they return false instead. A total timeout therefore usually
                // shows up here as a false result with the token cancelled.
                if (!ok && totalCts.IsCancellationRequested)
                {
                    MarkCurrentProbeTimeout(logPrefix);
                }

                DiagnosticLog.Audio($"[{logPrefix}] end ok={ok.ToString().ToLowerInvariant()}");
            }
            catch (OperationCanceledException) when (totalCts.IsCancellationRequested)
            {
                MarkCurrentProbeTimeout(logPrefix);
                DiagnosticLog.Audio($"[{logPrefix}] result=TIMEOUT step=total ms={totalTimeoutMs}");
            }
            catch (Exception ex)
            {
                DiagnosticLog.AudioException(ex, logPrefix);
                MarkCurrentProbeFail(logPrefix, ShortError(ex));
            }
            finally
            {
                // The tone is stopped before teardown so the feed loop no longer enqueues while
                // capture and playback close. The reason string becomes, for example,
                // "mic-test_complete".
                StopIoChannelTestToneInternal();
                TeardownIoChannelProbeSession(logPrefix.ToLowerInvariant() + "_complete");
                setBusy(false);
                _currentIoTestName = string.Empty;
                NotifyIoTestCenterChannelProbeUi();
                RefreshIoTestCenterStatus();
            }
        }

        /// <summary>
        /// Every early exit records a Fail readiness with its reason and returns false. Only the
        /// final channel evaluation can return true.
        /// </summary>
        private async Task<bool> RunMicOnlyProbeCoreAsync(CancellationToken token)
        {
            if (!await IoChannelProbeTeardownAsync("MIC-TEST", token).ConfigureAwait(true))
            {
                ApplyMicReadiness(
                    IoMicReadinessHelper.EvaluateProbeFailureText("Timeout teardown"),
                    IoTestCenterChannelProbeState.Fail,
                    "Timeout teardown");
                return false;
            }

            if (!TryResolveCheckIoEndpoints(out var errMsg))
            {
                ApplyMicReadiness(
                    IoMicReadinessHelper.EvaluateProbeFailureText(errMsg!),
                    IoTestCenterChannelProbeState.Fail,
                    errMsg!);
                PushToast(errMsg!);
                return false;
            }

            // These values are dereferenced with ! once TryResolveCheckIoEndpoints has reported
            // success.
            var mic = SelectedMic!;
            var output = SelectedOutput!;
            var activeMicCh = ResolveActiveMicCaptureChannelIndex();
            IoTestCenterChannelTestLog.Mic($"routing micCh={activeMicCh} out='{output.DisplayName}' in='{mic.DisplayName}'");

            // Output is opened first because the microphone is judged on the tone played from OUT.
            // Without a tone there would be nothing for it to hear.
            if (!await IoChannelProbeOpenOutputAsync("MIC-TEST", output, token).ConfigureAwait(true))
            {
                ApplyMicReadiness(
                    IoMicReadinessHelper.EvaluateProbeFailureText("Không mở được output để phát tone."),
                    IoTestCenterChannelProbeState.Fail,
                    "Không mở được output để phát tone.");
                PushToast("Test MIC: không mở được OUT — không có tone cho MIC nghe.");
                return false;
            }

            // The playback format is needed to size the tone chunks and encode them to bytes, so
            // the probe stops here if there is none.
            if (_audioEngine.PlaybackWaveFormat == null)
            {
                ApplyMicReadiness(
                    IoMicReadinessHelper.EvaluateProbeFailureText("Output chưa sẵn sàng."),
                    IoTestCenterChannelProbeState.Fail,
                    "Output chưa sẵn sàng.");
                PushToast("Test MIC: output chưa sẵn sàng phát tone.");
                return false;
            }

            // On the ASIO duplex engine, input was already initialized during open_output, so this
            // step only checks the capture format and starts capture.
            if (!await IoChannelProbeStartInputCaptureAsync("MIC-TEST", mic, output, token).ConfigureAwait(true))
            {
                ApplyMicReadiness(
                    IoMicReadinessHelper.EvaluateProbeFailureText("Không mở được input MIC."),
                    IoTestCenterChannelProbeState.Fail,
                    "Không mở được input MIC.");
                PushToast("Test MIC: không mở được input MIC — xem log [MIC-TEST] step=open_input.");
                return false;
            }

            var playWf = _audioEngine.PlaybackWaveFormat!;
            // Chunks are queued before playback starts so the output has audio buffered from its
            // first callback.
            var playbackStarted = await IoChannelProbeStartToneWithPrefeedAsync("MIC-TEST", playWf, token).ConfigureAwait(true);
            IoTestCenterChannelTestLog.Mic($"tone_started={playbackStarted.ToString().ToLowerInvariant()}");

            if (!playbackStarted)
            {
                ApplyMicReadiness(
                    IoMicReadinessHelper.EvaluateProbeFailureText("Không phát tone từ OUT."),
                    IoTestCenterChannelProbeState.Fail,
                    "Không phát tone từ OUT.");
                PushToast("Test MIC: không phát được tone 1 kHz từ OUT.");
                return false;
            }

            // Waits before capturing so the recording holds the running tone rather than start-up
            // silence. This delay uses the total token, so a timeout here throws to the wrapper's
            // cancellation catch.
            await Task.Delay(PhaseRegionAnalyzeDebounceMs, token).ConfigureAwait(true);

            // Captures 2 seconds from the active mic channel, resolved again at this point. If the
            // capture step fails or times out, the result stays Empty and is evaluated as such.
            var capture = await IoChannelProbeCaptureAsync(
                "MIC-TEST",
                ResolveActiveMicCaptureChannelIndex(),
                2,
                token).ConfigureAwait(true);
            StopIoChannelTestToneInternal();

            // The channel is judged with non-reference thresholds; the evaluator's extra out value
            // is discarded.
            var micChannelStatus = AutoEqSignalPreflightEvaluator.EvaluateChannel(
                BuildAutoEqPreflightChannelMetrics(
                    capture.RmsSamples,
                    capture.Waveform,
                    capture.SampleRate,
                    capture.PeakDbFs,
                    capture.PeakAbs),
                isReference: false,
                out _);
            var micDisplay = BetaIoCheckDisplayHelper.FormatChannelPill(micChannelStatus);
            var micReadiness = IoMicReadinessHelper.EvaluateChannelStatus(micChannelStatus);
            // Only "PASS" and "WARNING" map to a passing state; any other status string, including
            // an unexpected one, becomes Fail.
            var micTestState = micReadiness.LastMicTestStatus switch
            {
                "PASS" => IoTestCenterChannelProbeState.Ok,
                "WARNING" => IoTestCenterChannelProbeState.Warning,
                _ => IoTestCenterChannelProbeState.Fail
            };
            ApplyMicReadiness(micReadiness, micTestState, micDisplay);

            IoTestCenterChannelTestLog.Mic(
                $"result={micReadiness.LastMicTestStatus} usableForMeasurement={micReadiness.MicUsableForMeasurement.ToString().ToLowerInvariant()} status={micDisplay} toneAssist=true playback={playbackStarted.ToString().ToLowerInvariant()}");
            // A WARNING result still counts as usable for measurement, so it gets a toast that
            // allows measuring instead of the failure message.
            if (micReadiness.MicUsableForMeasurement)
            {
                PushToast(micReadiness.LastMicTestStatus == "WARNING"
                    ? "Test MIC WARNING — vẫn cho phép đo."
                    : "Test MIC PASS.");
            }
            else
            {
                PushToast(micReadiness.MessageVi ?? $"Test MIC: {micDisplay}");
            }

            // The returned flag is the usable-for-measurement verdict, not a strict PASS, so a
            // WARNING mic returns true.
            return micReadiness.MicUsableForMeasurement;
        }

        /// <summary>
        /// Checks output only: nothing is captured, so a pass means the tone started and the engine
        /// reports an initialized output, not that sound was heard.
        /// </summary>
        private async Task<bool> RunOutputOnlyProbeCoreAsync(CancellationToken token)
        {
            if (!await IoChannelProbeTeardownAsync("OUT-TEST", token).ConfigureAwait(true))
            {
                return false;
            }

            if (!TryResolveCheckIoEndpoints(out var errMsg))
            {
                SetOutProbeState(IoTestCenterChannelProbeState.Fail, errMsg!);
                PushToast(errMsg!);
                return false;
            }

            var output = SelectedOutput!;
            if (!await IoChannelProbeOpenOutputAsync("OUT-TEST", output, token).ConfigureAwait(true))
            {
                SetOutProbeState(IoTestCenterChannelProbeState.Fail, "Không mở được output.");
                return false;
            }

            var playbackStarted = await IoChannelProbeStartToneAsync("OUT-TEST", token).ConfigureAwait(true);
            // Lets the tone play for 1.5 s of its roughly 1.7 s length before stopping it.
            await Task.Delay(1500, token).ConfigureAwait(true);
            StopIoChannelTestToneInternal();

            var passed = playbackStarted && _audioEngine.IsOutputInitialized;
            SetOutProbeState(passed ? IoTestCenterChannelProbeState.Ok : IoTestCenterChannelProbeState.Fail, passed ? "OK" : "Missing");
            IoTestCenterChannelTestLog.Out($"result={(passed ? "PASS" : "FAIL")} playback={playbackStarted.ToString().ToLowerInvariant()}");
            PushToast(passed ? "Test OUT PASS." : "Test OUT FAIL — không phát được tone.");
            return passed;
        }

        /// <summary>
        /// Takes one of two paths depending on the reference source. For an internal software
        /// reference outside the Smaart/ASIO setup, there is no reference input to record, so only
        /// tone playback is checked. Otherwise a reference input channel is captured and evaluated.
        /// </summary>
        private async Task<bool> RunRefOnlyProbeCoreAsync(CancellationToken token)
        {
            if (!await IoChannelProbeTeardownAsync("REF-TEST", token).ConfigureAwait(true))
            {
                return false;
            }

            MapSweepReferenceSelection(out var kind, out _);
            if (kind == SweepReferenceSourceKind.InternalSoftware && !IsSmaartAsioMeasurementSetup)
            {
                if (!TryResolveCheckIoEndpoints(out var refMissing))
                {
                    SetRefProbeState(IoTestCenterChannelProbeState.Fail, refMissing!);
                    PushToast(refMissing!);
                    return false;
                }

                var internalOut = SelectedOutput!;
                if (!await IoChannelProbeOpenOutputAsync("REF-TEST", internalOut, token).ConfigureAwait(true))
                {
                    SetRefProbeState(IoTestCenterChannelProbeState.Fail, "Không mở được output cho internal REF.");
                    return false;
                }

                var internalPlaybackStarted = await IoChannelProbeStartToneAsync("REF-TEST", token).ConfigureAwait(true);
                await Task.Delay(1500, token).ConfigureAwait(true);
                StopIoChannelTestToneInternal();

                // The internal path passes as soon as playback starts; unlike the OUT probe, it
                // does not also check IsOutputInitialized.
                var internalPassed = internalPlaybackStarted;
                SetRefProbeState(
                    internalPassed ? IoTestCenterChannelProbeState.Ok : IoTestCenterChannelProbeState.Fail,
                    internalPassed ? "Internal OK" : "Missing");
                IoTestCenterChannelTestLog.Ref($"result={(internalPassed ? "PASS" : "FAIL")} mode=internal playback={internalPlaybackStarted.ToString().ToLowerInvariant()}");
                PushToast(internalPassed ? "Test REF PASS (internal)." : "Test REF FAIL.");
                return internalPassed;
            }

            if (!TryResolveCheckIoEndpoints(out var refErr))
            {
                SetRefProbeState(IoTestCenterChannelProbeState.Fail, refErr!);
                PushToast(refErr!);
                return false;
            }

            var refInput = SelectedMic!;
            var refOutput = SelectedOutput!;
            // Opens output and then starts input capture on the selected input device, which
            // carries the reference channel.
            if (!await IoChannelProbeOpenAudioAsync("REF-TEST", refInput, refOutput, token).ConfigureAwait(true))
            {
                SetRefProbeState(IoTestCenterChannelProbeState.Fail, "Không mở được input/output cho REF.");
                return false;
            }

            // The reference input channel index depends on whether the Smaart/ASIO measurement
            // setup is active.
            var refCh = IsSmaartAsioMeasurementSetup ? AsioRefInputChannelIndex : WasapiRefInputChannelIndex;
            var refPlaybackStarted = await IoChannelProbeStartToneAsync("REF-TEST", token).ConfigureAwait(true);
            // Capture starts right after the tone without the settle delay the MIC probe uses. The
            // playback result is only logged and does not decide the outcome.
            var capture = await IoChannelProbeCaptureAsync("REF-TEST", refCh, 2, token).ConfigureAwait(true);
            StopIoChannelTestToneInternal();

            var refStatus = AutoEqSignalPreflightEvaluator.EvaluateChannel(
                BuildAutoEqPreflightChannelMetrics(
                    capture.RmsSamples,
                    capture.Waveform,
                    capture.SampleRate,
                    capture.PeakDbFs,
                    capture.PeakAbs),
                isReference: true,
                out _);
            // The reference passes only on an Ok status; any warning-level status counts as Fail,
            // which is stricter than the MIC mapping.
            var refOk = refStatus == AutoEqSignalChannelStatus.Ok;
            var refDisplay = BetaIoCheckDisplayHelper.FormatChannelPill(refStatus);
            SetRefProbeState(refOk ? IoTestCenterChannelProbeState.Ok : IoTestCenterChannelProbeState.Fail, refDisplay);
            IoTestCenterChannelTestLog.Ref($"result={(refOk ? "PASS" : "FAIL")} status={refDisplay} playback={refPlaybackStarted.ToString().ToLowerInvariant()}");
            PushToast(refOk ? "Test REF PASS." : "Test REF: " + refDisplay);
            return refOk;
        }

        /// <summary>
        /// Stops the live RTA, the startup mic RTA, input monitoring and any audio, resets the ASIO
        /// duplex state, and opens the check-IO ASIO session that TeardownIoChannelProbeSession
        /// later ends. The body is synchronous and never reads ct.
        /// </summary>
        private async Task<bool> IoChannelProbeTeardownAsync(string logPrefix, CancellationToken token) =>
            await RunIoChannelStepWithTimeoutAsync(logPrefix, "teardown", 3000, async ct =>
            {
                StopLiveRtaMonitorInternal("io_channel_probe_prepare");
                StopLiveRta(true);
                StopStartupMicRtaMonitor("io_channel_probe_prepare");
                _inputMonitorActive = false;
                TryStopAudioForMeasure();
                TryResetAsioDuplexForNewMeasure();
                BeginCheckIoAsioSession("IoChannelProbeTeardownAsync");
                await Task.CompletedTask;
            }, token).ConfigureAwait(true);

        /// <summary>
        /// On the ASIO duplex engine, input and output are initialized together; the selected mic
        /// is used as input, or the output device itself when no mic is selected.
        /// </summary>
        private async Task<bool> IoChannelProbeOpenOutputAsync(string logPrefix, AudioDeviceItem output, CancellationToken token) =>
            await RunIoChannelStepWithTimeoutAsync(logPrefix, "open_output", 5000, async ct =>
            {
                if (_audioEngine is AsioDuplexAudioEngine)
                {
                    await InitInputWithPreferredRateAndOutputLogAsync(SelectedMic ?? output, output).ConfigureAwait(true);
                }
                else
                {
                    await _audioEngine.InitOutputAsync(output.Index).ConfigureAwait(true);
                }
            }, token).ConfigureAwait(true);

        /// <summary>
        /// The 12 s limit covers input initialization and starting capture.
        /// </summary>
        private async Task<bool> IoChannelProbeStartInputCaptureAsync(
            string logPrefix,
            AudioDeviceItem input,
            AudioDeviceItem output,
            CancellationToken token) =>
            await RunIoChannelStepWithTimeoutAsync(logPrefix, "open_input", 12000, async _ =>
            {
                if (_audioEngine is not AsioDuplexAudioEngine)
                {
                    await InitInputWithPreferredRateAndOutputLogAsync(input, output).ConfigureAwait(true);
                }

                if (_audioEngine.CaptureWaveFormat == null)
                {
                    // Thrown so the step helper logs a FAIL for open_input and returns false.
                    throw new InvalidOperationException("capture_not_initialized");
                }

                // The sample queue is cleared so the capture that follows does not read samples
                // left over from earlier monitoring.
                _audioEngine.CaptureSampleQueue.Clear();
                // Capture start is given CancellationToken.None, so the step token does not cancel
                // its retries; only the step's await observes the timeout.
                await _audioEngine.StartCaptureWithRetryAsync(CancellationToken.None).ConfigureAwait(true);
                // Teardown sets this flag back to false.
                _inputMonitorActive = true;
            }, token).ConfigureAwait(true);

        /// <summary>
        /// When output is null, only input is opened, and the input device is also passed as the
        /// output argument for initialization.
        /// </summary>
        private async Task<bool> IoChannelProbeOpenAudioAsync(string logPrefix, AudioDeviceItem input, AudioDeviceItem? output, CancellationToken token)
        {
            if (output != null && !await IoChannelProbeOpenOutputAsync(logPrefix, output, token).ConfigureAwait(true))
            {
                return false;
            }

            return await IoChannelProbeStartInputCaptureAsync(logPrefix, input, output ?? input, token).ConfigureAwait(true);
        }

        /// <summary>
        /// Returns ChannelCaptureResult.Empty if the capture step fails or times out, because the
        /// lambda never reassigns capture in that case.
        /// </summary>
        private async Task<IoTestCenterCaptureHelper.ChannelCaptureResult> IoChannelProbeCaptureAsync(
            string logPrefix,
            int channelIndex,
            double seconds,
            CancellationToken token)
        {
            var capture = IoTestCenterCaptureHelper.ChannelCaptureResult.Empty;
            await RunIoChannelStepWithTimeoutAsync(logPrefix, "capture", 8000, async ct =>
            {
                capture = await IoTestCenterCaptureHelper
                    .CaptureChannelAsync(_audioEngine, channelIndex, seconds, ct)
                    .ConfigureAwait(true);
            }, token).ConfigureAwait(true);
            return capture;
        }

        /// <summary>
        /// Pre-feeds 80 ms chunks before starting the tone; at 48000 Hz each chunk is 3840 frames.
        /// Math.Max keeps the chunk at least one frame. IoChannelProbeStartToneAsync then resets
        /// the sample index and phase to 0, so the feed loop queues its own full length after the
        /// pre-fed chunks, starting again from phase 0.
        /// </summary>
        private async Task<bool> IoChannelProbeStartToneWithPrefeedAsync(
            string logPrefix,
            WaveFormat wf,
            CancellationToken token)
        {
            var sampleRate = wf.SampleRate;
            var chunkFrames = Math.Max(1, (int)(sampleRate * 80L / 1000));
            var preFeedCount = BetaIoCheckToneSpec.PreFeedChunkCount(sampleRate, 80);
            for (var i = 0; i < preFeedCount && !token.IsCancellationRequested; i++)
            {
                IoChannelProbeEnqueueToneChunk(wf, chunkFrames, ref _ioChannelTestTonePhase);
            }

            return await IoChannelProbeStartToneAsync(logPrefix, token).ConfigureAwait(true);
        }

        /// <summary>
        /// Stops any previous tone, links a new token source to the caller's token so either the
        /// total timeout or StopIoChannelTestToneInternal ends the loop, starts the feed loop on
        /// the thread pool, and then starts playback. It returns true when StartPlayback does not
        /// throw.
        /// </summary>
        private async Task<bool> IoChannelProbeStartToneAsync(string logPrefix, CancellationToken token)
        {
            var wf = _audioEngine.PlaybackWaveFormat;
            if (wf == null)
            {
                return false;
            }

            StopIoChannelTestToneInternal();
            _ioChannelTestToneCts = CancellationTokenSource.CreateLinkedTokenSource(token);
            var toneToken = _ioChannelTestToneCts.Token;
            _ioChannelTestToneSampleIndex = 0;
            _ioChannelTestTonePhase = 0;
            _ioChannelTestToneTask = Task.Run(() => IoChannelProbeToneFeedLoopAsync(wf, toneToken), toneToken);

            try
            {
                _audioEngine.StartPlayback();
                return true;
            }
            catch (Exception ex)
            {
                DiagnosticLog.Audio($"[{logPrefix}] playback failed: {ex.Message}");
                // Cancels the feed loop that was just started so it does not keep queueing chunks
                // for playback that never started.
                StopIoChannelTestToneInternal();
                return false;
            }
        }

        /// <summary>
        /// Paces one 80 ms chunk per 80 ms of stopwatch time until 1.7 s of frames have been
        /// queued. At 48000 Hz the target is 81600 frames, which takes 22 chunks (84480 frames),
        /// because the check runs before each chunk is added. When the loop falls behind, it skips
        /// the wait and enqueues in a burst. Each wait is capped at 320 ms.
        /// </summary>
        private async Task IoChannelProbeToneFeedLoopAsync(WaveFormat wf, CancellationToken token)
        {
            var sampleRate = wf.SampleRate;
            var chunkFrames = Math.Max(1, (int)(sampleRate * 80L / 1000));
            var totalSamples = (long)(sampleRate * 1.7);
            try
            {
                var sw = Stopwatch.StartNew();
                long nextMs = 0;
                while (!token.IsCancellationRequested && _ioChannelTestToneSampleIndex < totalSamples)
                {
                    IoChannelProbeEnqueueToneChunk(wf, chunkFrames, ref _ioChannelTestTonePhase);
                    nextMs += 80;
                    var wait = nextMs - sw.ElapsedMilliseconds;
                    if (wait > 0)
                    {
                        await Task.Delay((int)Math.Min(wait, 320), token).ConfigureAwait(false);
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// Builds one mono chunk of the test tone and routes it to the playback channels chosen by
        /// the current setup and channel mapping. It converts the result to the engine's playback
        /// byte format and enqueues it. The ref phase carries the sine across chunk boundaries.
        /// </summary>
        private void IoChannelProbeEnqueueToneChunk(WaveFormat wf, int chunkFrames, ref double phase)
        {
            var sampleRate = wf.SampleRate;
            var totalSamples = (long)(sampleRate * 1.7);
            // The same 1.7 s limit as the feed loop, so pre-feed and loop calls together stop
            // adding frames once the index reaches it.
            if (_ioChannelTestToneSampleIndex >= totalSamples)
            {
                return;
            }

            // Converts the dBFS level to linear amplitude; for example, -20 dBFS gives 10^(-1) =
            // 0.1.
            var amp = (float)Math.Pow(10, IoTestCenterChannelTestSpec.ToneLevelDbFs / 20.0);
            var mono = new float[chunkFrames];
            SignalGeneratorService.FillSineMonoSegment(
                IoTestCenterChannelTestSpec.ToneFrequencyHz,
                sampleRate,
                ref phase,
                amp,
                mono);

            var playbackCh = AsioEngineChannelHelper.ResolvePlaybackChannels(_audioEngine);
            var routed = BetaIoCheckSessionHelper.RouteCheckIoToneToOutputs(
                mono,
                playbackCh,
                IsSmaartAsioMeasurementSetup,
                ResolveActiveChannelMapping());
            var bytes = SignalGeneratorService.InterleavedFloatToPlaybackBytes(routed, wf, out _);
            _audioEngine.EnqueuePlayback(bytes);
            // The index counts frames per channel, not interleaved samples. It is added atomically
            // because the feed loop runs on a pool thread.
            Interlocked.Add(ref _ioChannelTestToneSampleIndex, chunkFrames);
        }

        /// <summary>
        /// Cancels the feed loop and waits up to 600 ms for it to end, ignoring any exception from
        /// the wait. It then disposes the token source and clears the index and phase so the next
        /// tone starts fresh.
        /// </summary>
        private void StopIoChannelTestToneInternal()
        {
            _ioChannelTestToneCts?.Cancel();
            if (_ioChannelTestToneTask != null)
            {
                try
                {
                    _ioChannelTestToneTask.Wait(TimeSpan.FromMilliseconds(600));
                }
                catch
                {
                    // ignored
                }

                _ioChannelTestToneTask = null;
            }

            _ioChannelTestToneCts?.Dispose();
            _ioChannelTestToneCts = null;
            _ioChannelTestToneSampleIndex = 0;
            _ioChannelTestTonePhase = 0;
            // Playback is left running when a measurement, the beta I/O check or a 1 kHz check is
            // active, because those share the engine's playback.
            if (!IsMeasuring && !_isBetaIoCheckBusy && !_isIo1kHzCheckRunning && !_isIo1kHzCheckTransitioning)
            {
                TryStopPlaybackSafe();
            }
        }

        /// <summary>
        /// Unlike StopIoChannelTestToneInternal, this stops capture and playback unconditionally,
        /// and it closes the check-IO ASIO session opened during the teardown step.
        /// </summary>
        private void TeardownIoChannelProbeSession(string reason)
        {
            StopIoChannelTestToneInternal();
            _inputMonitorActive = false;
            TryStopCaptureSafe();
            TryStopPlaybackSafe();
            TryResetAsioDuplexForNewMeasure();
            EndCheckIoAsioSession(reason);
        }

        /// <summary>
        /// Runs one probe step with its own timeout linked to the outer token and reports success
        /// as a bool. It never throws. A step timeout while the outer token is still live is logged
        /// as TIMEOUT. Any other exception, including cancellation after the outer token fired, is
        /// logged as FAIL. Both return false.
        /// </summary>
        private static async Task<bool> RunIoChannelStepWithTimeoutAsync(
            string logPrefix,
            string step,
            int timeoutMs,
            Func<CancellationToken, Task> action,
            CancellationToken outerToken)
        {
            using var stepCts = CancellationTokenSource.CreateLinkedTokenSource(outerToken);
            stepCts.CancelAfter(timeoutMs);
            try
            {
                await action(stepCts.Token).ConfigureAwait(true);
                DiagnosticLog.Audio($"[{logPrefix}] step={step} ok");
                return true;
            }
            catch (OperationCanceledException) when (!outerToken.IsCancellationRequested)
            {
                DiagnosticLog.Audio($"[{logPrefix}] result=TIMEOUT step={step} ms={timeoutMs}");
                return false;
            }
            catch (Exception ex)
            {
                DiagnosticLog.Audio($"[{logPrefix}] result=FAIL step={step} detail={ex.Message}");
                return false;
            }
        }
    }
}
