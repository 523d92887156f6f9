/*
 * Maps audio device, routing and I/O health inputs to short operator panel labels. Each method is
 * a pure mapping with a fixed check order and a dash or default text as the fallback.
 */
using System.Collections.Generic;
using MineLix.Models;

namespace MineLix.Services.Ui
{
    /// <summary>
    /// Operator I/O panel labels (Build 1.7.0) — wording only; routing sets unchanged.
    /// </summary>
    public static class OperatorCompactIoDisplayHelper
    {
        public const string OperatorIoHelpLine =
            "Basic I/O only. Advanced delay and diagnostics are in Technician Mode.";

        public static string FormatAudioDeviceDisplay(
            bool isSmaartAsio,
            string? asioDriverName,
            string? wasapiOutputDisplayName)
        {
            // The driver name is used only when isSmaartAsio is set and the name is non-blank.
            // Otherwise the output name is used, and a dash when both are blank.
            if (isSmaartAsio && !string.IsNullOrWhiteSpace(asioDriverName))
                return asioDriverName;
            if (!string.IsNullOrWhiteSpace(wasapiOutputDisplayName))
                return wasapiOutputDisplayName!;
            return "—";
        }

        public static string FormatRoutingPreset(
            bool isSmaartAsio,
            bool usesInternalRef,
            bool usesStereoLrExternalRef)
        {
            // The first true flag decides, so usesInternalRef and usesStereoLrExternalRef both
            // true yield the internal REF label.
            if (isSmaartAsio)
                return "ASIO Professional";
            if (usesInternalRef)
                return "Internal REF Quick";
            if (usesStereoLrExternalRef)
                return "Stereo L/R External REF";
            return "Standard WASAPI";
        }

        public static string FormatChannelLabel(IReadOnlyList<string> labels, int index)
        {
            // A negative or too-large index gives a dash instead of throwing.
            if (index < 0 || index >= labels.Count)
                return "—";
            return labels[index];
        }

        public static string FormatCompactIoStatus(
            bool needsIoSetup,
            OperatorStatusKind deviceKind,
            OperatorStatusKind routingKind,
            OperatorStatusKind levelsKind,
            bool showExternalRefWarning,
            HeaderIoHealth headerIoHealth = HeaderIoHealth.Ready)
        {
            // Checks run from most to least severe: header error, missing setup, failed routing,
            // clipping, low mic, then any warning. The first match wins, so a clip plus a routing
            // warning reports Clip detected.
            if (headerIoHealth == HeaderIoHealth.Error)
                return "I/O Error";
            if (needsIoSetup)
                return "Missing I/O";
            if (routingKind == OperatorStatusKind.Fail)
                return "Missing REF";
            if (levelsKind == OperatorStatusKind.Fail)
                return "Clip detected";
            if (levelsKind == OperatorStatusKind.Warning)
                return "MIC Low";
            if (deviceKind == OperatorStatusKind.Fail || routingKind == OperatorStatusKind.Fail)
                return "Warning";
            if (deviceKind == OperatorStatusKind.Warning
                || routingKind == OperatorStatusKind.Warning
                || showExternalRefWarning)
                return "Warning";
            return "OK";
        }
    }
}
