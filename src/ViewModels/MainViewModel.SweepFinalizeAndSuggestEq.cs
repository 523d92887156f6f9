/*
 * Finishes a sweep measurement once playback ends, publishes its result to the UI, and runs the
 * classic Suggest EQ flow. OnMeasureProgressTick advances the progress bar until it completes,
 * then stops the timer, live RTA and audio, and calls BeginTryFinalizeSweepMeasurement with a
 * callback that resets the wizard and chart. BeginTryFinalizeSweepMeasurement rejects captures
 * that are too short, have a sample-rate mismatch or have a bad reference/mic routing. Otherwise
 * it copies the current settings into locals and starts FinalizeLiveMeasurementAsync on the thread
 * pool under a cancellation token linked to a soft timeout. The two ApplySweepMeasurementSuccessUi
 * methods publish a finished result, and SuggestEqAsync gates on a valid sweep, picks a spectrum
 * through TryGetMeasuredSpectrum, and computes PEQ bands off the UI thread.
 */
using System.ComponentModel;
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Channels;
using System.Runtime.InteropServices;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Legends;
using OxyPlot.Series;
using System.Windows.Threading;
using MineLix.Services;
using MineLix.Models;
using MineLix.Services.Analysis;
using MineLix.Services.Audio;
using MineLix.Services.Diagnostics;
using MineLix.Services.Delay;
using MineLix.Services.Measurement;
using MineLix.Services.Ui;
using MineLix.ViewModels;

