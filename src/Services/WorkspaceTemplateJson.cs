/*
 * Converts workspace templates to and from indented JSON with one shared set of serializer
 * options. TryParse refuses empty text, malformed JSON, a null document and unsupported schema
 * versions, leaving document null and a user-facing reason in error.
 */
using System.Text.Json;
using MineLix.Models;

namespace MineLix.Services;

/// <summary>Reads and writes workspace template files (*.galbevel-template.json).</summary>
public static class WorkspaceTemplateJson
{
    public const string TemplateExtension = ".galbevel-template.json";
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// Case-insensitive names let files whose property names differ in case still bind.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    public static string Serialize(WorkspaceTemplateDocument document) => JsonSerializer.Serialize(document, Options);

    /// <summary>
    /// Parses a template. Empty or invalid JSON and schema versions outside
    /// 1..<see cref="CurrentSchemaVersion"/> are refused with a message.
    /// </summary>
    public static bool TryParse(string json, out WorkspaceTemplateDocument? document, out string error)
    {
        document = null;
        error = string.Empty;
        if (string.IsNullOrWhiteSpace(json))
        {
            error = "tệp trống";
            return false;
        }

        WorkspaceTemplateDocument? parsed;
        try
        {
            parsed = JsonSerializer.Deserialize<WorkspaceTemplateDocument>(json, Options);
        }
        catch (JsonException ex)
        {
            error = "JSON lỗi: " + ex.Message;
            return false;
        }

        // Text that deserializes to null, such as the literal null, is reported like an empty
        // file.
        if (parsed == null)
        {
            error = "tệp trống";
            return false;
        }

        // A version newer than this code supports is refused, e.g. 2 while CurrentSchemaVersion is
        // 1.
        if (parsed.SchemaVersion < 1 || parsed.SchemaVersion > CurrentSchemaVersion)
        {
            error = $"phiên bản template không được hỗ trợ ({parsed.SchemaVersion})";
            return false;
        }

        document = parsed;
        return true;
    }
}
