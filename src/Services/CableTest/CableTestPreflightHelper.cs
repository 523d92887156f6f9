/*
 * Pure static decisions for the cable test: whether it may start, whether it blocks main
 * measurement or the input monitor, whether the operator panel mirrors the main meters, and a
 * wrapper that turns reference and captured audio into a response curve. Evaluate reads a
 * caller-built Input snapshot and reports the first blocking condition in a fixed priority order.
 * None of these methods keeps state between calls.
 */
namespace MineLix.Services.CableTest;

/// <summary>
/// Preflight checks that decide whether a cable test may start.
/// </summary>
public static class CableTestPreflightHelper
{
    /// <summary>
    /// Reason codes that go with each Result; None means the start is allowed.
    /// </summary>
    public enum BlockReason
    {
        None,
        AlreadyRunning,
        Measuring,
        SweepFinalizing,
        EngineBusy,
        AudioBackendPending,
        IoNotConfigured,
        RtaActive,
    }

    /// <summary>
    /// Snapshot of the application flags, filled by the caller before each call to Evaluate.
    /// </summary>
    public sealed record Input(
        bool IsCableTestRunning,
        bool IsMeasuring,
        bool IsSweepFinalizeInFlight,
        bool IsMeasureSessionBusy,
        bool IsMeasureRunGateBusy,
        bool IsAudioBackendPendingRestart,
        bool IsAudioEngineReady,
        bool HasInputDevice,
        bool HasOutputDevice,
        bool IsPinkRtaLiveActive,
        bool IsInputMonitorActive,
        bool AmbientRtaLiveEnabled);

    /// <summary>
    /// A failed check carries a user-facing message; a passing one has an empty message and None.
    /// </summary>
    public sealed record Result(bool Ok, string Message, BlockReason Reason);

    /// <summary>
    /// True when any one of the three flags is set, so a running sweep analysis alone still counts
    /// as busy.
    /// </summary>
    public static bool IsMeasureSessionBusy(
        bool isMeasuring,
        bool isSweepFinalizeInFlight,
        bool isSweepAnalysisRunning) =>
        isMeasuring || isSweepFinalizeInFlight || isSweepAnalysisRunning;

    /// <summary>
    /// The checks run in order and the first match wins: if a measurement is running and no devices
    /// are selected, the result is Measuring, not IoNotConfigured.
    /// </summary>
    public static Result Evaluate(Input input)
    {
        if (input.IsCableTestRunning)
            return Block(BlockReason.AlreadyRunning, "Cable test is already running.");

        if (input.IsMeasuring)
            return Block(BlockReason.Measuring, "Stop measurement first.");

        if (input.IsSweepFinalizeInFlight)
            return Block(BlockReason.SweepFinalizing, "Sweep is still finalizing — wait a moment.");

        // Either busy flag is enough to report EngineBusy.
        if (input.IsMeasureSessionBusy || input.IsMeasureRunGateBusy)
            return Block(BlockReason.EngineBusy, "Measure session busy — wait for audio engine to finish.");

        // A pending backend restart blocks only while the engine is not ready; if the engine is
        // already ready, the check passes.
        if (input.IsAudioBackendPendingRestart && !input.IsAudioEngineReady)
            return Block(BlockReason.AudioBackendPending, "Audio backend busy — try again.");

        if (!input.HasInputDevice || !input.HasOutputDevice)
            return Block(BlockReason.IoNotConfigured, "Select input and output devices first.");

        return new Result(true, string.Empty, BlockReason.None);
    }

    /// <summary>Main measure must not start while cable sweep owns the session.</summary>
    public static bool BlocksMainMeasure(bool isCableTestRunning) => isCableTestRunning;

    /// <summary>
    /// Input monitor must not resume when cable test or calibration plays reference / captures sweep.
    /// </summary>
    public static bool BlocksInputMonitorResume(
        bool isCableTestRunning,
        bool isCableCalibrationRunning) =>
        isCableTestRunning || isCableCalibrationRunning;

    /// <summary>
    /// Every block result has Ok set to false.
    /// </summary>
    private static Result Block(BlockReason reason, string message) =>
        new Result(false, message, reason);
}

/// <summary>
/// Mirroring needs the panel shown and operator mode on, and neither the test nor its calibration
/// running.
/// </summary>
public static class CableTestPreflightMeterHelper
{
    /// <summary>
    /// Operator cable test can mirror the live RTA / pink-noise meters on the main window.
    /// Blocks while the cable test or its calibration is running.
    /// </summary>
    public static bool ShouldMirrorMainMeters(
        bool showCableTestPanel,
        bool isOperatorMode,
        bool isCableTestRunning,
        bool isCalibrationRunning) =>
        showCableTestPanel && isOperatorMode && !isCableTestRunning && !isCalibrationRunning;
}

public static class CableTestResponseCurveHelper
{
    /// <summary>Capture vs reference transfer line.</summary>
    public static (double[] FrequencyHz, double[] MagnitudeDb, double[] PhaseDeg) Compute(
        ReadOnlySpan<float> referenceMono,
        ReadOnlySpan<float> alignedCapturedMono,
        int sampleRate,
        double freqMinHz,
        double freqMaxHz,
        bool smoothSixthOctave = false)
    {
        // The final argument is always false here; only the frequency, magnitude and phase arrays
        // are returned.
        CableSweepTransferAnalyzer.TransferResult result =
            CableSweepTransferAnalyzer.AnalyzeReal(
                referenceMono,
                alignedCapturedMono,
                sampleRate,
                freqMinHz,
                freqMaxHz,
                smoothSixthOctave,
                false);
        return (result.FrequencyHz, result.MagnitudeDb, result.PhaseDeg);
    }
}
