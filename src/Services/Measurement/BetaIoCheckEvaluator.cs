/*
 * Decides the outcome of a Check I/O run for MIC, REF and output routing. TryEvaluateRoutingGuards
 * rejects channel layouts before any signal is read and returns null when no rule applies.
 * EvaluateSignal grades the measured channel metrics through AutoEqSignalPreflightEvaluator. When
 * a REF is required, it also derives output health from the REF channel, then maps the statuses to
 * Pass, Warning or Fail. Only a Pass result carries the routing fingerprint.
 */
using MineLix.Models;
using MineLix.Models.AutoEq;
using MineLix.Services.Analysis.AutoEq;
using MineLix.Services.Ui;

namespace MineLix.Services.Measurement;

public static class BetaIoCheckEvaluator
{
    public static BetaIoCheckResult? TryEvaluateRoutingGuards(
        bool isSmaartAsio,
        bool isExternalRef,
        int micChannel,
        int refChannel,
        int captureChannelCount,
        string backendName,
        string driverName,
        int outputChannel)
    {
        // Rules run in order and the first match wins. Under Smaart ASIO, equal REF/MIC channels
        // are checked before the capture channel count, so a one-channel setup with equal channels
        // reports the duplicate message.
        if (isSmaartAsio && micChannel == refChannel)
            return FailDuplicateRefMic(backendName, driverName, micChannel, refChannel, outputChannel);

        if (isSmaartAsio && captureChannelCount < 2)
            return Fail("Smaart ASIO TF cần interface thu ít nhất 2 kênh input (REF + MIC).", backendName, driverName, micChannel, refChannel, outputChannel);

        // Without Smaart ASIO, duplicate channels are rejected only when an external REF is in
        // use.
        if (!isSmaartAsio && isExternalRef && micChannel == refChannel)
            return FailDuplicateRefMic(backendName, driverName, micChannel, refChannel, outputChannel);

        return null;
    }

    public static BetaIoCheckResult EvaluateSignal(
        AutoEqSignalPreflightChannelMetrics mic,
        AutoEqSignalPreflightChannelMetrics reference,
        bool requiresRef,
        bool outputPlaybackOk,
        string backendName,
        string driverName,
        int micChannel,
        int refChannel,
        int outputChannel,
        string? routingFingerprint)
    {
        // MIC and REF go through the same evaluator with a different second argument. When no REF
        // is required, its status is fixed at Ok, so it cannot affect the state.
        var micStatus = AutoEqSignalPreflightEvaluator.EvaluateChannel(mic, false, out _);
        var refStatus = requiresRef
            ? AutoEqSignalPreflightEvaluator.EvaluateChannel(reference, true, out _)
            : AutoEqSignalChannelStatus.Ok;

        bool micOk = micStatus == AutoEqSignalChannelStatus.Ok;
        bool refOk = !requiresRef || refStatus == AutoEqSignalChannelStatus.Ok;
        bool outputOk = EvaluateOutputOk(outputPlaybackOk, requiresRef, reference, refStatus);

        var state = ResolveState(micStatus, refStatus, requiresRef, outputOk);
        var messageVi = BetaIoCheckDisplayHelper.FormatCheckIoFailMessageVi(
            state, micStatus, refStatus, requiresRef,
            outputPlaybackOk, outputOk,
            mic.ToneDetected, reference.ToneDetected);

        // dBFS values are recorded for both channels even when no REF is required. The routing
        // fingerprint is kept only on Pass, so a Warning result stores null.
        return new BetaIoCheckResult
        {
            State = state,
            MicOk = micOk,
            RefOk = refOk,
            OutputOk = outputOk,
            MicDbfs = mic.RmsDbFs,
            RefDbfs = reference.RmsDbFs,
            MessageVi = messageVi,
            CheckedAt = DateTime.UtcNow,
            BackendName = backendName,
            DriverName = driverName,
            MicChannel = micChannel,
            RefChannel = refChannel,
            OutputChannel = outputChannel,
            RoutingFingerprint = state == BetaIoCheckState.Pass ? routingFingerprint : null
        };
    }

