/*
 * Gates sweep measurement behind a Check I/O run that plays a tone through the selected output,
 * captures the mic and reference inputs, evaluates their levels and stores the result together
 * with a routing fingerprint. RunBetaIoCheckAsync takes control through device preflight, routing
 * guards, a dedicated audio session, tone pre-feed and feed, timed capture ticks and analysis,
 * then hands the outcome to ApplyBetaIoCheckResult. TryBetaIoCheckMeasureGate compares the stored
 * fingerprint with a freshly built one before a sweep. InvalidateBetaIoCheckIfRoutingChanged
 * discards the stored result when routing moves. The shared state lives in the _betaIoCheck*
 * fields, the cancellation source and the tone task.
 */
using CommunityToolkit.Mvvm.Input;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using OxyPlot;
using OxyPlot.Series;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using MineLix.Models;
using MineLix.Models.AutoEq;
using MineLix.Services;
using MineLix.Services.Analysis;
using MineLix.Services.Analysis.AutoEq;
using MineLix.Services.Audio;
using MineLix.Services.Diagnostics;
using MineLix.Services.Export;
using MineLix.Services.Measurement;
using MineLix.Services.Ui;

namespace MineLix.ViewModels;

public partial class MainViewModel
{
    /// <summary>Any routing or I/O field change resets Check I/O — operator must re-check.</summary>
    internal void InvalidateBetaIoCheckIfRoutingChanged()
    {
        // Routing changes made while saved settings are applied or while the view model is
        // constructing are ignored. Otherwise the reset below would also clear the pass stored in
        // settings.
        if (_applyingUserAppSettings || _mainViewModelInitializing)
            return;

        var fp = BuildBetaIoCheckRoutingFingerprint();
        // Nothing is torn down unless the gate helper reports that the stored and current
        // fingerprints call for invalidation.
        if (!BetaIoCheckGateHelper.ShouldInvalidate(_betaIoCheckRoutingFingerprint, fp))
            return;

        // The dependent diagnostics, channel probes and the continuous 1 kHz check are stopped
        // first, then the state reset pushes its toast. The duplicate REF/MIC error is cleared
        // last, against the new routing.
        InvalidateCableLoopbackDiagnosticOnRoutingChange();
        ResetIoTestCenterChannelProbesOnRoutingChange();
        StopIo1kHzContinuousCheckOnRoutingChange();
        ResetBetaIoCheckState("Đổi I/O — cần Check I/O lại.");
        ClearStaleDuplicateRefMicUserErrorIfRoutingOk();
    }

    /// <summary>
    /// Returns every Check I/O field to its not-checked default, including the stored fingerprint,
    /// so the measure gate cannot pass until a new run succeeds. The toast is optional and blank
    /// text is skipped.
    /// </summary>
    internal void ResetBetaIoCheckState(string? toast = null)
    {
        _betaIoCheckState = BetaIoCheckState.NotChecked;
        _betaIoCheckResult = null;
        _betaIoCheckRoutingFingerprint = null;
        _betaIoCheckActiveToneOutputsLog = null;
        _betaIoCheckMicDisplayStatus = AutoEqSignalChannelStatus.NotTested;
        _betaIoCheckRefDisplayStatus = AutoEqSignalChannelStatus.NotTested;
        _betaIoCheckOutputOk = false;
        _betaIoCheckMicHintLine = string.Empty;
        _betaIoCheckLastStereoDetail = string.Empty;
        // The reset also reaches the pass kept in settings, not just the in-memory state.
        ClearBetaIoCheckPassInSettings();
        NotifyBetaIoCheckUiChanged();
        // The measure command's CanExecute depends on this state, so it is re-queried after every
        // reset.
        MeasureCommand.NotifyCanExecuteChanged();
        if (!string.IsNullOrWhiteSpace(toast))
            PushToast(toast);
    }

