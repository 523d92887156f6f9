/*
 * Tests drive the audio I/O helpers one step of the measurement chain at a time: endpoint ids and
 * routing presets, PCM16 capture conversion and REF/MIC extraction, sweep routing to the outputs,
 * and channel-map validation. Further steps are the Check I/O verdict, measure gate and level
 * guide, the AutoEQ signal preflight, persistence of a passing check, I/O test center readiness
 * and the audio watch policy. Most signal tests build their inputs with ToneMetrics, which turns a
 * 1 kHz sine of a given amplitude into the channel metrics the evaluators take, so the level is
 * the only thing a row changes.
 */
using MineLix.Models;
using MineLix.Models.AutoEq;
using MineLix.Services.Analysis.AutoEq;
using MineLix.Services.Audio;
using MineLix.Services.Audio.Backends;
using MineLix.Services.Measurement;
using MineLix.Services.Ui;
using MineLix.ViewModels;
using NAudio.Wave;

namespace MineLix.Tests;

public class IoAudioTests
{
    /// <summary>
    /// Sample rate for every wave format and tone analysis here; the noise test also uses it as its
    /// sample count, giving one second of noise.
    /// </summary>
    private const int Rate = 48000;

    // Devices: the ASIO engine and the Smaart same-driver check read the driver index back
    // from the endpoint id; a WASAPI endpoint id is not taken for one.
    [Fact]
    public void AsioEndpointIdsCarryTheDriverIndex()
    {
        // Driver indices 3 and 12 go into an input id and an output id and must come back
        // unchanged from each.
        Assert.True(AsioEndpointIds.TryParseDriverIndex(AsioEndpointIds.InputId(3), out var input));
        Assert.True(AsioEndpointIds.TryParseDriverIndex(AsioEndpointIds.OutputId(12), out var output));
        Assert.Equal((3, 12), (input, output));
        // A WASAPI-style endpoint id must be rejected rather than parsed into a driver index.
        Assert.False(AsioEndpointIds.TryParseDriverIndex("{0.0.1.00000000}.{guid}", out _));
    }

    // Routing presets: the Smaart map applies only on the ASIO backend.
    [Theory]
    [InlineData("SmaartStyleAsioTf", AudioBackendKind.AsioExperimental, "Smaart ASIO TF channel map")]
    [InlineData("smaartstyleasiotf", AudioBackendKind.Wasapi, "WASAPI default stereo map")]
    [InlineData("nonsense", AudioBackendKind.Wasapi, "WASAPI default stereo map")]
    public void RoutingPresetResolvesTheChannelMap(string stored, AudioBackendKind active, string expectedNote)
    {
        // On the WASAPI backend the resolved map is the WASAPI default whatever the stored preset,
        // even an unparsable name, while on ASIO the ASIO preset yields the ASIO TF map; all three
        // rows put REF on input 0 and MIC on input 1.
        var preset = AudioRoutingConfigurationService.ParsePreset(stored);
        var mapping = AudioRoutingConfigurationService.ResolveMapping(preset, active, new WasapiBackendAdapter());
        Assert.Equal(expectedNote, mapping.Note);
        Assert.Equal(0, mapping.ReferenceInputChannel);
        Assert.Equal(1, mapping.MicrophoneInputChannel);
    }

    // Capture path: device PCM16 bytes become floats, and the routing's REF and MIC channels are
    // taken out of the interleaved block.
    [Fact]
    public void InterleavedCaptureSplitsIntoRefAndMicChannels()
    {
        // REF is read from input 2 and MIC from input 0 of a three-channel capture, so the middle
        // channel must be skipped.
        var mapping = AsioChannelMapHelper.BuildMapping(0, 1, refInputIndex: 2, micInputIndex: 0);
        var format = new WaveFormat(Rate, 16, 3);
        // Two interleaved frames of three channels, {1000, -5, 16384} and {-2000, -5, -16384}:
        // channel 2 gives 16384/32768 = 0.5 and -0.5, channel 0 gives 1000/32768 and -2000/32768,
        // and the -5 in channel 1 belongs to neither.
        short[] frames = { 1000, -5, 16384, -2000, -5, -16384 };
        var raw = new byte[frames.Length * 2];
        Buffer.BlockCopy(frames, 0, raw, 0, raw.Length);

        var floats = new float[frames.Length];
        // The return value is the number of samples written, here all six, counted across channels
        // rather than per frame.
        Assert.Equal(6, WaveFormatHelpers.ConvertToFloat(raw, format, floats));
        var reference = InterleavedAudioDownmix.ExtractChannel(floats, 3, mapping.ReferenceInputChannel!.Value);
        var mic = InterleavedAudioDownmix.ExtractChannel(floats, 3, mapping.MicrophoneInputChannel!.Value);

        Assert.Equal(new[] { 0.5f, -0.5f }, reference);
        Assert.Equal(new[] { 1000f / 32768f, -2000f / 32768f }, mic);
    }