namespace MineLix.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
{
    /// <summary>Đánh dấu hoàn tất phát sweep và bắt đầu phân tích năng nề trên nền.</summary>
    private void BeginTryFinalizeSweepMeasurement(Action? onComplete)
    {
        // Only the Sweep signal type goes through analysis; any other type ends the run and calls
        // onComplete straight away, without the sweep-end mark or any capture checks.
        if (!string.Equals(SelectedSignalType, "Sweep", StringComparison.OrdinalIgnoreCase))
        {
            CompleteMeasureRun("finalize complete");
            onComplete?.Invoke();
            return;
        }

        // The sweep end is marked before validation, so rejected and analysed sweeps both record
        // the end of playback.
        MarkMeasureDisplaySweepEnd();

        // With no wall clock the logged time is 0 rather than failing.
        long wallMs = _measureWallClock?.ElapsedMilliseconds ?? 0;
        MineLix.Services.Diagnostics.DiagnosticLog.Measure(
            $"finalize begin wallMs≈{wallMs} queueSamples≈{_audioEngine.CaptureSampleQueue.AvailableSamples}");
        DiagnosticLog.SweepTiming($"StandardSweep finalize begin wallMs≈{wallMs} (từ StartPlayback)");
        DiagnosticLog.MeasureGate(
            $"ref_mic_ready_ok={_lastMeasureReadinessRefMicOk} capture_started=true analysis_attempt=queued");
        // The session token ties this analysis to the measurement that started it; Stop and a new
        // measurement cancel it.
        var analysisUserToken = BeginSweepAnalysisSession(out _);
        StatusMessage = "Đang phân tích sweep — xem Analysis stage bên I/O Setup.";

        // The buffer count is read under _sweepCaptureLock, the same lock that guards the buffer
        // elsewhere, so the size check sees a consistent count.
        int count;
        lock (_sweepCaptureLock)
            count = _sweepCaptureBuffer.Count;
        // The minimum is 256 floats per capture channel, counted over the whole buffer; with 2
        // capture channels the threshold is 512 floats.
        if (count < _measureCaptureChannels * 256)
        {
            // Each early rejection follows the same order: mark invalid, record the buffer size,
            // close the session as a user-visible failure, end the run, then call onComplete.
            MarkSweepInvalid(
                "Chưa đủ dữ liệu thu — đo đủ lâu hoặc kiểm tra mic.",
                $"buffer_floats={count} min_floats={_measureCaptureChannels * 256}");
            NoteSweepCaptureBufferSize(count);
            CompleteSweepAnalysisSession(false, false, plotSuccess: false, failureReason: LastSweepErrorSummary);
            CompleteMeasureRun("sweep capture rejected");
            onComplete?.Invoke();
            // The monitor is resumed only when a caller supplied onComplete; a null callback
            // leaves monitoring as it is.
            if (onComplete != null)
                ResumeMonitorAfterMeasureIfNeeded();
            return;
        }

        // Rates may differ by at most 1 Hz: 48000 against 48001 passes, but 48000 against 44100 is
        // rejected.
        if (Math.Abs(_measurePlaybackSampleRate - _measureCaptureSampleRate) > 1)
        {
            MarkSweepInvalid(
                $"Sample-rate mismatch: playback {_measurePlaybackSampleRate} capture {_measureCaptureSampleRate}. Please set both to 48 kHz.",
                $"playbackSR={_measurePlaybackSampleRate} captureSR={_measureCaptureSampleRate}");
            NoteSweepCaptureBufferSize(count);
            CompleteSweepAnalysisSession(false, false, plotSuccess: false, failureReason: LastSweepErrorSummary);
            CompleteMeasureRun("sweep capture rejected");
            onComplete?.Invoke();
            if (onComplete != null)
                ResumeMonitorAfterMeasureIfNeeded();
            return;
        }

        MapSweepReferenceSelection(out var refKind, out int refCh);
        int micCh = ResolveActiveMicCaptureChannelIndex();
        // An external reference needs one capture channel for the reference and another for the
        // mic, so mono capture cannot serve that mode.
        if (refKind == SweepReferenceSourceKind.ExternalInputChannel && _measureCaptureChannels < 2)
        {
            MarkSweepInvalid(
                "Cần soundcard thu ít nhất 2 kênh khi dùng tham chiếu ngoài (loopback + mic).",
                $"captureChannels={_measureCaptureChannels} need>=2");
            NoteSweepCaptureBufferSize(count);
            CompleteSweepAnalysisSession(false, false, plotSuccess: false, failureReason: LastSweepErrorSummary);
            CompleteMeasureRun("sweep capture rejected");
            onComplete?.Invoke();
            if (onComplete != null)
                ResumeMonitorAfterMeasureIfNeeded();
            return;
        }

        // Reference and mic on the same input would correlate a channel with itself, so equal
        // indices are rejected.
        if (refKind == SweepReferenceSourceKind.ExternalInputChannel && refCh == micCh)
        {
            MarkSweepInvalid(
                "Ref và mic không được trùng kênh — chọn Input 1 và Input 2 khác nhau.",
                $"refCh={refCh} micCh={micCh}");
            NoteSweepCaptureBufferSize(count);
            CompleteSweepAnalysisSession(false, false, plotSuccess: false, failureReason: LastSweepErrorSummary);
            CompleteMeasureRun("sweep capture rejected");
            onComplete?.Invoke();
            if (onComplete != null)
                ResumeMonitorAfterMeasureIfNeeded();
            return;
        }

        // The buffer size is also recorded on the accepted path, so diagnostics show it whether or
        // not the sweep was rejected.
        NoteSweepCaptureBufferSize(count);
        // From here, field values are read into locals that are handed to the background analysis,
        // so reassigning those fields afterward does not change the inputs of this run.
        int capCh = _measureCaptureChannels;
        int playCh = _measurePlaybackChannels;
        int playSr = _measurePlaybackSampleRate;
        int capSr = _measureCaptureSampleRate;
        var sweepQuality = _lastMeasureSweepQuality;
        var playbackSettings = SweepQualityProfile.Get(sweepQuality);
        // The sweep duration follows from the quality profile and the capture rate, not the
        // playback rate; the two match within 1 Hz at this point.
        double sweepDur = SweepPlaybackReferenceGenerator.DurationSeconds(playbackSettings, capSr);
        int requestedSr = (int)ParseSampleRateHz(SelectedSampleRate);
        var gen = _signalGenerator;
        var micProfileSnap = _micCalibrationProfile;
        var deconvT0 = Environment.TickCount64;
        MeasureDisplayTimingTracker measureDisplayTiming = _measureDisplayTiming;
        SweepTestMeasurementMode selectedProfileSnap = _armedMeasureSelectedProfile;
        double? dspPathDelayHintSnap = null;
        // A delay hint is passed only when the DSP path check passed (normal or lab) and reported
        // a finite IR peak delay; otherwise the analysis gets null.
        if (_readinessState.DspPath.Status is ValidationStatusKind.Pass or ValidationStatusKind.LabPass
            && _readinessState.DspPath.IrPeakDelayMs is { } irDel
            && double.IsFinite(irDel))
        {
            dspPathDelayHintSnap = irDel;
        }

        // The acoustic preference is only considered for the SmartAuto profile; every other
        // profile passes false.
        bool preferAcousticSnap = selectedProfileSnap == SweepTestMeasurementMode.SmartAuto && IsAcousticSmartAutoPreferred();
        var smartMeasureContextSnap = BuildSmartMeasureResolveContext(selectedProfileSnap);
        var delayLockSnap = BuildDelayLockContext();
        bool refMeterInternalSnap = RefMeterIsInternal;
        // An invalid or missing phase region is passed as null.
        PhaseRegionBounds? phaseRegionSnap =
            _phaseRegionBounds is { IsValid: true } ? _phaseRegionBounds : null;
        // The flow tracker enters the finalizing state before the analysis starts, and the UI
        // state is synced at once.
        _measurementFlowTracker.Finalizing = true;
        SyncMeasurementFlowState();

        // The linked token fires on user cancellation or when SweepAnalysisSoftTimeoutMs elapses.
        // The analysis reads it to tell a timed-out analysis from a finished one.
        var analysisTimeoutCts = new CancellationTokenSource(SweepAnalysisSoftTimeoutMs);
        var analysisCancellation = CancellationTokenSource.CreateLinkedTokenSource(
            analysisUserToken,
            analysisTimeoutCts.Token);
        var analysisToken = analysisCancellation.Token;
        // The analysis runs on the thread pool in FinalizeLiveMeasurementAsync. The two token
        // sources live until it has finished, so the timeout and a user cancel still reach it.
        _ = FinalizeLiveMeasurementAsync(
                selectedProfileSnap,
                analysisToken,
                analysisTimeoutCts,
                analysisUserToken,
                capCh,
                capSr,
                requestedSr,
                playSr,
                playbackSettings,
                sweepDur,
                sweepQuality,
                gen,
                refKind,
                refCh,
                micCh,
                playCh,
                preferAcousticSnap,
                smartMeasureContextSnap,
                onComplete,
                micProfileSnap,
                deconvT0,
                measureDisplayTiming,
                dspPathDelayHintSnap,
                delayLockSnap,
                refMeterInternalSnap,
                phaseRegionSnap)
            .ContinueWith(_ =>
            {
                // ContinueWith without options runs after the task completes, faults or is
                // cancelled, so both token sources are disposed on every outcome.
                analysisCancellation.Dispose();
                analysisTimeoutCts.Dispose();
            }, TaskScheduler.Default);
    }