    /// <summary>
    /// Returns true with an empty message when the selected signal type needs no check. The I/O
    /// test center gate runs first and can block on its own. When the main-screen I/O test controls
    /// are hidden and the center reports ready, that readiness is enough. Otherwise the stored
    /// check state and fingerprint must satisfy the gate helper. On a block, blockMessage ends as
    /// the formatted user-facing error rather than the placeholder line assigned first.
    /// </summary>
    private bool TryBetaIoCheckMeasureGate(string contextLabel, out string blockMessage)
    {
        blockMessage = string.Empty;
        if (!RequiresBetaIoCheckBeforeMeasure())
            return true;

        if (!TryIoTestCenterMeasureGate(contextLabel, out blockMessage))
            return false;

        if (CleanOperatorUiPolicy.HideIoTestControlsOnMain && IoTestCenterReadyToMeasure)
        {
            DiagnosticLog.Measure("[MEASURE-GATE] pass io_test_center_ready=true [" + contextLabel + "]");
            return true;
        }

        var currentFingerprint = BuildBetaIoCheckRoutingFingerprint();
        // The current fingerprint is rebuilt here, so any routing edit since the last check is
        // seen even if invalidation did not fire.
        if (BetaIoCheckGateHelper.IsMeasureAllowed(
                true,
                _betaIoCheckState,
                _betaIoCheckRoutingFingerprint,
                currentFingerprint,
                BuildAutoEqSignalPreflightRoutingContext()))
        {
            DiagnosticLog.Measure(
                $"[MEASURE-GATE] pass io_check_valid=true io_routing=\"{BuildBetaIoRoutingLogText()}\" [{contextLabel}]");
            return true;
        }

        blockMessage = "Vui lòng bấm Check I/O trước khi đo để xác nhận MIC / REF / OUT.";
        var technicalDetail = BuildBetaIoCheckGateTechnicalDetail(contextLabel);
        // The resolver chooses the error from the same state and fingerprint pair the gate just
        // rejected, with technical detail attached.
        var betaError = BetaIoCheckUserErrorResolver.ResolveMeasureGateBlock(
            _betaIoCheckState,
            _betaIoCheckRoutingFingerprint,
            currentFingerprint,
            technicalDetail);
        ShowUserFacingError(betaError, true, false);
        blockMessage = FormatUserFacingErrorText(betaError);
        DiagnosticLog.Measure(
            $"[MEASURE-GATE] blocked reason=io_check_required [{contextLabel}]");
        return false;
    }

