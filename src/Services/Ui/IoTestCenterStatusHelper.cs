/*
 * Turns an IoTestCenterSnapshot into the LED labels, tones, banner flags and tooltip text for the
 * I/O Test Center, and into diagnostic log lines. Evaluate is the entry point. Each Resolve method
 * picks a label string, LedTone maps that label to a tone, and readiness and the main status line
 * come from IoReadinessGateHelper. For OUT and REF, a per-channel probe result takes precedence
 * over the Check I/O fields, which serve only as a fallback. The resulting Evaluation is then
 * passed with the same snapshot to LogStatus, so the logged values match what was displayed.
 */
using System.Collections.Generic;
using System.Globalization;
using MineLix.Models;
using MineLix.Services.Diagnostics;
using MineLix.ViewModels;

namespace MineLix.Services.Ui;

/// <summary>
/// OUT / MIC / REF / OUT→IN / Baseline / Ready status lines for I/O Test Center and Phase Zero (WPF-free).
/// </summary>
public static class IoTestCenterStatusHelper
{
    public const string MeasureBlockedNotReadyVi =
        "I/O chưa sẵn sàng. Vào I/O Config bấm Check I/O trước.";

    /// <summary>Main window one-line ready banner.</summary>
    public const string MainReadyLineVi = "I/O READY — bấm Measure để đo.";

    /// <summary>Main window one-line blocked banner.</summary>
    public const string MainNotReadyLineVi =
        "I/O chưa sẵn sàng — mở I/O Config để Test.";

    public const string BaselineWarningVi =
        "Internal REF chưa có baseline — delay có thể gồm latency thiết bị.";

    /// <summary>
    /// Tooltip text returned when OUT→IN has not both passed and kept a valid fingerprint, and the
    /// verdict does not mention 750.
    /// </summary>
    public const string BaselineBlockedUntilOutInVi =
        "Chưa thể Calibrate — hãy chạy OUT→IN Test trước.";

    /// <summary>
    /// Tooltip text chosen when the OUT→IN verdict contains "750".
    /// </summary>
    public const string BaselineBlocked750Vi =
        "OUT→IN không sạch: capture không phải 1 kHz. Dùng LINE IN hoặc tắt Windows Enhancement/AGC.";

    /// <summary>
    /// Computes every label once and derives each tone from its own label, so a label and its tone
    /// can never disagree; only ReadyTone is set straight from the readiness flag.
    /// </summary>
    public static Evaluation Evaluate(IoTestCenterSnapshot snapshot)
    {
        // Routing shows OK only when it is both applied and valid; any other combination shows
        // Missing.
        var routingLed = snapshot.RoutingApplied && snapshot.RoutingValid ? "OK" : "Missing";
        var outLed = ResolveOutLed(snapshot);
        var micLed = ResolveMicLed(snapshot);
        var refLed = ResolveRefLed(snapshot);
        var outInLed = ResolveOutInLed(snapshot);
        var baselineLed = ResolveBaselineLed(snapshot);
        // Readiness comes from the shared gate helper and is reused for the Ready LED, the main
        // status line and the returned flag.
        var ready = IoReadinessGateHelper.IsReadyToMeasure(snapshot);
        var readyLed = ready ? "YES" : "NO";

        return new Evaluation(
            ReadyToMeasure: ready,
            ShowBaselineWarning: ShowBaselineWarning(snapshot),
            MainStatusLine: IoReadinessGateHelper.ResolveMainStatusLine(snapshot, ready),
            RoutingLed: routingLed,
            OutLed: outLed,
            MicLed: micLed,
            RefLed: refLed,
            OutInLed: outInLed,
            BaselineLed: baselineLed,
            ReadyLed: readyLed,
            RoutingTone: LedTone(routingLed),
            OutTone: LedTone(outLed),
            MicTone: LedTone(micLed),
            RefTone: LedTone(refLed),
            OutInTone: LedTone(outInLed),
            BaselineTone: LedTone(baselineLed),
            ReadyTone: ready ? IoTestCenterLedTone.Ok : IoTestCenterLedTone.Fail);
    }

    public static bool IsReadyToMeasure(IoTestCenterSnapshot snapshot)
        => IoReadinessGateHelper.IsReadyToMeasure(snapshot);

    /// <summary>
    /// The warning appears only for an internal reference that is uncalibrated and not already
    /// blocking measurement, so it is not shown alongside a blocking state.
    /// </summary>
    public static bool ShowBaselineWarning(IoTestCenterSnapshot snapshot)
        => snapshot.UsesInternalRef && !snapshot.BaselineCalibrated && !snapshot.BaselineBlocksMeasure;

