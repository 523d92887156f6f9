/*
 * Prepares and tears down a dedicated audio session for the I/O check. Preparation stops any cal
 * tone, live RTA and startup mic monitor, tears down the previous audio, claims the ASIO session
 * for the check and resolves the endpoints. It then opens output and input (one combined init on
 * the ASIO duplex engine, otherwise output first and then input), checks both wave formats, and
 * starts capture. Every failure stores a message in _betaIoCheckPrepareFailMessageVi, logs it,
 * shows a toast and returns false instead of throwing. Teardown reverses these steps and may
 * restart input monitoring, using the live RTA request recorded during preparation.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using NAudio.Wave;
using MineLix.Models;
using MineLix.Services.Analysis.AutoEq;
using MineLix.Services.Audio;
using MineLix.Services.Diagnostics;
using MineLix.Services.Ui;

namespace MineLix.ViewModels;

public partial class MainViewModel
{
    /// <summary>
    /// Only flags that are true in the snapshot change a probe state, so a false output or mic flag
    /// leaves the current state as it is. When the reference failed but is not required, it is
    /// shown as NotTested "N/A". When the reference failed and is required, its state is left
    /// untouched.
    /// </summary>
    private void ApplyBetaIoCheckRestoredProbeStates(BetaIoCheckPersistence.PassSnapshot snap,
        bool requiresRef, bool usesInternalRef)
    {
        if (snap.OutputOk)
            SetOutProbeState(IoTestCenterChannelProbeState.Ok, "Restored");
        if (snap.MicOk)
            SetMicProbeState(IoTestCenterChannelProbeState.Ok, "Restored");
        if (snap.RefOk)
            SetRefProbeState(
                IoTestCenterChannelProbeState.Ok,
                usesInternalRef ? "Internal OK" : "External OK");
        else if (!requiresRef)
            SetRefProbeState(IoTestCenterChannelProbeState.NotTested, "N/A");
    }
    /// <summary>
    /// Dedicated Check I/O session: reset lingering state, then open ASIO
    /// duplex (or output followed by input) and start capture.
    /// </summary>
    private async Task<bool> PrepareBetaIoCheckDedicatedSessionAsync()
    {
        // Cleared first so that a successful run leaves no message from an earlier failed attempt.
        _betaIoCheckPrepareFailMessageVi = string.Empty;
        DiagnosticLog.Audio("[CHECK-IO-SESSION] begin");
        DiagnosticLog.Audio("[CHECK-IO-SESSION] prepare begin");

        var ownerBefore = AudioSessionOwner;
        if (ownerBefore != AudioSessionOwner.None)
            DiagnosticLog.Audio($"[CHECK-IO-SESSION] stop_existing owner={ownerBefore}");

        // Recorded before the stops below so that TeardownBetaIoCheckDedicatedSession can decide
        // whether to restart input monitoring afterwards.
        _betaIoCheckResumeLiveRtaRequested = LiveRtaMonitorRequested;
        StopCalToneInternal();
        // The live RTA monitor is stopped only when it was requested or operator live RTA mode is
        // on. The two stops that follow always run.
        if (LiveRtaMonitorRequested || IsOperatorLiveRtaMode())
            StopLiveRtaMonitorInternal("check_io_session_prepare");
        StopLiveRta();
        StopStartupMicRtaMonitor("check_io_session_prepare");

        // Only the stop and reset calls are timed, and the time is stored only when a timing
        // session exists.
        var teardownSw = Stopwatch.StartNew();
        DiagnosticLog.Audio("[CHECK-IO-SESSION] teardown_old begin");
        _inputMonitorActive = false;
        TryStopAudioForMeasure();
        TryResetAsioDuplexForNewMeasure();
        DiagnosticLog.Audio("[CHECK-IO-SESSION] teardown_old end");
        if (_betaIoCheckTimingSession is not null)
            _betaIoCheckTimingSession.TeardownPreviousSessionMs = teardownSw.ElapsedMilliseconds;

        // The session is claimed only after the old audio has been torn down.
        BeginCheckIoAsioSession(nameof(PrepareBetaIoCheckDedicatedSessionAsync));

        DiagnosticLog.Audio("[CHECK-IO-SESSION] owner=CheckIo");

        if (!TryResolveCheckIoEndpoints(out var endpointFail))
        {
            _betaIoCheckPrepareFailMessageVi = endpointFail;
            DiagnosticLog.Audio("[CHECK-IO] result=FAIL reason=endpoint_not_ready detail=" + endpointFail);
            PushToast(endpointFail);
            return false;
        }

        try
        {
            var mic = SelectedMic;
            var output = SelectedOutput;

            // The duplex engine opens input and output in one call, so the same elapsed time is
            // written to both the input and the output timing fields.
            if (_audioEngine is AsioDuplexAudioEngine)
            {
                DiagnosticLog.Audio(
                    $"[CHECK-IO-SESSION] open_duplex begin driver='{SelectedAsioDriverName ?? output.DisplayName}' inId='{mic.DeviceId}' outId='{output.DeviceId}'");
                var openDuplexSw = Stopwatch.StartNew();
                var initDuplexSw = Stopwatch.StartNew();
                await InitInputWithPreferredRateAndOutputLogAsync(mic, output);
                if (_betaIoCheckTimingSession is not null)
                {
                    _betaIoCheckTimingSession.InitInputMs = initDuplexSw.ElapsedMilliseconds;
                    _betaIoCheckTimingSession.InitOutputMs = initDuplexSw.ElapsedMilliseconds;
                    _betaIoCheckTimingSession.InputDeviceName = mic.DisplayName;
                    _betaIoCheckTimingSession.OutputDeviceName = output.DisplayName;
                    _betaIoCheckTimingSession.OpenInputMs = openDuplexSw.ElapsedMilliseconds;
                    _betaIoCheckTimingSession.OpenOutputMs = openDuplexSw.ElapsedMilliseconds;
                }
            }
            else
            {
                DiagnosticLog.Audio(
                    $"[CHECK-IO-SESSION] open_output begin index={output.Index} id='{output.DeviceId}' name='{output.DisplayName}'");
                var initOutputSw = Stopwatch.StartNew();
                var openOutputSw = Stopwatch.StartNew();
                // Output is opened first, and its playback format is checked at once so that input
                // is never opened when output failed.
                await InitOutputIfNeededAsync(output.Index);
                if (_betaIoCheckTimingSession is not null)
                {
                    _betaIoCheckTimingSession.InitOutputMs = openOutputSw.ElapsedMilliseconds;
                    _betaIoCheckTimingSession.OutputDeviceName = output.DisplayName;
                }
                if (_audioEngine.PlaybackWaveFormat is null)
                {
                    _betaIoCheckPrepareFailMessageVi = "Không phát được tone 1 kHz. Kiểm tra output soundcard.";
                    DiagnosticLog.Audio("[CHECK-IO] result=FAIL reason=output_init_failed");
                    PushToast(_betaIoCheckPrepareFailMessageVi);
                    return false;
                }
                if (_betaIoCheckTimingSession is not null)
                    _betaIoCheckTimingSession.OpenOutputMs = initOutputSw.ElapsedMilliseconds;

                DiagnosticLog.Audio("[CHECK-IO-SESSION] open_output end");
                DiagnosticLog.Audio("[CHECK-IO-SESSION] open_input begin");
                var openInputSw = Stopwatch.StartNew();
                var initInputSw = Stopwatch.StartNew();
                await InitInputWithPreferredRateAndOutputLogAsync(mic, output);
                if (_betaIoCheckTimingSession is not null)
                {
                    _betaIoCheckTimingSession.InitInputMs = initInputSw.ElapsedMilliseconds;
                    _betaIoCheckTimingSession.InputDeviceName = mic.DisplayName;
                    // The input probe time is read only from the WASAPI engine.
                    if (_audioEngine is WasapiAudioEngine wasapiProbe)
                        _betaIoCheckTimingSession.InputProbeMs = wasapiProbe.LastCaptureProbeElapsedMs;
                    _betaIoCheckTimingSession.OpenInputMs = openInputSw.ElapsedMilliseconds;
                }
            }

            // On the duplex path this is the first output check; on the separate path it checks
            // output again after input has been opened.
            if (_audioEngine.PlaybackWaveFormat is null)
            {
                _betaIoCheckPrepareFailMessageVi = "Không phát được tone 1 kHz. Kiểm tra output soundcard.";
                DiagnosticLog.Audio("[CHECK-IO] result=FAIL reason=output_init_failed");
                PushToast(_betaIoCheckPrepareFailMessageVi);
                return false;
            }

            if (_audioEngine.CaptureWaveFormat is null)
            {
                _betaIoCheckPrepareFailMessageVi = "Không mở được input — kiểm tra mic.";
                DiagnosticLog.Audio("[CHECK-IO] result=FAIL reason=input_init_failed");
                PushToast(_betaIoCheckPrepareFailMessageVi);
                return false;
            }

            // Samples queued before this session are discarded so they are not read as part of the
            // check.
            _audioEngine.CaptureSampleQueue.Clear();
            await _audioEngine.StartCaptureWithRetryAsync();
            // Set only after capture has started; if the start throws, the catch below leaves the
            // flag false.
            _inputMonitorActive = true;

            DiagnosticLog.Audio("[CHECK-IO-SESSION] open_input end");
            DiagnosticLog.Audio("[CHECK-IO] capture_started=true");
            LogBetaIoCheckHardwareSnapshot();
            return true;
        }
        catch (Exception ex) when (AutoEqPreflightAudioDeviceGuard.IsAudioInitException(ex))
        {
            _betaIoCheckPrepareFailMessageVi = FriendlyAudioError(ex);
            DiagnosticLog.Audio("[CHECK-IO] result=FAIL reason=output_init_failed detail=" + ex.Message);
            PushToast(_betaIoCheckPrepareFailMessageVi);
            return false;
        }
        catch (Exception ex)
        {
            _betaIoCheckPrepareFailMessageVi = "Check I/O không mở được audio: " + ShortError(ex);
            DiagnosticLog.AudioException(ex, "BetaIoCheckSessionPrepare");
            DiagnosticLog.Audio("[CHECK-IO] result=FAIL reason=session_open_failed");
            PushToast(_betaIoCheckPrepareFailMessageVi);
            return false;
        }
    }

    /// <summary>
    /// The tone is stopped first, then capture, then playback, and then the duplex reset runs
    /// before the session is released. Input monitoring is restarted only when no measurement is
    /// running and either the check passed or live RTA was requested before preparation.
    /// </summary>
    private void TeardownBetaIoCheckDedicatedSession(string reason)
    {
        DiagnosticLog.Audio("[CHECK-IO-SESSION] teardown begin");
        StopBetaIoCheckToneInternal();
        _inputMonitorActive = false;
        TryStopCaptureSafe();
        TryStopPlaybackSafe();
        TryResetAsioDuplexForNewMeasure();
        EndCheckIoAsioSession(reason);
        DiagnosticLog.Audio("[CHECK-IO-SESSION] owner=None");
        DiagnosticLog.Audio("[CHECK-IO-SESSION] teardown end");

        if (!IsMeasuring
            && (_betaIoCheckState == BetaIoCheckState.Pass
                || _betaIoCheckResumeLiveRtaRequested))
        {
            ScheduleTryStartInputMonitorAsync();
        }
    }

    /// <summary>
    /// The sample rate comes from the capture format, falls back to the playback format, and is 0
    /// when both are missing. The buffer size is logged only for the ASIO duplex engine, as 0 when
    /// it is unknown.
    /// </summary>
    private void LogBetaIoCheckHardwareSnapshot()
    {
        var capWf = _audioEngine.CaptureWaveFormat;
        var pbWf = _audioEngine.PlaybackWaveFormat;
        var sampleRate = capWf?.SampleRate ?? pbWf?.SampleRate ?? 0;
        DiagnosticLog.Audio($"[CHECK-IO] sampleRate={sampleRate}");
        if (_audioEngine is AsioDuplexAudioEngine duplex)
        {
            var buf = duplex.AsioBufferSizeSamples ?? 0;
            DiagnosticLog.Audio($"[CHECK-IO] bufferSize={buf}");
        }
    }
}
