/*
 * Runs the OUT→IN loopback diagnostic and exposes cable sweep and overlay state to the UI. The
 * diagnostic passes preflight and acquires the cable I/O gate, then plays a routed 1 kHz tone at
 * −18 dBFS. It captures the return, trims off the start and analyzes the first two capture
 * channels. A pass is stored together with a fingerprint of backend, devices, sample rate, mic
 * channel and excitation channel, and CableLoopbackDiagnosticPassed is true only while the current
 * settings still produce that same fingerprint. NotifyCableLoopbackDiagnosticUiChanged raises
 * every dependent property and command state. The overlay properties project _lastCableTestResult
 * into display text and fall back to placeholders when it is null.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using NAudio.Wave;
using MineLix.Models;
using MineLix.Services.Audio;
using MineLix.Services.Audio.Backends;
using MineLix.Services.CableTest;
using MineLix.Services.Diagnostics;
using MineLix.Services.Ui;

namespace MineLix.ViewModels;

public partial class MainViewModel
{
    public bool IsCableLoopbackDiagnosticRunning { get; private set; }

    /// <summary>
    /// The fingerprint is rebuilt on each read. For example, after a pass, choosing another mic
    /// device changes SelectedMicDeviceId, the strings no longer match and the property returns
    /// false while the stored flag is still true.
    /// </summary>
    public bool CableLoopbackDiagnosticPassed =>
        _cableLoopbackDiagnosticPassed
        && string.Equals(_cableLoopbackDiagnosticFingerprint, BuildCableLoopbackDiagnosticFingerprint(), StringComparison.Ordinal);

    public string CableLoopbackDiagButtonText => CableLoopbackDiagnosticToneSpec.ButtonText;

    public string CableLoopbackDiagTableText =>
        _cableLoopbackDiagnosticResult is null
            ? string.Empty
            : CableLoopbackDiagnosticHelper.FormatTableText(_cableLoopbackDiagnosticResult);

    public string CableLoopbackDiagVerdictLine =>
        _cableLoopbackDiagnosticResult is null
            ? string.Empty
            : CableLoopbackDiagnosticHelper.FormatVerdictText(_cableLoopbackDiagnosticResult);

    public string CableLoopbackDiagAnalyzerLine => _cableLoopbackDiagAnalyzerLine;

    public string CableLoopbackDiagChannelSwapHint => _cableLoopbackDiagChannelSwapHint;

    public bool ShowCableLoopbackDiagChannelSwapHint =>
        !string.IsNullOrWhiteSpace(_cableLoopbackDiagChannelSwapHint);

    public string CableLoopbackDiagFrequencySanityLine => _cableLoopbackDiagFrequencySanityLine;

    public bool ShowCableLoopbackDiagFrequencySanityLine =>
        !string.IsNullOrWhiteSpace(_cableLoopbackDiagFrequencySanityLine);

    public bool ShowCableLoopbackDiagResults => _cableLoopbackDiagnosticResult is not null;

    public bool ShowCableLoopbackCalibrationGateNote => !CableLoopbackDiagnosticPassed;

    /// <summary>
    /// The diagnostic is blocked while a cable test, a calibration or another diagnostic is
    /// running, or when cable start is disabled.
    /// </summary>
    public bool CanRunCableLoopbackDiagnostic()
    {
        return !IsCableTestRunning
               && !IsCableLoopbackCalibrationRunning
               && !IsCableLoopbackDiagnosticRunning
               && IsCableStartEnabled;
    }

    internal void InvalidateCableLoopbackDiagnosticOnRoutingChange()
    {
        ClearCableLoopbackDiagnosticState();
    }

    [RelayCommand(CanExecute = nameof(CanRunCableLoopbackDiagnostic))]
    private async Task RunCableLoopbackDiagnosticAsync()
    {
        // Checked again because the command can be invoked after the state has changed.
        if (!CanRunCableLoopbackDiagnostic())
            return;

        // A failed preflight returns before the running flag is set, so there is nothing for the
        // finally block to reset.
        var preflight = CableTestPreflightHelper.Evaluate(BuildCableTestPreflightInput());
        if (!preflight.Ok)
        {
            PushToast(preflight.Message);
            return;
        }

        IsCableLoopbackDiagnosticRunning = true;
        NotifyCableLoopbackDiagnosticUiChanged();
        // The finally block uses these two flags to log a warning when capture was attempted but
        // no log line was written, for example after a null result or an exception.
        var cableLoopbackDiagEmitted = false;
        var cableLoopbackTestAttempted = false;
        try
        {
            // The finally block calls ReleaseCableTestIoGateIfHeld on every exit path, including
            // these early returns.
            if (!await TryAcquireCableTestIoGateAsync().ConfigureAwait(true))
                return;

            if (!await PrepareAudioHandoffForCableTestAsync(CancellationToken.None).ConfigureAwait(true))
                return;

            // Set only after the handoff succeeds, so the early returns above never produce the
            // not-emitted warning.
            cableLoopbackTestAttempted = true;
            var diag = await CaptureCableLoopbackDiagnosticAsync().ConfigureAwait(true);
            if (diag is null)
            {
                PushToast("OUT→IN diagnostic failed — no capture.");
                return;
            }

            _cableLoopbackDiagnosticResult = diag;
            // The pass flag comes from AllowsBaselineSave, and the fingerprint is taken from the
            // settings as they are right after capture.
            _cableLoopbackDiagnosticPassed = diag.AllowsBaselineSave;
            _cableLoopbackDiagnosticFingerprint = BuildCableLoopbackDiagnosticFingerprint();
            RefreshIoTestCenterStatus();

            foreach (var line in CableLoopbackDiagnosticHelper.BuildLogLines(diag))
            {
                DiagnosticLog.CableLoopbackDiag(line);
                cableLoopbackDiagEmitted = true;
            }

            PushToast(diag.AllowsBaselineSave
                ? "OUT→IN loopback OK — 1 kHz detected. You can calibrate latency baseline."
                : "OUT→IN diagnostic: " + diag.PrimaryVerdict);
        }
        catch (Exception ex)
        {
            PushToast("OUT→IN diagnostic failed: " + ShortError(ex));
            DiagnosticLog.CableLoopbackDiag("error " + ex.Message);
        }
        finally
        {
            if (cableLoopbackTestAttempted && !cableLoopbackDiagEmitted)
                DiagnosticLog.CableLoopbackDiag("warning=not_emitted");

            IsCableLoopbackDiagnosticRunning = false;
            NotifyCableLoopbackDiagnosticUiChanged();
            ReleaseCableTestIoGateIfHeld();
        }
    }

    private async Task<CableLoopbackDiagnosticResult?> CaptureCableLoopbackDiagnosticAsync()
    {
        // Missing formats throw here, and the caller's catch turns the exception into a toast.
        var wf = _audioEngine.PlaybackWaveFormat
                 ?? throw new InvalidOperationException("No playback format.");
        var capWf = _audioEngine.CaptureWaveFormat
                    ?? throw new InvalidOperationException("No capture format.");
        var capCh = Math.Max(1, capWf.Channels);
        var map = ResolveActiveChannelMapping();
        var micCh = CableTestChannelRoutingHelper.ResolveMicCaptureChannelIndex(
            IsSmaartAsioMeasurementSetup,
            AsioMicInputChannelIndex,
            SweepMicInputChannelIndex,
            capCh);
        // The excitation channel is OutputLeftChannel, or 0 when it is null, clamped to the
        // playback channels. For example, mapped channel 3 on stereo playback becomes 1.
        var outExc = Math.Clamp(
            map.OutputLeftChannel ?? 0,
            0,
            Math.Max(1, wf.Channels) - 1);

        var interleavedTone = BuildCableLoopbackDiagnosticToneInterleaved(wf);
        ClearCableTestTempBuffers();
        // The cable test bookkeeping fields are reset before capture starts. The playback flag is
        // set only after playback has been started.
        _cableTestHadInputMonitor = _inputMonitorActive;
        _cableTestStartedCapture = false;
        _cableTestStartedPlayback = false;

        // A failed capture start returns null, which the caller reports as "no capture".
        if (!await StartCableTestCaptureAsync(CancellationToken.None).ConfigureAwait(true))
            return null;

        // The whole tone is queued before playback starts.
        var playback = SignalGeneratorService.InterleavedFloatToPlaybackBytes(interleavedTone, wf, out _);
        _audioEngine.EnqueuePlayback(playback);
        await TryStartPlaybackForMeasureAsync().ConfigureAwait(true);
        _cableTestStartedPlayback = true;

        // The wait is the tone length plus 0.25 s, leaving time for the tail to arrive in the
        // capture buffer.
        await Task.Delay(
                TimeSpan.FromSeconds(CableLoopbackDiagnosticToneSpec.TotalPlaybackSeconds + 0.25))
            .ConfigureAwait(true);

        float[] captured;
        // Copied under _cableTestCaptureLock, which guards the capture buffer.
        lock (_cableTestCaptureLock)
            captured = CopyCableBufferToArray_NoLock();

        // Devices are restored right after the copy, so the analysis below works only on the
        // copied array.
        RestoreAfterCableTestSession(selectSweepMicAfter: true);

        // Less than one full frame counts as no capture.
        if (captured.Length < capCh)
            return null;

        var sr = capWf.SampleRate;
        // Up to 2 s is analyzed after the skip window. For example, at 48000 Hz that is 96000
        // frames; if only 80000 frames remain after the skip, 80000 are used.
        var skipFrames = (int)(sr * CableLoopbackDiagnosticToneSpec.CaptureSkipSeconds);
        var analyzeFrames = (int)(sr * 2d);
        var totalFrames = InterleavedAudioDownmix.FrameCount(captured.Length, capCh);
        // A capture no longer than the skip window returns null.
        if (totalFrames <= skipFrames)
            return null;

        analyzeFrames = Math.Min(analyzeFrames, totalFrames - skipFrames);
        var trimmed = TrimInterleavedCapture(captured, capCh, skipFrames, analyzeFrames);

        var ch0 = capCh >= 1
            ? InterleavedAudioDownmix.ExtractChannel(trimmed, capCh, 0)
            : Array.Empty<float>();
        // On a mono capture ch1 is empty, so peakR is computed over no samples.
        var ch1 = capCh >= 2
            ? InterleavedAudioDownmix.ExtractChannel(trimmed, capCh, 1)
            : Array.Empty<float>();
        var peakL = CableLoopbackDiagnosticHelper.ComputePeakAbs(ch0);
        var peakR = CableLoopbackDiagnosticHelper.ComputePeakAbs(ch1);

        // The expected 1000 Hz at −18 dB matches the generated tone. Null hint lines become empty
        // strings so the Show properties hide them.
        var captureDiag = RunAndLogCaptureDiagnostic(
            "CableLoopback",
            capCh,
            sr,
            _audioEngine.CaptureFormatDescription ?? WaveFormatHelpers.DescribeBrief(capWf),
            micCh,
            ResolveBetaIoCheckMicChannelLabel(),
            ResolveBetaIoCheckInputChannelLabel(0),
            ResolveBetaIoCheckInputChannelLabel(1),
            ch0,
            ch1,
            peakL,
            peakR,
            1000d,
            -18d);
        _cableLoopbackDiagAnalyzerLine = captureDiag.AnalyzerChannelUiLine;
        _cableLoopbackDiagChannelSwapHint = captureDiag.ChannelSwapHintUiLine ?? string.Empty;
        _cableLoopbackDiagFrequencySanityLine = captureDiag.FrequencySanityUiLine ?? string.Empty;

        return CableLoopbackDiagnosticHelper.Analyze(
            ch0,
            ch1,
            sr,
            peakL,
            peakR,
            selectedMicChannelIndex: micCh,
            excitationOutputChannelIndex: outExc);
    }

    /// <summary>
    /// Start and length are counted in frames, multiplied by the channel count, and the length is
    /// cut down to what is available. For example, 2 channels, skip 10, 100 frames and 150 samples
    /// give start 20 and length 200 cut to 130. The caller guarantees that more frames exist than
    /// are skipped.
    /// </summary>
    private static float[] TrimInterleavedCapture(
        ReadOnlySpan<float> interleaved,
        int channels,
        int skipFrames,
        int frameCount)
    {
        var start = skipFrames * channels;
        var len = frameCount * channels;
        if (start + len > interleaved.Length)
            len = Math.Max(0, interleaved.Length - start);

        var outBuf = new float[len];
        interleaved.Slice(start, len).CopyTo(outBuf);
        return outBuf;
    }

    /// <summary>
    /// The sample count is truncated from rate times duration. The amplitude 10^(−18/20) is about
    /// 0.126. The mono sine starts at phase 0 and is then routed into interleaved channels by the
    /// active mapping.
    /// </summary>
    private float[] BuildCableLoopbackDiagnosticToneInterleaved(WaveFormat wf)
    {
        var sr = wf.SampleRate;
        var ch = Math.Max(1, wf.Channels);
        var duration = CableLoopbackDiagnosticToneSpec.TotalPlaybackSeconds;
        var total = (int)(sr * duration);
        var mono = new float[total];
        var phase = 0.0;
        var amp = (float)Math.Pow(10, -18 / 20d);
        SignalGeneratorService.FillSineMonoSegment(
            1000d,
            sr,
            ref phase,
            amp,
            mono);

        var map = ResolveActiveChannelMapping();
        return CableTestChannelRoutingHelper.BuildRoutedPlaybackSweep(mono, ch, map);
    }

    /// <summary>
    /// The mic and excitation channels are resolved the same way as in
    /// CaptureCableLoopbackDiagnosticAsync, so an unchanged setup reproduces the same string. The
    /// sample rate falls back to the parsed selected rate when no capture format exists, and the
    /// backend name falls back to the adapter kind.
    /// </summary>
    private string BuildCableLoopbackDiagnosticFingerprint()
    {
        var sr = _audioEngine.CaptureWaveFormat?.SampleRate ?? (int)ParseSampleRateHz(SelectedSampleRate);
        var capCh = Math.Max(1, _audioEngine.CaptureWaveFormat?.Channels ?? 1);
        var map = ResolveActiveChannelMapping();
        var micCh = CableTestChannelRoutingHelper.ResolveMicCaptureChannelIndex(
            IsSmaartAsioMeasurementSetup,
            AsioMicInputChannelIndex,
            SweepMicInputChannelIndex,
            capCh);
        var outExc = Math.Clamp(
            map.OutputLeftChannel ?? 0,
            0,
            Math.Max(1, _audioEngine.PlaybackWaveFormat?.Channels ?? 1) - 1);
        return CableLoopbackDiagnosticHelper.BuildSessionFingerprint(
            SelectedAudioBackendName ?? _audioBackendAdapter.Kind.ToString(),
            SelectedOutputDeviceId,
            SelectedMicDeviceId,
            sr,
            micCh,
            outExc);
    }

    /// <summary>
    /// Clears both the result and the pass, so the result table, verdict and hint lines all
    /// disappear together.
    /// </summary>
    private void ClearCableLoopbackDiagnosticState()
    {
        _cableLoopbackDiagnosticResult = null;
        _cableLoopbackDiagnosticPassed = false;
        _cableLoopbackDiagnosticFingerprint = null;
        _cableLoopbackDiagAnalyzerLine = string.Empty;
        _cableLoopbackDiagChannelSwapHint = string.Empty;
        _cableLoopbackDiagFrequencySanityLine = string.Empty;
        NotifyCableLoopbackDiagnosticUiChanged();
    }

    /// <summary>
    /// The calibration tooltip and the calibration command are included because the calibration
    /// gate note follows CableLoopbackDiagnosticPassed.
    /// </summary>
    private void NotifyCableLoopbackDiagnosticUiChanged()
    {
        OnPropertyChanged(nameof(IsCableLoopbackDiagnosticRunning));
        OnPropertyChanged(nameof(CableLoopbackDiagnosticPassed));
        OnPropertyChanged(nameof(CableLoopbackDiagButtonText));
        OnPropertyChanged(nameof(CableLoopbackDiagTableText));
        OnPropertyChanged(nameof(CableLoopbackDiagVerdictLine));
        OnPropertyChanged(nameof(CableLoopbackDiagAnalyzerLine));
        OnPropertyChanged(nameof(CableLoopbackDiagChannelSwapHint));
        OnPropertyChanged(nameof(ShowCableLoopbackDiagChannelSwapHint));
        OnPropertyChanged(nameof(CableLoopbackDiagFrequencySanityLine));
        OnPropertyChanged(nameof(ShowCableLoopbackDiagFrequencySanityLine));
        OnPropertyChanged(nameof(ShowCableLoopbackDiagResults));
        OnPropertyChanged(nameof(ShowCableLoopbackCalibrationGateNote));
        OnPropertyChanged(nameof(CableTestCalibrateButtonToolTip));
        RunCableLoopbackDiagnosticCommand.NotifyCanExecuteChanged();
        RunCableLoopbackCalibrationCommand.NotifyCanExecuteChanged();
        NotifyCableTestCalibrationUiChanged();
    }

    public bool IsCableStartEnabled => CanStartCableSweepTest();

    public string CableTestStartButtonText =>
        IsCableTestModeExternalDspSelected ? "Start DSP Delay Sweep" : "Start Cable Sweep";

    /// <summary>
    /// Evaluated on each read. It shows the test description when starting is allowed and the
    /// gate's reason when it is not.
    /// </summary>
    public string CableStartDisabledTooltip
    {
        get
        {
            var gate = CableTestStartGateHelper.Evaluate(BuildCableTestStartGateInput());
            return gate.CanStart ? "Short loopback cable test (−12 dBFS · 2.5 s)" : gate.DisabledReason;
        }
    }

    /// <summary>
    /// Visible only when the overlay flag is set, a result exists and its verdict is eligible for
    /// the overlay.
    /// </summary>
    public bool IsCableTestOverlayVisible =>
        ShowCableTestOverlay
        && _lastCableTestResult is not null
        && CableTestStartGateHelper.IsOverlayVerdictEligible(_lastCableTestResult.Result);

    public CableSweepTestResult? LastCableTestResult => _lastCableTestResult;

    public CableSweepTestResult? CableTestOverlayResult => _lastCableTestResult;

    /// <summary>
    /// Falls back to the selected mode when there is no result, so the title follows the current
    /// selection.
    /// </summary>
    public CableTestMode CableTestOverlayMode => _lastCableTestResult?.Mode ?? SelectedCableTestMode;

    public string CableTestOverlayVerdictIcon
        => _lastCableTestResult is null ? string.Empty : CableTestDisplayHelper.VerdictIcon(_lastCableTestResult.Result);

    public string CableTestOverlayModeLine
        => _lastCableTestResult is null ? "—" : CableTestDisplayHelper.ModeLabel(_lastCableTestResult.Mode);

    public string CableTestOverlayTitle => CableTestDisplayHelper.GetOverlayTitle(CableTestOverlayMode);

    public string CableTestOverlayResultLine => CableTestDisplayHelper.FormatResultLine(_lastCableTestResult);

    public string CableTestOverlayPrimaryDelayLabel =>
        _lastCableTestResult is not null
            ? CableTestDisplayHelper.GetPrimaryDelayLabelVi(_lastCableTestResult.Mode)
            : "Độ trễ dây";

    public string CableTestOverlayPrimaryDelayValue => _lastCableTestResult?.DisplayDelayValue ?? "—";

    public string CableTestOverlayRawInterfaceDelayLine =>
        CableTestDisplayHelper.FormatRawInterfaceDelayVi(_lastCableTestResult);

    public string CableTestOverlayInterfaceOffsetStatusLine =>
        CableTestDisplayHelper.FormatInterfaceOffsetVi(_lastCableTestResult);

    public string CableTestOverlayDspMethodLine =>
        CableTestDisplayHelper.FormatDspMethodOverlayLine(_lastCableTestResult);

    /// <summary>
    /// DSP lines are shown only for ExternalDsp results whose text is not blank.
    /// </summary>
    public bool ShowCableTestOverlayDspMethodLine =>
        _lastCableTestResult?.Mode == CableTestMode.ExternalDsp
        && !string.IsNullOrWhiteSpace(CableTestOverlayDspMethodLine);

    public string CableTestOverlayDspConfidenceLine =>
        CableTestDisplayHelper.FormatDspConfidenceOverlayLine(_lastCableTestResult);

    public bool ShowCableTestOverlayDspConfidenceLine =>
        _lastCableTestResult?.Mode == CableTestMode.ExternalDsp
        && !string.IsNullOrWhiteSpace(CableTestOverlayDspConfidenceLine);

    public string CableTestOverlayDspIncrementalLine =>
        CableTestDisplayHelper.FormatDspIncrementalOverlayLine(_lastCableTestResult);
}
