/*
 * Turns device, routing and level flags into labelled status rows for an operator panel, and
 * formats delay and polarity text for display. NeedsIoSetup computes a setup flag that callers
 * pass into BuildDeviceStatus and BuildRoutingStatus, where it outranks every other check. Each
 * builder tests its conditions in a fixed priority order, so the first matching condition decides
 * both the text and the kind. Levels can come from the last measurement's quality snapshot instead
 * of the live meters.
 */
using System.Globalization;
using MineLix.Models;

namespace MineLix.Services.Ui;

public static class OperatorStatusHelper
{
    public sealed record StatusRow(string Label, string Value, OperatorStatusKind Kind);

    public static bool NeedsIoSetup(
        bool isWasapiSetup,
        bool isSmaartSetup,
        bool hasOutputDevice,
        bool hasMicDevice,
        bool hasAsioDriver,
        bool hasChannelMapError,
        bool hasAsioInitFailure,
        HeaderIoHealth headerIoHealth)
    {
        // An Error health forces setup in any mode; Smaart is checked before WASAPI, so when both
        // mode flags are true the ASIO rules apply.
        if (headerIoHealth == HeaderIoHealth.Error)
            return true;
        if (isSmaartSetup)
            return !hasAsioDriver || hasChannelMapError || hasAsioInitFailure;
        if (isWasapiSetup)
            return !hasOutputDevice || !hasMicDevice;
        // With neither mode set, any health other than Ready (for example Warning) counts as
        // needing setup, since Error has already returned.
        return headerIoHealth != HeaderIoHealth.Ready;
    }

    public static StatusRow BuildDeviceStatus(bool needsSetup, HeaderIoHealth headerIoHealth, bool isBackendPendingRestart)
    {
        if (needsSetup)
            return new StatusRow("Device", "Need setup", OperatorStatusKind.Fail);
        if (headerIoHealth == HeaderIoHealth.Error)
            return new StatusRow("Device", "Error", OperatorStatusKind.Fail);
        // A pending backend restart lowers an otherwise Ready device to Warning.
        if (headerIoHealth == HeaderIoHealth.Warning || isBackendPendingRestart)
            return new StatusRow("Device", "Warning", OperatorStatusKind.Warning);
        return new StatusRow("Device", "Ready", OperatorStatusKind.Ready);
    }

    public static StatusRow BuildRoutingStatus(
        bool needsSetup,
        bool hasChannelMapError,
        bool hasAsioInitFailure,
        bool showExternalRefWarning)
    {
        if (needsSetup)
            return new StatusRow("Routing", "Need setup", OperatorStatusKind.Fail);
        // A channel map error and an ASIO init failure both show as "Invalid map".
        if (hasChannelMapError || hasAsioInitFailure)
            return new StatusRow("Routing", "Invalid map", OperatorStatusKind.Fail);
        if (showExternalRefWarning)
            return new StatusRow("Routing", "REF weak", OperatorStatusKind.Warning);
        return new StatusRow("Routing", "Ready", OperatorStatusKind.Ready);
    }

    public static StatusRow BuildLevelsStatus(
        bool refClip,
        bool micClip,
        bool refHot,
        bool micHot,
        bool useLastMeasurementLevels,
        LastMeasurementQualitySnapshot? lastQuality)
    {
        // The post-sweep path needs both the flag and a snapshot; with the flag set but no
        // snapshot, the live meter flags below are used, where Clip outranks Hot.
        if (useLastMeasurementLevels && lastQuality is not null)
        {
            var kind = LastMeasurementQualityDisplayHelper.ResolvePostSweepLevelsKind(lastQuality);
            // Ready and any other kind display as "OK".
            var text = kind switch
            {
                OperatorStatusKind.Warning => "Warning",
                OperatorStatusKind.Fail => "Invalid",
                _ => "OK"
            };
            return new StatusRow("Levels", text, kind);
        }

        if (refClip || micClip)
            return new StatusRow("Levels", "Clip", OperatorStatusKind.Fail);
        if (refHot || micHot)
            return new StatusRow("Levels", "Hot", OperatorStatusKind.Warning);
        return new StatusRow("Levels", "OK", OperatorStatusKind.Ready);
    }

    public static string FormatLoopbackDelayLine(double? electricalLoopbackDelayMs, string? lastSweepDelayText)
    {
        // A finite measured delay wins and is rounded to two decimals with a dot separator, e.g.
        // 3.456 gives "3.46 ms" and 2.5 gives "2.5 ms"; NaN and infinities fall through.
        if (electricalLoopbackDelayMs is { } v && double.IsFinite(v))
            return v.ToString("0.##", CultureInfo.InvariantCulture) + " ms";
        // The "—" placeholder is treated like blank text, so the result is then "—".
        if (!string.IsNullOrWhiteSpace(lastSweepDelayText) && lastSweepDelayText != "—")
            return lastSweepDelayText.Trim();
        return "—";
    }

    public static string FormatPolarityShort(string? polarityLine)
    {
        if (string.IsNullOrWhiteSpace(polarityLine))
            return "—";
        // "(+)" is tested before "(-)", so a line holding both reads Positive; the fallback
        // removes "Polarity:" in any case, e.g. "Polarity: Inverted" gives "Inverted".
        if (polarityLine.Contains("(+)", StringComparison.Ordinal))
            return "Positive (+)";
        if (polarityLine.Contains("(-)", StringComparison.Ordinal))
            return "Negative (−)";
        if (polarityLine.Contains("Unknown", StringComparison.OrdinalIgnoreCase))
            return "Unknown";
        return polarityLine.Replace("Polarity:", "", StringComparison.OrdinalIgnoreCase).Trim();
    }
}
