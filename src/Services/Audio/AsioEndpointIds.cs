using System.Globalization;

namespace MineLix.Services.Audio;

/// <summary>
/// Endpoint ids the ASIO engine hands out for its drivers: "asio-in:N" and "asio-out:N", where N is
/// the installed driver index.
/// </summary>
public static class AsioEndpointIds
{
    public const string InputPrefix = "asio-in:";
    public const string OutputPrefix = "asio-out:";

    public static string InputId(int driverIndex) =>
        InputPrefix + driverIndex.ToString(CultureInfo.InvariantCulture);

    public static string OutputId(int driverIndex) =>
        OutputPrefix + driverIndex.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Reads the driver index from an input or output id. Any other id (a WASAPI endpoint id, null,
    /// a negative or missing number) returns false.
    /// </summary>
    public static bool TryParseDriverIndex(string? deviceId, out int driverIndex)
    {
        driverIndex = -1;
        if (string.IsNullOrWhiteSpace(deviceId))
            return false;

        string rest;
        if (deviceId.StartsWith(InputPrefix, StringComparison.OrdinalIgnoreCase))
            rest = deviceId[InputPrefix.Length..];
        else if (deviceId.StartsWith(OutputPrefix, StringComparison.OrdinalIgnoreCase))
            rest = deviceId[OutputPrefix.Length..];
        else
            return false;

        if (!int.TryParse(rest, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed))
            return false;
        driverIndex = parsed;
        return true;
    }
}