    /// <summary>
    /// Publishes a sweep result without redrawing the measured plot: it stores the point counts,
    /// sets the trust label, toast and status, and restores the chart view on the UI thread.
    /// </summary>
    private void ApplySweepMeasurementSuccessUiLight(
        SweepMeasurementResult result,
        int rawPointCount,
        int displayPointCount,
        bool plotOk,
        bool analysisTimedOut = false)
    {
        _lastSweepPlotRawPointCount = rawPointCount;
        _lastSweepPlotDisplayPointCount = displayPointCount;

        ApplyExternalTfChartTrustLabel(result);
        // Low correlation is only judged on the non-external-TF path; with the external
        // transfer-function path it is never flagged here.
        bool unreliableCorrelation = !_lastSweepUsedExternalTfPath
                                     && AlignmentCorrelationSemantics.IsDelayStrengthBelow(
                                         result.AlignmentCorrelation,
                                         SweepUnreliableCorrelationThreshold);

        DiagnosticLog.Ui(
            $"apply sweep success (fast): raw_bins={rawPointCount} display_bins={displayPointCount} delayMs={result.TotalMeasuredDelayMs:0.##} samples={result.UsedSampleCount} plotOk={plotOk}");
        if (plotOk)
            PushToast(
                $"Sweep hợp lệ · tổng trễ đo ref→mic ~{result.TotalMeasuredDelayMs:0.##} ms · {result.UsedSampleCount} mẫu · chart cập nhật.");
        else
            PushToast("Sweep capture OK · plot chưa vẽ — xem Analysis stage / Last sweep plot failure.");

        _measurementFlowTracker.LastOutcome = MeasurementOutcomeKind.Success;
        LogRepeatSweepEnd(result, plotOk);
        TryRunRefPathDiagnostic(result);

        // Status priority is timeout first, then low correlation, then plot failure; only a clean
        // run gets the "deep analysis running" message.
        if (analysisTimedOut)
            StatusMessage = plotOk
                ? "Analysis timed out — chart đã cập nhật phần có sẵn."
                : "Analysis timed out — capture OK nhưng plot chưa vẽ.";
        else if (unreliableCorrelation)
            StatusMessage = plotOk
                ? "Sweep xong · correlation thấp — delay/phase đang cập nhật nền."
                : "Sweep capture OK · correlation thấp · plot chưa vẽ.";
        else if (!plotOk)
            StatusMessage = "Sweep capture OK · plot failed — xem Last sweep plot failure.";
        else
            StatusMessage = "Measurement displayed — deep analysis running…";

        // Chart work runs directly when already on the UI thread and is otherwise queued at Render
        // priority; with no Application.Current nothing is scheduled.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher?.CheckAccess() == true)
        {
            NotifyModeSeparationUiChanged();
            RestoreSweepResultChartView();
        }
        else
        {
            dispatcher?.BeginInvoke(() =>
            {
                NotifyModeSeparationUiChanged();
                RestoreSweepResultChartView();
            }, DispatcherPriority.Render);
        }
    }

