using System.IO;
using System.Text.Json;

namespace MineLix.Services;

/// <summary>Reads and writes one preset document as indented JSON, with errors as messages.</summary>
internal static class JsonPresetFile
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>Creates the folder when needed; false with the message on any write failure.</summary>
    public static bool TryWrite<T>(string path, T document, out string? error)
    {
        error = null;
        try
        {
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            File.WriteAllText(path, JsonSerializer.Serialize(document, JsonOptions));
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// False with a message when the file is missing, is not valid JSON, or the document fails
    /// <paramref name="isValid"/> (then <paramref name="invalidMessage"/> is the error).
    /// </summary>
    public static bool TryRead<T>(string path, Func<T, bool> isValid, string invalidMessage, out T? document, out string? error)
        where T : class
    {
        document = null;
        error = null;
        try
        {
            if (!File.Exists(path))
            {
                error = "File not found.";
                return false;
            }

            var read = JsonSerializer.Deserialize<T>(File.ReadAllText(path), JsonOptions);
            if (read is null || !isValid(read))
            {
                error = invalidMessage;
                return false;
            }

            document = read;
            return true;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            error = ex.Message;
            return false;
        }
    }
}
