/*
 * Builds short text-and-kind pills for the device, reference input, microphone, delay and FIR
 * export. BuildDevicePill reuses a kind and value such as those of a Device status row, while the
 * delay pill parses a status line with ExtractDelayMs and derives a trust label that then chooses
 * the pill kind. The reference and mic pills follow the live signal band, except that right after
 * a sweep a quiet input shows "Idle" with a kind taken from the last measurement quality.
 */
using MineLix.Models;

namespace MineLix.Services.Ui;

public static class OperatorStatusPillHelper
{
    public sealed record Pill(string Text, OperatorStatusKind Kind);

    public static Pill BuildDevicePill(OperatorStatusKind deviceKind, string deviceValue) =>
        new(FormatDeviceText(deviceKind, deviceValue), deviceKind);

    public static Pill BuildRefPill(
        bool refMeterIsInternal,
        LiveSignalBand refLiveBand,
        bool isIdleAfterSweep,
        OperatorStatusKind routingKind,
        LastMeasurementQualitySnapshot? lastQuality = null)
    {
        // An internal reference meter is always shown as OK, ignoring the band and the routing
        // kind.
        if (refMeterIsInternal)
            return new Pill("OK", OperatorStatusKind.Ready);

        // Idle is shown only when both hold: the sweep has ended and the band is NoSignal or Low.
        if (isIdleAfterSweep && refLiveBand is LiveSignalBand.NoSignal or LiveSignalBand.Low)
        {
            var idleKind = LastMeasurementQualityDisplayHelper.ResolveIdleLivePillKind(lastQuality);
            return new Pill("Idle", idleKind);
        }

        // Bands outside Clip, Low, NoSignal, High and Good fall back on the routing kind: Fail
        // gives "Error", Warning gives "Low", anything else "OK".
        return refLiveBand switch
        {
            LiveSignalBand.Clip => new Pill("Clip", OperatorStatusKind.Fail),
            LiveSignalBand.Low or LiveSignalBand.NoSignal => new Pill("Low", OperatorStatusKind.Warning),
            LiveSignalBand.High or LiveSignalBand.Good => new Pill("OK", OperatorStatusKind.Ready),
            _ => routingKind switch
            {
                OperatorStatusKind.Fail => new Pill("Error", OperatorStatusKind.Fail),
                OperatorStatusKind.Warning => new Pill("Low", OperatorStatusKind.Warning),
                _ => new Pill("OK", OperatorStatusKind.Ready)
            }
        };
    }

    public static Pill BuildMicPill(
        LiveSignalBand micLiveBand,
        bool isIdleAfterSweep,
        LastMeasurementQualitySnapshot? lastQuality = null)
    {
        if (isIdleAfterSweep && micLiveBand is LiveSignalBand.NoSignal or LiveSignalBand.Low)
        {
            var idleKind = LastMeasurementQualityDisplayHelper.ResolveIdleLivePillKind(lastQuality);
            return new Pill("Idle", idleKind);
        }

        // Unlike the reference pill, every band other than Clip, NoSignal and Low reads OK, with
        // no routing fallback.
        return micLiveBand switch
        {
            LiveSignalBand.Clip => new Pill("Clip", OperatorStatusKind.Fail),
            LiveSignalBand.NoSignal or LiveSignalBand.Low => new Pill("Low", OperatorStatusKind.Warning),
            _ => new Pill("OK", OperatorStatusKind.Ready)
        };
    }