    /// <summary>
    /// Smaart ASIO always needs a REF channel; otherwise only an external REF does.
    /// </summary>
    public static bool RequiresRefChannel(bool isSmaartAsio, bool isExternalRef)
        => isSmaartAsio || isExternalRef;

    /// <summary>
    /// Output can only be confirmed when playback started, and without a REF requirement that is
    /// enough. With a REF, the tone must be seen on REF and REF must be neither Missing nor
    /// WrongTone. A Low, Unstable or Clipping REF still counts as output OK here and is judged by
    /// ResolveState.
    /// </summary>
    public static bool EvaluateOutputOk(
        bool playbackStarted,
        bool requiresRef,
        AutoEqSignalPreflightChannelMetrics reference,
        AutoEqSignalChannelStatus refStatus)
    {
        if (!playbackStarted)
            return false;

        if (!requiresRef)
            return true;

        return reference.ToneDetected
               && refStatus != AutoEqSignalChannelStatus.Missing
               && refStatus != AutoEqSignalChannelStatus.WrongTone;
    }

    /// <summary>
    /// Checks run from most to least severe. No output, Clipping or Missing, and WrongTone or
    /// Unstable all fail; Low on a used channel gives Warning. Pass needs every used channel Ok,
    /// and any other status falls through to Fail. For example, MIC Low with REF Ok gives Warning,
    /// while MIC Ok with a clipping REF fails even though output is OK.
    /// </summary>
    private static BetaIoCheckState ResolveState(
        AutoEqSignalChannelStatus mic,
        AutoEqSignalChannelStatus reference,
        bool requiresRef,
        bool outputOk)
    {
        if (!outputOk)
            return BetaIoCheckState.Fail;

        // The is-or pattern is a single operand of &&, so the REF half applies only when
        // requiresRef is true.
        bool hardFail = mic is AutoEqSignalChannelStatus.Clipping or AutoEqSignalChannelStatus.Missing
                        || (requiresRef && reference is AutoEqSignalChannelStatus.Clipping or AutoEqSignalChannelStatus.Missing);
        if (hardFail)
            return BetaIoCheckState.Fail;

        bool badSignal = mic is AutoEqSignalChannelStatus.WrongTone or AutoEqSignalChannelStatus.Unstable
                         || (requiresRef && reference is AutoEqSignalChannelStatus.WrongTone or AutoEqSignalChannelStatus.Unstable);
        if (badSignal)
            return BetaIoCheckState.Fail;

        bool warn = mic == AutoEqSignalChannelStatus.Low
                    || (requiresRef && reference == AutoEqSignalChannelStatus.Low);
        if (warn)
            return BetaIoCheckState.Warning;

        if (mic == AutoEqSignalChannelStatus.Ok && (!requiresRef || reference == AutoEqSignalChannelStatus.Ok))
            return BetaIoCheckState.Pass;

        return BetaIoCheckState.Fail;
    }

    /// <summary>
    /// Only this path sets IsDuplicateRefMicRouting.
    /// </summary>
    private static BetaIoCheckResult FailDuplicateRefMic(
        string backendName,
        string driverName,
        int micChannel,
        int refChannel,
        int outputChannel)
        => Fail("REF và MIC không được trùng kênh.", backendName, driverName, micChannel, refChannel, outputChannel, isDuplicateRefMicRouting: true);

    /// <summary>
    /// Routing failures mark all three checks failed and leave the dBFS values and fingerprint
    /// unset, since no signal was measured.
    /// </summary>
    private static BetaIoCheckResult Fail(
        string messageVi,
        string backendName,
        string driverName,
        int micChannel,
        int refChannel,
        int outputChannel,
        bool isDuplicateRefMicRouting = false)
        => new()
        {
            State = BetaIoCheckState.Fail,
            MicOk = false,
            RefOk = false,
            OutputOk = false,
            MessageVi = messageVi,
            CheckedAt = DateTime.UtcNow,
            BackendName = backendName,
            DriverName = driverName,
            MicChannel = micChannel,
            RefChannel = refChannel,
            OutputChannel = outputChannel,
            IsDuplicateRefMicRouting = isDuplicateRefMicRouting
        };
}
