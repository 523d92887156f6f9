/*
 * Checks measurement package input and reports the outcome. The result type carries an ok flag, a
 * message, warnings and a newer-schema flag. The static validator holds size limits, a zip entry
 * name check, manifest checks, and array helpers that throw InvalidDataException. A newer schema
 * counts as Ok with a warning rather than a failure, so callers can still try to load it.
 */
using System.IO;
using System.Text.Json;
using MineLix.Models.MeasurementPackage;

namespace MineLix.Services.MeasurementPackage;

public sealed class GalbevelMeasurementPackageValidationResult
{
    public bool Ok { get; init; }
    public string Message { get; init; } = "";
    public List<string> Warnings { get; init; } = new();
    public bool IsNewerUnsupportedSchema { get; init; }

    /// <summary>
    /// Success copies the given warnings and leaves Message empty.
    /// </summary>
    public static GalbevelMeasurementPackageValidationResult Success(params string[] warnings) =>
        new() { Ok = true, Warnings = warnings.ToList() };

    public static GalbevelMeasurementPackageValidationResult Fail(string message) =>
        new() { Ok = false, Message = message };

    /// <summary>
    /// The same text goes into both Message and Warnings, and Ok stays true.
    /// </summary>
    public static GalbevelMeasurementPackageValidationResult NewerVersion(string message) =>
        new()
        {
            Ok = true,
            IsNewerUnsupportedSchema = true,
            Message = message,
            Warnings = { message }
        };
}

public static class GalbevelMeasurementPackageValidator
{
    /// <summary>
    /// These limits are in bytes or element counts; 80 × 1024 × 1024 is 83,886,080 bytes. Of them,
    /// only MaxArrayLength is used in this class.
    /// </summary>
    public const long MaxPackageBytes = 80 * 1024 * 1024;
    public const long MaxEntryBytes = 40 * 1024 * 1024;
    public const int MaxArrayLength = 2_000_000;
    public const int MaxJsonBytes = 8 * 1024 * 1024;

    /// <summary>
    /// A name is rejected if it is blank, if it starts with a slash once backslashes count as
    /// slashes, if it contains "..", or if it contains a colon. For example, "\\data.bin",
    /// "a/../b", "a..b" and "C:x" all fail, while "data/values.bin" passes.
    /// </summary>
    public static bool IsSafeZipEntryName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return false;
        var normalized = name.Replace('\\', '/');
        if (normalized.StartsWith('/') || normalized.Contains("..", StringComparison.Ordinal))
            return false;
        if (normalized.Contains(':', StringComparison.Ordinal))
            return false;
        return true;
    }

    public static GalbevelMeasurementPackageValidationResult ValidateManifest(GalbevelMeasurementPackageManifest manifest)
    {
        // The checks run in order, so the first failure found is the one reported.
        if (manifest == null)
            return FailCorrupt("Missing manifest.");
        if (!string.Equals(manifest.FormatName, "Galbevel Measurement Package", StringComparison.Ordinal))
            return FailCorrupt("Unknown format name.");
        if (manifest.SchemaVersion < 1)
            return FailCorrupt("Invalid schema version.");
        // A schema version above 1 is returned as a newer-version result rather than a failure.
        if (manifest.SchemaVersion > 1)
        {
            return GalbevelMeasurementPackageValidationResult.NewerVersion(
                "File được tạo bởi phiên bản Galbevel mới hơn. Một số dữ liệu có thể chưa hỗ trợ. / " +
                "File was created by a newer Galbevel version. Some data may be unsupported.");
        }
        return GalbevelMeasurementPackageValidationResult.Success();
    }

    /// <summary>
    /// Changes the array in place, replacing each NaN or infinity with 0. An oversized array throws
    /// before any element is touched.
    /// </summary>
    public static void SanitizeFinite(double[] arr, string label)
    {
        if (arr.Length > MaxArrayLength)
            throw new InvalidDataException(label + " too large.");
        for (var i = 0; i < arr.Length; i++)
        {
            if (double.IsNaN(arr[i]) || double.IsInfinity(arr[i]))
                arr[i] = 0;
        }
    }

    public static void RequireSameLength(double[] a, double[] b, string label)
    {
        if (a.Length != b.Length)
            throw new InvalidDataException($"{label} length mismatch ({a.Length} vs {b.Length}).");
    }

    /// <summary>
    /// Every corrupt-file failure carries the same bilingual prefix, with the specific detail added
    /// at the end.
    /// </summary>
    private static GalbevelMeasurementPackageValidationResult FailCorrupt(string detail) =>
        GalbevelMeasurementPackageValidationResult.Fail(
            "Tệp đo Galbevel bị hỏng hoặc thiếu dữ liệu. / " +
            "Galbevel measurement file is corrupted or incomplete. " + detail);
}
