using System.IO;
using MineLix.Models;

namespace MineLix.Services;

/// <summary>Galbevel EQ presets: one JSON file (GalbevelEqPresetDocument) per preset in the presets folder.</summary>
public sealed class GalbevelEqPresetStore
{
    public static string PresetsDirectory => StorageRoot.Sub("GalbevelEqPresets");

    public static void EnsureDirectoryExists() => Directory.CreateDirectory(PresetsDirectory);

    /// <summary>
    /// Characters invalid in a file name become '_', so "Bass/Boost" gives "Bass_Boost"; a blank
    /// name gives "preset".
    /// </summary>
    public static string ToSafeFileStem(string name)
    {
        var stem = string.IsNullOrWhiteSpace(name) ? "preset" : name.Trim();
        foreach (var c in Path.GetInvalidFileNameChars())
            stem = stem.Replace(c, '_');
        stem = stem.Trim();
        return stem.Length > 0 ? stem : "preset";
    }

    /// <summary>The preset files of the folder, sorted by name; none when the folder is missing.</summary>
    public IReadOnlyList<string> GetPresetFiles()
    {
        if (!Directory.Exists(PresetsDirectory))
            return Array.Empty<string>();
        return Directory.GetFiles(PresetsDirectory, "*.json")
            .OrderBy(Path.GetFileNameWithoutExtension, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public bool TrySave(GalbevelEqPresetDocument document, string path, out string? error) =>
        JsonPresetFile.TryWrite(path, document, out error);

    public bool TryLoad(string path, out GalbevelEqPresetDocument? document, out string? error) =>
        JsonPresetFile.TryRead(path, d => d.Bands is not null, "The file holds no Galbevel EQ preset.", out document, out error);

    public bool DeletePreset(string path, out string? error)
    {
        error = null;
        try
        {
            if (!File.Exists(path))
            {
                error = "File not found.";
                return false;
            }

            File.Delete(path);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            error = ex.Message;
            return false;
        }
    }
}