    /// <summary>
    /// Full success path: stores capture state, redraws the plot with optional coherence, refreshes
    /// the delay overlay, diagnostics, health and dashboard, and returns whether the plot update
    /// succeeded.
    /// </summary>
    private bool ApplySweepMeasurementSuccessUi(
        SweepMeasurementResult result,
        double[] rawFreq,
        double[] rawSweepDbUncalibrated,
        double[] calibratedDb,
        double[] displayFreq,
        double[] displayDbSmoothed,
        int rawPointCount,
        int displayPointCount,
        bool analysisTimedOut = false)
    {
        ApplySweepCaptureStateBeforePlot(result, rawFreq, rawSweepDbUncalibrated, calibratedDb, displayFreq, displayDbSmoothed);
        _lastSweepPlotRawPointCount = rawPointCount;
        _lastSweepPlotDisplayPointCount = displayPointCount;
        // Resample gamma² từ lưới FFT thô sang lưới hiển thị theo log-frequency.
        double[] gammaForChart = null;
        // Coherence is drawn only when gamma² has one value per raw bin and the display grid is
        // not empty; otherwise null goes to the plot.
        if (result.MagnitudeCoherenceGamma2.Length == rawFreq.Length && displayFreq.Length > 0)
            gammaForChart = SpectrumPlotDisplayPipeline.ResampleLinearLogMagnitude(
                rawFreq, result.MagnitudeCoherenceGamma2, displayFreq);
        bool plotOk = TryUpdateSweepPlotAfterMeasurement(displayFreq, displayDbSmoothed, gammaForChart,
            rawPointCount, displayPointCount);
        ApplyExternalTfChartTrustLabel(result);
        // A failure in the delay overlay is logged and ignored, so it cannot stop the rest of the
        // success handling.
        try { RefreshAnalyzerSweepDelayOverlay(); }
        catch (Exception exDelayOverlay)
        {
            DiagnosticLog.Ui("sweep RefreshAnalyzerSweepDelayOverlay skipped: " + ShortError(exDelayOverlay));
        }
        bool unreliableCorrelation = !_lastSweepUsedExternalTfPath
                                     && AlignmentCorrelationSemantics.IsDelayStrengthBelow(
                                         result.AlignmentCorrelation,
                                         SweepUnreliableCorrelationThreshold);

        RefreshMeasurementDiagnosticsSnapshot("Sweep thường · Measured = FFT sau .cal (hiển thị làm mượt nhẹ)");

        DiagnosticLog.Ui(
            $"apply sweep success: raw_bins={rawPointCount} display_bins={displayPointCount} delayMs={result.TotalMeasuredDelayMs:0.##} samples={result.UsedSampleCount} plotOk={plotOk}");
        if (plotOk)
        {
            PushToast(
                $"Sweep hợp lệ · tổng trễ đo ref→mic ~{result.TotalMeasuredDelayMs:0.##} ms · {result.UsedSampleCount} mẫu · đã cập nhật Measured.");
        }
        else
        {
            PushToast("Sweep capture OK · plot chưa vẽ — xem Analysis stage / Last sweep plot failure.");
        }

        RefreshMeasurementHealth();
        RefreshResultSummaryDashboard();
        _measurementFlowTracker.LastOutcome = MeasurementOutcomeKind.Success;
        // Unlike the light variant, a clean result with a drawn plot leaves StatusMessage
        // unchanged here.
        if (analysisTimedOut)
            StatusMessage = plotOk
                ? "Analysis timed out — xem log stage. Chart đã cập nhật phần có sẵn."
                : "Analysis timed out — capture OK nhưng plot chưa vẽ; xem log stage.";
        else if (unreliableCorrelation)
            StatusMessage = plotOk
                ? "Sweep xong · correlation thấp — delay/phase chưa tin cậy. Chart đã cập nhật; kiểm tra routing/gain hoặc Internal sweep."
                : "Sweep capture OK · correlation thấp · plot chưa vẽ — xem failure reason.";
        else if (!plotOk)
            StatusMessage = "Sweep capture OK · plot failed — xem Last sweep plot failure / Analysis timing log.";

        return plotOk;
    }

    private void StopMeasureProgressUiTimer() => StopMeasureProgressHost();