    // Playback path: extensible mix formats are read through their sub-format.
    [Theory]
    [InlineData(32, true, false, "48000 Hz · 2 ch · float32")]
    [InlineData(16, false, true, "48000 Hz · 2 ch · PCM16")]
    public void ExtensibleMixFormatsAreRecognised(int bits, bool isFloat, bool isPcm16, string brief)
    {
        var format = new WaveFormatExtensible(Rate, bits, 2);
        Assert.Equal(isFloat, WaveFormatHelpers.IsFloat32WaveFormat(format));
        Assert.Equal(isPcm16, WaveFormatHelpers.IsPcm16WaveFormat(format));
        Assert.Equal(brief, WaveFormatHelpers.DescribeBrief(format));
        // An 8-bit mono format is not converted, and ConvertToFloat reports that with -1 instead
        // of a sample count.
        Assert.Equal(-1, WaveFormatHelpers.ConvertToFloat(new byte[8], new WaveFormat(Rate, 8, 1), new float[8]));
    }

    // Sweep playback: excitation on the speaker output, the same signal mirrored on REF send.
    [Fact]
    public void MonoSweepIsRoutedToSpeakerAndRefSend()
    {
        // Excitation goes to output 2 and REF send to output 0; the last two arguments put REF on
        // input 0 and MIC on input 1.
        var mapping = AsioChannelMapHelper.BuildMapping(2, 0, 0, 1);
        var routed = SweepPlaybackChannelRouter.RouteMonoSweepToOutputs(new[] { 0.25f, -0.5f }, 4, mapping);
        // With four output channels each mono sample fills one frame of four: outputs 0 and 2
        // carry 0.25 and then -0.5, while outputs 1 and 3 stay silent.
        Assert.Equal(new[] { 0.25f, 0f, 0.25f, 0f, -0.5f, 0f, -0.5f, 0f }, routed);
    }

    [Theory]
    [InlineData(0, 1, 1, 1, "REF input and MIC input must be different")]
    [InlineData(0, 0, 0, 1, "REF Send output must differ")]
    [InlineData(4, 1, 0, 1, "OUT excitation=4")]
    [InlineData(0, 1, 0, 2, "IN mic=2")]
    public void InvalidChannelMapsAreRefused(int exc, int refOut, int refIn, int mic, string expected)
    {
        // Both channel counts are 2, so each row breaks one rule: REF and MIC on the same input,
        // excitation and REF send on the same output, excitation on output 4, or MIC on input 2,
        // the last two past index 1. Every message must carry the common prefix and name the rule
        // it breaks.
        var ok = AsioChannelMapHelper.TryValidateForMeasure(
            AsioChannelMapHelper.BuildMapping(exc, refOut, refIn, mic), 2, 2, out var error);
        Assert.False(ok);
        Assert.Contains(expected, error);
        Assert.StartsWith("ASIO channel map:", error);
    }

