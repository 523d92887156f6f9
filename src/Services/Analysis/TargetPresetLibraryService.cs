/*
 * Builds the list of target presets offered for selection and seeds the built-in target files on
 * disk. EnsureDirectoryAndSeedBuiltIns writes each missing built-in curve as JSON through
 * CustomTargetCurveService, and ListPresets later reads that folder back, so seeding first is what
 * makes the built-ins appear. The list always keeps the internal reference at index 0, then the
 * folder files sorted by name. An external path goes last unless it duplicates a listed file.
 */
using System.IO;
using MineLix.Models;

namespace MineLix.Services.Analysis;

/// <summary>
/// The target preset list of the Galbevel locked workflow: the internal reference first, then
/// the target files of the target-curves folder (built-ins seeded from TargetCurveService), then
/// an external file chosen elsewhere.
/// </summary>
public sealed class TargetPresetLibraryService
{
    public const string InternalReferenceDisplayName = "Galbevel Reference";

    /// <summary>Points a seeded built-in gets, log-spaced over 20 Hz–20 kHz (about 1/3 octave).</summary>
    public const int BuiltInPointCount = 31;

    /// <summary>
    /// A folder file is flagged as built-in only when its name is one of these stems plus ".json".
    /// A file with a built-in stem but a .csv or .txt extension counts as a user file.
    /// </summary>
    private static readonly (TargetCurvePreset Preset, string FileStem)[] BuiltIns =
    {
        (TargetCurvePreset.House, "House Curve"),
        (TargetCurvePreset.Vocal, "Vocal Clear"),
        (TargetCurvePreset.Galbevel, "Galbevel Curve"),
    };

    private static readonly string[] TargetExtensions = { ".json", ".csv", ".txt" };

    private readonly CustomTargetCurveService _curves;
    private readonly TargetCurveService _shapes;

    public TargetPresetLibraryService(CustomTargetCurveService? curves = null, TargetCurveService? shapes = null)
    {
        _curves = curves ?? new CustomTargetCurveService();
        _shapes = shapes ?? new TargetCurveService();
    }

    /// <summary>Creates the folder and writes each built-in that is missing; existing files are kept.</summary>
    public void EnsureDirectoryAndSeedBuiltIns()
    {
        CustomTargetCurveService.EnsureTargetCurvesDirectoryExists();
        foreach (var (preset, stem) in BuiltIns)
        {
            var path = Path.Combine(CustomTargetCurveService.TargetCurvesDirectory, stem + ".json");
            if (File.Exists(path))
                continue;
            // The Zip below pairs frequency and dB by index and stops at the shorter array.
            var shape = _shapes.BuildLogSpaced(preset, 20, 20_000, BuiltInPointCount);
            var points = shape.FrequenciesHz.Zip(shape.MagnitudeDb, (f, db) => (f, db)).ToList();
            // The save result is ignored. If the save fails, File.Exists stays false, so the next
            // seeding call tries that built-in again.
            _curves.TrySaveToFile(path, stem, points, out _);
        }
    }

    public IReadOnlyList<TargetPresetListItem> ListPresets(string? externalPath)
    {
        // The internal reference has an empty path, and SamePath returns false for a blank first
        // path, so an external file can never be dropped as a duplicate of it.
        var items = new List<TargetPresetListItem>
        {
            new(InternalReferenceDisplayName, string.Empty, isBuiltIn: true, isInternalReference: true),
        };

        var dir = CustomTargetCurveService.TargetCurvesDirectory;
        if (Directory.Exists(dir))
        {
            // The extension test is case-insensitive through ToLowerInvariant. The sort ignores
            // case, so "a.json" comes before "B.csv".
            var files = Directory.GetFiles(dir)
                .Where(f => TargetExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
                .OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase);
            foreach (var file in files)
            {
                var stem = Path.GetFileNameWithoutExtension(file);
                var builtIn = BuiltIns.Any(b => string.Equals(b.FileStem + ".json", Path.GetFileName(file), StringComparison.OrdinalIgnoreCase));
                items.Add(new TargetPresetListItem(stem, file, builtIn, isInternalReference: false));
            }
        }

        // This skips the external file when it already appears in the list, for example when the
        // chosen file sits inside the target-curves folder.
        if (!string.IsNullOrWhiteSpace(externalPath)
            && !items.Any(i => SamePath(i.FilePath, externalPath)))
        {
            items.Add(new TargetPresetListItem(
                Path.GetFileNameWithoutExtension(externalPath),
                externalPath,
                isBuiltIn: false,
                isInternalReference: false));
        }

        return items;
    }

    /// <summary>
    /// Compares full paths without regard to case. If normalising either path throws for a
    /// malformed value, it falls back to a raw case-insensitive string compare.
    /// </summary>
    private static bool SamePath(string a, string b)
    {
        if (string.IsNullOrWhiteSpace(a))
            return false;
        try
        {
            return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}
