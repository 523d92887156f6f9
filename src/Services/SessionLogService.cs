using System.IO;

namespace MineLix.Services;

/// <summary>
/// Where the app's session logs (editor-*.txt) are kept: a "Logs" folder beside the settings
/// file unless another folder is given.
/// </summary>
public sealed class SessionLogService
{
    public SessionLogService(string? logDirectory = null)
    {
        LogDirectory = logDirectory ?? Path.Combine(AppSettingsStore.SettingsDirectory, "Logs");
    }

    public string LogDirectory { get; }
}