    /// <summary>
    /// Progress is elapsed time divided by the target duration, scaled by AutoEqPreflightRampMs and
    /// capped at that constant. Reaching half the target duration gives half the constant. With no
    /// wall clock, or a target of 0.05 s or less, each tick adds 2.4 instead.
    /// </summary>
    private void OnMeasureProgressTick(object? sender, EventArgs e)
    {
        if (_measureWallClock != null && _measureTargetDurationSeconds > 0.05)
        {
            double fromElapsed = AutoEqPreflightRampMs * _measureWallClock.Elapsed.TotalSeconds / _measureTargetDurationSeconds;
            MeasurementProgress = Math.Min(AutoEqPreflightRampMs, fromElapsed);
        }
        else
        {
            MeasurementProgress = Math.Min(AutoEqPreflightRampMs, MeasurementProgress + 2.4);
        }
        // In Galbevel triple-sweep mode the tick only updates progress and never triggers
        // finalization.
        if (IsGalbevelTripleSweepMode)
            return;
        if (string.Equals(SelectedSignalType, "Sweep", StringComparison.OrdinalIgnoreCase) && IsMeasuring)
        {
            DisplayPipelineStatus = $"Sweeping… {MeasurementProgress:0}%";
            StatusMessage = DisplayPipelineStatus;
        }

        // Finalization starts once progress reaches 99.99. The timer is stopped first so that a
        // later tick cannot start a second finalization.
        if (MeasurementProgress < 99.99)
            return;

        StopMeasureProgressUiTimer();
        StopLiveRta();

        TryStopAudioForMeasure();
        // This callback runs when finalization ends, either at once on an early rejection or from
        // the analysis path. It resets the measuring state, device status and chart overlays.
        BeginTryFinalizeSweepMeasurement(() =>
        {
            IsMeasuring = false;
            CurrentWizardStep = 3;
            AudioDeviceStatus = SelectedMic != null && SelectedOutput != null
                ? "I/O · " + TrimDevName(SelectedMic.DisplayName) + " · " + TrimDevName(SelectedOutput.DisplayName)
                : "I/O · sẵn sàng";
            StatusMessage = LastSweepValid ? "Đo xong — xem Analysis View." : string.IsNullOrWhiteSpace(LastSweepErrorSummary) ? "Đo không hợp lệ — kiểm tra REF/MIC và thử lại." : LastSweepErrorSummary;
            PushToast(LastMeasurementQualityDisplayHelper.FormatSweepMeasureOutcomeToast(
                LastSweepValid,
                _lastMeasurementQualitySnapshot,
                LastSweepErrorSummary));
            bool isSweepFlow = string.Equals(SelectedSignalType, "Sweep", StringComparison.OrdinalIgnoreCase);
            // A non-sweep run redraws its last measured spectrum with the stored series source. A
            // sweep run redraws only when the sweep was invalid, tagged as SweepMeasured, because
            // a valid sweep was already drawn by the success path.
            if (!isSweepFlow && AnalysisPlot != null &&
                _lastMeasuredFreq is { Length: > 0 } mf &&
                _lastMeasuredDb is { Length: > 0 } md && mf.Length == md.Length)
            {
                TryUpdateMeasuredSpectrumOnChart(mf, md, adjustDbAxisToFit: true, _measuredSeriesSource);
            }

            if (isSweepFlow && AnalysisPlot != null &&
                _lastMeasuredFreq is { Length: > 0 } sf &&
                _lastMeasuredDb is { Length: > 0 } sd && sf.Length == sd.Length &&
                !LastSweepValid)
            {
                TryUpdateMeasuredSpectrumOnChart(sf, sd, adjustDbAxisToFit: true, MeasuredSeriesSourceKind.SweepMeasured);
            }
            if (IsVocalMicAutoEqMode)
                ApplyVocalTargetToPlot();
            if (IsGalbevelTripleSweepMode && AnalysisPlot != null)
                RefreshGalbevelLockedTargetOverlay();
            if (AnalysisPlot != null)
                ManualEq.RefreshAllOverlays();
            SyncAudioHardwareStatus();
            // For sweeps the outcome is set by the success or rejection paths, so only non-sweep
            // flows mark success here.
            if (!isSweepFlow)
                _measurementFlowTracker.LastOutcome = MeasurementOutcomeKind.Success;
            SyncMeasurementFlowState();
        });
    }