    /// <summary>
    /// The toolkit generates RunBetaIoCheckCommand from this method, and CanRunBetaIoCheck controls
    /// whether it can run. The checks up to the busy flag return before any state is touched, and
    /// they do not reach the finally block.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRunBetaIoCheck))]
    private async Task RunBetaIoCheckAsync()
    {
        // A running measurement owns the audio engine, so the check is refused with a
        // measurement-in-progress error instead of a toast.
        if (IsMeasuring)
        {
            var measurementBusy = UserFacingErrorAdvisor.BuildMeasurementInProgress(
                BuildBetaIoCheckGateTechnicalDetail("check_io_while_measuring"));
            ShowUserFacingError(measurementBusy, false, true);
            return;
        }

        // Endpoint items are resolved before readiness is tested, so a selection restored by index
        // counts as chosen.
        EnsureOperatorIoEndpointItemsResolved();
        if (!IsOperatorIoSelectionReadyForCheckIo())
        {
            PushToast("Chọn input và output trước khi Check I/O.");
            return;
        }

        if (!TryValidateOperatorIoRoutingForAction(out var ioRoutingBlockCheckIo))
        {
            PushToast(ioRoutingBlockCheckIo);
            return;
        }

        if (TryBlockActionForForced48SampleRate(out var check48Msg))
        {
            PushToast(check48Msg);
            return;
        }

        LogCheckIoRouting();
        // From here on, the finally block is guaranteed to clear the busy flag and the test name.
        // The Checking state makes the status line show the tone outputs.
        _isBetaIoCheckBusy = true;
        _currentIoTestName = "Check I/O";
        _betaIoCheckState = BetaIoCheckState.Checking;
        NotifyBetaIoCheckUiChanged();
        NotifyIoTestCenterChannelProbeUi();
        int refCh;
        SweepReferenceSourceKind refKind;
        MapSweepReferenceSelection(out refKind, out refCh);
        var micCh = ResolveActiveMicCaptureChannelIndex();
        // A physical reference channel is required according to the ASIO setup flag and whether
        // the reference source is an external input channel.
        var requiresRef = BetaIoCheckEvaluator.RequiresRefChannel(
            IsSmaartAsioMeasurementSetup,
            refKind == SweepReferenceSourceKind.ExternalInputChannel);
        var isExternalRef = refKind == SweepReferenceSourceKind.ExternalInputChannel;
        // The log and result use the selected backend name, and fall back to the adapter's kind
        // when nothing is selected.
        var backend = SelectedAudioBackendName ?? _audioBackendAdapter.Kind.ToString();
        var driver = IsSmaartAsioMeasurementSetup ? SelectedAsioDriverName : null;
        // The excitation output index comes from the ASIO map in the ASIO setup and from the
        // WASAPI output index otherwise.
        var out0 = IsSmaartAsioMeasurementSetup ? AsioExcitationOutputChannelIndex : WasapiOutputChannelIndex;
        var playbackStarted = false;
        var routingText = BuildBetaIoRoutingLogText();

        // The timing session is created before the try so the finally block can always emit its
        // summary and drop it.
        _betaIoCheckTimingSession = BetaIoCheckTimingSession.Start(requiresRef);
        _betaIoCheckTimingSession.OutputDeviceName = SelectedOutput?.DisplayName;
        _betaIoCheckTimingSession.InputDeviceName = SelectedMic?.DisplayName;

        DiagnosticLog.Audio(
            $"[CHECK-IO] begin backend={backend} driver={driver ?? "—"} requiresPhysicalRef={requiresRef}");

        // Capture buffers are emptied so samples from an earlier run cannot enter this run's
        // metrics.
        ResetBetaIoCheckCaptureBuffers();

        try
        {
            var preflightTiming = Stopwatch.StartNew();
            // Device readiness is checked before any session is opened. A null message from the
            // guard falls back to a fixed English line.
            var preflightDevice = AutoEqPreflightAudioDeviceGuard.CheckReady(BuildBetaIoCheckPreflightSettings(_betaIoCheckTimingSession));
            if (!preflightDevice.Ready)
            {
                FailBetaIoCheckEarly(
                    preflightDevice.Message ?? "Audio device not connected. Open Settings and select ASIO device.",
                    backend,
                    driver,
                    micCh,
                    refCh,
                    out0);
                return;
            }

            // Before the session opens, the channel count is assumed. ASIO uses the channel map's
            // maximum inputs but at least 2, so 8 gives 8 and 1 gives 2. WASAPI assumes stereo.
            var micChannels = IsSmaartAsioMeasurementSetup
                ? Math.Max(2, AsioChannelMapMaxInputs)
                : 2;
            var guard = BetaIoCheckEvaluator.TryEvaluateRoutingGuards(
                IsSmaartAsioMeasurementSetup,
                isExternalRef,
                micCh,
                refCh,
                micChannels,
                backend,
                driver,
                out0);
            if (guard is not null)
            {
                ApplyBetaIoCheckResult(guard, guard.State);
                return;
            }

            // PreflightMs is recorded only after the first guard pass, so a run that fails early
            // has no preflight time.
            _betaIoCheckTimingSession.PreflightMs = preflightTiming.ElapsedMilliseconds;

            // When the dedicated session cannot be prepared, the message set by the prepare step
            // is used if it is non-blank, otherwise a generic session-open failure text.
            if (!await PrepareBetaIoCheckDedicatedSessionAsync().ConfigureAwait(true))
            {
                FailBetaIoCheckAfterPrepare(
                    string.IsNullOrWhiteSpace(_betaIoCheckPrepareFailMessageVi)
                        ? "Check I/O không mở được session audio."
                        : _betaIoCheckPrepareFailMessageVi);
                return;
            }

            // After opening, the guards run again against the real capture width. This is the
            // format's channel count, at least 1. An initialized ASIO duplex engine can raise it,
            // so a format reporting 2 with a 10-channel duplex capture gives 10.
            var micChannelsAfterOpen = Math.Max(1, _audioEngine.CaptureWaveFormat?.Channels ?? 0);
            if (_audioEngine is AsioDuplexAudioEngine duplexAfter && duplexAfter.IsCaptureInitialized)
                micChannelsAfterOpen = Math.Max(micChannelsAfterOpen, duplexAfter.CaptureChannelCount);

            guard = BetaIoCheckEvaluator.TryEvaluateRoutingGuards(
                IsSmaartAsioMeasurementSetup,
                isExternalRef,
                micCh,
                refCh,
                micChannelsAfterOpen,
                backend,
                driver,
                out0);
            if (guard is not null)
            {
                ApplyBetaIoCheckResult(guard, guard.State);
                return;
            }

            // The tone generator needs the playback format. Without one, the check fails as an
            // output problem before any tone is queued.
            var playbackWf = _audioEngine.PlaybackWaveFormat;
            if (playbackWf is null)
            {
                DiagnosticLog.Audio("[CHECK-IO] result=FAIL reason=output_init_failed");
                FailBetaIoCheckEarly("Không phát được tone 1 kHz. Kiểm tra output soundcard.", backend, driver, micCh, refCh, out0);
                return;
            }

            var toneOutputs = BetaIoCheckSessionHelper.FormatToneOutputsLog(
                IsSmaartAsioMeasurementSetup,
                ResolveActiveChannelMapping(),
                MineLix.Services.Audio.AsioEngineChannelHelper.ResolvePlaybackChannels(_audioEngine));
            // The outputs log is stored before playback so the Checking status line can name the
            // outputs while the tone runs.
            _betaIoCheckActiveToneOutputsLog = toneOutputs;
            NotifyBetaIoCheckUiChanged();

            // Any earlier source is cancelled and disposed. The new one cancels itself after
            // SweepAnalysisSoftTimeoutMs, and that surfaces in the OperationCanceledException
            // branch as a timeout result. The tone sample counter restarts at 0.
            _betaIoCheckCts?.Cancel();
            _betaIoCheckCts?.Dispose();
            _betaIoCheckCts = new CancellationTokenSource();
            _betaIoCheckCts.CancelAfter(SweepAnalysisSoftTimeoutMs);
            var token = _betaIoCheckCts.Token;
            _betaIoCheckToneSampleIndex = 0;

            var prefeedTiming = Stopwatch.StartNew();
            // Tone is pre-fed before the feed loop and StartPlayback, and the pre-feed time is
            // recorded separately.
            await BetaIoCheckPreFeedToneAsync(playbackWf, token).ConfigureAwait(true);
            _betaIoCheckTimingSession.PrefeedMs = prefeedTiming.ElapsedMilliseconds;

            // The feed loop runs on the thread pool with the same token, so the timeout stops
            // feeding as well as the waits below.
            _betaIoCheckToneTask = Task.Run(
                () => BetaIoCheckToneFeedLoopAsync(playbackWf, token),
                token);

            // A StartPlayback exception is only logged here. The check below then stops the tone
            // and reports an output failure, rather than letting the generic catch report it.
            try
            {
                var playbackTiming = Stopwatch.StartNew();
                _audioEngine.StartPlayback();
                _betaIoCheckTimingSession.StartPlaybackMs = playbackTiming.ElapsedMilliseconds;
                _betaIoCheckTimingSession.MarkToneStart();
                playbackStarted = true;
                DiagnosticLog.Audio("[CHECK-IO] " + BetaIoCheckToneSpec.ToneStartLogLine);
                DiagnosticLog.Audio($"[CHECK-IO] tone_outputs=\"{toneOutputs}\"");
                DiagnosticLog.Audio($"[CHECK-IO] routing_text=\"{routingText}\"");
                DiagnosticLog.Audio("[CHECK-IO] playback_started=true");
            }
            catch (Exception ex)
            {
                DiagnosticLog.Audio($"[CHECK-IO] playback failed: {ex.Message}");
            }

            if (!playbackStarted)
            {
                DiagnosticLog.Audio("[CHECK-IO] tone_stop reason=playback_not_started");
                StopBetaIoCheckToneInternal();
                FailBetaIoCheckEarly("Không phát được tone 1 kHz. Kiểm tra output soundcard.", backend, driver, micCh, refCh, out0);
                return;
            }

            var captureTiming = Stopwatch.StartNew();
            // Capture begins after a 300 ms wait. Every delay takes the token, so the timeout can
            // break in at any wait.
            await Task.Delay(300, token).ConfigureAwait(true);

            // Each of the CaptureTickCount iterations waits one live-preview interval. Ticks the
            // helper rejects still spend their wait but record nothing. Accepted ticks refresh the
            // meter UI and then append waveform and meter samples.
            for (var tick = 0; tick < BetaIoCheckToneSpec.CaptureTickCount; tick++)
            {
                await Task.Delay(AutoEqLivePreviewMinIntervalMs, token).ConfigureAwait(true);
                if (!BetaIoCheckSessionHelper.ShouldAcceptCaptureTick(tick))
                    continue;
                RefreshBetaIoCheckLiveMeterUiFromCapture();
                CaptureBetaIoCheckWaveformTick();
                CaptureBetaIoCheckMeterTick();
            }

            // This catches a timeout that fires after the last delay has completed, before
            // analysis starts.
            token.ThrowIfCancellationRequested();
            DiagnosticLog.Audio("[CHECK-IO] tone_stop");
            // The tone is stopped before analysis. The finally block calls the stop again on every
            // path.
            StopBetaIoCheckToneInternal();
            _betaIoCheckTimingSession.CaptureDurationMs = captureTiming.ElapsedMilliseconds;

            var analyzeTiming = Stopwatch.StartNew();
            // The sample rate comes from the routing context, and the same value is passed to
            // every metric and diagnostic below.
            var sampleRate = BuildAutoEqSignalPreflightRoutingContext().SampleRate;
            var micMetrics = BuildAutoEqPreflightChannelMetrics(
                _betaIoCheckMicRmsSamples,
                _betaIoCheckMicWaveform,
                sampleRate,
                _betaIoCheckMicPeakDbFs,
                _betaIoCheckMicPeakAbs);
            // Reference metrics are built even when no physical reference is required. The
            // evaluator receives requiresRef and decides how to use them.
            var refMetrics = BuildAutoEqPreflightChannelMetrics(
                _betaIoCheckRefRmsSamples,
                _betaIoCheckRefWaveform,
                sampleRate,
                _betaIoCheckRefPeakDbFs,
                _betaIoCheckRefPeakAbs);

            var contiguousChannels = Math.Max(1, _audioEngine.CaptureWaveFormat?.Channels ?? 0);
            // The per-channel stereo comparison exists only when the capture has at least 2
            // contiguous channels. With mono capture, null flows into every diagnostic below.
            var stereoDiag = contiguousChannels >= 2
                ? BetaIoCheckDiagnosticsHelper.BuildStereoInputChannelDiagnostic(
                    _betaIoCheckStereoCh0Waveform,
                    _betaIoCheckStereoCh1Waveform,
                    sampleRate,
                    _betaIoCheckStereoCh0PeakAbs,
                    _betaIoCheckStereoCh1PeakAbs)
                : null;

            var micMap = IsSmaartAsioMeasurementSetup ? AsioMicInputChannelIndex : SweepMicInputChannelIndex;
            var captureWf = _audioEngine.CaptureWaveFormat;
            // Without a capture format there is no capture context. The format description prefers
            // the engine's own text and falls back to a brief description of the wave format.
            var captureCtx = captureWf is { } cw
                ? new BetaIoCheckDiagnosticsHelper.CheckIoCaptureContext(
                    SelectedMic?.DisplayName ?? "—",
                    contiguousChannels,
                    cw.SampleRate,
                    _audioEngine.CaptureFormatDescription
                        ?? MineLix.Services.Audio.WaveFormatHelpers.DescribeBrief(cw),
                    micMap)
                : null;
            var safeCh0Lbl = ResolveBetaIoCheckInputChannelLabel(0);
            var safeCh1Lbl = ResolveBetaIoCheckInputChannelLabel(1);

            var routingFingerprint = BuildBetaIoCheckRoutingFingerprint();
            // The fingerprint taken now is stored in the result, and later measure gates compare
            // against it.
            var result = BetaIoCheckEvaluator.EvaluateSignal(micMetrics, refMetrics, requiresRef, playbackStarted, backend, driver, micCh, refCh, out0, routingFingerprint);

            var diagnosticLines = BetaIoCheckDiagnosticsHelper.BuildDiagnosticLogLines(
                requiresRef,
                micMetrics,
                refMetrics,
                sampleRate,
                _betaIoCheckMicWaveform,
                ResolveBetaIoCheckMicChannelLabel(),
                ResolveBetaIoCheckOutChannelLabel(),
                micMap,
                stereoDiag,
                result.State != BetaIoCheckState.Pass ? result.MessageVi : null,
                captureCtx,
                safeCh0Lbl,
                safeCh1Lbl);

            foreach (var line in diagnosticLines)
                DiagnosticLog.Audio(line);

            RunAndLogCaptureDiagnostic(
                "CheckIO",
                contiguousChannels,
                sampleRate,
                captureWf is { } dw
                    ? _audioEngine.CaptureFormatDescription
                        ?? MineLix.Services.Audio.WaveFormatHelpers.DescribeBrief(dw)
                    : "—",
                micMap,
                ResolveBetaIoCheckMicChannelLabel(),
                safeCh0Lbl,
                safeCh1Lbl,
                _betaIoCheckStereoCh0Waveform,
                _betaIoCheckStereoCh1Waveform,
                _betaIoCheckStereoCh0PeakAbs,
                _betaIoCheckStereoCh1PeakAbs,
                1000d,
                -18d);

            var micCheckHints = BetaIoCheckDiagnosticsHelper.CollectMicDiagnosticHints(
                micMap,
                micMetrics,
                stereoDiag,
                sampleRate,
                _betaIoCheckMicWaveform,
                result.State != BetaIoCheckState.Pass ? result.MessageVi : null);
            // Hints are joined with single spaces, and an empty hint list leaves the line empty.
            _betaIoCheckMicHintLine = micCheckHints.Count > 0
                ? string.Join(" ", micCheckHints)
                : string.Empty;

            // A rebuilt result is created only when enrichment actually changed the failure
            // message under ordinal comparison. Any property not listed in this copy would get its
            // default value, so a new result property must be added here too.
            if (result.State != BetaIoCheckState.Pass)
            {
                var enriched = BetaIoCheckDiagnosticsHelper.EnrichFailMessageVi(
                    result.MessageVi,
                    !requiresRef,
                    micMetrics,
                    sampleRate,
                    _betaIoCheckMicWaveform,
                    micMap,
                    stereoDiag);
                if (!string.Equals(enriched, result.MessageVi, StringComparison.Ordinal))
                    result = new BetaIoCheckResult
                    {
                        State = result.State,
                        MicOk = result.MicOk,
                        RefOk = result.RefOk,
                        OutputOk = result.OutputOk,
                        MicDbfs = result.MicDbfs,
                        RefDbfs = result.RefDbfs,
                        MessageVi = enriched,
                        CheckedAt = result.CheckedAt,
                        BackendName = result.BackendName,
                        DriverName = result.DriverName,
                        MicChannel = result.MicChannel,
                        RefChannel = result.RefChannel,
                        OutputChannel = result.OutputChannel,
                        RoutingFingerprint = result.RoutingFingerprint,
                        IsDuplicateRefMicRouting = result.IsDuplicateRefMicRouting
                    };
            }

            DiagnosticLog.Audio(
                $"[CHECK-IO] capture_stats micWaveform={_betaIoCheckMicWaveform.Count} micRmsTicks={_betaIoCheckMicRmsSamples.Count} stereo0={_betaIoCheckStereoCh0Waveform.Count}");
            DiagnosticLog.Audio($"[CHECK-IO] result={result.State.ToString().ToUpperInvariant()} reason={result.MessageVi}");
            _betaIoCheckTimingSession.AnalyzeMs = analyzeTiming.ElapsedMilliseconds;
            _betaIoCheckLastStereoDetail = BetaIoCheckDiagnosticsHelper.FormatStereoDiagnosticDetail(stereoDiag);
            // Both pass and fail outcomes go through ApplyBetaIoCheckResult. Only a pass adds the
            // ready-to-sweep toast.
            ApplyBetaIoCheckResult(result, result.State);
            if (result.State == BetaIoCheckState.Pass)
                PushToast("Check I/O PASS — có thể đo sweep.");
        }
        catch (OperationCanceledException)
        {
            // Reached through the soft timeout, or when the token is cancelled at any await.
            // OutputOk reports whether playback had started before the cancel.
            DiagnosticLog.Audio($"[CHECK-IO] result=TIMEOUT step=total ms={SweepAnalysisSoftTimeoutMs}");
            ApplyBetaIoCheckResult(new BetaIoCheckResult
            {
                State = BetaIoCheckState.Fail,
                MessageVi = "Check I/O timeout — thử lại hoặc kiểm tra driver/audio device.",
                CheckedAt = DateTime.UtcNow,
                BackendName = backend,
                DriverName = driver,
                MicChannel = micCh,
                RefChannel = refCh,
                OutputChannel = out0,
                OutputOk = playbackStarted
            }, BetaIoCheckState.Fail);
        }
        catch (Exception ex)
        {
            // Any other failure becomes a Fail result whose message carries the exception text,
            // with the routing values captured before the try.
            DiagnosticLog.AudioException(ex, "BetaIoCheck");
            ApplyBetaIoCheckResult(new BetaIoCheckResult
            {
                State = BetaIoCheckState.Fail,
                MessageVi = "Check I/O lỗi: " + ex.Message,
                CheckedAt = DateTime.UtcNow,
                BackendName = backend,
                DriverName = driver,
                MicChannel = micCh,
                RefChannel = refCh,
                OutputChannel = out0,
                OutputOk = playbackStarted
            }, BetaIoCheckState.Fail);
        }
        finally
        {
            // Runs after every path inside the try, including the early returns. Timing is
            // emitted, the tone is stopped, the busy flags are cleared and the dedicated session
            // is torn down, then commands and primary-action UI re-query their state.
            _betaIoCheckTimingSession?.EmitSummaryAndSlowSteps();
            _betaIoCheckTimingSession = null;
            StopBetaIoCheckToneInternal();
            _isBetaIoCheckBusy = false;
            _currentIoTestName = string.Empty;
            TeardownBetaIoCheckDedicatedSession("check_io_complete");
            NotifyIoTestCenterChannelProbeUi();
            NotifyBetaIoCheckUiChanged();
            RunBetaIoCheckCommand.NotifyCanExecuteChanged();
            MeasureCommand.NotifyCanExecuteChanged();
            NotifyOperatorPrimaryActionUi();
        }
    }

