using System.IO;
using System.Text;

namespace MineLix.Services.Diagnostics;

/// <summary>
/// Diagnostics text files beside the measurement log (%LocalAppData%\MineLix). Each write replaces
/// the whole file, so it always holds the latest summary only.
/// </summary>
public static class DiagnosticFileLog
{
    public const string AudioDiagnosticsFileName = "audio-diagnostics.txt";

    public static string AudioDiagnosticsFilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MineLix", AudioDiagnosticsFileName);

    /// <summary>
    /// Writes through a temporary file, so a reader never sees half a summary. Failures are logged
    /// and otherwise ignored; diagnostics must never stop a measurement.
    /// </summary>
    public static void ReplaceAudioDiagnosticsFile(string body)
    {
        var path = AudioDiagnosticsFilePath;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, body ?? string.Empty, Encoding.UTF8);
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            DiagnosticLog.Measure("audio_diagnostics_file_write_failed " + ex.Message);
        }
    }
}
