/*
 * Turns a save-dialog path into the .fir export path, derives its metadata sidecar path and
 * creates the target folder. After writing, it checks that both files exist and are non-empty, and
 * it can also validate the FIR contents against an expected tap count. VerifyDalvevoLabBundle
 * reports the first failed check along with the existence and size of both files.
 */
using System;
using System.IO;

namespace MineLix.Services.Analysis;

/// <summary>
/// Deterministic save-dialog → FIR path mapping and pair integrity checks for DALVEVO Lab import.
/// </summary>
public static class FirLabExportPathHelper
{
    public const string FirExtension = ".fir";
    public const string DalvevoMetaExtension = ".fir.meta.json";

    /// <summary>
    /// Maps a SaveFileDialog result to the actual .fir path (replaces any other extension with .fir).
    /// </summary>
    public static string NormalizeSaveDialogPath(string dialogPath)
    {
        if (string.IsNullOrWhiteSpace(dialogPath))
            throw new ArgumentException("Export path is empty.");

        var trimmed = dialogPath.Trim();
        // Relative paths resolve against the current working directory, and rooted paths are kept.
        // Any extension other than .fir, compared case-insensitively, is replaced: "out.txt"
        // becomes "out.fir", "out" gains ".fir", and "OUT.FIR" is left unchanged.
        var full = Path.IsPathRooted(trimmed) ? trimmed : Path.GetFullPath(trimmed);
        if (!string.Equals(Path.GetExtension(full), FirExtension, StringComparison.OrdinalIgnoreCase))
            full = Path.ChangeExtension(full, FirExtension);
        return full;
    }

    /// <summary>
    /// ChangeExtension swaps only the last extension, so "C:\x\eq.fir" maps to
    /// "C:\x\eq.fir.meta.json".
    /// </summary>
    public static string ResolveDalvevoMetaJsonPath(string firPath) =>
        Path.ChangeExtension(firPath, DalvevoMetaExtension);

    public static void EnsureParentDirectoryExists(string filePath)
    {
        var dir = Path.GetDirectoryName(filePath);
        // A null or blank directory, as for a bare root path, is rejected; CreateDirectory does
        // nothing if the folder already exists.
        if (string.IsNullOrWhiteSpace(dir))
            throw new IOException("Export path has no parent directory.");
        Directory.CreateDirectory(dir);
    }

    public sealed record VerificationResult(
        bool Success,
        string? FailureReason,
        bool FirExists,
        long FirSizeBytes,
        bool MetaExists,
        long MetaSizeBytes);

    public static VerificationResult VerifyDalvevoLabBundle(
        string firPath,
        string? metaPath,
        int? expectedTapCount = null)
    {
        if (string.IsNullOrWhiteSpace(firPath))
        {
            return new VerificationResult(
                false,
                "FIR export path is missing.",
                false,
                0,
                false,
                0);
        }

        // Checks run in the order FIR, sidecar, then content, and the first failure is returned
        // together with both files' existence and sizes for diagnosis.
        var firExists = File.Exists(firPath);
        var firSize = firExists ? new FileInfo(firPath).Length : 0L;
        var metaExists = !string.IsNullOrWhiteSpace(metaPath) && File.Exists(metaPath);
        var metaSize = metaExists ? new FileInfo(metaPath!).Length : 0L;

        if (!firExists || firSize <= 0)
        {
            return new VerificationResult(
                false,
                "FIR file missing or empty.",
                firExists,
                firSize,
                metaExists,
                metaSize);
        }

        if (!metaExists || metaSize <= 0)
        {
            return new VerificationResult(
                false,
                "Metadata sidecar missing or empty.",
                firExists,
                firSize,
                metaExists,
                metaSize);
        }

        // Content validation runs only when a tap count is supplied; without one, only presence
        // and non-zero size are checked.
        if (expectedTapCount.HasValue)
        {
            var validation = DalvevoFirHeaderlessFileValidator.Validate(firPath!, expectedTapCount.Value);
            if (!validation.Success)
            {
                return new VerificationResult(
                    false,
                    validation.FailureReason ?? "FIR content validation failed.",
                    firExists,
                    firSize,
                    metaExists,
                    metaSize);
            }
        }

        return new VerificationResult(true, null, true, firSize, true, metaSize);
    }

    public static void TryDeleteIfExists(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return;
        // Delete failures are swallowed, so callers cannot tell whether the file was removed.
        try
        {
            File.Delete(path);
        }
        catch
        {
            // Best-effort cleanup.
        }
    }
}