    /// <summary>
    /// Treats the setup as ASIO-like only when the ASIO setup is active and the selected driver is
    /// in the driver list. In that case mic, output and endpoint-active all count as satisfied.
    /// Outside ASIO, with no output selected, the endpoint counts as active. A WASAPI engine checks
    /// the render endpoint at the selected output index. Both timings cover almost the same span,
    /// because the build timer starts just before the endpoint timer.
    /// </summary>
    private AutoEqPreflightAudioDeviceSettings BuildBetaIoCheckPreflightSettings(BetaIoCheckTimingSession timing)
    {
        var buildTiming = Stopwatch.StartNew();
        var asioLike = IsSmaartAsioMeasurementSetup && OperatorIoDeviceCatalog.HasValidAsioDriverSelection(
            AsioDriverNames,
            SelectedAsioDriverName);
        var endpointTiming = Stopwatch.StartNew();
        var outputEndpointActive = asioLike;
        if (!IsSmaartAsioMeasurementSetup)
        {
            outputEndpointActive = SelectedOutput is not null
                ? _audioEngine is WasapiAudioEngine wasapiEng
                    ? wasapiEng.IsRenderEndpointActive(SelectedOutput.Index)
                    : _audioEngine.IsCaptureEndpointActive(SelectedOutput.Index)
                : true;
        }

        timing.EndpointActiveCheckMs = endpointTiming.ElapsedMilliseconds;
        timing.BuildSettingsMs = buildTiming.ElapsedMilliseconds;

        var preflight = new AutoEqPreflightAudioDeviceSettings
        {
            IsAsioSetup = IsSmaartAsioMeasurementSetup,
            SelectedAsioDriverName = SelectedAsioDriverName,
            AvailableAsioDrivers = AsioDriverNames.ToArray(),
            SelectedBackendKindName = SelectedAudioBackendName,
            ActiveBackendKind = _audioBackendAdapter.Kind,
            MicSelected = asioLike || SelectedMic is not null,
            OutputSelected = asioLike || SelectedOutput is not null,
            OutputEndpointActive = outputEndpointActive,
            AudioEngineOutputReady = _audioEngine.IsOutputInitialized,
            AudioEngineCaptureReady = _audioEngine.IsCaptureInitialized,
            InputMonitorActive = _inputMonitorActive
        };

        return preflight;
    }

