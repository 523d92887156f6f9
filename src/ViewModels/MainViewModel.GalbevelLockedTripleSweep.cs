/*
 * Runs one pass of a three-pass sweep measurement on each call, keeping calibrated and raw
 * magnitude spectra, plus per-pass health, in fields that persist between calls until three passes
 * exist. A call checks its guards and the preflight gate, opens output and then input, attaches a
 * capture handler that fills a lock-protected buffer, starts capture and playback, queues the
 * sweep, waits for enough interleaved samples, checks capture health and deconvolves on a worker
 * thread. Each failure after the device handoff resets measuring state, reports the reason and
 * ends with CompleteMeasureRun. After the third valid pass, UI-bound settings are snapshotted, and
 * averaging, target choice and EQ solving run off the UI thread. The results then fill the graph
 * fields, the PEQ rows and the insight text.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using NAudio.Wave;
using MineLix.Models;
using MineLix.Services.Analysis;
using MineLix.Services.Audio;
using MineLix.Services.Diagnostics;
using MineLix.Services.Locked;
using MineLix.Services.Measurement;
using System.Windows;
using System.Windows.Controls;
using WpfApplication = System.Windows.Application;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfColor = System.Windows.Media.Color;
using WpfClipboard = System.Windows.Clipboard;
using WpfKeyEventHandler = System.Windows.Input.KeyEventHandler;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMouseButtonEventHandler = System.Windows.Input.MouseButtonEventHandler;

namespace MineLix.ViewModels;

public partial class MainViewModel
{
    /// <summary>
    /// Reads the sample rates and channel counts the analysis will use from the engine's current
    /// capture and playback formats, with fallbacks for a missing or zero-rate format.
    /// </summary>
    private void CaptureMeasureDeviceFormats()
    {
        // A null format makes the null-lifted comparison false, so the app's selected sample rate
        // is parsed instead; a reported rate of 0 falls back the same way.
        _measureCaptureSampleRate = _audioEngine.CaptureWaveFormat?.SampleRate > 0
            ? _audioEngine.CaptureWaveFormat!.SampleRate
            : (int)ParseSampleRateHz(SelectedSampleRate);
        // A null format gives 2 channels, and a format reporting 0 channels is raised to 1, so
        // later divisions by the channel count never divide by zero.
        _measureCaptureChannels = Math.Max(1, _audioEngine.CaptureWaveFormat?.Channels ?? 2);
        // With no usable playback format, playback is taken to run at the capture rate, for
        // example 48000 Hz, rather than the selected UI rate.
        _measurePlaybackSampleRate = _audioEngine.PlaybackWaveFormat?.SampleRate > 0
            ? _audioEngine.PlaybackWaveFormat!.SampleRate
            : _measureCaptureSampleRate;
        _measurePlaybackChannels = Math.Max(1, _audioEngine.PlaybackWaveFormat?.Channels ?? 2);
    }

    /// <summary>
    /// Entry point for one pass. The first three calls fill passes 1 to 3; a call made after
    /// completion, or with three passes stored, starts a fresh triple.
    /// </summary>
    private async Task RunGalbevelLockedTripleSweepAsync()
    {
        // This guard and the preflight gate below end the run through CompleteMeasureRun, while
        // the device and busy checks just return.
        if (!GuardBetaAutoEq(nameof(RunGalbevelLockedTripleSweepAsync)))
        {
            CompleteMeasureRun("beta auto eq blocked");
            return;
        }

        // Having no inputs at all and having no selected pair both produce the same no-device
        // notice.
        if (MicInputs.Count == 0)
        {
            EmitNoAudioDeviceSelected(nameof(RunGalbevelLockedTripleSweepAsync), true);
            return;
        }

        if (SelectedMic is null || SelectedOutput is null)
        {
            EmitNoAudioDeviceSelected(nameof(RunGalbevelLockedTripleSweepAsync), true);
            return;
        }

        // A second press while a pass is in progress only shows a toast; the running pass is not
        // disturbed.
        if (IsMeasuring)
        {
            PushToast("Đang đo — bấm Stop nếu muốn dừng trước.");
            return;
        }

        // Readiness is computed before the gate runs, but it is stored only once the gate passes,
        // so a blocked run leaves the previous value in place.
        var refMicOk = ComputeLiveInputReadinessForPreflight();
        if (!TryMeasurementPreFlightGate("galbevel"))
        {
            CompleteMeasureRun("galbevel preflight blocked");
            return;
        }

        _lastMeasureReadinessRefMicOk = refMicOk;

        _measureStartupTiming?.MarkPreflightEnd();
        // The progress timer's tick handler is detached here and a new progress host is started
        // once the sweep is queued, so ticks from an earlier run cannot move this run's progress.
        if (_measureProgressTimer != null)
        {
            _measureProgressTimer.Stop();
            _measureProgressTimer.Tick -= OnMeasureProgressTick;
        }

        // Flow state is marked as preparing before the handoff and I/O init. Each exit path below
        // clears Preparing and syncs the flow state again.
        ClearMeasurementFlowOutcome();
        _measurementFlowTracker.Preparing = true;
        SyncMeasurementFlowState();

        // The handoff must be held before the devices are opened; it is released right after init
        // on both the success path and the failure path.
        if (!await TryAcquireMeasureHandoffAsync().ConfigureAwait(true))
            return;

        // A completed triple, or three stored passes, is cleared first, so the pass index below
        // always comes from a list holding zero to two entries.
        if (GalbevelLockedMeasureStep == GalbevelLockedMeasureStep.Completed
            || _galbevelLockedAccumulatedPasses.Count >= 3)
        {
            ResetGalbevelLockedProgress(resetUiLines: true);
        }

        // The next pass index equals the number of stored passes; the clamp keeps it within 0..2
        // for the step switch and the per-pass health slots.
        var nextPassIdx = _galbevelLockedAccumulatedPasses.Count;
        if (nextPassIdx < 0 || nextPassIdx > 2)
        {
            nextPassIdx = 0;
        }

        // During a pass, the step names the pass being measured. After success, the step is set
        // from the new count, so it then names the pass just finished.
        GalbevelLockedMeasureStep = nextPassIdx switch
        {
            0 => GalbevelLockedMeasureStep.Pass1,
            1 => GalbevelLockedMeasureStep.Pass2,
            _ => GalbevelLockedMeasureStep.Pass3,
        };
        RefreshGalbevelLockedSummaryText();

        // The UI is moved to the measure step and status text before any device is touched, so a
        // slow device open already shows progress.
        GalbevelLockedTripleCompleted = false;
        GalbevelLockedPassDisplay = nextPassIdx + 1;
        GalbevelLockedPhaseSummary = "Đang mở I/O…";
        MeasurementProgress = 0;
        CurrentWizardStep = MeasurementWizardStep.Measure;
        AudioDeviceStatus = "I/O · Galbevel Locked — đo…";
        DiagnosticLog.Locked($"measure begin pass {nextPassIdx + 1}/3");

        try
        {
            // Output is opened before input, and the input init gets the output too, so it can
            // pick a rate and log against the opened output.
            await InitOutputIfNeededAsync(SelectedOutput.Index).ConfigureAwait(true);
            await InitInputWithPreferredRateAndOutputLogAsync(SelectedMic, SelectedOutput).ConfigureAwait(true);
            NotifySampleRateAfterAudioInit("galbevel_locked_measure");
            DiagnosticLog.Audio(
                $"Galbevel Locked init output+input OK out='{SelectedOutput.DisplayName}' in='{SelectedMic.DisplayName}' appSR={(int)ParseSampleRateHz(SelectedSampleRate)}");
        }
        catch (Exception ex)
        {
            // I/O failure cleanup: the handoff gate and its cancellation are released first, then
            // the monitor pause flag and the measuring flags are cleared before the error is shown
            // and monitoring resumes.
            ReleaseMeasureHandoffGateIfHeld();
            EndMeasureHandoffCancellation();
            Volatile.Write(ref _monitorPauseRequested, 0);
            IsMeasuring = false;
            _measurementFlowTracker.Preparing = false;
            AudioDeviceStatus = "I/O · lỗi: " + ShortError(ex);
            GalbevelLockedPhaseSummary = "Không mở được thiết bị — thử lại.";
            EmitAudioInitFailureFromException(ex, "galbevel_measure_io_init", false, false);
            ShowSweepMeasureFailureOverlay(GalbevelLockedPhaseSummary);
            SyncAudioHardwareStatus();
            ResumeMonitorAfterMeasureIfNeeded();
            SyncMeasurementFlowState();
            CompleteMeasureRun("galbevel io init failed");
            return;
        }

        ReleaseMeasureHandoffGateIfHeld();
        EndMeasureHandoffCancellation();

        SyncCapturePathDiagnosticsFromEngine();
        // Samples queued or buffered from earlier monitoring or runs are dropped, so the sweep
        // buffer holds only what this pass records.
        _audioEngine.CaptureSampleQueue.Clear();
        StopSweepCaptureListener();
        lock (_sweepCaptureLock)
        {
            _sweepCaptureBuffer.Clear();
        }

        // Formats are read only after both devices are open, so rates and channel counts match the
        // opened streams rather than earlier defaults.
        CaptureMeasureDeviceFormats();
        RefreshAsioChannelMapUi();

        // This second preflight runs with the devices open; if it blocks, audio is stopped and
        // monitoring resumes without any capture having started.
        if (!ApplyPreFlightAfterDeviceOpenForGalbevel())
        {
            TryStopAudioForMeasure();
            _measurementFlowTracker.Preparing = false;
            Volatile.Write(ref _monitorPauseRequested, 0);
            SyncAudioHardwareStatus();
            ResumeMonitorAfterMeasureIfNeeded();
            SyncMeasurementFlowState();
            CompleteMeasureRun("galbevel preflight device block");
            return;
        }

        // The SPL meter is reset and its configured rate zeroed, so it reconfigures for this
        // pass's capture rate.
        _splMeter.Reset();
        _splConfiguredSampleRate = 0;
        _measurementFlowTracker.Preparing = false;
        IsMeasuring = true;
        Volatile.Write(ref _monitorPauseRequested, 0);

        // The sweep duration and quality are recorded, so later readers of the last measurement
        // see the settings this pass used.
        var sweepDur = GetLockedSweepDurationSeconds();
        _lastMeasureSweepDurationSeconds = sweepDur;
        _lastMeasureSweepQuality = SelectedSweepQuality;

        // The active flag is set and the handler attached before capture starts, so no early
        // samples from the capture stream are lost.
        _sweepCaptureActive = true;
        _audioEngine.CaptureDataAvailable += OnCaptureForSweepRecording;

        // The timing session is disposed when the method exits, including every early return
        // inside the try below.
        using var sweepTiming = new SweepMeasurementTimingSession($"GalbevelLocked-pass{nextPassIdx + 1}");
        try
        {
            DiagnosticLog.Locked(
                $"start capture before StartCaptureWithRetry Input='{SelectedMic.DisplayName}' InId='{SelectedMic.DeviceId}' Output='{SelectedOutput.DisplayName}' OutId='{SelectedOutput.DeviceId}' appSR={(int)ParseSampleRateHz(SelectedSampleRate)}");
            try
            {
                await _audioEngine.StartCaptureWithRetryAsync().ConfigureAwait(true);
                sweepTiming.Phase("StartCaptureWithRetryAsync_ok");
            }
            catch (Exception startEx)
            {
                // On a capture-start failure, the devices, IDs, app sample rate and exception are
                // logged before the state is torn down, so the snapshot shows what was attempted.
                ZenveTecDiag.LogException(startEx, "[Locked] RunGalbevelLockedTripleSweepAsync StartCaptureWithRetryAsync");
                ZenveTecDiag.AppendStartCaptureFailureSnapshot(
                    SelectedMic.DisplayName,
                    SelectedMic.DeviceId,
                    SelectedOutput.DisplayName,
                    SelectedOutput.DeviceId,
                    (int)ParseSampleRateHz(SelectedSampleRate),
                    startEx);
                IsMeasuring = false;
                // Only this failure path also clears the input-monitor flag; capture may have
                // partly started before the exception.
                _inputMonitorActive = false;
                _measurementFlowTracker.Preparing = false;
                Volatile.Write(ref _monitorPauseRequested, 0);
                StopSweepCaptureListener();
                TryStopAudioForMeasure();
                GalbevelLockedPhaseSummary = "Thu âm: " + ShortError(startEx);
                AudioDeviceStatus = "❌ StartCapture: " + ShortError(startEx);
                ShowSweepMeasureFailureOverlay(GalbevelLockedPhaseSummary);
                SyncAudioHardwareStatus();
                ResumeMonitorAfterMeasureIfNeeded();
                SyncMeasurementFlowState();
                CompleteMeasureRun("galbevel start capture failed");
                return;
            }

            // The buffer is cleared again after capture starts and before playback, so samples
            // from capture start-up do not shift the sweep's position in the buffer.
            lock (_sweepCaptureLock)
            {
                _sweepCaptureBuffer.Clear();
            }

            try
            {
                await TryStartPlaybackForMeasureAsync().ConfigureAwait(true);
                sweepTiming.Phase("StartPlayback_ok");
            }
            catch (Exception playEx)
            {
                IsMeasuring = false;
                _measurementFlowTracker.Preparing = false;
                Volatile.Write(ref _monitorPauseRequested, 0);
                StopSweepCaptureListener();
                TryStopAudioForMeasure();
                GalbevelLockedPhaseSummary = "Playback: " + ShortError(playEx);
                ShowSweepMeasureFailureOverlay(GalbevelLockedPhaseSummary + " Không StartPlayback cho Galbevel Locked.");
                SyncAudioHardwareStatus();
                ResumeMonitorAfterMeasureIfNeeded();
                SyncMeasurementFlowState();
                CompleteMeasureRun("galbevel playback failed");
                return;
            }

            GalbevelLockedPhaseSummary = $"Pass {nextPassIdx + 1}/3 — đang phát sweep (~{sweepDur:0.#} s) + thu âm — đợi đủ buffer sau đó phân tích.";
            StatusMessage = GalbevelLockedPhaseSummary;
            // The diagnostics line is built from both rates, so a capture and playback mismatch
            // can be seen during the pass.
            GalbevelLockedMeasurementDiagnosticsLine =
                GalbevelLockedMeasurementOrchestrator.FormatCaptureNyquistLine(
                    _measureCaptureSampleRate,
                    _measurePlaybackSampleRate);

            // If the sweep cannot be queued, capture and audio are stopped and the run ends; no
            // buffer wait or analysis is attempted.
            if (!TryEnqueueLockedSweep(sweepDur))
            {
                StopSweepCaptureListener();
                TryStopAudioForMeasure();
                IsMeasuring = false;
                Volatile.Write(ref _monitorPauseRequested, 0);
                GalbevelLockedPhaseSummary = "Không phát được sweep — kiểm tra output hoặc driver, rồi bấm Measure lại.";
                ShowSweepMeasureFailureOverlay(GalbevelLockedPhaseSummary);
                RefreshGalbevelLockedSummaryText();
                SyncAudioHardwareStatus();
                ResumeMonitorAfterMeasureIfNeeded();
                CompleteMeasureRun("galbevel enqueue sweep failed");
                return;
            }

            sweepTiming.Phase("sweep_enqueued");

            // Progress is measured by wall clock against the sweep length plus 1.05 s; a 10 s
            // sweep gives a target of 11.05 s.
            _measureWallClock = Stopwatch.StartNew();
            _measureTargetDurationSeconds = sweepDur + 1.05;
            StartMeasureProgressHost();
            _measurementOrchestrator.LogGalbevelLockedPassTiming(nextPassIdx + 1, _measureTargetDurationSeconds);

            // The sample target comes from sweep length, capture rate, channel count and 0.30 s of
            // headroom. The value counts interleaved floats, so stereo needs twice the mono count.
            var requiredInterleaved = GalbevelLockedCaptureCoordinator.ComputeRequiredInterleavedFloats(
                sweepDur,
                _measureCaptureSampleRate,
                _measureCaptureChannels,
                headroomSeconds: 0.30);
            DiagnosticLog.Locked(
                $"requiredInterleaved={requiredInterleaved} (sweepDur={sweepDur:0.###} s, ch={_measureCaptureChannels}, SR={_measureCaptureSampleRate})");

            // The wait budget is the same 1.05 s beyond the sweep, rounded up to whole
            // milliseconds: a 10 s sweep waits at most 11050 ms.
            var waitBudgetMs = (int)Math.Ceiling((sweepDur + 1.05) * 1000.0);
            GalbevelLockedPhaseSummary = $"Pass {nextPassIdx + 1}/3 — đang thu buffer ({requiredInterleaved} mẫu interleaved, tối đa ~{waitBudgetMs / 1000.0:0.#} s)…";
            StatusMessage = GalbevelLockedPhaseSummary;

            // The coordinator polls the buffer count through this lambda, taking the capture lock
            // on each read, and returns false if the budget runs out before the target is reached.
            var captureReady = await GalbevelLockedCaptureCoordinator.WaitForMinimumInterleavedFloatsAsync(
                    () =>
                    {
                        lock (_sweepCaptureLock)
                        {
                            return _sweepCaptureBuffer.Count;
                        }
                    },
                    requiredInterleaved,
                    waitBudgetMs)
                .ConfigureAwait(true);

            // The buffer is copied under the lock, because the capture handler can still be
            // appending; all analysis below works on this snapshot.
            float[] copy;
            lock (_sweepCaptureLock)
            {
                copy = CopySweepBufferToArray_NoLock(_sweepCaptureBuffer);
            }

            sweepTiming.Phase($"capture_wait_done ready={captureReady} floats={copy.Length}");
            DiagnosticLog.MeasureGate(
                $"galbevel_pass={nextPassIdx + 1} ref_mic_ready_ok={_lastMeasureReadinessRefMicOk} " +
                $"capture_floats={copy.Length} required_interleaved={requiredInterleaved} capture_ready={captureReady}");

            // Acceptance allows a shortfall of the larger of 12 percent or 2048 floats below the
            // target. For 960000 required, 957952 is accepted; for 10000 required, 8800 is
            // accepted.
            var preCaptureMinFloats = Math.Max(
                (int)(requiredInterleaved * 0.88),
                requiredInterleaved - 2048);
            // A timed-out wait fails the pass even if the copy is long enough, and a completed
            // wait still fails if the copy is below the acceptance minimum.
            if (!captureReady || copy.Length < preCaptureMinFloats)
            {
                StopSweepCaptureListener();
                TryStopAudioForMeasure();
                IsMeasuring = false;
                DiagnosticLog.Locked(
                    $"capture insufficient — have={copy.Length} required≥{requiredInterleaved} minAccept={preCaptureMinFloats} ready={captureReady}");
                GalbevelLockedPhaseSummary = FormatGalbevelPassFailureUserLine(
                    nextPassIdx,
                    $"Buffer thu không đủ ({copy.Length} mẫu interleaved, cần ≥{preCaptureMinFloats}) — có thể do driver/SR, timeout capture, hoặc sweep chưa phát xong.");
                ShowSweepMeasureFailureOverlay(GalbevelLockedPhaseSummary);
                RefreshGalbevelLockedSummaryText();
                SyncAudioHardwareStatus();
                ResumeMonitorAfterMeasureIfNeeded();
                CompleteMeasureRun("galbevel capture insufficient");
                return;
            }

            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                GalbevelLockedPhaseSummary = "Đang phân tích sweep (deconvolution) — vài giây…";
                StatusMessage = GalbevelLockedPhaseSummary;
            }, System.Windows.Threading.DispatcherPriority.Normal);

            // Frames are floats divided by the channel count, so 960000 stereo floats give 480000
            // frames; the count is later shown as the sweep's sample count.
            var frames = copy.Length / Math.Max(1, _measureCaptureChannels);
            _galbevelLockedLastMonoFrames = frames;

            // The reference source, reference channel and mic channel chosen here are used both by
            // the health check and by the deconvolution.
            MapSweepReferenceSelection(out var refKind, out var refCh);
            var micCh = ResolveActiveMicCaptureChannelIndex();
            // Health is judged from the raw capture before any analysis. It is stored in this
            // pass's slot and shown even when it fails, so the status reflects the rejected
            // attempt.
            var preHealth = GalbevelLockedReliabilityService.EvaluatePassFromCapture(
                copy,
                _measureCaptureChannels,
                refKind,
                refCh,
                micCh);
            _galbevelLockedAccumulatedHealth[nextPassIdx] = preHealth;
            SetGalbevelLockedPassStatus(nextPassIdx, preHealth);

            if (!preHealth.IsValid)
            {
                StopSweepCaptureListener();
                TryStopAudioForMeasure();
                IsMeasuring = false;
                var preReason = GalbevelLockedReliabilityService.FormatPassInvalidReasonVi(preHealth);
                DiagnosticLog.MeasureGate(
                    $"galbevel_pass={nextPassIdx + 1} analysis_attempted=false fail_reason=pre_capture_health:{preReason}");
                GalbevelLockedPhaseSummary = FormatGalbevelPassFailureUserLine(nextPassIdx, preReason);
                GalbevelLockedOverallConfidence = "Overall confidence: Low";
                GalbevelLockedReliabilityNote = "Reliability: " + preReason;
                ShowSweepMeasureFailureOverlay(GalbevelLockedPhaseSummary);
                RefreshGalbevelLockedSummaryText();
                SyncAudioHardwareStatus();
                ResumeMonitorAfterMeasureIfNeeded();
                CompleteMeasureRun("galbevel pre-capture health failed");
                return;
            }

            // The external-input reference gets its own analysis options; every other reference
            // kind passes null.
            var galbevelSweepOpts = refKind == SweepReferenceSourceKind.ExternalInputChannel
                ? SweepAnalyzeOptions.ForExternalReferenceGalbevelLocked()
                : null;

            // For the internal reference, a mono reference sweep is generated at the capture rate
            // so it matches the recorded samples.
            float[]? galbevelPlaybackRefMono = null;
            // For the internal reference, a mono reference sweep is generated at the capture rate
            // so it matches the recorded samples.
            if (refKind == SweepReferenceSourceKind.InternalSoftware)
            {
                var hi = ResolveActiveSweepQualitySettings();
                galbevelPlaybackRefMono = SweepPlaybackReferenceGenerator.GenerateMonoReference(
                    _signalGenerator,
                    hi,
                    _measureCaptureSampleRate);
            }

            SweepMeasurementResult? res = null;
            string? errMsg = null;
            bool analyzedOk = false;
            // Deconvolution runs on the thread pool; its out values land in the captured locals,
            // and the continuation returns to the UI context for the property updates that follow.
            await Task.Run(() =>
            {
                analyzedOk = SweepMeasurementService.TryAnalyzeInterleavedCapture(
                    copy,
                    _measureCaptureChannels,
                    _measurePlaybackChannels,
                    _measurePlaybackSampleRate,
                    _measureCaptureSampleRate,
                    sweepDur,
                    _signalGenerator,
                    DefaultSweepGateMs,
                    refKind,
                    refCh,
                    micCh,
                    out res,
                    out errMsg,
                    galbevelSweepOpts,
                    galbevelPlaybackRefMono);
            }).ConfigureAwait(true);
            sweepTiming.Phase("deconvolution_finished");

            if (!analyzedOk)
            {
                StopSweepCaptureListener();
                TryStopAudioForMeasure();
                IsMeasuring = false;
                // When the analyzer returns no message, a fixed explanation listing the usual
                // causes is used, so the log and the UI always carry a reason.
                var failReason = string.IsNullOrWhiteSpace(errMsg)
                    ? "Phân tích sweep không thành công (TryAnalyze) — thường do tương quan ref/mic thấp sau căn chỉnh, năng lượng mic/ref không đủ, hoặc deconvolution/FFT không ổn định."
                    : errMsg;
                DiagnosticLog.MeasureGate($"galbevel_pass={nextPassIdx + 1} analysis_attempted=true success=false fail_reason={failReason}");
                // The pre-capture health is kept but marked failed with the reason, so the
                // per-pass status shows a deconvolution failure rather than a capture fault.
                _galbevelLockedAccumulatedHealth[nextPassIdx] = GalbevelLockedReliabilityService.MarkFailed(
                    preHealth,
                    failReason);
                SetGalbevelLockedPassStatus(nextPassIdx, _galbevelLockedAccumulatedHealth[nextPassIdx]);
                var reason = GalbevelLockedReliabilityService.FormatPassInvalidReasonVi(_galbevelLockedAccumulatedHealth[nextPassIdx]);
                GalbevelLockedPhaseSummary = FormatGalbevelPassFailureUserLine(nextPassIdx, reason);
                GalbevelLockedOverallConfidence = "Overall confidence: Low";
                GalbevelLockedReliabilityNote = "Reliability: " + reason;
                ShowSweepMeasureFailureOverlay(GalbevelLockedPhaseSummary);
                RefreshGalbevelLockedSummaryText();
                SyncAudioHardwareStatus();
                ResumeMonitorAfterMeasureIfNeeded();
                CompleteMeasureRun("galbevel analyze failed");
                return;
            }

            // res is non-null here because a false analysis result has already returned above.
            var rawFreq = res!.FrequenciesHz;
            // Raw and calibrated dB are separate copies. The calibration call further down writes
            // into calDb and its result is not captured, so rawDb and the result's own array stay
            // unchanged.
            var rawDb = (double[])res.MagnitudeDb.Clone();
            var calDb = (double[])rawDb.Clone();

            // The weak-response check runs before calibration, so at this point calDb still equals
            // the raw magnitudes.
            if (GalbevelLockedReliabilityService.IsDeconvolutionWeak(calDb))
            {
                StopSweepCaptureListener();
                TryStopAudioForMeasure();
                IsMeasuring = false;
                _galbevelLockedAccumulatedHealth[nextPassIdx] = GalbevelLockedReliabilityService.MarkDeconvolutionWeak(
                    preHealth,
                    "Phản hồi quá yếu/không rõ, cần tăng SNR và đo lại.");
                SetGalbevelLockedPassStatus(nextPassIdx, _galbevelLockedAccumulatedHealth[nextPassIdx]);
                var weakReason = GalbevelLockedReliabilityService.FormatPassInvalidReasonVi(_galbevelLockedAccumulatedHealth[nextPassIdx]);
                DiagnosticLog.MeasureGate($"galbevel_pass={nextPassIdx + 1} analysis_attempted=true success=false fail_reason=deconv_weak:{weakReason}");
                GalbevelLockedPhaseSummary = FormatGalbevelPassFailureUserLine(nextPassIdx, weakReason);
                GalbevelLockedOverallConfidence = "Overall confidence: Low";
                GalbevelLockedReliabilityNote = "Reliability: " + weakReason;
                ShowSweepMeasureFailureOverlay(GalbevelLockedPhaseSummary);
                RefreshGalbevelLockedSummaryText();
                SyncAudioHardwareStatus();
                ResumeMonitorAfterMeasureIfNeeded();
                CompleteMeasureRun("galbevel deconv weak");
                return;
            }

            DiagnosticLog.MeasureGate($"galbevel_pass={nextPassIdx + 1} analysis_attempted=true success=true");
            // A successful pass keeps its pre-capture health record, copied with the label set to
            // valid.
            _galbevelLockedAccumulatedHealth[nextPassIdx] = preHealth with { Label = "valid" };
            SetGalbevelLockedPassStatus(nextPassIdx, _galbevelLockedAccumulatedHealth[nextPassIdx]);

            _micCalibration.ApplyToMeasuredSpectrum(_micCalibrationProfile, rawFreq, calDb);

            // An existing slot at this index is overwritten; otherwise the pass is appended. The
            // calibrated and raw lists are handled together, so entries with the same index belong
            // to the same pass.
            if (_galbevelLockedAccumulatedPasses.Count > nextPassIdx)
            {
                _galbevelLockedAccumulatedPasses[nextPassIdx] = (
                    (double[])rawFreq.Clone(),
                    calDb);
                if (_galbevelLockedAccumulatedRawPasses.Count > nextPassIdx)
                {
                    _galbevelLockedAccumulatedRawPasses[nextPassIdx] = (
                        (double[])rawFreq.Clone(),
                        rawDb);
                }
                else
                {
                    _galbevelLockedAccumulatedRawPasses.Add(((double[])rawFreq.Clone(), rawDb));
                }
            }
            else
            {
                // Frequencies are cloned for each list, so the two entries never share a frequency
                // array.
                _galbevelLockedAccumulatedPasses.Add(((double[])rawFreq.Clone(), calDb));
                _galbevelLockedAccumulatedRawPasses.Add(((double[])rawFreq.Clone(), rawDb));
            }

            GalbevelLockedCompletedPassCount = _galbevelLockedAccumulatedPasses.Count;

            // Audio and the sweep listener are stopped after every successful pass, including the
            // third, before averaging begins.
            StopSweepCaptureListener();
            TryStopAudioForMeasure();
            IsMeasuring = false;
            GalbevelLockedPassDisplay = 0;

            // With fewer than three passes the run ends here: averaged-raw graph data is cleared,
            // the sweep is marked not valid, and the user must press Measure again for the next
            // pass.
            if (_galbevelLockedAccumulatedPasses.Count < 3)
            {
                _lastGalbevelAveragedRawFreq = null;
                _lastGalbevelAveragedRawDb = null;
                GalbevelLockedMeasureStep = _galbevelLockedAccumulatedPasses.Count switch
                {
                    1 => GalbevelLockedMeasureStep.Pass1,
                    2 => GalbevelLockedMeasureStep.Pass2,
                    _ => GalbevelLockedMeasureStep.Idle,
                };
                LastSweepValid = false;
                GalbevelLockedPhaseSummary = _galbevelLockedAccumulatedPasses.Count == 1
                    ? "Đã xong lần 1/3 — bấm Measure để đo lần 2."
                    : "Đã xong lần 2/3 — bấm Measure để đo lần 3.";
                StatusMessage = GalbevelLockedPhaseSummary;
                PushToast(GalbevelLockedPhaseSummary);
                RefreshGalbevelLockedSummaryText();
                SyncAudioHardwareStatus();
                ResumeMonitorAfterMeasureIfNeeded();
                CompleteMeasureRun($"galbevel pass {nextPassIdx + 1} complete");
                return;
            }

            GalbevelLockedPhaseSummary = "Đang trung bình 3 lần đo và tính correction…";
            StatusMessage = GalbevelLockedPhaseSummary;

            // The reliability report combines the three health records with the calibrated passes.
            // Its inter-pass high-frequency difference is reused by the HF policy, the HF
            // reliability check and the range helper.
            var passHealths = _galbevelLockedAccumulatedHealth.Select(h => h).ToArray();
            var reliability = GalbevelLockedReliabilityService.BuildReport(passHealths, _galbevelLockedAccumulatedPasses);
            _lastGalbevelInterPassHfMeanAbsDiffDb = reliability.InterPassHfMeanAbsDiffDb;
            GalbevelLockedOverallConfidence = "Overall confidence: " + reliability.ConfidenceLabel;
            GalbevelLockedReliabilityNote = "Reliability: " + reliability.ReliabilityNote;

            // Passes and every UI-bound setting are snapshotted on the UI thread, so the worker
            // below reads fixed values and no view-model properties.
            var passesCopy = _galbevelLockedAccumulatedPasses.ToArray();
            var rawPassesCopy = _galbevelLockedAccumulatedRawPasses.ToArray();
            var measureSrSnap = _measureCaptureSampleRate;
            var liveSrSnap = _audioEngine.CaptureWaveFormat?.SampleRate ?? 0;
            var preferCut = PreferCutPeaks;
            // The band count chosen in the UI is capped according to the reliability confidence
            // level.
            var bandCap = ApplyGalbevelConfidenceBandCap(
                ParseUiMaxBands(MaxBands),
                reliability.Confidence);
            var maxBoost = ParseUiMaxBoost(MaxBoostDb);
            // At low confidence the boost limit is lowered to GalbevelLowConfidenceMaxBoostDb
            // whenever the UI value is higher.
            if (reliability.Confidence == GalbevelLockedConfidenceLevel.Low)
            {
                maxBoost = Math.Min(maxBoost, GalbevelLowConfidenceMaxBoostDb);
            }
            var maxCut = ParseUiMaxCut(MaxCutDb);
            var maxQ = ParseUiMaxQ(MaxQ);
            var srEq = ResolveSampleRateForEq();
            var micCalLoaded = IsMicCalibrationLoaded;
            var lockedTargetModeSnap = SelectedGalbevelLockedTargetModeItem?.Mode ?? GalbevelLockedTargetMode.GalbevelReference;
            var lockedCustomPathSnap = GalbevelLockedCustomTargetFilePath;
            var analysisModeSnap = SelectedAnalysisModeItem?.Mode ?? MeasurementAnalysisMode.GalbevelLockedAutoEq;
            var speakerPresetSnap = SelectedGalbevelSpeakerModelItem?.Preset ?? GalbevelSpeakerModelPreset.DefaultGalbevel;

            EqSolverResult solved;
            double[] cal, hz;
            double[]? afterEqFreq;
            string? peakInsight, regionInsight;
            string? targetToastLine;
            bool customTargetUiActive;
            string? customTargetUiName;
            try
            {
                double[] measuredFreq, measuredDb, solverFreq, solverDb, rawFreqClip, rawDbClip;
                double[] averagedRawFreqForGraph, averagedRawDbForGraph;
                (solved, cal, peakInsight, regionInsight, hz, measuredFreq, measuredDb, solverFreq, solverDb,
                    rawFreqClip, rawDbClip, averagedRawFreqForGraph, averagedRawDbForGraph, afterEqFreq,
                    targetToastLine, customTargetUiActive, customTargetUiName) =
                    await Task.Run(() =>
                    {
                        // The stored passes are averaged onto a common grid; the capture rate sets
                        // the Nyquist limit and the low-rate warnings, which are only logged here.
                        var spectra = GalbevelLockedSpectrumPipeline.BuildTripleAveraged(
                            passesCopy,
                            rawPassesCopy,
                            measureSrSnap);
                        if (spectra.LowSampleRateWarning || spectra.NyquistBelow8kHzWarning)
                        {
                            DiagnosticLog.Locked(
                                $"triple pipeline: captureSR={measureSrSnap} Hz Nyquist={spectra.NyquistHz:0} lowSrWarn={spectra.LowSampleRateWarning} nyq8kWarn={spectra.NyquistBelow8kHzWarning}");
                        }
                        // The canonical arrays are cloned, so the target, solver and simulation
                        // steps below work on copies and leave the spectra object's arrays intact.
                        var freqSm = (double[])spectra.CanonicalFrequenciesHz.Clone();
                        var dbSm = (double[])spectra.CanonicalMagnitudeDb.Clone();
                        var hf = HighFrequencyReliability.Evaluate(
                            freqSm,
                            dbSm,
                            liveSrSnap,
                            measureSrSnap,
                            spectra.NyquistHz,
                            reliability.InterPassHfMeanAbsDiffDb);
                        // Every series returned for display is clipped to the valid maximum
                        // frequency from the averaging step.
                        var displayMax = spectra.ValidFrequencyMaxHz;
                        var (hzSolve, dbSolve) = GalbevelLockedSpectrumPipeline.ClipSpectrumToMaxHz(
                            spectra.CanonicalFrequenciesHz,
                            spectra.DisplayMagnitudeDb,
                            displayMax);
                        var (hzMatch, dbMatch) = GalbevelLockedSpectrumPipeline.ClipSpectrumToMaxHz(freqSm, dbSm, displayMax);
                        string? tgtLine = null;
                        double[] vDb;
                        var customUiActive = false;
                        string? customUiName = null;
                        string? customLoadWarn = null;
                        CustomTargetCurve? customCurve = null;
                        var mapped = GalbevelTargetProfileService.ProfileFromAnalysisMode(analysisModeSnap);
                        // The chosen profile and speaker preset give two scale factors, which
                        // multiply the boost and cut limits when the solver options are built.
                        var (ampCap, dipCap) = GalbevelTargetProfileService.Instance.GetSolverGainScales(mapped, speakerPresetSnap);
                        // A custom target is used only in the three Galbevel analysis modes, only
                        // with CustomCurve selected, and only with a non-empty path. If loading
                        // fails, the profile target is used instead and a toast line explains why.
                        var wantCustomBank =
                            (analysisModeSnap is MeasurementAnalysisMode.GalbevelMusicAutoEq
                                or MeasurementAnalysisMode.GalbevelVocalAutoEq
                                or MeasurementAnalysisMode.GalbevelLockedAutoEq) &&
                            lockedTargetModeSnap == GalbevelLockedTargetMode.CustomCurve &&
                            !string.IsNullOrWhiteSpace(lockedCustomPathSnap);
                        // The file is read only when a custom target is wanted, because the &&
                        // stops before TryLoadFromFile otherwise.
                        if (wantCustomBank &&
                            _customTargetCurveService.TryLoadFromFile(
                                lockedCustomPathSnap!,
                                out customCurve,
                                out customLoadWarn,
                                out _))
                        {
                            // The custom curve is resampled onto the averaged grid and then shaped
                            // by the speaker preset, the same preset adjustment the profile target
                            // receives.
                            vDb = _customTargetCurveService.InterpolateOntoMeasuredGrid(freqSm, customCurve!);
                            vDb = GalbevelTargetProfileService.Instance.ApplySpeakerModelToTarget(
                                freqSm,
                                vDb,
                                speakerPresetSnap);
                            customUiActive = true;
                            customUiName = string.IsNullOrWhiteSpace(customCurve!.Name)
                                ? Path.GetFileName(lockedCustomPathSnap!)
                                : customCurve.Name;
                        }
                        else
                        {
                            vDb = GalbevelTargetProfileService.Instance.GetTargetDbOnMeasuredGrid(
                                freqSm,
                                mapped,
                                speakerPresetSnap);
                            if (wantCustomBank)
                            {
                                var reason = !string.IsNullOrWhiteSpace(lockedCustomPathSnap)
                                    ? (customLoadWarn ?? "không đọc được file")
                                    : "chưa chọn file";
                                tgtLine = $"Custom target không dùng được ({reason}) — đã dùng target profile đã chọn.";
                                DiagnosticLog.Locked($"target fallback: {reason}");
                            }
                        }

                        // Measured and target response are given on the same grid, so the error
                        // arrays line up point for point with freqSm.
                        var errPack = _responseErrorAnalyzer.Analyze(
                            freqSm,
                            dbSm,
                            freqSm,
                            vDb);

                        // A mismatched grid throws; the catch below turns it into a failure
                        // message, and no bands are written.
                        if (errPack.ErrorDb.Length != freqSm.Length)
                        {
                            throw new InvalidOperationException("Lưới error không khớp.");
                        }

                        var solveOpts = new EqSolverOptions
                        {
                            MaxBands = bandCap,
                            MaxBoostDb = maxBoost * ampCap,
                            MaxCutDb = maxCut * dipCap,
                            MaxQ = maxQ,
                            PreferCutPeaks = preferCut,
                            SampleRate = srEq,
                            HasMicCalibration = micCalLoaded,
                        };
                        // The high-frequency policy can revise the options using Nyquist, the
                        // suspected-HF flag, whether a calibration file is loaded, the inter-pass
                        // HF difference and the confidence level.
                        solveOpts = GalbevelLockedEqHfTuning.ApplyGalbevelLockedHfPolicy(
                            solveOpts,
                            spectra.NyquistHz,
                            hf.Suspected,
                            micCalLoaded,
                            reliability.InterPassHfMeanAbsDiffDb,
                            reliability.Confidence);

                        // The solver fits the wide-smoothed error; the after-EQ curve is then
                        // simulated by applying the solved bands to the averaged response at the
                        // EQ sample rate.
                        var solved = _eqSolver.Solve(
                            freqSm,
                            errPack.WideSmoothedErrorDb,
                            solveOpts);
                        var afterEq = _eqSimulation.SimulateMeasured(
                            freqSm,
                            dbSm,
                            solved.Bands,
                            srEq);
                        var (calXSim, calYSim) = GalbevelLockedSpectrumPipeline.ClipSpectrumToMaxHz(
                            freqSm,
                            afterEq,
                            displayMax);

                        // With no measured rate, the rate is rebuilt as twice the Nyquist, clamped
                        // to 1..768000, so a 24000 Hz Nyquist gives 48000.
                        var eqCap = DiagnosticFrequencyRangeHelper.Compute(
                            measureSrSnap > 0
                                ? measureSrSnap
                                : (int)Math.Clamp(Math.Round(spectra.NyquistHz * 2.0), 1.0, 768_000.0),
                            hf.Suspected,
                            micCalLoaded,
                            interPassHfMeanAbsDiffDb: reliability.InterPassHfMeanAbsDiffDb);
                        var peakInsight = ResponseErrorInsightFormatter.FormatTopPeakInsight(errPack, eqCap);
                        var regionInsight = ResponseErrorInsightFormatter.FormatBroadRegionInsight(errPack, eqCap);

                        var (hzRaw, dbRaw) = (
                            spectra.RawAveragedFrequenciesHz,
                            spectra.RawAveragedMagnitudeDb);
                        var (hzRawClip, dbRawClip) = GalbevelLockedSpectrumPipeline.ClipSpectrumToMaxHz(
                            hzRaw,
                            dbRaw,
                            displayMax);

                        // The order must match the deconstruction: freqSm becomes hz, the display
                        // clip becomes the measured series, the canonical clip becomes the solver
                        // series, and the raw clip fills both raw slots.
                        return (
                            solved,
                            calYSim,
                            peakInsight,
                            regionInsight,
                            freqSm,
                            hzSolve,
                            dbSolve,
                            hzMatch,
                            dbMatch,
                            hzRawClip,
                            dbRawClip,
                            hzRawClip,
                            dbRawClip,
                            calXSim,
                            tgtLine,
                            customUiActive,
                            customUiName);
                    }).ConfigureAwait(true);

                // The stored graph fields are replaced only after the worker succeeds, so a
                // failure leaves the previous result's fields as they were.
                _lastMeasuredFreq = measuredFreq;
                _lastMeasuredDb = measuredDb;
                _lastMeasuredCoherenceGamma2 = null;
                _lastSolverMeasuredFreq = solverFreq;
                _lastSolverMeasuredDb = solverDb;
                _lastMeasuredRawFreq = rawFreqClip;
                _lastMeasuredRawDb = rawDbClip;
                _lastGalbevelAveragedRawFreq = averagedRawFreqForGraph;
                _lastGalbevelAveragedRawDb = averagedRawDbForGraph;
            }
            catch (Exception ex)
            {
                var label = analysisModeSnap switch
                {
                    MeasurementAnalysisMode.GalbevelMusicAutoEq => "Galbevel Music",
                    MeasurementAnalysisMode.GalbevelVocalAutoEq => "Galbevel Vocal",
                    _ => "Galbevel Locked",
                };
                GalbevelLockedPhaseSummary = $"{label}: {ShortError(ex)}";
                ShowSweepMeasureFailureOverlay(GalbevelLockedPhaseSummary);
                LastSweepValid = false;
                SyncAudioHardwareStatus();
                ResumeMonitorAfterMeasureIfNeeded();
                CompleteMeasureRun("galbevel triple solve failed");
                return;
            }

            if (!string.IsNullOrWhiteSpace(targetToastLine))
            {
                PushToast(targetToastLine);
            }

            // Success state: the single-sweep result and the phase cache are cleared, and the
            // readiness flag is reset, so the next run has to set it again.
            _lastSweepMeasurementResult = null;
            ClearSweepPhaseDisplayCache();
            LastSweepValid = true;
            _lastMeasureReadinessRefMicOk = false;
            HideSweepMeasureFailureOverlay();
            LastSweepErrorSummary = string.Empty;
            LastSweepSampleCount = frames;
            // The custom-target label is used only outside the Music and Vocal modes and only when
            // a custom curve was loaded with a usable name.
            var analysisModeLabel = analysisModeSnap switch
            {
                MeasurementAnalysisMode.GalbevelMusicAutoEq =>
                    $"Galbevel Music · trung bình 3 sweep · target Galbevel Music · speaker {speakerPresetSnap}.",
                MeasurementAnalysisMode.GalbevelVocalAutoEq =>
                    $"Galbevel Vocal · trung bình 3 sweep · target Galbevel Vocal · speaker {speakerPresetSnap}.",
                _ when customTargetUiActive && !string.IsNullOrWhiteSpace(customTargetUiName) =>
                    $"Galbevel Locked · trung bình 3 sweep · target: custom ({customTargetUiName}).",
                _ =>
                    $"Galbevel Locked · trung bình 3 sweep · Galbevel Reference (preset nội bộ v{GalbevelLockedReferenceProvider.Instance.PresetVersion})."
            };
            SweepLastSummary = analysisModeLabel;
            // PEQ rows are rebuilt from scratch and numbered from 1, each tagged with the
            // correction note for the mode.
            PeqBands.Clear();
            string bandNote = analysisModeSnap switch
            {
                MeasurementAnalysisMode.GalbevelMusicAutoEq => "Galbevel Music correction",
                MeasurementAnalysisMode.GalbevelVocalAutoEq => "Galbevel Vocal correction",
                _ => "Galbevel Locked correction",
            };
            for (var i = 0; i < solved.Bands.Count; i++)
            {
                PeqBands.Add(solved.Bands[i].ToBandRow(i + 1, bandNote));
            }

            // The graph is updated only when a plot exists and the measured arrays are non-empty
            // and of equal length; the after-EQ curve is drawn on afterEqFreq, or on hz if that is
            // null.
            if (AnalysisPlot is not null && _lastMeasuredFreq is { Length: > 0 } fm4 && _lastMeasuredDb is { Length: > 0 } dm2 &&
                fm4.Length == dm2.Length)
            {
                ApplyGalbevelLockedPostSolveGraph(afterEqFreq ?? hz, cal, fm4, dm2);
                // Half the capture rate estimates the Nyquist: 32000 Hz gives 16000, below 20000,
                // so the chart is flagged as low-rate, while 44100 gives 22050 and is not.
                var captureSrEst = _measureCaptureSampleRate > 0 ? _measureCaptureSampleRate * 0.5 : 0.0;
                var lowSrChart = captureSrEst > 0 && captureSrEst < 20_000.0;
                var hfCheck = EvaluateHighFrequencyReliability();
                GalbevelLockedHfReliabilityBanner = GalbevelLockedMeasurementOrchestrator.FormatHfReliabilityBanner(
                    captureSrEst,
                    lowSrChart,
                    hfCheck.Suspected);
                ApplyHfReliabilityChartVisuals(hfCheck);
            }

            if (peakInsight is not null)
            {
                InsightPeakError = peakInsight;
            }

            if (regionInsight is not null)
            {
                InsightPriorityRegion = regionInsight;
            }

            InsightDiagnosticRangeNote = ComputeInsightDiagnosticRange().SummaryNote;
            RefreshMeasurementDiagnosticsSnapshot(
                "Galbevel 3-pass · Measured = TB 3 pass trên lưới log (sau .cal), làm mượt hiển thị ~1/12 oct; solver cùng lưới TB (không làm mượt); clip theo Nyquist.");

            // Marking the step Completed makes the next Measure press clear the three passes and
            // start a new triple.
            GalbevelLockedMeasureStep = GalbevelLockedMeasureStep.Completed;
            GalbevelLockedTripleCompleted = true;
            GalbevelLockedPhaseSummary = analysisModeSnap switch
            {
                MeasurementAnalysisMode.GalbevelMusicAutoEq =>
                    "Đã hoàn tất 3/3 lần đo — EQ theo Galbevel Music profile.",
                MeasurementAnalysisMode.GalbevelVocalAutoEq =>
                    "Đã hoàn tất 3/3 lần đo — EQ theo Galbevel Vocal profile.",
                _ =>
                    "Đã hoàn tất 3/3 lần đo — đã tổng hợp và tạo EQ correction (Galbevel Locked)."
            };
            CurrentWizardStep = MeasurementWizardStep.Result;
            StatusMessage = GalbevelLockedPhaseSummary;
            PushToast("Galbevel Locked — 3/3 sweep OK · đã tạo correction PEQ.");
            RefreshGalbevelLockedSummaryText();
            RefreshMeasurementHealth();
            RefreshResultSummaryDashboard();
            SyncAudioHardwareStatus();
            ResumeMonitorAfterMeasureIfNeeded();
            CompleteMeasureRun("galbevel triple complete");
        }
        finally
        {
        }
    }

}
