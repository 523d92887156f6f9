using MineLix.Models;
using MineLix.Models.AutoEq;

namespace MineLix.Services.Ui;

/// <summary>
/// Pill texts, kinds and result lines of the Check I/O panel. The channel pill texts are the ones
/// IoTestCenterStatusHelper maps to LEDs ("OK", "LOW", "MISSING", "CLIP", "UNSTABLE", "WRONG TONE").
/// </summary>
public static class BetaIoCheckDisplayHelper
{
    public const string ClippingMessageVi = "Tín hiệu quá lớn, giảm gain soundcard.";

    public const string MicMissingToneMessageVi =
        "MIC không nhận được tone 1 kHz. Kiểm tra micro, gain hoặc loa có phát ra không.";

    public static string FormatChannelPill(AutoEqSignalChannelStatus status) =>
        status switch
        {
            AutoEqSignalChannelStatus.Ok => "OK",
            AutoEqSignalChannelStatus.Low => "LOW",
            AutoEqSignalChannelStatus.Missing => "MISSING",
            AutoEqSignalChannelStatus.Clipping => "CLIP",
            AutoEqSignalChannelStatus.Unstable => "UNSTABLE",
            AutoEqSignalChannelStatus.WrongTone => "WRONG TONE",
            _ => "—"
        };

    /// <summary>Low and Unstable still allow a measurement, so they only warn.</summary>
    public static OperatorStatusKind MapChannelKind(AutoEqSignalChannelStatus status) =>
        status switch
        {
            AutoEqSignalChannelStatus.Ok => OperatorStatusKind.Ready,
            AutoEqSignalChannelStatus.Low or AutoEqSignalChannelStatus.Unstable => OperatorStatusKind.Warning,
            AutoEqSignalChannelStatus.NotTested => OperatorStatusKind.Unknown,
            _ => OperatorStatusKind.Fail
        };

    public static string FormatChannelResultLine(string channelLabel, AutoEqSignalChannelStatus status) =>
        $"{channelLabel}: {FormatChannelPill(status)}";

    /// <summary>The output result is known only once a check has finished.</summary>
    public static string FormatOutputPill(bool outputOk, BetaIoCheckState state) =>
        state switch
        {
            BetaIoCheckState.NotChecked => "—",
            BetaIoCheckState.Checking => "Testing",
            _ => outputOk ? "OK" : "FAIL"
        };

    public static OperatorStatusKind MapOutputKind(bool outputOk, BetaIoCheckState state) =>
        state switch
        {
            BetaIoCheckState.NotChecked => OperatorStatusKind.Unknown,
            BetaIoCheckState.Checking => OperatorStatusKind.Pending,
            _ => outputOk ? OperatorStatusKind.Ready : OperatorStatusKind.Fail
        };

    public static string FormatOutputResultLine(bool outputOk, BetaIoCheckState state) =>
        "OUT: " + FormatOutputPill(outputOk, state);

    /// <summary>"Check I/O: PASS — message"; a blank message leaves only the state.</summary>
    public static string FormatStateLine(BetaIoCheckState state, string? message)
    {
        var label = state switch
        {
            BetaIoCheckState.NotChecked => "chưa kiểm tra",
            BetaIoCheckState.Checking => "đang kiểm tra…",
            BetaIoCheckState.Pass => "PASS",
            BetaIoCheckState.Warning => "WARNING",
            BetaIoCheckState.Fail => "FAIL",
            _ => "LỖI"
        };

        return string.IsNullOrWhiteSpace(message)
            ? $"Check I/O: {label}"
            : $"Check I/O: {label} — {message}";
    }

    /// <summary>
    /// One Vietnamese message for the result. Output problems come first (no tone played, or no
    /// tone back on REF), then the MIC, then the REF channel.
    /// </summary>
    public static string FormatCheckIoFailMessageVi(
        BetaIoCheckState state,
        AutoEqSignalChannelStatus micStatus,
        AutoEqSignalChannelStatus refStatus,
        bool requiresRef,
        bool outputPlaybackOk,
        bool outputOk,
        bool micToneDetected,
        bool refToneDetected)
    {
        if (state == BetaIoCheckState.Pass)
            return "Check I/O PASS — MIC / REF / OUT OK.";
        if (!outputPlaybackOk)
            return "Không phát được tone 1 kHz. Kiểm tra output soundcard.";
        if (requiresRef && !outputOk)
        {
            return refToneDetected
                ? "REF nhận tín hiệu nhưng không đúng tone — kiểm tra dây loopback OUT → REF."
                : "REF không nhận được tone — kiểm tra dây loopback OUT → REF.";
        }

        var micReason = DescribeChannelProblemVi("MIC", micStatus, micToneDetected);
        if (micReason is not null)
            return micReason;
        if (requiresRef)
        {
            var refReason = DescribeChannelProblemVi("REF", refStatus, refToneDetected);
            if (refReason is not null)
                return refReason;
        }

        return state == BetaIoCheckState.Warning
            ? "Check I/O WARNING — vẫn đo được."
            : "Check I/O chưa đạt. Vui lòng kiểm tra MIC / REF / OUT.";
    }

    /// <summary>
    /// The clipping and missing-MIC-tone texts are matched word for word by
    /// BetaIoCheckDiagnosticsHelper, which adds its hints to them.
    /// </summary>
    private static string? DescribeChannelProblemVi(string label, AutoEqSignalChannelStatus status, bool toneDetected) =>
        status switch
        {
            AutoEqSignalChannelStatus.Clipping => ClippingMessageVi,
            AutoEqSignalChannelStatus.Missing when !toneDetected && label == "MIC" => MicMissingToneMessageVi,
            AutoEqSignalChannelStatus.Missing => toneDetected
                ? $"{label} quá nhỏ — tăng gain."
                : $"{label} không có tín hiệu — kiểm tra dây, phantom và gain.",
            AutoEqSignalChannelStatus.WrongTone => $"{label} nhận sai tone — kiểm tra kênh input.",
            AutoEqSignalChannelStatus.Unstable => $"{label} tone không ổn định — kiểm tra nhiễu.",
            AutoEqSignalChannelStatus.Low => $"{label} hơi thấp — vẫn đo được, nên tăng gain.",
            _ => null
        };
}