    // Beta I/O check: the verdict for a clean tone, silence and a clipped tone on the MIC.
    [Theory]
    [InlineData(0.09, BetaIoCheckState.Pass, BetaIoCheckDisplayHelper.MicMissingToneMessageVi, false)]
    [InlineData(0.0, BetaIoCheckState.Fail, BetaIoCheckDisplayHelper.MicMissingToneMessageVi, true)]
    [InlineData(1.0, BetaIoCheckState.Fail, BetaIoCheckDisplayHelper.ClippingMessageVi, true)]
    public void BetaIoCheckVerdictFollowsTheMicTone(double amplitude, BetaIoCheckState expected, string failMessage, bool isFail)
    {
        var mic = ToneMetrics(amplitude);
        // REF is silent and not required, so only the MIC tone decides: 0.09 passes, silence fails
        // as a missing tone and full-scale 1.0 fails as clipping.
        var result = BetaIoCheckEvaluator.EvaluateSignal(
            mic, ToneMetrics(0.0), requiresRef: false, outputPlaybackOk: true,
            "Wasapi", "", micChannel: 1, refChannel: 0, outputChannel: 0, routingFingerprint: "fp");

        Assert.Equal(expected, result.State);
        Assert.Equal(!isFail, result.MicOk);
        if (isFail)
            Assert.Equal(failMessage, result.MessageVi);
        // The routing fingerprint is kept only on a pass, so a failed check cannot match the
        // current fingerprint "fp" and open the measure gate in the next assert.
        Assert.Equal(isFail ? null : "fp", result.RoutingFingerprint);
        Assert.Equal(!isFail, BetaIoCheckGateHelper.IsMeasureAllowed(true, result.State, result.RoutingFingerprint, "fp"));
    }

    [Fact]
    public void BetaIoCheckFailsWhenNoToneWasPlayed()
    {
        // Both channels carry a clean tone, yet the check fails because the output playback flag
        // is false, so the output failure outranks good inputs and sets the output message.
        var result = BetaIoCheckEvaluator.EvaluateSignal(
            ToneMetrics(0.09), ToneMetrics(0.09), requiresRef: true, outputPlaybackOk: false,
            "AsioExperimental", "Drv", 1, 0, 0, "fp");
        Assert.Equal(BetaIoCheckState.Fail, result.State);
        Assert.False(result.OutputOk);
        Assert.Equal("Không phát được tone 1 kHz. Kiểm tra output soundcard.", result.MessageVi);
        Assert.Equal("OUT: FAIL", BetaIoCheckDisplayHelper.FormatOutputResultLine(result.OutputOk, result.State));
    }

    // MIC level guide of the Check I/O log: hot peak, silence, low level, then a healthy tone.
    [Theory]
    [InlineData(1.0, BetaIoCheckLevelGuideHelper.MicLevelKind.TooHot)]
    [InlineData(0.0, BetaIoCheckLevelGuideHelper.MicLevelKind.Silent)]
    [InlineData(0.005, BetaIoCheckLevelGuideHelper.MicLevelKind.TooLow)]
    [InlineData(0.2, BetaIoCheckLevelGuideHelper.MicLevelKind.Healthy)]
    public void MicLevelGuideClassifiesTheCapture(double amplitude, BetaIoCheckLevelGuideHelper.MicLevelKind expected)
    {
        var metrics = ToneMetrics(amplitude);
        // Tone power is measured on the same sine ToneMetrics uses, so the metrics and the tone
        // describe one capture.
        var tone = AutoEqSignalPreflightToneAnalyzer.MeasureTonePowerDbFs(TestSignals.Sine(1000, amplitude, 1), Rate, 1000.0);
        Assert.Equal(expected, BetaIoCheckLevelGuideHelper.ClassifyMicLevel(metrics, tone));
        // The hint list is empty only for a healthy level; each of the other three classes yields
        // at least one hint.
        Assert.Equal(expected == BetaIoCheckLevelGuideHelper.MicLevelKind.Healthy,
            BetaIoCheckLevelGuideHelper.CollectLevelGuideHints(metrics, tone).Count == 0);
    }

    // AutoEQ signal preflight: room noise alone is not taken for the 1 kHz tone.
    [Fact]
    public void BroadbandNoiseWithoutToneIsNotTakenForTheTone()
    {
        // A fixed seed keeps the noise the same on every run; Rate samples give one second of
        // uniform noise within ±0.01.
        var rng = new Random(1);
        var noise = Enumerable.Range(0, Rate).Select(_ => (float)(0.01 * (rng.NextDouble() * 2 - 1))).ToArray();

        // With an empty RMS history, neither the tone nor a wrong tone may be reported from noise
        // alone.
        var (tone, wrong, _) = AutoEqSignalPreflightToneAnalyzer.Analyze(noise, Rate, 1000.0, Array.Empty<double>());

        Assert.False(tone);
        Assert.False(wrong);
    }

