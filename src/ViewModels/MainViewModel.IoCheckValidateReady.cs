/*
 * Drives the live 1 kHz I/O check meter and the Validate-ready check, and exposes routing and live
 * levels to the I/O config window through IIoConfigRoutingSink. RefreshIo1kHzLiveMeterFromCapture
 * pulls the newest interleaved capture samples, turns them into a LiveMeterSnapshot, sets MIC/REF
 * probe states and pushes UI updates; when capture is missing or starving it publishes a silent
 * snapshot instead. Validate either samples that live meter for a fixed number of ticks and
 * evaluates the result, or falls back to the beta I/O check. The busy flags (_isValidateReadyBusy
 * and the MIC, OUT, REF and beta test flags) are read together here, so Validate and the preflight
 * checks refuse to start while another one-shot test is busy. Channel indexes resolve from the 1
 * kHz check snapshot first, then the committed routing snapshot, then the per-backend selection.
 */
using System.Buffers;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using MineLix.Models;
using MineLix.Models.Audio;
using MineLix.Models.AutoEq;
using MineLix.Services.Analysis;
using MineLix.Services.Analysis.AutoEq;
using MineLix.Services.Audio;
using MineLix.Services.Audio.Backends;
using MineLix.Services.Export;
using MineLix.Services.Import;
using MineLix.Services.Measurement;
using MineLix.Services.Ui;
using MineLix.Views;
using MineLix.Services.Diagnostics;
using MathNet.Numerics.Statistics;
using WpfColor = System.Windows.Media.Color;
using WpfEllipse = System.Windows.Shapes.Ellipse;
using WpfLine = System.Windows.Shapes.Line;
using WpfSolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace MineLix.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
{
    /// <summary>
    /// Called once per meter tick, and 15 times in a row by RunValidateWhile1kHzActiveAsync. It
    /// does nothing at all, not even a silent publish, unless the 1 kHz check is running.
    /// </summary>
    private void RefreshIo1kHzLiveMeterFromCapture()
    {
        if (!_isIo1kHzCheckRunning)
            return;

        // ASIO callback counters are forwarded to diagnostics only for the Smaart ASIO setup with
        // the duplex engine; other engines skip this and go straight to metering.
        if (IsSmaartAsioMeasurementSetup
            && _audioEngine is AsioDuplexAudioEngine ioAsioCapture)
        {
            AsioCaptureDiagnostics.UpdateEngineCallbackState(
                ioAsioCapture.TotalAsioCallbackCount,
                ioAsioCapture.CaptureAsioCallbackCount,
                _io1kHzCheckStartedTickCount,
                _asioPhysicalOutputStreamStarted);
            UpdateAsioCaptureDiagnosticUi();
        }

        // A null capture format means there is nothing to read, so the meter is forced to the
        // silent -90 dBFS state.
        if (_audioEngine.CaptureWaveFormat == null)
        {
            PublishIo1kHzSilentCaptureMeter();
            return;
        }

        // The queue holds interleaved samples, so minSamples is 64 whole frames; with 2 capture
        // channels that is 128 samples.
        int meterCh = AsioEngineChannelHelper.ResolveCaptureChannels(_audioEngine);
        AudioBufferQueue queue = _audioEngine.CaptureSampleQueue;
        int avail = queue.AvailableSamples;
        int minSamples = meterCh * 64;

        // Starvation is debounced: the first two short ticks in a row only log, and from the third
        // consecutive short tick the silent meter is published, so a brief gap does not flip
        // probes to MISSING. The counter resets once enough data arrives.
        if (avail < minSamples)
        {
            _io1kHzEmptyCaptureTicks++;
            LogIo1kHzCaptureQueueDiagnostics(avail, minSamples);
            if (_io1kHzEmptyCaptureTicks >= 3)
                PublishIo1kHzSilentCaptureMeter();
            return;
        }

        _io1kHzEmptyCaptureTicks = 0;
        // Caps the read at 2048 frames and rounds down to whole frames so channels stay aligned;
        // e.g. 2 channels with 5001 available gives min(5001, 4096) = 4096, and 3 channels with
        // 200 available gives 198.
        int take = Math.Min(avail, meterCh * 2048);
        take = (take / meterCh) * meterCh;
        if (take < minSamples)
        {
            PublishIo1kHzSilentCaptureMeter();
            return;
        }

        // The rented array can be longer than take, so only the first take elements are used; it
        // goes back to the pool in finally without clearing, even on the early returns.
        float[] temp = ArrayPool<float>.Shared.Rent(take);
        try
        {
            // Copies the most recent take samples; a short copy is treated as silence rather than
            // metering a partial block.
            int got = queue.TryCopyLatest(take, temp.AsSpan(0, take));
            if (got < take)
            {
                PublishIo1kHzSilentCaptureMeter();
                return;
            }

            // Order matters: the snapshot feeds the diagnostics log, then the probe states, then
            // the coalesced SPL/meter UI, and last the config window's live-meter event.
            LiveMeterSnapshot snap = ComputeLiveMeterSnapshot(temp.AsSpan(0, take), meterCh, "io_check");
            LogIo1kHzMappedCaptureDiagnostics(snap, meterCh);
            SyncIo1kHzProbeStatesFromLiveMeter(snap);
            RequestCoalescedMeterUiUpdate(_coalescedSplLine, snap, SplOffsetDb);
            NotifyIoConfigLiveMetersChanged();
        }
        finally
        {
            ArrayPool<float>.Shared.Return(temp, clearArray: false);
        }
    }

    /// <summary>
    /// Entry point for Validate. It is refused while measuring, while any one-shot audio test is
    /// busy, or when operator I/O routing fails validation, each with a toast. The busy flag and
    /// test name are set for the duration and cleared in finally, so the test center UI is
    /// refreshed on both start and end, even if the check throws.
    /// </summary>
    private async Task RunValidateReadyCheckAsync()
    {
        if (IsMeasuring)
        {
            PushToast("Đang đo — không thể Validate.");
            return;
        }

        if (_isValidateReadyBusy || _isBetaIoCheckBusy || _isMicTestBusy || _isOutTestBusy || _isRefTestBusy)
        {
            PushToast("Audio đang bận — chờ test khác hoàn tất.");
            return;
        }

        if (!TryValidateOperatorIoRoutingForAction(out string ioBlock))
        {
            PushToast(ioBlock);
            return;
        }

        _isValidateReadyBusy = true;
        _currentIoTestName = "Validate";
        NotifyIoTestCenterChannelProbeUi();
        RefreshIoTestCenterStatus();
        try
        {
            DiagnosticLog.Audio($"[IO-VALIDATE] begin running1k={_isIo1kHzCheckRunning}");

            // With the 1 kHz tone already running, Validate samples that live stream instead of
            // running the beta I/O check.
            if (_isIo1kHzCheckRunning)
            {
                // ConfigureAwait(true) returns to the captured context, so the finally block
                // updates UI-bound state on the same thread it started on.
                await RunValidateWhile1kHzActiveAsync().ConfigureAwait(true);
                return;
            }

            await RunBetaIoCheckAsync().ConfigureAwait(true);
        }
        finally
        {
            _isValidateReadyBusy = false;
            _currentIoTestName = string.Empty;
            NotifyIoTestCenterChannelProbeUi();
            RefreshIoTestCenterStatus();
        }
    }

    /// <summary>
    /// Clears the beta capture buffers, waits one debounce interval, then runs 15 ticks spaced by
    /// AutoEqLivePreviewMinIntervalMs. Each tick refreshes the live meter and appends to the beta
    /// buffers. The accumulated MIC and REF samples then become preflight metrics and are evaluated
    /// as one result.
    /// </summary>
    private async Task RunValidateWhile1kHzActiveAsync()
    {
        ResetBetaIoCheckCaptureBuffers();
        MapSweepReferenceSelection(out SweepReferenceSourceKind refKind, out int refChUi);
        int micCh = ResolveActiveMicCaptureChannelIndex();
        // Whether REF must be present depends on the ASIO setup and on the reference source being
        // an external input channel.
        bool requiresRef = BetaIoCheckEvaluator.RequiresRefChannel(
            IsSmaartAsioMeasurementSetup,
            refKind == SweepReferenceSourceKind.ExternalInputChannel);
        // The backend label falls back to the adapter kind; the driver name is only reported for
        // ASIO, and the output channel index comes from the backend-specific setting.
        string backend = SelectedAudioBackendName ?? _audioBackendAdapter.Kind.ToString();
        string? driver = IsSmaartAsioMeasurementSetup ? SelectedAsioDriverName : null;
        int outCh = IsSmaartAsioMeasurementSetup ? AsioExcitationOutputChannelIndex : WasapiOutputChannelIndex;

        await Task.Delay(PhaseRegionAnalyzeDebounceMs).ConfigureAwait(true);
        for (int tick = 0; tick < 15; tick++)
        {
            RefreshIo1kHzLiveMeterFromCapture();
            CaptureBetaIoCheckMeterTick();
            await Task.Delay(AutoEqLivePreviewMinIntervalMs).ConfigureAwait(true);
        }

        // Both channel metrics use the sample rate from the preflight routing context, so RMS and
        // waveform analysis share one rate.
        int sr = BuildAutoEqSignalPreflightRoutingContext().SampleRate;
        AutoEqSignalPreflightChannelMetrics mic = BuildAutoEqPreflightChannelMetrics(
            _betaIoCheckMicRmsSamples,
            _betaIoCheckMicWaveform,
            sr,
            _betaIoCheckMicPeakDbFs,
            _betaIoCheckMicPeakAbs);
        AutoEqSignalPreflightChannelMetrics refCh = BuildAutoEqPreflightChannelMetrics(
            _betaIoCheckRefRmsSamples,
            _betaIoCheckRefWaveform,
            sr,
            _betaIoCheckRefPeakDbFs,
            _betaIoCheckRefPeakAbs);

        // The routing fingerprint and channel indexes are passed in so the result records which
        // routing it was measured on.
        string fingerprint = BuildBetaIoCheckRoutingFingerprint();
        BetaIoCheckResult result = BetaIoCheckEvaluator.EvaluateSignal(
            mic,
            refCh,
            requiresRef,
            true,
            backend,
            driver,
            micCh,
            refChUi,
            outCh,
            fingerprint);

        // The result is applied first and then mapped onto the probe indicators; the toast shows
        // the evaluator's message on anything but Pass, with a generic fallback when that message
        // is null.
        ApplyBetaIoCheckResult(result, result.State);
        SyncProbeStatesFromValidateResult(result);

        if (result.State == BetaIoCheckState.Pass)
            PushToast("Validate PASS — READY có thể YES.");
        else
            PushToast(result.MessageVi ?? "Validate chưa đạt — chỉnh gain và thử lại.");
    }

    /// <summary>
    /// OUT is always set to OK or FAIL. MIC becomes OK, or Warning when the overall result passed
    /// anyway; on a failed result with a bad mic, the MIC probe keeps whatever the live meter last
    /// set. REF becomes OK (labelled internal or external), Warning on an overall pass, otherwise
    /// MISSING.
    /// </summary>
    private void SyncProbeStatesFromValidateResult(BetaIoCheckResult result)
    {
        if (result.OutputOk)
            SetOutProbeState(IoTestCenterChannelProbeState.Ok, "OK");
        else
            SetOutProbeState(IoTestCenterChannelProbeState.Fail, "FAIL");

        if (result.MicOk)
            SetMicProbeState(IoTestCenterChannelProbeState.Ok, "OK");
        else if (result.State == BetaIoCheckState.Pass)
            SetMicProbeState(IoTestCenterChannelProbeState.Warning, "Warning");

        if (result.RefOk)
            SetRefProbeState(
                IoTestCenterChannelProbeState.Ok,
                UsesInternalRefPlayback() ? "Internal OK" : "External OK");
        else if (result.State == BetaIoCheckState.Pass)
            SetRefProbeState(IoTestCenterChannelProbeState.Warning, "Warning");
        else
            SetRefProbeState(IoTestCenterChannelProbeState.Fail, "MISSING");
    }

    /// <summary>
    /// Listeners run on the WPF dispatcher at Background priority, queued behind higher-priority UI
    /// work. The call returns without waiting. Without a current Application the event is raised
    /// synchronously on the calling thread.
    /// </summary>
    private void NotifyIoConfigLiveMetersChanged()
    {
        System.Windows.Application? app = System.Windows.Application.Current;
        if (app == null)
        {
            IoConfigLiveMetersChanged?.Invoke();
            return;
        }

        _ = app.Dispatcher.BeginInvoke(
            new Action(() => IoConfigLiveMetersChanged?.Invoke()),
            System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// The reference counts as internal only in the standard WASAPI setup when the operator has not
    /// chosen an external reference.
    /// </summary>
    private bool UsesInternalRefPlayback() => IsStandardWasapiMeasurementSetup && !OperatorWasapiUsesExternalRef;

    /// <summary>
    /// The return value is inverted: true means the check is blocked and blockReasonVi says why;
    /// false means nothing blocks. Checks run in order (same ASIO driver, routing applied, input
    /// routing, output routing) and the first failure wins.
    /// </summary>
    private bool TryResolveAsioIoCheckBlockFromHost(out string blockReasonVi)
    {
        blockReasonVi = string.Empty;
        // On a driver mismatch, the reason is whatever TryValidateAsioInputOutputSameDriver wrote
        // into blockReasonVi.
        if (!TryValidateAsioInputOutputSameDriver(out blockReasonVi))
            return true;

        if (!_ioTestCenterRoutingApplied)
        {
            blockReasonVi = "Apply Routing trước khi bật 1 kHz CHECK.";
            return true;
        }

        IoConfigRoutingValidation inVal = IoConfigChannelRoutingHelper.ValidateInputRouting(BuildIoConfigChannelListForValidation(true), this);
        if (!inVal.IsValid)
        {
            blockReasonVi = inVal.MessageVi ?? "Chưa chọn ASIO MIC Input";
            return true;
        }

        IoConfigRoutingValidation outVal = IoConfigChannelRoutingHelper.ValidateOutputRouting(BuildIoConfigChannelListForValidation(false), this);
        if (!outVal.IsValid)
        {
            blockReasonVi = outVal.MessageVi ?? "Chưa chọn ASIO Speaker Output";
            return true;
        }

        return false;
    }

    /// <summary>
    /// Publishes a floor snapshot with -90 levels and zero peaks through the same probe, UI and
    /// event path as a real capture, so the probes read MISSING rather than keeping stale values.
    /// </summary>
    private void PublishIo1kHzSilentCaptureMeter()
    {
        LiveMeterSnapshot snap = new(
            UsesInternalRefPlayback(),
            -90,
            -90,
            0,
            0);
        SyncIo1kHzProbeStatesFromLiveMeter(snap);
        RequestCoalescedMeterUiUpdate(_coalescedSplLine, snap, SplOffsetDb);
        NotifyIoConfigLiveMetersChanged();
    }

    /// <summary>
    /// Levels are bucketed: non-finite or below -60 dBFS is MISSING/Fail, from -60 up to
    /// AdvisorRefOkDbfsMin is LOW/Warning, and at or above it is OK. The silent snapshot at -90
    /// therefore always lands in MISSING. The same thresholds apply to MIC and REF.
    /// </summary>
    private void SyncIo1kHzProbeStatesFromLiveMeter(LiveMeterSnapshot snap)
    {
        if (!_isIo1kHzCheckRunning)
            return;

        if (double.IsFinite(snap.MicDbfs) && snap.MicDbfs >= -60)
        {
            bool ok = snap.MicDbfs >= AdvisorRefOkDbfsMin;
            IoTestCenterChannelProbeState st = ok ? IoTestCenterChannelProbeState.Ok : IoTestCenterChannelProbeState.Warning;
            string label = ok ? "OK" : "LOW";
            SetMicProbeState(st, label);
            _micProbeOk = ok;
        }
        else
        {
            SetMicProbeState(IoTestCenterChannelProbeState.Fail, "MISSING");
            _micProbeOk = false;
        }

        // With an internal reference there is no captured REF channel to judge, so the REF probe
        // and _refProbeOk are left as they were.
        if (snap.RefInternal)
            return;

        if (double.IsFinite(snap.RefDbfs) && snap.RefDbfs >= -60)
        {
            bool ok = snap.RefDbfs >= AdvisorRefOkDbfsMin;
            IoTestCenterChannelProbeState st = ok ? IoTestCenterChannelProbeState.Ok : IoTestCenterChannelProbeState.Warning;
            string label = ok ? "External OK" : "LOW";
            SetRefProbeState(st, label);
            _refProbeOk = ok;
        }
        else
        {
            SetRefProbeState(IoTestCenterChannelProbeState.Fail, "MISSING");
            _refProbeOk = false;
        }
    }

    private string ResolveIoModeLogLabelForCheck()
        => IoConfigChannelRoutingHelper.ResolveIoModeLogLabel(this);

    private static string FormatIoCheckRefSend(int refSendIndex)
        => refSendIndex < 0 ? "none" : refSendIndex.ToString();

    /// <summary>
    /// Lists up to two short ASIO labels, MIC input first then REF input, both with the IN prefix;
    /// negative indexes mean unassigned and are skipped, and an em dash is returned when neither is
    /// set.
    /// </summary>
    private static string FormatIoCheckRawInputList(IoRoutingSnapshot snap)
    {
        List<string> parts = new(2);
        if (snap.MicInputChannelIndex >= 0)
            parts.Add(IoChannelLabelHelper.FormatAsioChannelShort("IN", snap.MicInputChannelIndex));
        if (snap.RefInputChannelIndex >= 0)
            parts.Add(IoChannelLabelHelper.FormatAsioChannelShort("IN", snap.RefInputChannelIndex));
        return parts.Count > 0 ? string.Join(",", parts) : "—";
    }

    /// <summary>
    /// Same pattern as the input list: speaker output first, then the reference send output, each
    /// skipped when negative.
    /// </summary>
    private static string FormatIoCheckRawOutputList(IoRoutingSnapshot snap)
    {
        List<string> parts = new(2);
        if (snap.SpeakerOutputChannelIndex >= 0)
            parts.Add(IoChannelLabelHelper.FormatAsioChannelShort("OUT", snap.SpeakerOutputChannelIndex));
        if (snap.RefSendOutputChannelIndex >= 0)
            parts.Add(IoChannelLabelHelper.FormatAsioChannelShort("OUT", snap.RefSendOutputChannelIndex));
        return parts.Count > 0 ? string.Join(",", parts) : "—";
    }

    public int ActualBufferSizeSamples
    {
        get => _actualBufferSizeSamples;
        // Assigning through SetProperty raises change notification only when the value actually
        // changes.
        private set => SetProperty(ref _actualBufferSizeSamples, value);
    }

    /// <summary>
    /// The ASIO engine's reported buffer size wins when it is positive; otherwise the stored
    /// property is used if positive, and null means no known buffer size.
    /// </summary>
    internal int? ResolveActualBufferSizeSamples()
    {
        if (_audioEngine is AsioDuplexAudioEngine asioCap
            && asioCap.AsioBufferSizeSamples is { } asioBuf
            && asioBuf > 0)
        {
            return asioBuf;
        }

        return ActualBufferSizeSamples > 0 ? ActualBufferSizeSamples : null;
    }

    /// <summary>
    /// Only an ASIO duplex engine with a positive reported size updates the property; with other
    /// engines the last stored value stays.
    /// </summary>
    internal void RefreshActualBufferFromEngine()
    {
        if (_audioEngine is AsioDuplexAudioEngine asioCap
            && asioCap.AsioBufferSizeSamples is { } buf
            && buf > 0)
        {
            ActualBufferSizeSamples = buf;
        }
    }

    /// <summary>
    /// Rebuilds the five Advanced I/O status strings. The requested rate falls back to a 48000 Hz
    /// label when the selection is blank, and "(fallback)" is appended when the policy reports an
    /// automatic drop to 44100.
    /// </summary>
    internal void RefreshAdvancedIoStatusLines()
    {
        string reqRate = string.IsNullOrWhiteSpace(SelectedSampleRate)
            ? "48000 Hz (Recommended / Smaart default)"
            : SelectedSampleRate;
        string actRate = ActualSampleRate > 0
            ? IoSampleRatePolicy.FormatDisplayFromHz(ActualSampleRate)
            : "—";
        string fb = IoSampleRatePolicy.IsAutoFallbackTo44100(CurrentSampleRatePreference, ActualSampleRate)
            ? " (fallback)"
            : string.Empty;
        AdvancedIoSampleRateStatusLine = $"Yêu cầu: {reqRate} · Thực tế: {actRate}{fb}";

        // Buffer timing needs a rate, so the actual rate is used when known and the parsed
        // selected rate otherwise.
        int srCtx = ActualSampleRate > 0
            ? ActualSampleRate
            : (int)ParseSampleRateHz(SelectedSampleRate);
        AdvancedIoBufferStatusLine = IoBufferPolicy.BuildAdvancedStatusLine(
            SelectedBuffer,
            ResolveActualBufferSizeSamples(),
            srCtx);

        if (_audioEngine is AsioDuplexAudioEngine)
        {
            AdvancedIoBufferStatusLine += " · " + IoBufferPolicy.AsioBufferDriverNoteVi;
        }

        AudioIoDiagnosticsSnapshot diag = AudioIoPerformanceCounters.Shared.CaptureSnapshot();
        // Performance-counter health maps to a Vietnamese label; any state other than Warning or
        // Critical shows as stable.
        string healthVi = diag.Health switch
        {
            AudioIoHealthState.Warning => "Cảnh báo",
            AudioIoHealthState.Critical => "Drop",
            _ => "Ổn định"
        };
        string shareVi = AudioBackendDisplayHelper.FormatShareModeVi(_audioEngine.CaptureShareModeLabel);
        int? bufSample = ResolveActualBufferSizeSamples();
        // The buffer line needs both a positive buffer size and a positive rate, otherwise it
        // shows an em dash.
        string bufSampleLine = bufSample is > 0 && srCtx > 0
            ? $"{bufSample} samples · {IoBufferPolicy.FormatBufferTimeMs(bufSample.Value, srCtx)}"
            : "—";
        AdvancedIoHealthStatusLine = $"Trình điều khiển: {shareVi} · Buffer: {bufSampleLine} · Trạng thái: {healthVi}";

        // Three cases: resampler active with two known, differing rates shows both rates; active
        // without them shows a generic note; inactive clears the line.
        if (diag.ResamplerActive && diag.InputSampleRateHz > 0 && diag.OutputSampleRateHz > 0
            && diag.InputSampleRateHz != diag.OutputSampleRateHz)
        {
            AdvancedIoResampleStatusLine =
                $"Windows đang chuyển đổi sample rate {diag.InputSampleRateHz} → {diag.OutputSampleRateHz} Hz.";
        }
        else if (diag.ResamplerActive)
        {
            AdvancedIoResampleStatusLine = "Đang chuyển đổi sample rate bởi Windows.";
        }
        else
        {
            AdvancedIoResampleStatusLine = string.Empty;
        }

        AdvancedIoClockWarningLine = string.Empty;
        // The clock-mismatch warning appears only for the WASAPI engine when input and output
        // rates are both known and differ; it is cleared first so it disappears once they match.
        if (_audioEngine is WasapiAudioEngine
            && diag.InputSampleRateHz > 0
            && diag.OutputSampleRateHz > 0
            && diag.InputSampleRateHz != diag.OutputSampleRateHz)
        {
            AdvancedIoClockWarningLine =
                "Ngõ vào và ngõ ra không cùng clock. Phép đo TF có thể không ổn định.";
        }

        // Change notifications for all five lines are raised together after every line has been
        // assigned, so bindings refresh from a consistent set.
        OnPropertyChanged(nameof(AdvancedIoSampleRateStatusLine));
        OnPropertyChanged(nameof(AdvancedIoBufferStatusLine));
        OnPropertyChanged(nameof(AdvancedIoHealthStatusLine));
        OnPropertyChanged(nameof(AdvancedIoResampleStatusLine));
        OnPropertyChanged(nameof(AdvancedIoClockWarningLine));
    }

    internal int IoRoutingApplyGeneration => _ioRoutingApplyGeneration;

    /// <summary>
    /// The second argument is true only when the operator I/O refresh gate has no free count and
    /// the coalesce flag reads 1. The flag is read with Volatile.Read because other threads may
    /// write it. Every one-shot test busy flag is folded into one value.
    /// </summary>
    public IoCheckStartPreflightHelper.Result EvaluateIoCheckStartPreflight(bool sessionAlreadyRunning)
        => IoCheckStartPreflightHelper.Evaluate(
            this,
            _operatorIoRefreshGate.CurrentCount == 0 &&
            Volatile.Read(in _operatorIoRefreshCoalesce) == 1,
            sessionAlreadyRunning,
            _isBetaIoCheckBusy || _isMicTestBusy || _isOutTestBusy || _isRefTestBusy || _isValidateReadyBusy,
            _isIo1kHzCheckTransitioning);

    public bool CanStartIoCheckFromTestCenter()
        => EvaluateIoCheckStartPreflight(false).Pass;

    /// <summary>
    /// Outside the Smaart ASIO setup this only marks routing applied and succeeds. For ASIO both
    /// directions are validated, with the input error reported first. A committed snapshot is then
    /// built at the capture sample rate, or at the selected rate when capture has no format, and
    /// applied.
    /// </summary>
    internal bool TryEnsureCommittedRoutingForIoCheck(out string failReasonVi)
    {
        failReasonVi = string.Empty;
        if (!IsSmaartAsioMeasurementSetup)
        {
            _ioTestCenterRoutingApplied = true;
            return true;
        }

        IList<AudioChannelInfo> inputChannels = BuildIoConfigChannelListForValidation(isInput: true);
        IList<AudioChannelInfo> outputChannels = BuildIoConfigChannelListForValidation(isInput: false);
        IoConfigRoutingValidation inVal = IoConfigChannelRoutingHelper.ValidateInputRouting(inputChannels, this);
        IoConfigRoutingValidation outVal = IoConfigChannelRoutingHelper.ValidateOutputRouting(outputChannels, this);
        if (!inVal.IsValid)
        {
            failReasonVi = inVal.MessageVi ?? "Chưa chọn ASIO MIC Input";
            return false;
        }

        if (!outVal.IsValid)
        {
            failReasonVi = outVal.MessageVi ?? "Chưa chọn ASIO Speaker Output";
            return false;
        }

        int previewSr = _audioEngine.CaptureWaveFormat?.SampleRate ?? (int)ParseSampleRateHz(SelectedSampleRate);
        IoRoutingSnapshot snapshot = IoConfigChannelRoutingHelper.BuildCommittedRoutingSnapshot(
            this,
            inputChannels,
            outputChannels,
            0,
            previewSr);
        ApplyIoConfigRoutingCommit(snapshot);
        DiagnosticLog.CheckIoRouting("[IO-CHECK-PREFLIGHT] committed routing snapshot refreshed for Check I/O");
        return true;
    }

    /// <summary>Diagnostic when MIC/REF Check I/O button is clicked.</summary>
    public void LogIoCheckButtonClick(string tab)
    {
        DiagnosticLog.IoTestCenter(
            $"[IO-CHECK-BUTTON] clicked mode={(IsSmaartAsioMeasurementSetup ? "ASIO_PRO" : "WASAPI")} " +
            $"selectedDriver=\"{SelectedAsioDriverName ?? "—"}\" tab={tab} " +
            $"appliedGen={_ioRoutingApplyGeneration} routingGen={_committedIoRoutingSnapshot?.ApplyGeneration ?? 0} " +
            $"routingApplied={_ioTestCenterRoutingApplied.ToString().ToLowerInvariant()}");
        DiagnosticLog.IoTestCenter("[IO-CHECK-BUTTON] preflightStart");
    }

    bool IIoConfigRoutingSink.IsStandardWasapiMeasurementSetup => IsStandardWasapiMeasurementSetup;
    bool IIoConfigRoutingSink.UsesInternalRefPlayback => UsesInternalRefPlayback();
    public bool IsIoConfigMeterPaused =>
        IsMeasuring || IsCableTestRunning || IsIoTestCenterOneShotAudioBusy;

    internal bool IsIoTestCenterOneShotAudioBusy =>
        _isBetaIoCheckBusy || _isMicTestBusy || _isOutTestBusy || _isRefTestBusy || _isValidateReadyBusy;
    bool IIoConfigRoutingSink.IsIo1kHzCheckRunning => IsIo1kHzCheckRunning;
    bool IIoConfigRoutingSink.IsIo1kHzCheckTransitioning => IsIo1kHzCheckTransitioning;
    string IIoConfigRoutingSink.CurrentIoTestName => CurrentIoTestName;

    /// <summary>
    /// This and the next three resolvers share one fallback chain: the 1 kHz check snapshot, then
    /// the committed snapshot, then the backend-specific setting. In WASAPI mode the MIC index
    /// comes from the sweep selection.
    /// </summary>
    int IIoConfigRoutingSink.ResolveMicInputChannelIndex()
        => _io1kHzCheckRoutingSnapshot?.MicInputChannelIndex
            ?? _committedIoRoutingSnapshot?.MicInputChannelIndex
            ?? (IsSmaartAsioMeasurementSetup ? AsioMicInputChannelIndex : SweepMicInputChannelIndex);

    int IIoConfigRoutingSink.ResolveRefInputChannelIndex()
        => _io1kHzCheckRoutingSnapshot?.RefInputChannelIndex
            ?? _committedIoRoutingSnapshot?.RefInputChannelIndex
            ?? (IsSmaartAsioMeasurementSetup ? AsioRefInputChannelIndex : WasapiRefInputChannelIndex);

    int IIoConfigRoutingSink.ResolveExcitationOutputChannelIndex()
        => _io1kHzCheckRoutingSnapshot?.SpeakerOutputChannelIndex
            ?? _committedIoRoutingSnapshot?.SpeakerOutputChannelIndex
            ?? (IsSmaartAsioMeasurementSetup ? AsioExcitationOutputChannelIndex : WasapiOutputChannelIndex);

    int IIoConfigRoutingSink.ResolveReferenceOutputChannelIndex()
        => _io1kHzCheckRoutingSnapshot?.RefSendOutputChannelIndex
            ?? _committedIoRoutingSnapshot?.RefSendOutputChannelIndex
            ?? (IsSmaartAsioMeasurementSetup ? AsioReferenceOutputChannelIndex : WasapiReferenceOutputChannelIndex);

    /// <summary>
    /// Returns null only when no level source exists at all. Each RMS level prefers the live
    /// monitor when it has frames, then the UI EMA value, then a -90 floor while the 1 kHz check
    /// runs (for REF only when the reference is external), else NaN. Peaks fall back to the last
    /// live meter snapshot when its peak is positive.
    /// </summary>
    IoConfigRoleLiveLevels? IIoConfigRoutingSink.TryGetIoConfigRoleLiveLevels()
    {
        LiveMicInputMonitorReading mon = _liveMicMonitor.CurrentReading;
        bool meterAvailable = mon.HasInputFrames
            || double.IsFinite(_micDbfsEmaUi)
            || double.IsFinite(_refDbfsEmaUi)
            || IsIo1kHzCheckRunning
            || _audioEngine?.IsCaptureInitialized == true;
        if (!meterAvailable)
            return null;

        bool emaSource = IsIo1kHzCheckRunning;
        double micDbfs = mon.HasInputFrames && double.IsFinite(mon.MicRmsDbfs)
            ? mon.MicRmsDbfs
            : double.IsFinite(_micDbfsEmaUi)
                ? _micDbfsEmaUi
                : emaSource
                    ? -90d
                    : double.NaN;
        double refDbfs = mon.HasInputFrames && double.IsFinite(mon.RefRmsDbfs)
            ? mon.RefRmsDbfs
            : double.IsFinite(_refDbfsEmaUi)
                ? _refDbfsEmaUi
                : emaSource && !UsesInternalRefPlayback()
                    ? -90d
                    : double.NaN;
        double micPeakDbfs = mon.HasInputFrames && double.IsFinite(mon.MicPeakDbfs)
            ? mon.MicPeakDbfs
            : _lastLiveMeterSnapshot.MicPeak > 0f
                ? InputChannelLevelHelper.LinearToDbfs(_lastLiveMeterSnapshot.MicPeak)
                : double.NaN;
        double refPeakDbfs = mon.HasInputFrames && double.IsFinite(mon.RefPeakDbfs)
            ? mon.RefPeakDbfs
            : _lastLiveMeterSnapshot.RefPeak > 0f
                ? InputChannelLevelHelper.LinearToDbfs(_lastLiveMeterSnapshot.RefPeak)
                : double.NaN;

        bool outputStreamActive = _asioPhysicalOutputStreamStarted
            || IsMeasuring
            || IsIo1kHzCheckRunning
            || IsIoTestCenterOneShotAudioBusy
            || LiveRtaMonitorRequested
            || IsCableTestRunning;
        // The output peak is read from the WASAPI endpoint of the selected output device, and
        // never in the ASIO setup. Without a real peak, a fixed -18 dBFS is shown while the 1 kHz
        // check runs with the ASIO output stream started; otherwise the value is NaN.
        float outputPeakLinear = IsSmaartAsioMeasurementSetup ? 0f : TryReadOperatorOutputMasterPeak();
        bool hasRealOutputPeak = outputPeakLinear > 0f;
        double outDbfs = hasRealOutputPeak
            ? InputChannelLevelHelper.LinearToDbfs(outputPeakLinear)
            : IsIo1kHzCheckRunning && _asioPhysicalOutputStreamStarted
                ? -18d
                : double.NaN;
        double outputValueUiDbfs = double.IsFinite(outDbfs) ? outDbfs : double.NaN;
        // Flags a running 1 kHz check on a non-ASIO setup whose output has no measurable peak and
        // no started ASIO stream.
        bool outputUnonitoredActiveStream = IsIo1kHzCheckRunning
            && !hasRealOutputPeak
            && !_asioPhysicalOutputStreamStarted
            && !IsSmaartAsioMeasurementSetup;

        return new IoConfigRoleLiveLevels(
            micDbfs,
            micPeakDbfs,
            refDbfs,
            refPeakDbfs,
            outputValueUiDbfs,
            outDbfs,
            outputStreamActive,
            _audioEngine?.IsCaptureInitialized == true,
            outputUnonitoredActiveStream);
    }

    /// <summary>
    /// Returns 0 when no output device is selected or the peak reader returns null, which callers
    /// treat as having no real peak.
    /// </summary>
    private float TryReadOperatorOutputMasterPeak()
    {
        string? id = SelectedOutputDeviceId;
        if (string.IsNullOrWhiteSpace(id))
            return 0f;

        return new WasapiPeakReader().TryReadMasterPeak(id) ?? 0f;
    }

    /// <summary>
    /// Opens the I/O config dialog modally, owned by the main window. ShowDialog blocks, so the
    /// device list, the ASIO driver list (without probing availability) and the operator,
    /// measurement and test center UI are all refreshed only after the dialog closes.
    /// </summary>
    [RelayCommand]
    private void OpenIoConfig()
    {
        var configVm = new IoConfigViewModel(this);
        var win = new Views.IoConfigWindow(configVm)
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        win.ShowDialog();

        RequestRefreshAudioDevicesForced();
        RefreshAsioDriverList(probeAvailability: false);
        RefreshOperatorCompactIoDisplay();
        RefreshMeasurementSetupUi();
        RefreshWasapiOperatorChannelUi();
        RefreshIoTestCenterStatus();
    }
}
