using System.IO;
using System.Text.Json;
using MineLix.Models;

namespace MineLix.Services;

/// <summary>
/// Reads and writes user preset files (*.titanaeq, legacy *.titanaeq.json): one
/// <see cref="GalbevelSessionDocument"/> as JSON. Documents from a newer schema than this build
/// knows are refused.
/// </summary>
public static class GalbevelSessionJson
{
    public const string PresetExtension = ".titanaeq";
    public const string LegacyPresetExtension = ".titanaeq.json";
    public const int CurrentSchemaVersion = 5;

    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    public static bool IsPresetFilePath(string? path) =>
        !string.IsNullOrWhiteSpace(path)
        && (path.EndsWith(PresetExtension, StringComparison.OrdinalIgnoreCase)
            || path.EndsWith(LegacyPresetExtension, StringComparison.OrdinalIgnoreCase));

    public static string Serialize(GalbevelSessionDocument document) => JsonSerializer.Serialize(document, Options);

    /// <summary>
    /// Parses a document. Returns false with a message for empty or invalid JSON and for a schema
    /// version outside 1..<see cref="CurrentSchemaVersion"/>.
    /// </summary>
    public static bool TryDeserialize(string json, out GalbevelSessionDocument? document, out string error)
    {
        document = null;
        error = string.Empty;
        if (string.IsNullOrWhiteSpace(json))
        {
            error = "Tệp preset trống.";
            return false;
        }

        GalbevelSessionDocument? parsed;
        try
        {
            parsed = JsonSerializer.Deserialize<GalbevelSessionDocument>(json, Options);
        }
        catch (JsonException ex)
        {
            error = "Tệp preset không hợp lệ (JSON lỗi): " + ex.Message;
            return false;
        }

        if (parsed == null)
        {
            error = "Tệp preset trống.";
            return false;
        }

        if (parsed.SchemaVersion < 1 || parsed.SchemaVersion > CurrentSchemaVersion)
        {
            error = $"Phiên bản tệp preset không được hỗ trợ (schema {parsed.SchemaVersion}).";
            return false;
        }

        document = parsed;
        return true;
    }

    public static bool TryRead(string path, out GalbevelSessionDocument? document, out string error)
    {
        document = null;
        try
        {
            return TryDeserialize(File.ReadAllText(path), out document, out error);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            error = "Không đọc được tệp preset: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Writes through a temporary file beside the target, so an interrupted write never leaves a
    /// half-written preset.
    /// </summary>
    public static async Task WriteAsync(string path, GalbevelSessionDocument document, CancellationToken cancellationToken = default)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);
        var tmp = path + ".tmp";
        await File.WriteAllTextAsync(tmp, Serialize(document), cancellationToken).ConfigureAwait(false);
        File.Move(tmp, path, overwrite: true);
    }
}