    public static Pill BuildDelayPill(string delayStatusLine, AutoFirDelayTrustStatus? delayTrust)
    {
        var value = ExtractDelayMs(delayStatusLine);
        // An explicit trust value wins, with Untrusted softened to Provisional when the line
        // mentions it; for null or any other value the line is searched for Manual Lab,
        // Provisional, Locked or Trusted, then Weak, in that order, e.g. "Delay: Locked 12.5ms"
        // gives "Trusted".
        var trust = delayTrust switch
        {
            AutoFirDelayTrustStatus.Trusted => "Trusted",
            AutoFirDelayTrustStatus.Untrusted when delayStatusLine.Contains("Provisional", StringComparison.OrdinalIgnoreCase) => "Provisional",
            AutoFirDelayTrustStatus.Untrusted => "Untrusted",
            _ => delayStatusLine.Contains("Manual Lab", StringComparison.OrdinalIgnoreCase)
                ? "Manual Lab"
                : delayStatusLine.Contains("Provisional", StringComparison.OrdinalIgnoreCase)
                    ? "Provisional"
                    : delayStatusLine.Contains("Locked", StringComparison.OrdinalIgnoreCase) ||
                        delayStatusLine.Contains("Trusted", StringComparison.OrdinalIgnoreCase)
                        ? "Trusted"
                        : delayStatusLine.Contains("Weak", StringComparison.OrdinalIgnoreCase)
                            ? "Provisional"
                            : "Untrusted"
        };

        // For example, "12.5ms · Trusted" is Ready, "— · Provisional" is Warning and any Untrusted
        // pill is Fail.
        return new Pill(
            string.IsNullOrWhiteSpace(value) || value == "—" ? $"— · {trust}" : $"{value} · {trust}",
            trust switch
            {
                "Trusted" => OperatorStatusKind.Ready,
                "Manual Lab" => OperatorStatusKind.Warning,
                "Provisional" => OperatorStatusKind.Warning,
                _ => OperatorStatusKind.Fail
            });
    }

    public static Pill BuildExportFirPill(
        AutoFirExportStatus? exportStatus,
        AutoFirMagnitudeSafetyStatus magnitudeStatus,
        bool hasFirPlan)
    {
        // A Dangerous magnitude locks export even when a plan and status exist; otherwise a
        // missing plan or status reads "Not Built".
        if (magnitudeStatus == AutoFirMagnitudeSafetyStatus.Dangerous)
            return new Pill("Locked", OperatorStatusKind.Fail);
        if (!hasFirPlan || exportStatus is null)
            return new Pill("Not Built", OperatorStatusKind.Warning);

        // Both lab variants share the "Lab Only" text and Warning kind.
        return exportStatus switch
        {
            AutoFirExportStatus.OfficialReady => new Pill("Ready", OperatorStatusKind.Ready),
            AutoFirExportStatus.LabOnly => new Pill("Lab Only", OperatorStatusKind.Warning),
            AutoFirExportStatus.LabOnlyLatencyTest => new Pill("Lab Only", OperatorStatusKind.Warning),
            AutoFirExportStatus.Locked => new Pill("Locked", OperatorStatusKind.Fail),
            _ => new Pill("Not Built", OperatorStatusKind.Warning)
        };
    }

    /// <summary>
    /// Warning and Fail replace the value with fixed words; other kinds show the value, or "Ready"
    /// when it is blank or the "—" placeholder.
    /// </summary>
    private static string FormatDeviceText(OperatorStatusKind kind, string value) =>
        kind switch
        {
            OperatorStatusKind.Warning => "Warning",
            OperatorStatusKind.Fail => "Error",
            _ => string.IsNullOrWhiteSpace(value) || value == "—" ? "Ready" : value
        };

    /// <summary>
    /// Blank text or "Delay: —" yields "—", and text without "ms" yields the trimmed remainder.
    /// Otherwise the result runs from the last space before the number ahead of the first "ms" to
    /// the end, e.g. "Locked 12.5ms" gives "12.5ms" and "Locked 12.50 ms" gives "12.50 ms".
    /// </summary>
    private static string ExtractDelayMs(string delayLine)
    {
        if (string.IsNullOrWhiteSpace(delayLine) || delayLine == "Delay: —")
            return "—";
        // The "Delay: " prefix is removed only when it matches exactly, including case.
        var s = delayLine.StartsWith("Delay: ", StringComparison.Ordinal)
            ? delayLine["Delay: ".Length..]
            : delayLine;
        var msIdx = s.IndexOf("ms", StringComparison.OrdinalIgnoreCase);
        if (msIdx < 0)
            return s.Trim();
        // numEnd drops spaces before "ms", so the backward search starts on the number's last
        // digit; for "Locked 12.50 ms", msIdx is 13, numEnd 12, the space found is at 6 and the
        // result "12.50 ms".
        var numEnd = s[..msIdx].TrimEnd().Length;
        var space = numEnd > 0 ? s.LastIndexOf(' ', numEnd - 1) : -1;
        return space >= 0 ? s[(space + 1)..].Trim() : s.Trim();
    }
}