    [RelayCommand(CanExecute = nameof(CanSuggestEq))]
    private async Task SuggestEqAsync()
    {
        // The gates run in order: beta guard, triple-sweep mode, untrusted acoustic measurement,
        // valid sweep, target selection, measured spectrum, then the low-quality confirmation. The
        // first failure returns without touching PeqBands.
        if (!GuardBetaAutoEq(nameof(SuggestEqAsync)))
            return;

        if (IsGalbevelTripleSweepMode)
        {
            StatusMessage = "Galbevel 3-pass: correction đã tự tính sau 3 sweep — không dùng Suggest EQ thủ công ở chế độ này.";
            return;
        }

        // Acoustic-focused gate: Classic Suggest EQ phải dừng nếu response chưa tin cậy.
        if (IsEqBlockedByUntrustedAcousticMeasurement(out string untrustedReason))
        {
            // The logged reason comes from the trust-gate helper and falls back to
            // "acoustic_untrusted" when it returns null; the user sees untrustedReason.
            LogClassicSuggestEqBlocked(MeasurementTrustGateHelper.GetClassicSuggestEqBlockReason(
                IsSuggestEqBusy,
                IsInputLevelAcceptableForSuggestEq,
                LastSweepValid,
                _lastAcousticMeasurementUntrusted,
                _lastAcousticUntrustedReason) ?? "acoustic_untrusted");
            StatusMessage = untrustedReason;
            PushToast(untrustedReason);
            return;
        }

        if (!LastSweepValid)
        {
            LogClassicSuggestEqBlocked("no_valid_sweep");
            StatusMessage = IsPinkNoiseSignalType(SelectedSignalType)
                ? "Classic Suggest EQ requires a valid Sweep measurement — Pink Noise is for Room EQ only."
                : "Chưa có sweep hợp lệ — chạy Measure với Sweep trước khi Suggest EQ.";
            PushToast(StatusMessage);
            return;
        }

        bool vocalEq = IsVocalMicAutoEqMode;
        if (vocalEq)
        {
            if (!LastSweepValid)
            {
                StatusMessage = "Vocal Mic Auto EQ: chạy Measure với Sweep — cần sweep hợp lệ thu bằng mic.";
                CurrentWizardStep = 2;
                return;
            }

            // Vocal mode needs a vocal target profile, while the other mode needs a target preset
            // instead.
            if (SelectedVocalTargetProfileItem == null)
            {
                StatusMessage = "Chọn đường chuẩn vocal (preset hoặc Custom).";
                return;
            }
        }
        else if (SelectedTargetPreset == null)
        {
            StatusMessage = "Chọn Target Curve trước khi Suggest EQ.";
            return;
        }

        // No usable spectrum sends the wizard back to step 2, with a message that depends on
        // whether only an untrusted preview exists.
        if (!TryGetMeasuredSpectrum(out var freqHz, out var measuredDb))
        {
            StatusMessage = HasDiagnosticPreviewOnly
                ? "Chỉ có diagnostic preview (untrusted) — không dùng Suggest EQ. Sửa loopback/routing rồi đo lại."
                : vocalEq
                    ? "Chưa có đo sweep đủ điểm — hoàn tất Measure (Sweep) rồi Suggest EQ."
                    : "Chưa có dữ liệu đo đủ để Suggest EQ — chạy Measure và đợi RTA (ít nhất vài giây có đường Measured).";
            CurrentWizardStep = 2;
            return;
        }

        if (!TryConfirmLowQualitySuggestEq())
        {
            StatusMessage = "Suggest EQ đã hủy — cải thiện mic/correlation/routing rồi thử lại.";
            return;
        }

        // A missing mic calibration only raises a warning toast; it also tightens the solver's HF
        // trust settings below.
        if (!IsMicCalibrationLoaded)
            PushToast("HF accuracy may be incorrect without mic calibration (.cal).");

        // The arrays are cloned, so the thread-pool work reads its own copies even if the stored
        // spectra are replaced meanwhile.
        var freqCopy = (double[])freqHz.Clone();
        var measCopy = (double[])measuredDb.Clone();
        var presetSnap = SelectedTargetPreset?.Preset ?? TargetCurvePreset.Flat;
        var vProfSnap = SelectedVocalTargetProfileItem?.Profile ?? VocalTargetProfile.Flat;

        // Custom vocal anchors are copied into a list on the UI thread, only for the CustomPoints
        // profile; every other case passes null.
        IReadOnlyList<(double FrequencyHz, double GainDb)>? vAnchors =
            vocalEq && vProfSnap == VocalTargetProfile.CustomPoints
                ? VocalCustomTargetPoints.Select(r => (r.FrequencyHz, r.GainDb)).ToList()
                : null;
        bool preferCut = PreferCutPeaks;
        double sr = ResolveSampleRateForEq();
        int bandCap = ParseUiMaxBands(MaxBands);
        double maxBoost = ParseUiMaxBoost(MaxBoostDb);
        double maxCut = ParseUiMaxCut(MaxCutDb);
        double maxQ = ParseUiMaxQ(MaxQ);
        // The HF reliability check is evaluated once, and its Suspected flag both limits solver
        // boost and feeds the diagnostic range below.
        var hfCheck = EvaluateHighFrequencyReliability();

        // The busy flag is cleared in finally, so a failed target build, solver or simulation
        // cannot leave Suggest EQ stuck busy.
        IsSuggestEqBusy = true;
        StatusMessage = "Đang chạy Suggest EQ (target nội suy → error → solver → mô phỏng)…";
        try
        {
            var vocalEqRun = vocalEq;
            var vProfRun = vProfSnap;
            var vAnchorsRun = vAnchors;
            var presetRun = presetSnap;

            // Target, error, solver, simulation and insight text run on the thread pool;
            // ConfigureAwait(true) resumes on the UI context so PeqBands and the plot are updated
            // there.
            var (eqResult, simulatedDb, insightPeak, insightReg) = await Task.Run(() =>
            {
                TargetSpectrumResult target;
                try
                {
                    // A vocal target is built on the measured frequency grid; a preset target is
                    // built as 180 log-spaced points from 20 Hz to 20 kHz and mapped onto the
                    // measured grid by the error analyzer.
                    target = vocalEqRun
                        ? VocalTargetCurveBuilder.BuildOnMeasuredGrid(freqCopy, vProfRun, vAnchorsRun, _targetCurveService)
                        : _targetCurveService.BuildLogSpaced(presetRun, 20.0, 20000.0, 180);
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException("Không tạo được target curve: " + ex.Message, ex);
                }

                // The solver indexes the error by measured frequency, so an error array of any
                // other length aborts the run.
                var error = _responseErrorAnalyzer.Analyze(freqCopy, measCopy, target.FrequenciesHz, target.MagnitudeDb);
                if (error.ErrorDb.Length != freqCopy.Length)
                    throw new InvalidOperationException("Lưới error không khớp đường đo.");

                // The solver works on the wide-smoothed error. When HF reliability is suspected it
                // gets no HF boost bands and lower HF trust values; otherwise it may add one HF
                // boost band.
                var eq = _eqSolver.Solve(
                    freqCopy,
                    error.WideSmoothedErrorDb,
                    new EqSolverOptions
                    {
                        MaxBands = bandCap,
                        MaxBoostDb = maxBoost,
                        MaxCutDb = maxCut,
                        MaxQ = maxQ,
                        PreferCutPeaks = preferCut,
                        SampleRate = sr,
                        HasMicCalibration = IsMicCalibrationLoaded,
                        MaxHfBoostBands = hfCheck.Suspected ? 0 : 1,
                        HfTrustWithoutMicCal = hfCheck.Suspected ? 0.22 : 0.35,
                        HfTrustWithMicCal = hfCheck.Suspected ? AdvisorCorrLowThreshold : 0.80
                    });

                var sim = _eqSimulation.SimulateMeasured(freqCopy, measCopy, eq.Bands, sr);
                // The capture rate is used when known; otherwise the EQ sample rate stands in.
                var dFrRunForInsight = DiagnosticFrequencyRangeHelper.Compute(
                    captureSampleRateHz: _measureCaptureSampleRate > 0 ? _measureCaptureSampleRate : sr,
                    hfReliabilitySuspected: hfCheck.Suspected,
                    hasMicCalibration: IsMicCalibrationLoaded,
                    interPassHfMeanAbsDiffDb: _lastGalbevelInterPassHfMeanAbsDiffDb);
                string peakLine = ResponseErrorInsightFormatter.FormatTopPeakInsight(
                    error,
                    dFrRunForInsight);
                string regLine = ResponseErrorInsightFormatter.FormatBroadRegionInsight(
                    error,
                    dFrRunForInsight);
                return (eq, sim, peakLine, regLine);
            }).ConfigureAwait(true);

            // Existing bands are replaced completely, and the new rows are numbered from 1.
            PeqBands.Clear();
            for (int i = 0; i < eqResult.Bands.Count; i++)
                PeqBands.Add(eqResult.Bands[i].ToBandRow(i + 1));

            if (AnalysisPlot != null)
                AnalysisPlotFactory.UpdateSimulatedSpectrum(AnalysisPlot, freqCopy, simulatedDb);
            // A null insight line keeps the previous insight text rather than clearing it.
            if (insightPeak is not null)
                InsightPeakError = insightPeak;
            if (insightReg is not null)
                InsightPriorityRegion = insightReg;

            InsightDiagnosticRangeNote = ComputeInsightDiagnosticRange().SummaryNote;

            string targetName = vocalEq
                ? SelectedVocalTargetProfileItem!.DisplayName
                : SelectedTargetPreset!.DisplayName;
            StatusMessage = eqResult.Bands.Count > 0
                ? $"Suggest EQ — {eqResult.Bands.Count} băng PEQ (đo thật vs {targetName})."
                : "Suggest EQ — không còn peak đủ lớn trên đường error (thử giảm Min peak trong solver hoặc đo lại).";
            // The HF warning is appended to whichever result message was chosen.
            if (hfCheck.Suspected)
                StatusMessage += " HF reliability thấp: đã hạn chế/khóa boost dải trép để tránh bù sai.";
            CurrentWizardStep = 4;
            PushToast(eqResult.Bands.Count > 0
                ? "Đã áp dụng gợi ý PEQ — xem Simulated trên chart."
                : "Solver không thêm băng — kiểm tra đường đo / target.");
        }
        catch (Exception ex)
        {
            StatusMessage = "Suggest EQ: " + ShortError(ex);
            PushToast(StatusMessage);
        }
        finally
        {
            IsSuggestEqBusy = false;
        }
    }

