using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using MineLix.Models;
using MineLix.Services.Diagnostics;

namespace MineLix.Services;

/// <summary>
/// The user's preferences as Settings.json under %LocalAppData%\GalbevelAutoEQ, the folder where
/// App also writes its startup log. <see cref="LoadIfExists"/> always reads the file;
/// <see cref="Current"/> keeps the last loaded or saved settings in memory and is replaced by
/// every successful <see cref="TrySave"/>.
/// </summary>
public static class AppSettingsStore
{
    public const string SettingsFileName = "Settings.json";

    // An SPL monitor's calibration offset is NaN until one is assigned, so NaN must be writable.
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
    };
    private static readonly object Gate = new();
    private static string? _directoryOverride;
    private static UserAppSettings? _current;

    /// <summary>The app's data folder (<see cref="StorageRoot.Root"/>) unless a test points it elsewhere.</summary>
    public static string SettingsDirectory => _directoryOverride ?? StorageRoot.Root;

    public static string SettingsFilePath => Path.Combine(SettingsDirectory, SettingsFileName);

    /// <summary>Points the store at another folder and drops the cached settings (tests only).</summary>
    internal static void SetDirectoryForTests(string? directory)
    {
        lock (Gate)
        {
            _directoryOverride = directory;
            _current = null;
        }
    }

    /// <summary>
    /// Creates the settings folder and fills <see cref="Current"/> from disk once. Later calls only
    /// count the request.
    /// </summary>
    public static void Initialize()
    {
        AppSettingsPerformanceCounters.RecordInitializeRequested();
        try
        {
            Directory.CreateDirectory(SettingsDirectory);
        }
        catch (Exception ex)
        {
            DiagnosticLog.Ui("[AppSettings] create_dir_failed " + ex.Message);
        }

        lock (Gate)
        {
            _current ??= LoadIfExists() ?? CreateDefaultInstance();
        }
    }

    /// <summary>
    /// The settings in memory. Before any load or save it reads the file once, or takes the
    /// defaults when there is none. Callers that change it must save it with <see cref="TrySave"/>.
    /// </summary>
    public static UserAppSettings Current
    {
        get
        {
            AppSettingsPerformanceCounters.RecordCurrentRead();
            lock (Gate)
            {
                if (_current != null)
                {
                    AppSettingsPerformanceCounters.RecordCacheHit();
                    return _current;
                }

                _current = LoadIfExists() ?? CreateDefaultInstance();
                return _current;
            }
        }
    }

    /// <summary>
    /// Reads Settings.json and merges it over the defaults. Returns null when the file is missing
    /// or cannot be read or parsed; a damaged file is then treated like a missing one and is
    /// replaced by the next save.
    /// </summary>
    public static UserAppSettings? LoadIfExists()
    {
        string path = SettingsFilePath;
        if (!File.Exists(path))
            return null;

        if (Volatile.Read(ref _current) != null)
            AppSettingsPerformanceCounters.RecordExplicitReload();

        var sw = Stopwatch.StartNew();
        try
        {
            AppSettingsPerformanceCounters.RecordDiskLoad();
            string json = File.ReadAllText(path);
            AppSettingsPerformanceCounters.RecordJsonDeserialize();
            var fromFile = JsonSerializer.Deserialize<UserAppSettings>(json, JsonOptions);
            if (fromFile == null)
            {
                AppSettingsPerformanceCounters.RecordLoadFailure();
                DiagnosticLog.Ui("[AppSettings] load_failed reason=empty_json");
                return null;
            }

            if (fromFile.SchemaVersion < UserAppSettings.CreateDefault().SchemaVersion)
                AppSettingsPerformanceCounters.RecordMigration();

            var merged = UserAppSettings.MergeWithDeserialized(fromFile);
            AppSettingsPerformanceCounters.RecordSettingsInstanceCreated();
            return merged;
        }
        catch (Exception ex)
        {
            AppSettingsPerformanceCounters.RecordLoadFailure();
            DiagnosticLog.Ui("[AppSettings] load_failed path=" + path + " error=" + ex.Message);
            return null;
        }
        finally
        {
            AppSettingsPerformanceCounters.RecordLoadDuration(sw.Elapsed);
        }
    }

    /// <summary>
    /// Writes the settings through a temporary file that then replaces Settings.json, so a failed
    /// write never leaves a half-written file. On success the settings become <see cref="Current"/>.
    /// Returns false, and logs, on any failure.
    /// </summary>
    public static bool TrySave(UserAppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        AppSettingsPerformanceCounters.BeginSave();
        try
        {
            lock (Gate)
            {
                string path = SettingsFilePath;
                string tmp = path + ".tmp";
                Directory.CreateDirectory(SettingsDirectory);
                File.WriteAllText(tmp, JsonSerializer.Serialize(settings, JsonOptions));
                File.Move(tmp, path, overwrite: true);
                AppSettingsPerformanceCounters.RecordDiskSave();
                if (!ReferenceEquals(_current, settings))
                    AppSettingsPerformanceCounters.RecordCurrentReplace();
                _current = settings;
                return true;
            }
        }
        catch (Exception ex)
        {
            AppSettingsPerformanceCounters.RecordDiskSaveFailure();
            var c = AppSettingsPerformanceCounters.Capture();
            DiagnosticLog.Ui(
                $"[AppSettings] save_failed error={ex.Message} saves={c.DiskSaveCount} failures={c.DiskSaveFailureCount}");
            return false;
        }
        finally
        {
            AppSettingsPerformanceCounters.EndSave();
        }
    }

    /// <summary>
    /// Deletes Settings.json (reset to factory settings) and drops the cached settings, so
    /// <see cref="Current"/> falls back to the defaults until the next save.
    /// </summary>
    public static void DeleteSettingsFile()
    {
        lock (Gate)
        {
            if (File.Exists(SettingsFilePath))
                File.Delete(SettingsFilePath);
            _current = null;
        }

        DiagnosticLog.Ui("[AppSettings] settings_file_deleted");
    }

    private static UserAppSettings CreateDefaultInstance()
    {
        AppSettingsPerformanceCounters.RecordDefaultCreated();
        AppSettingsPerformanceCounters.RecordSettingsInstanceCreated();
        return UserAppSettings.CreateDefault();
    }
}