    /// <summary>
    /// The caller's locals are not passed in, so the routing values are recomputed with the same
    /// formulas RunBetaIoCheckAsync uses.
    /// </summary>
    private void FailBetaIoCheckAfterPrepare(string messageVi)
    {
        MapSweepReferenceSelection(out _, out var refCh);
        var micCh = ResolveActiveMicCaptureChannelIndex();
        var outCh = IsSmaartAsioMeasurementSetup ? AsioExcitationOutputChannelIndex : WasapiOutputChannelIndex;
        var backend = SelectedAudioBackendName ?? _audioBackendAdapter.Kind.ToString();
        var driver = IsSmaartAsioMeasurementSetup ? SelectedAsioDriverName : null;
        FailBetaIoCheckEarly(messageVi, backend, driver, micCh, refCh, outCh);
    }

    /// <summary>
    /// Records a Fail with OutputOk false. It covers device, session, output-format and playback
    /// failures, where no usable tone reached the output.
    /// </summary>
    private void FailBetaIoCheckEarly(string messageVi, string backend, string? driver, int micCh, int refCh, int outCh)
    {
        ApplyBetaIoCheckResult(new BetaIoCheckResult
        {
            State = BetaIoCheckState.Fail,
            MessageVi = messageVi,
            CheckedAt = DateTime.UtcNow,
            BackendName = backend,
            DriverName = driver,
            MicChannel = micCh,
            RefChannel = refCh,
            OutputChannel = outCh,
            OutputOk = false
        }, BetaIoCheckState.Fail);
    }

