using System.Text.Json;
using MineLix.Models;

namespace MineLix.Services.Ui;

/// <summary>
/// Keeps the last Check I/O pass in the user settings (BetaIoCheckPassJson), so a restart with
/// the same routing fingerprint can restore it instead of asking for a new check.
/// </summary>
public static class BetaIoCheckPersistence
{
    public sealed class PassSnapshot
    {
        public string RoutingFingerprint { get; init; } = string.Empty;

        public DateTime PassedAtUtc { get; init; }

        public bool OutputOk { get; init; }

        public bool MicOk { get; init; }

        public bool RefOk { get; init; }
    }

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };

    /// <summary>
    /// False for no stored pass, unreadable JSON, or a pass without a fingerprint (nothing could
    /// match it). The out value is then an empty snapshot.
    /// </summary>
    public static bool TryReadPassFromSettings(UserAppSettings settings, out PassSnapshot snapshot)
    {
        snapshot = new PassSnapshot();
        var json = settings.BetaIoCheckPassJson;
        if (string.IsNullOrWhiteSpace(json))
            return false;
        try
        {
            var read = JsonSerializer.Deserialize<PassSnapshot>(json, JsonOptions);
            if (read is null || string.IsNullOrWhiteSpace(read.RoutingFingerprint))
                return false;
            snapshot = read;
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    public static void CapturePassToSettings(UserAppSettings settings, PassSnapshot snapshot)
    {
        settings.BetaIoCheckPassJson = JsonSerializer.Serialize(snapshot, JsonOptions);
    }

    public static void ClearFromSettings(UserAppSettings settings)
    {
        settings.BetaIoCheckPassJson = string.Empty;
    }
}
