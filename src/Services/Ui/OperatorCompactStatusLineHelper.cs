/*
 * Builds the one-line operator status summary. While measuring it returns a fixed progress text;
 * otherwise it joins device, REF, mic, delay and region labels with a middle dot. The internal
 * formatters map each status kind or text to a short label, and any kind other than Warning or
 * Fail gets the ready or OK wording.
 */
using System.Collections.Generic;
using System.Linq;
using MineLix.Models;

namespace MineLix.Services.Ui
{
    public static class OperatorCompactStatusLineHelper
    {
        public sealed record Input(
            OperatorStatusKind DeviceKind,
            OperatorStatusKind RoutingKind,
            OperatorStatusKind LevelsKind,
            string DelayStatusLine,
            bool HasRegion,
            bool IsMeasuring,
            string? MeasuringSignalType = null);

        public static string Build(Input input)
        {
            // Measuring overrides all other parts, so no device or delay status shows during a
            // run.
            if (input.IsMeasuring)
            {
                if (string.Equals(input.MeasuringSignalType, "Pink noise", System.StringComparison.OrdinalIgnoreCase))
                    return "Measuring pink noise RTA…";
                return "Measuring sweep…";
            }

            var parts = new List<string>
            {
                FormatDevice(input.DeviceKind),
                FormatRef(input.RoutingKind),
                FormatMic(input.LevelsKind),
                FormatDelay(input.DelayStatusLine),
                FormatRegion(input.HasRegion)
            };

            // Blank parts are filtered out, but every formatter here returns non-empty text, so
            // all five parts appear.
            return string.Join(" · ", parts.Where(p => !string.IsNullOrWhiteSpace(p)));
        }

        internal static string FormatDevice(OperatorStatusKind kind) =>
            kind switch
            {
                OperatorStatusKind.Warning => "Device Warning",
                OperatorStatusKind.Fail => "Device Need Setup",
                _ => "Device Ready"
            };

        internal static string FormatRef(OperatorStatusKind routingKind) =>
            routingKind switch
            {
                OperatorStatusKind.Warning => "REF Weak",
                OperatorStatusKind.Fail => "REF Invalid",
                _ => "REF OK"
            };

        internal static string FormatMic(OperatorStatusKind levelsKind) =>
            levelsKind switch
            {
                OperatorStatusKind.Warning => "MIC Low",
                OperatorStatusKind.Fail => "MIC Clip",
                _ => "MIC OK"
            };

        internal static string FormatDelay(string? delayLine)
        {
            // Null, blank and dash placeholders, with or without the prefix, all render as Delay
            // —.
            if (string.IsNullOrWhiteSpace(delayLine) || delayLine == "—" || delayLine == "Delay: —")
                return "Delay —";
            // A leading Delay: prefix is stripped to avoid doubling, so Delay: 3.2 ms becomes
            // Delay 3.2 ms.
            var value = delayLine.StartsWith("Delay: ", System.StringComparison.Ordinal)
                ? delayLine["Delay: ".Length..]
                : delayLine;
            // Weak is checked before Auto or Locked, so Delay: Auto Weak gives Delay Weak.
            if (value.Contains("Weak", System.StringComparison.OrdinalIgnoreCase))
                return "Delay Weak";
            // Auto or Locked values keep their own wording and gain a Delay prefix only if they
            // lack one; Auto Locked becomes Delay Auto Locked.
            if (value.Contains("Auto", System.StringComparison.OrdinalIgnoreCase)
                || value.Contains("Locked", System.StringComparison.OrdinalIgnoreCase))
                return value.StartsWith("Delay", System.StringComparison.OrdinalIgnoreCase)
                    ? value
                    : "Delay " + value;
            return value.Contains("ms", System.StringComparison.OrdinalIgnoreCase)
                ? "Delay " + value
                : "Delay " + value;
        }

        internal static string FormatRegion(bool hasRegion) =>
            hasRegion ? "Region Ready" : "Region —";
    }
}
