using System.IO;
using MineLix.Models;

namespace MineLix.Services;

/// <summary>Saves and loads Manual EQ presets as JSON files (ManualEqPresetDocument).</summary>
public sealed class ManualEqPresetFileService
{
    public static string PresetsDirectory => StorageRoot.Sub("ManualEqPresets");

    public void EnsureDirectoryExists() => Directory.CreateDirectory(PresetsDirectory);

    public bool TrySave(string path, ManualEqPresetDocument document, out string? error) =>
        JsonPresetFile.TryWrite(path, document, out error);

    /// <summary>False with a message when the file is missing, is not valid JSON or holds no band list.</summary>
    public bool TryLoad(string path, out ManualEqPresetDocument? document, out string? error) =>
        JsonPresetFile.TryRead(path, d => d.Bands is not null, "The file holds no Manual EQ preset.", out document, out error);
}