    /// <summary>
    /// Joins the routing settings into one pipe-separated key, for example
    /// "inA|outB|0|1|2|internal|48000|&lt;backend&gt;|&lt;mode&gt;|", so that a change to any
    /// setting gives a different string; null ids, mode and driver name become empty fields, so the
    /// field count stays fixed.
    /// </summary>
    public static string BuildFingerprint(
        string inputDeviceId,
        string outputDeviceId,
        int micChannelIndex,
        int outChannelIndex,
        int refChannelIndex,
        bool usesInternalRef,
        int sampleRateHz,
        string backend,
        string wasapiMode,
        string asioDriverName)
        => string.Join("|",
        [
            inputDeviceId ?? string.Empty,
            outputDeviceId ?? string.Empty,
            micChannelIndex.ToString(CultureInfo.InvariantCulture),
            outChannelIndex.ToString(CultureInfo.InvariantCulture),
            refChannelIndex.ToString(CultureInfo.InvariantCulture),
            usesInternalRef ? "internal" : "external",
            sampleRateHz.ToString(CultureInfo.InvariantCulture),
            backend,
            wasapiMode ?? string.Empty,
            asioDriverName ?? string.Empty,
        ]);

    /// <summary>
    /// Yields key=value lines lazily; the booleans are lowercased to "true" or "false", and the LED
    /// fields carry the display labels from the evaluation.
    /// </summary>
    public static IEnumerable<string> BuildLogLines(
        IoTestCenterSnapshot snapshot,
        Evaluation evaluation)
    {
        yield return $"routingOk={evaluation.RoutingLed}";
        yield return $"outOk={evaluation.OutLed}";
        yield return $"micOk={evaluation.MicLed}";
        yield return $"micUsable={snapshot.MicUsableForMeasurement.ToString().ToLowerInvariant()}";
        yield return $"micStatus={snapshot.LastMicTestStatus}";
        yield return $"refOk={evaluation.RefLed}";
        yield return $"cableLoopbackOk={evaluation.OutInLed}";
        yield return $"baselineOk={evaluation.BaselineLed}";
        yield return $"readyToMeasure={evaluation.ReadyToMeasure.ToString().ToLowerInvariant()}";
        yield return $"fingerprint={snapshot.Fingerprint}";
    }

    /// <summary>
    /// Writes the status lines first and the readiness line last, both from the same evaluation
    /// result.
    /// </summary>
    public static void LogStatus(IoTestCenterSnapshot snapshot, Evaluation evaluation)
    {
        foreach (var line in BuildLogLines(snapshot, evaluation))
            DiagnosticLog.IoTestCenter(line);
        IoReadinessGateHelper.LogIoReady(snapshot, evaluation.ReadyToMeasure);
    }

    public static string FormatLedLabel(string name, string value)
        => $"{name}: {value}";

    /// <summary>
    /// Checks run in order: a passed OUT→IN with a valid fingerprint enables calibration; otherwise
    /// a verdict containing "750" (ordinal match) gets the specific message; anything else,
    /// including a blank verdict, gets the generic message.
    /// </summary>
    public static string ResolveCalibrateBaselineTooltip(IoTestCenterSnapshot snapshot)
    {
        if (snapshot.OutInPassed && snapshot.OutInFingerprintValid)
            return "Calibrate interface latency baseline (direct OUT→IN).";
        if (!string.IsNullOrWhiteSpace(snapshot.OutInVerdict)
            && snapshot.OutInVerdict.Contains("750", System.StringComparison.Ordinal))
        {
            return BaselineBlocked750Vi;
        }

        return BaselineBlockedUntilOutInVi;
    }

    private static string ResolveOutLed(IoTestCenterSnapshot snapshot)
    {
        // A non-null probe label means a probe has produced a result, and it overrides the Check
        // I/O fields below.
        var probeLed = MapProbeStateToLed(snapshot.OutProbeState, snapshot.OutProbeStatus);
        if (probeLed is not null)
        {
            if (!snapshot.RoutingValid && snapshot.OutProbeState == IoTestCenterChannelProbeState.Idle)
                return "Missing";
            return probeLed;
        }

        // Fallback without a probe: invalid routing is Missing; before Check I/O passes, only
        // OutOk counts; after it passes, a failed OUT with clipping reads Too Hot rather than
        // Missing.
        if (!snapshot.RoutingValid) return "Missing";
        if (!snapshot.CheckIoPassed)
            return snapshot.OutOk ? "OK" : "Missing";
        if (snapshot.ClipDetected && !snapshot.OutOk)
            return "Too Hot";
        if (!snapshot.OutOk)
            return "Missing";
        return "OK";
    }

    private static string ResolveMicLed(IoTestCenterSnapshot snapshot)
    {
        // The last mic test result wins in this order: WARNING, then FAIL or a hard fail, then
        // PASS. A WARNING status therefore hides MicIsHardFail. Matches are ordinal and
        // case-sensitive.
        if (string.Equals(snapshot.LastMicTestStatus, "WARNING", System.StringComparison.Ordinal))
            return "Warning";
        if (string.Equals(snapshot.LastMicTestStatus, "FAIL", System.StringComparison.Ordinal)
            || snapshot.MicIsHardFail)
        {
            return "FAIL";
        }

        if (string.Equals(snapshot.LastMicTestStatus, "PASS", System.StringComparison.Ordinal))
            return "OK";
        var probeLed = MapProbeStateToLed(snapshot.MicProbeState, snapshot.MicProbeStatus);
        if (probeLed is not null)
            return probeLed;

        // Fallback without a test result or probe: after Check I/O passes, clipping is checked
        // before low level, so a clipped signal reads Too Hot even if it is also unusable.
        if (!snapshot.RoutingValid) return "Missing";
        if (!snapshot.CheckIoPassed)
            return MapCheckIoMicPillToLed(snapshot.CheckIoMicStatus);
        if (snapshot.ClipDetected) return "Too Hot";
        if (!snapshot.MicUsableForMeasurement) return "Too Low";
        return "OK";
    }

