using MineLix.Models;
using MineLix.Services.Ui;

namespace MineLix.ViewModels;

public partial class MainViewModel
{
    /// <summary>Identity of the running input session, as the pink-stop watchdog checks it.</summary>
    internal sealed record InputSessionState(string? DeviceId, int? DeviceIndex, bool IdentityValid);

    /// <summary>
    /// Null while nothing captures. The identity is valid when the engine captures from the
    /// selected mic endpoint and no other pinned input is waiting to be applied.
    /// </summary>
    private InputSessionState? TryGetInputSession()
    {
        if (!_audioEngine.IsCapturing || _audioEngine.CaptureWaveFormat is null)
            return null;

        var mic = SelectedMic;
        var deviceId = mic?.DeviceId;
        var identityValid = mic is not null
                            && !string.IsNullOrWhiteSpace(deviceId)
                            && (string.IsNullOrWhiteSpace(_pinnedInputDeviceId)
                                || string.Equals(_pinnedInputDeviceId, deviceId, StringComparison.OrdinalIgnoreCase));
        return new InputSessionState(deviceId, mic?.Index, identityValid);
    }

    /// <summary>Any owned session or a running stream counts as active audio.</summary>
    internal bool IsAudioSessionActive() =>
        AudioSessionOwner != AudioSessionOwner.None
        || _audioEngine.IsCapturing
        || _audioEngine.IsPlaying;

    /// <summary>
    /// Resumes the live monitor after a measurement only when something still wants it. With
    /// <paramref name="requireGate"/> the measure-run gate must be free as well.
    /// </summary>
    private void TryStartInputMonitorIfDesired(bool requireGate)
    {
        if (requireGate && (IsMeasureRunGateBusy || IsMeasuring))
        {
            LogAsioLifecycle("skip_resume_monitor reason=measure_gate_busy");
            return;
        }

        if (!ShouldAutoStartInputMonitorOnIoChange())
        {
            LogAsioLifecycle("skip_resume_monitor reason=no_consumer");
            return;
        }

        ScheduleTryStartInputMonitorAsync();
    }

    /// <summary>
    /// One snapshot of everything the IO Test Center grades: routing, the Check I/O pass (only
    /// while its fingerprint still matches), the per-channel probes, OUT→IN and the interface
    /// baseline.
    /// </summary>
    public IoTestCenterSnapshot BuildIoTestCenterSnapshot(
        IoConfigRoutingValidation inputValidation,
        IoConfigRoutingValidation outputValidation)
    {
        var usesInternalRef = IsInternalRefForIoTestCenter();
        var checkIoPassed = _betaIoCheckState == BetaIoCheckState.Pass;
        var checkIoFingerprintValid = checkIoPassed
            && !string.IsNullOrWhiteSpace(_betaIoCheckRoutingFingerprint)
            && string.Equals(_betaIoCheckRoutingFingerprint, BuildBetaIoCheckRoutingFingerprint(), StringComparison.Ordinal);
        var checkIoResult = checkIoFingerprintValid ? _betaIoCheckResult : null;
        var mic = ResolveIoMicReadiness();

        var outInFingerprintValid = !string.IsNullOrWhiteSpace(_cableLoopbackDiagnosticFingerprint)
            && string.Equals(_cableLoopbackDiagnosticFingerprint, BuildCableLoopbackDiagnosticFingerprint(), StringComparison.Ordinal);
        var captureRate = _audioEngine.CaptureWaveFormat?.SampleRate ?? 0;
        var baselineMs = captureRate > 0 ? ResolveCableTestInterfaceBaselineMs(captureRate) : null;
        var baselineRequired = IoTestCenterRequireBaselineBeforeMeasure;

        return new IoTestCenterSnapshot(
            Fingerprint: BuildIoTestCenterFingerprint(),
            RoutingApplied: _ioTestCenterRoutingApplied,
            RoutingValid: inputValidation.IsValid && outputValidation.IsValid,
            UsesInternalRef: usesInternalRef,
            RequiresPhysicalRef: !usesInternalRef,
            CheckIoPassed: checkIoPassed,
            CheckIoFingerprintValid: checkIoFingerprintValid,
            OutOk: _outProbeOk || (checkIoResult?.OutputOk ?? false),
            MicOk: _micProbeOk || (checkIoResult?.MicOk ?? false),
            RefOk: _refProbeOk || (checkIoResult?.RefOk ?? false),
            Tone1kOk: checkIoResult is not null,
            ClipDetected: IsIoTestCenterClipDetected(),
            OutInPassed: _cableLoopbackDiagnosticPassed && outInFingerprintValid,
            OutInFingerprintValid: outInFingerprintValid,
            BaselineCalibrated: baselineMs is not null,
            BaselineRequiredForMeasure: baselineRequired,
            BaselineBlocksMeasure: baselineRequired && usesInternalRef,
            CheckIoMicStatus: ResolveIoTestCenterMicStatusText(),
            CheckIoOutStatus: ResolveIoTestCenterOutStatusText(),
            CheckIoRefStatus: ResolveIoTestCenterRefStatusText(),
            OutInVerdict: CableLoopbackDiagVerdictLine,
            BaselineStatus: baselineMs is { } ms ? $"{ms:0.00} ms" : "Not calibrated",
            CableLoopbackAnalyzerLine: _cableLoopbackDiagAnalyzerLine ?? string.Empty,
            CableLoopbackFrequencySanityLine: _cableLoopbackDiagFrequencySanityLine ?? string.Empty,
            CableLoopbackChannelSwapHint: _cableLoopbackDiagChannelSwapHint ?? string.Empty,
            MicUsableForMeasurement: mic.MicUsableForMeasurement,
            MicIsHardFail: mic.MicIsHardFail,
            LastMicTestStatus: mic.LastMicTestStatus,
            MicReadinessMessage: mic.MessageVi,
            MicProbeState: _micProbeState,
            OutProbeState: _outProbeState,
            RefProbeState: _refProbeState,
            MicProbeStatus: _micProbeStatusText,
            OutProbeStatus: _outProbeStatusText,
            RefProbeStatus: _refProbeStatusText,
            CurrentIoTestName: _currentIoTestName);
    }
}