    private bool CanSuggestEq() => false;

    /// <summary>
    /// The capture device's live format wins; without a positive rate the selected sample rate text
    /// is parsed instead.
    /// </summary>
    private double ResolveSampleRateForEq()
    {
        var fmt = _audioEngine.CaptureWaveFormat;
        if (fmt?.SampleRate > 0)
            return fmt.SampleRate;
        return ParseSampleRateHz(SelectedSampleRate);
    }

    /// <summary>
    /// Sources are tried in order: the solver spectrum (cloned), then the last measured spectrum,
    /// then the chart's Measured series with mic calibration applied. Each must have at least 24
    /// points, equal lengths and only finite dB values.
    /// </summary>
    private bool TryGetMeasuredSpectrum(out double[] freqHz, out double[] measuredDb)
    {
        freqHz = Array.Empty<double>();
        measuredDb = Array.Empty<double>();

        // When only a diagnostic preview exists, every source is refused, including the chart.
        if (HasDiagnosticPreviewOnly)
            return false;

        if (_lastSolverMeasuredFreq is { Length: >= 24 } sf &&
            _lastSolverMeasuredDb is { Length: >= 24 } sd &&
            sf.Length == sd.Length &&
            IsFiniteSpectrum(sd))
        {
            freqHz = (double[])sf.Clone();
            measuredDb = (double[])sd.Clone();
            return true;
        }

        if (_lastMeasuredFreq is { Length: >= 24 } fStored &&
            _lastMeasuredDb is { Length: >= 24 } rawDb &&
            fStored.Length == rawDb.Length &&
            IsFiniteSpectrum(rawDb))
        {
            // This branch returns the stored arrays themselves; SuggestEqAsync clones them before
            // using them.
            freqHz = fStored;
            measuredDb = rawDb;
            return true;
        }

        if (!TryReadMeasuredFromPlot(out var freqPlot, out var rawDbPlot))
            return false;

        if (freqPlot.Length < 24 ||
            freqPlot.Length != rawDbPlot.Length ||
            !IsFiniteSpectrum(rawDbPlot))
        {
            return false;
        }

        // Calibration is applied to a clone of the values read from the plot, so the arrays
        // returned from the plot read stay unchanged.
        var db = (double[])rawDbPlot.Clone();
        _micCalibration.ApplyToMeasuredSpectrum(_micCalibrationProfile, freqPlot, db);
        freqHz = freqPlot;
        measuredDb = db;
        return true;
    }