    /// <summary>
    /// Matching is case-insensitive through ToUpperInvariant. Null falls to the default arm and
    /// gives Missing, and unrecognised text is returned unchanged, which LedTone then shows as
    /// Fail.
    /// </summary>
    private static string MapCheckIoMicPillToLed(string? pillText)
        => pillText?.ToUpperInvariant() switch
        {
            "OK" => "OK",
            "MISSING" or "—" or "" => "Missing",
            "LOW" => "Too Low",
            "TOO HOT" or "CLIP" or "CLIPPING" => "Too Hot",
            "UNSTABLE" => "Warning",
            "WRONG TONE" => "Fail",
            _ => pillText ?? "Missing",
        };

    private static string ResolveRefLed(IoTestCenterSnapshot snapshot)
    {
        // A probe OK whose status is blank becomes Internal OK or External OK depending on the
        // reference type. A non-blank OK status is returned as is and is not renamed.
        var probeLed = MapProbeStateToLed(snapshot.RefProbeState, snapshot.RefProbeStatus);
        if (probeLed is not null)
        {
            if (probeLed == "OK" && snapshot.UsesInternalRef) return "Internal OK";
            if (probeLed == "OK") return "External OK";
            return probeLed;
        }

        // Without a probe result, RefOk alone decides, and the label names the reference type.
        if (snapshot.UsesInternalRef)
            return snapshot.RefOk ? "Internal OK" : "Missing";
        return snapshot.RefOk ? "External OK" : "Missing";
    }

    /// <summary>Map per-channel probe state to LED/status text.</summary>
    private static string? MapProbeStateToLed(IoTestCenterChannelProbeState state, string status)
        => state switch
        {
            IoTestCenterChannelProbeState.Testing => "Testing",
            IoTestCenterChannelProbeState.Ok => string.IsNullOrWhiteSpace(status) ? "OK" : status,
            IoTestCenterChannelProbeState.Warning => string.IsNullOrWhiteSpace(status) ? "Warning" : status,
            IoTestCenterChannelProbeState.Timeout => "Timeout",
            IoTestCenterChannelProbeState.Fail => MapCheckIoMicPillToLed(status),
            _ => null,
        };

    private static string ResolveOutInLed(IoTestCenterSnapshot snapshot)
    {
        // A stale or invalid fingerprint shows Not Tested even if an earlier OUT→IN run passed.
        if (!snapshot.OutInFingerprintValid) return "Not Tested";
        return snapshot.OutInPassed ? "PASS" : "FAIL";
    }

    private static string ResolveBaselineLed(IoTestCenterSnapshot snapshot)
    {
        if (snapshot.BaselineCalibrated) return "Calibrated";
        if (!snapshot.BaselineBlocksMeasure) return "Not Calibrated";
        return "Not Calibrated";
    }

    /// <summary>
    /// Unknown labels, including raw status text passed through from probes, fall to Fail.
    /// </summary>
    private static IoTestCenterLedTone LedTone(string value)
        => value switch
        {
            "OK" or "PASS" or "YES" or "Calibrated" or "Internal OK" or "External OK" or "Physical OK" or "Active" =>
                IoTestCenterLedTone.Ok,
            "Not Tested" or "Testing" or "Too Hot" or "Too Low" or "Warning" or "Invalid" or "Not Calibrated" or "Unstable" =>
                IoTestCenterLedTone.Warning,
            "FAIL" or "Fail" or "Timeout" or "Missing" => IoTestCenterLedTone.Fail,
            _ => IoTestCenterLedTone.Fail,
        };

    /// <summary>
    /// Holds the display labels with their matching tones, plus the readiness and baseline-warning
    /// flags and the main banner text.
    /// </summary>
    public sealed record Evaluation(
        bool ReadyToMeasure,
        bool ShowBaselineWarning,
        string MainStatusLine,
        string RoutingLed,
        string OutLed,
        string MicLed,
        string RefLed,
        string OutInLed,
        string BaselineLed,
        string ReadyLed,
        IoTestCenterLedTone RoutingTone,
        IoTestCenterLedTone OutTone,
        IoTestCenterLedTone MicTone,
        IoTestCenterLedTone RefTone,
        IoTestCenterLedTone OutInTone,
        IoTestCenterLedTone BaselineTone,
        IoTestCenterLedTone ReadyTone);
}