    // A low MIC beside a missing REF fails the preflight rather than passing with a warning.
    [Fact]
    public void PreflightFailsWhenOneChannelIsLowAndTheOtherMissing()
    {
        // MIC at 0.007 is rated Low and a silent REF counts as missing; under a default routing
        // context the pair fails with the REF-missing reason instead of a warning.
        var result = AutoEqSignalPreflightEvaluator.Evaluate(ToneMetrics(0.007), ToneMetrics(0.0), new AutoEqSignalPreflightRoutingContext());

        Assert.Equal(AutoEqSignalChannelStatus.Low, result.MicStatus);
        Assert.Equal(AutoEqSignalPreflightStatus.Fail, result.Status);
        Assert.Equal(AutoEqSignalPreflightEvaluator.RefMissingMessage, result.FailReason);
    }

    // A saved pass survives a settings round trip; unreadable or fingerprint-less JSON does not.
    [Theory]
    [InlineData(null, false)]
    [InlineData("{not json", false)]
    [InlineData("{\"RoutingFingerprint\":\"\"}", false)]
    public void BetaIoCheckPassPersistence(string? storedJson, bool expected)
    {
        var settings = new UserAppSettings();
        var pass = new BetaIoCheckPersistence.PassSnapshot
        {
            RoutingFingerprint = "mic|out|1|0",
            PassedAtUtc = new DateTime(2024, 5, 1, 8, 0, 0, DateTimeKind.Utc),
            OutputOk = true,
            MicOk = true
        };
        // The pass is serialized into the settings and read back; RefOk was never set, so it reads
        // back false.
        BetaIoCheckPersistence.CapturePassToSettings(settings, pass);
        Assert.True(BetaIoCheckPersistence.TryReadPassFromSettings(settings, out var read));
        Assert.Equal(pass.RoutingFingerprint, read.RoutingFingerprint);
        Assert.Equal(pass.PassedAtUtc, read.PassedAtUtc);
        Assert.False(read.RefOk);

        // The stored JSON is then overwritten: null, text that is not JSON, and JSON with an empty
        // fingerprint all make the read report no pass.
        settings.BetaIoCheckPassJson = storedJson!;
        Assert.Equal(expected, BetaIoCheckPersistence.TryReadPassFromSettings(settings, out _));
    }

    // I/O test center: ready only with applied routing and passing OUT, MIC and REF.
    [Theory]
    [InlineData(true, true, IoTestCenterChannelProbeState.Ok, true, "YES")]
    [InlineData(false, true, IoTestCenterChannelProbeState.Ok, false, "NO")]
    [InlineData(true, false, IoTestCenterChannelProbeState.Ok, false, "NO")]
    [InlineData(true, true, IoTestCenterChannelProbeState.Timeout, false, "NO")]
    public void IoTestCenterReadiness(bool routingApplied, bool outOk, IoTestCenterChannelProbeState micProbe, bool ready, string readyLed)
    {
        // The status text follows the probe state, so the helper gets a consistent pair.
        var micStatus = micProbe == IoTestCenterChannelProbeState.Ok ? "OK" : "Timeout";
        var mic = IoMicReadinessHelper.EvaluateProbeOutcome(micProbe, micStatus);
        // Every other field holds a passing or neutral value, so only routingApplied, OUT and the
        // MIC probe vary from row to row; readiness needs all three, and the LED reads YES or NO
        // to match.
        var snapshot = new IoTestCenterSnapshot(
            "fp", routingApplied, true, UsesInternalRef: true, RequiresPhysicalRef: false,
            CheckIoPassed: true, CheckIoFingerprintValid: true, outOk, MicOk: mic.MicUsableForMeasurement,
            RefOk: true, Tone1kOk: true, ClipDetected: false, OutInPassed: false, OutInFingerprintValid: false,
            BaselineCalibrated: false, BaselineRequiredForMeasure: false, BaselineBlocksMeasure: false,
            "OK", "OK", "Internal OK", "", "", "", "", "",
            MicUsableForMeasurement: mic.MicUsableForMeasurement, MicIsHardFail: mic.MicIsHardFail,
            LastMicTestStatus: mic.LastMicTestStatus, MicProbeState: micProbe, MicProbeStatus: micStatus);

        var evaluation = IoTestCenterStatusHelper.Evaluate(snapshot);
        Assert.Equal(ready, evaluation.ReadyToMeasure);
        Assert.Equal(readyLed, evaluation.ReadyLed);
    }

