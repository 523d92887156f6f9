/*
 * Serialises session, snapshot and routing documents as indented JSON in the settings directory,
 * and reads the session and snapshot documents back. Each public member only picks a path and a
 * document type and hands off to one shared writer or reader. Saves report the caught exception
 * kinds as false plus a message. Loads report them as false with a null document, so callers
 * branch on the result and never handle those exceptions.
 */
using System.IO;
using System.Text.Json;
using MineLix.Models;

namespace MineLix.Services.Orchestration;

/// <summary>
/// The working-session files beside Settings.json: session.json, snapshots.json and
/// io-routing.json (the last routing known to be complete). Each is written through a temporary
/// file, so a failed save keeps the previous file.
/// </summary>
public static class WorkingSessionStore
{
    public const string SessionFileName = "session.json";
    public const string SnapshotsFileName = "snapshots.json";
    public const string IoRoutingGoodFileName = "io-routing.json";

    /// <summary>
    /// One options instance serves every read and write; indentation only changes output, and the
    /// reader accepts it either way.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public static string SessionFilePath => Path.Combine(AppSettingsStore.SettingsDirectory, SessionFileName);
    public static string SnapshotsFilePath => Path.Combine(AppSettingsStore.SettingsDirectory, SnapshotsFileName);
    public static string IoRoutingGoodFilePath => Path.Combine(AppSettingsStore.SettingsDirectory, IoRoutingGoodFileName);

    public static bool TrySaveSession(WorkingSessionDocument document, out string error) =>
        TryWrite(SessionFilePath, document, out error);

    public static bool TryLoadSession(out WorkingSessionDocument? document) =>
        TryRead(SessionFilePath, out document);

    public static bool TrySaveSnapshots(WorkingSnapshotsDocument document, out string error) =>
        TryWrite(SnapshotsFilePath, document, out error);

    public static bool TryLoadSnapshots(out WorkingSnapshotsDocument? document) =>
        TryRead(SnapshotsFilePath, out document);

    public static bool TrySaveIoRoutingGood(WorkingIoRoutingGoodDocument document, out string error) =>
        TryWrite(IoRoutingGoodFilePath, document, out error);

    private static bool TryWrite<T>(string path, T document, out string error)
    {
        try
        {
            // Creating the folder lets the very first save succeed when the settings directory
            // does not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The temporary file sits in the same folder as the target, so the move below is a
            // rename within one directory.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(document, Options));
            // Overwrite is needed because after the first save the target already exists; if the
            // write above threw, the move never runs and the old file stays.
            File.Move(tmp, path, overwrite: true);
            error = string.Empty;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>False, with a null document, when the file is missing, unreadable or not valid JSON.</summary>
    private static bool TryRead<T>(string path, out T? document) where T : class
    {
        document = null;
        // A missing file is the normal first-run case, so it returns false without logging.
        if (!File.Exists(path))
            return false;
        try
        {
            document = JsonSerializer.Deserialize<T>(File.ReadAllText(path), Options);
            // A file holding the JSON literal null deserialises to null and also yields false,
            // without a log line.
            return document != null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Only the file name is logged, not the full path.
            Diagnostics.DiagnosticLog.SessionRestore($"read_failed file={Path.GetFileName(path)} error={ex.Message}");
            return false;
        }
    }
}
