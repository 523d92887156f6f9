/*
 * Turns a MIC probe result into one Evaluation that carries the status text, whether measurement
 * may go ahead, whether the failure is hard, the LED label and a message. EvaluateProbeOutcome
 * uses a detailed AutoEq channel status when one is given and tested. Otherwise it maps the probe
 * state, and for a failed probe it sorts the status text through EvaluateProbeFailureText. Four
 * private factories set the flag combinations: Pass and Warning allow measurement, HardFail blocks
 * it and marks a hard failure, and NotTested blocks it without marking one.
 */
using System;
using MineLix.Models;
using MineLix.Models.AutoEq;

namespace MineLix.Services.Ui;

/// <summary>Maps MIC probe outcome to continue readiness: WARNING allows; strong FAIL blocks.</summary>
public static class IoMicReadinessHelper
{
    public const string ResultPass = "PASS";
    public const string ResultWarning = "WARNING";
    public const string ResultFail = "FAIL";
    public const string ResultNotTested = "NotTested";
    public const string UsableWarningReadyLineVi = "MIC usable — warning only. Measurement allowed.";

    /// <summary>
    /// MicUsableForMeasurement and MicIsHardFail are never both true, and NotTested is the only
    /// result where both are false.
    /// </summary>
    public sealed record Evaluation(
        string LastMicTestStatus,
        bool MicUsableForMeasurement,
        bool MicIsHardFail,
        string MicLed,
        string? MessageVi);

    /// <summary>
    /// Low and Unstable only warn, while Missing, WrongTone and Clipping block. Any other value,
    /// NotTested included, also blocks with the "chưa test" message. Each HardFail here passes
    /// ResultFail as the LED label.
    /// </summary>
    public static Evaluation EvaluateChannelStatus(AutoEqSignalChannelStatus status) =>
        status switch
        {
            AutoEqSignalChannelStatus.Ok => Pass("OK"),
            AutoEqSignalChannelStatus.Low => Warning("MIC hơi thấp nhưng vẫn dùng được."),
            AutoEqSignalChannelStatus.Unstable => Warning("Tone hơi không ổn định nhưng vẫn dùng được."),
            AutoEqSignalChannelStatus.Missing => HardFail(ResultFail, "MIC chưa đạt: không có tín hiệu"),
            AutoEqSignalChannelStatus.WrongTone => HardFail(ResultFail, "MIC chưa đạt: sai kênh"),
            AutoEqSignalChannelStatus.Clipping => HardFail(ResultFail, "MIC chưa đạt: clipping"),
            _ => HardFail(ResultFail, "MIC chưa đạt: chưa test"),
        };

    public static Evaluation EvaluateProbeOutcome(
        IoTestCenterChannelProbeState probeState,
        string probeStatus,
        AutoEqSignalChannelStatus? channelStatus = null)
    {
        // A detailed channel status overrides the probe state unless it is null or NotTested.
        if (channelStatus is { } detailed and not AutoEqSignalChannelStatus.NotTested)
            return EvaluateChannelStatus(detailed);

        // Testing and any unlisted state both give NotTested, which blocks measurement but is not
        // a hard failure. Warning passes the raw probe text on, and a null text gets the Warning
        // factory's default message.
        return probeState switch
        {
            IoTestCenterChannelProbeState.Ok => Pass("OK"),
            IoTestCenterChannelProbeState.Warning => Warning(probeStatus),
            IoTestCenterChannelProbeState.Fail => EvaluateProbeFailureText(probeStatus),
            IoTestCenterChannelProbeState.Timeout => HardFail(ResultFail, "MIC chưa đạt: input không mở được"),
            IoTestCenterChannelProbeState.Testing => NotTested(),
            _ => NotTested(),
        };
    }

    public static Evaluation EvaluateProbeFailureText(string? probeStatus)
    {
        if (string.IsNullOrWhiteSpace(probeStatus))
            return HardFail(ResultFail, "MIC chưa đạt: chưa test");

        // The checks run in order and the first match wins, so a text containing both "Timeout"
        // and "clipping" is reported as an input that could not be opened.
        if (probeStatus.Contains("Không mở được input", StringComparison.OrdinalIgnoreCase) ||
            probeStatus.Contains("Không mở được output", StringComparison.OrdinalIgnoreCase) ||
            probeStatus.Contains("Timeout", StringComparison.OrdinalIgnoreCase))
            return HardFail(ResultFail, "MIC chưa đạt: input không mở được");

        if (probeStatus.Contains("sai kênh", StringComparison.OrdinalIgnoreCase) ||
            probeStatus.Contains("Wrong", StringComparison.OrdinalIgnoreCase))
            return HardFail(ResultFail, "MIC chưa đạt: sai kênh");

        if (probeStatus.Contains("clipping", StringComparison.OrdinalIgnoreCase) ||
            probeStatus.Contains("Too Hot", StringComparison.OrdinalIgnoreCase))
            return HardFail(ResultFail, "MIC chưa đạt: clipping");

        if (probeStatus.Contains("không có tín hiệu", StringComparison.OrdinalIgnoreCase) ||
            probeStatus.Contains("Missing", StringComparison.OrdinalIgnoreCase) ||
            probeStatus.Contains("LOW", StringComparison.OrdinalIgnoreCase))
        {
            // Within this group, a text that also contains "LOW" or "thấp" only warns: "Signal
            // LOW" gives a Warning. "Missing" without either word stays a hard failure.
            if (probeStatus.Contains("LOW", StringComparison.OrdinalIgnoreCase) ||
                probeStatus.Contains("thấp", StringComparison.OrdinalIgnoreCase))
                return Warning("MIC hơi thấp nhưng vẫn dùng được.");

            return HardFail(ResultFail, "MIC chưa đạt: không có tín hiệu");
        }

        // Unrecognised text is kept word for word after the prefix, so the operator sees the
        // probe's own wording.
        return HardFail(ResultFail, "MIC chưa đạt: " + probeStatus);
    }

    private static Evaluation Pass(string micLed, string? messageVi = null) =>
        new(ResultPass, true, false, micLed, messageVi);

    private static Evaluation Warning(string? messageVi) =>
        new(ResultWarning, true, false, "Warning", messageVi ?? "MIC usable — warning only.");

    private static Evaluation HardFail(string micLed, string messageVi) =>
        new(ResultFail, false, true, micLed, messageVi);

    /// <summary>
    /// The LED reads "Missing" even though no hard failure is recorded.
    /// </summary>
    private static Evaluation NotTested() =>
        new(ResultNotTested, false, false, "Missing", null);
}