    // Audio I/O watch: during a measurement only a lost driver or an engine error is surfaced;
    // a stalled monitor stream matters only while the monitor runs.
    [Theory]
    [InlineData(AudioIoFaultKind.DriverMissing, false, true, true)]
    [InlineData(AudioIoFaultKind.EngineError, false, true, true)]
    [InlineData(AudioIoFaultKind.CaptureStalled, true, true, false)]
    [InlineData(AudioIoFaultKind.CaptureStalled, true, false, true)]
    [InlineData(AudioIoFaultKind.CaptureStalled, false, false, false)]
    public void AudioIoFaultsAreActionableByContext(AudioIoFaultKind kind, bool monitorActive, bool measuring, bool expected)
    {
        var probe = new AudioIoConnectionProbeResult(false, "x", kind);
        // A missing driver or an engine error counts while measuring even with the monitor off. A
        // stalled capture counts only while the monitor runs and no measurement is under way, and
        // not at all with neither.
        Assert.Equal(expected, AudioIoWatchPolicyHelper.IsFaultActionable(probe, monitorActive, measuring));
    }

    [Fact]
    public void AsioDriverPresenceUsesTheCacheOnlyWhenEnumerationFails()
    {
        var cached = new[] { "Focusrite USB ASIO" };
        // With the third argument false, the empty enumerated list is set aside and the cached
        // name decides. It matches regardless of case, so the driver is healthy.
        Assert.True(AudioIoConnectionProbeHelper.ResolveAsioDriverPresence("focusrite usb asio", Array.Empty<string>(), false, cached).IsHealthy);
        // With that argument true, the empty enumerated list decides and the driver is reported
        // missing, a fault that asks the user to confirm a hardware reconnect.
        var gone = AudioIoConnectionProbeHelper.ResolveAsioDriverPresence("Focusrite USB ASIO", Array.Empty<string>(), true, cached);
        Assert.Equal(AudioIoFaultKind.DriverMissing, gone.FaultKind);
        Assert.True(AudioIoWatchPolicyHelper.ShouldConfirmHardwareReconnect(gone.FaultKind));
    }

    /// <summary>
    /// Builds the metrics the preflight and Check I/O evaluators read from a 1 kHz sine of the
    /// given amplitude: RMS and peak in dBFS, the linear peak, and the tone analysis results.
    /// </summary>
    private static AutoEqSignalPreflightChannelMetrics ToneMetrics(double amplitude)
    {
        var samples = TestSignals.Sine(1000, amplitude, 1);
        // One channel, index 0, since the sine is mono.
        var rmsDb = InputChannelLevelHelper.LinearToDbfs(InputChannelLevelHelper.ComputeRmsLinear(samples, 1, 0));
        var peak = InputChannelLevelHelper.ComputePeakAbs(samples, 1, 0);
        // The RMS history is the same reading repeated 30 times, a perfectly steady level that
        // Analyze also receives.
        var rmsSeries = Enumerable.Repeat(rmsDb, 30).ToList();
        var (tone, wrong, stability) = AutoEqSignalPreflightToneAnalyzer.Analyze(samples, Rate, 1000.0, rmsSeries);
        return new AutoEqSignalPreflightChannelMetrics
        {
            RmsDbFs = rmsDb,
            PeakDbFs = InputChannelLevelHelper.LinearToDbfs(peak),
            PeakAbsLinear = peak,
            RmsSamplesDbFs = rmsSeries,
            ToneDetected = tone,
            WrongTone = wrong,
            ToneStabilityScore = stability
        };
    }
}