    /// <summary>
    /// One button runs Check I/O or the sweep, depending on OperatorPrimaryActionIsCheckIo at the
    /// moment of the click. The toolkit generates OperatorPrimaryActionCommand from this method.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanOperatorPrimaryAction))]
    private async Task OperatorPrimaryActionAsync()
    {
        if (OperatorPrimaryActionIsCheckIo)
            await RunBetaIoCheckAsync().ConfigureAwait(true);
        else
            await MeasureAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Raises change notifications for each computed property behind the primary button, then
    /// re-queries the command. Call it after any change to the check state or measure readiness.
    /// </summary>
    internal void NotifyOperatorPrimaryActionUi()
    {
        OnPropertyChanged(nameof(OperatorPrimaryActionIsCheckIo));
        OnPropertyChanged(nameof(ShowOperatorPrimaryMeasureButton));
        OnPropertyChanged(nameof(OperatorPrimaryActionButtonText));
        OnPropertyChanged(nameof(OperatorPrimaryActionTooltip));
        OnPropertyChanged(nameof(ShowOperatorBetaIoCheckDetailLine));
        OperatorPrimaryActionCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// While checking, returns the checking line built from the tone outputs log, or from an empty
    /// string before that log exists. Otherwise it returns the last result's message, or null when
    /// no result is stored.
    /// </summary>
    private string? ResolveBetaIoCheckStatusMessage()
    {
        if (_betaIoCheckState == BetaIoCheckState.Checking)
        {
            return BetaIoCheckSessionHelper.FormatCheckingStatusLine(_betaIoCheckActiveToneOutputsLog ?? string.Empty);
        }
        return _betaIoCheckResult?.MessageVi;
    }

    /// <summary>
    /// Whether a check is required depends only on the selected signal type.
    /// </summary>
    private bool RequiresBetaIoCheckBeforeMeasure()
        => BetaIoCheckGateHelper.RequiresCheckBeforeSweep(SelectedSignalType);

    /// <summary>
    /// The single fingerprint builder used by invalidation, the measure gate and the stored result,
    /// so all three compare values built from the same routing context.
    /// </summary>
    internal string BuildBetaIoCheckRoutingFingerprint()
        => AutoEqSignalPreflightEvaluator.BuildRoutingFingerprint(BuildAutoEqSignalPreflightRoutingContext());
}