    private bool TryReadMeasuredFromPlot(out double[] freqHz, out double[] measuredDb)
    {
        freqHz = Array.Empty<double>();
        measuredDb = Array.Empty<double>();
        var plot = AnalysisPlot;
        if (plot == null)
            return false;

        // Only the first line series titled exactly "Measured" is read, and it needs at least 24
        // points, the same floor as the other sources.
        var line = plot.Series.OfType<LineSeries>().FirstOrDefault(s => s.Title == "Measured");
        if (line == null || line.Points.Count < 24)
            return false;

        int n = line.Points.Count;
        freqHz = new double[n];
        measuredDb = new double[n];
        for (int i = 0; i < n; i++)
        {
            freqHz[i] = line.Points[i].X;
            measuredDb[i] = line.Points[i].Y;
        }

        return true;
    }

    /// <summary>
    /// Any NaN or infinity rejects the spectrum; an empty list passes.
    /// </summary>
    private static bool IsFiniteSpectrum(IReadOnlyList<double> db)
    {
        for (int i = 0; i < db.Count; i++)
        {
            double v = db[i];
            if (double.IsNaN(v) || double.IsInfinity(v))
                return false;
        }

        return true;
    }

    private static HfReliabilityCheck EvaluateHighFrequencyReliabilityCore(
        double[] f,
        double[] d,
        int liveCaptureSampleRateOrZero,
        int measureCaptureSampleRateFallback)
    {
        // The live capture rate is used when positive, otherwise the fallback; 48000 gives a
        // Nyquist of 24000 Hz, and two non-positive rates give 0.
        int effectiveSampleRate = liveCaptureSampleRateOrZero > 0
            ? liveCaptureSampleRateOrZero
            : measureCaptureSampleRateFallback;
        double nyquistHz = effectiveSampleRate > 0 ? effectiveSampleRate * 0.5 : 0.0;
        var core = HighFrequencyReliability.Evaluate(
            f,
            d,
            liveCaptureSampleRateOrZero,
            measureCaptureSampleRateFallback,
            nyquistHz,
            -1.0);
        // The shared evaluator's result is copied field by field into the view model's
        // HfReliabilityCheck.
        return new HfReliabilityCheck(
            core.Suspected,
            core.Reason,
            core.HfReliabilityText,
            core.PlacementNote,
            core.ConfidenceScore);
    }
}
