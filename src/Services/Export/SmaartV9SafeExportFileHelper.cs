/*
 * Prepares and checks tab-separated text exports with frequency, magnitude, phase and coherence
 * columns. EnsureTxtPath turns a chosen save path into one ending in a single .txt.
 * ValidateSavedFile reopens the written file and runs a fixed sequence of checks. LogExportOutcome
 * writes the final path and the validation result to the diagnostic log. Validation accepts either
 * header layout from ResolveHeaderLine because it only looks for three column words.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using MineLix.Services.Audio;

namespace MineLix.Services.Export;

/// <summary>Smaart v9 safe-mode TXT export: path handling, header styles, and file validation.</summary>
public static class SmaartV9SafeExportFileHelper
{
    /// <summary>
    /// ChangedFromTitanaeq is true when a .titanaeq or .titanaeq.json ending was removed from the
    /// name.
    /// </summary>
    public sealed record TxtPathResult(string Path, bool ChangedFromTitanaeq);

    /// <summary>
    /// Status is "OK" or "FAIL"; FailureReason names the first failed check, and DataRowCount and
    /// FileSizeBytes are filled only as far as the checks got.
    /// </summary>
    public sealed record ValidationResult(
        bool IsOk,
        string Status,
        int DataRowCount,
        long FileSizeBytes,
        string? FailureReason = null);

    public enum SmaartTxtHeaderStyle
    {
        Modern,
        Legacy,
    }

    public const int ExpectedColumnCount = 4;
    public const int MinimumDataRows = 10;
    public const string ModernHeaderLine = "Frequency_Hz\tMagnitude_dB\tPhase_deg\tCoherence";
    public const string LegacyHeaderLine = "Frequency (Hz)\tMagnitude (dB)\tPhase (degrees)\tCoherence";

    public static string BuildDefaultFileName() => "Galbevel_ToolsAnalyzer_Smaart.txt";

    public static string ResolveHeaderLine(SmaartTxtHeaderStyle style)
        => style == SmaartTxtHeaderStyle.Legacy ? LegacyHeaderLine : ModernHeaderLine;

    /// <summary>Strip known misleading extensions; ensure exactly one <c>.txt</c> suffix.</summary>
    public static TxtPathResult EnsureTxtPath(string filePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        string? directory = Path.GetDirectoryName(filePath);
        string fileName = Path.GetFileName(filePath);
        bool changedFromTitanaeq = false;

        if (fileName.EndsWith(".titanaeq.json", StringComparison.OrdinalIgnoreCase))
        {
            fileName = fileName[..^".titanaeq.json".Length];
            changedFromTitanaeq = true;
        }

        // Stripping repeats until the last extension is not in the known list, so "mix.csv.txt"
        // becomes "mix.txt". "a.b.txt" stops at "a.b" and becomes "a.b.txt". "run.titanaeq.json"
        // loses the compound ending, sets the flag, and resolves to "run.txt".
        while (TryStripKnownExportExtension(ref fileName, ref changedFromTitanaeq))
        {
        }

        string txtName = fileName + ".txt";
        // A bare file name with no directory part stays relative.
        string resolved = string.IsNullOrEmpty(directory)
            ? txtName
            : Path.Combine(directory, txtName);

        return new TxtPathResult(resolved, changedFromTitanaeq);
    }

    public static ValidationResult ValidateSavedFile(string path)
    {
        // Checks run in order and return at the first failure, so each result reports exactly one
        // reason.
        if (!File.Exists(path))
            return new ValidationResult(false, "FAIL", 0, 0, "file missing");

        if (!string.Equals(Path.GetExtension(path), ".txt", StringComparison.OrdinalIgnoreCase))
            return new ValidationResult(false, "FAIL", 0, 0, "extension");

        long sizeBytes = new FileInfo(path).Length;
        if (sizeBytes <= 0)
            return new ValidationResult(false, "FAIL", 0, sizeBytes, "empty file");

        // Blank lines are dropped before counting, so the two-line minimum means a header plus at
        // least one other non-empty line.
        var lines = File.ReadAllLines(path)
            .Select(static l => l.TrimEnd('\r'))
            .Where(static l => l.Length > 0)
            .ToList();

        if (lines.Count < 2)
            return new ValidationResult(false, "FAIL", 0, sizeBytes, "too few lines");

        int headerIndex = FindHeaderLineIndex(lines);
        if (headerIndex < 0)
            return new ValidationResult(false, "FAIL", 0, sizeBytes, "header");

        if (!HeaderContainsRequiredColumns(lines[headerIndex]))
            return new ValidationResult(false, "FAIL", 0, sizeBytes, "header columns");

        int dataRows = 0;
        // Lines that do not parse as data rows, such as comments or extra text, are skipped rather
        // than failing the file; only the count of good rows matters.
        for (int i = headerIndex + 1; i < lines.Count; i++)
        {
            if (!TryParseDataRow(lines[i], out int colCount))
                continue;

            dataRows++;
        }

        // At least MinimumDataRows (10) parseable rows are needed, and the count found is still
        // reported on failure.
        if (dataRows < MinimumDataRows)
            return new ValidationResult(false, "FAIL", dataRows, sizeBytes, "row count");

        return new ValidationResult(true, "OK", dataRows, sizeBytes);
    }

    public static void LogExportOutcome(string finalPath, ValidationResult validation)
    {
        ZenveTecDiag.Log($"[EXPORT-SMAART] finalPath={finalPath}");
        ZenveTecDiag.Log($"[EXPORT-SMAART] extension={Path.GetExtension(finalPath)}");
        ZenveTecDiag.Log($"[EXPORT-SMAART] fileSize={validation.FileSizeBytes}");
        ZenveTecDiag.Log($"[EXPORT-SMAART] validation={validation.Status}");
        // The reason line is written only for failed validations that carry a non-blank reason.
        if (!validation.IsOk && !string.IsNullOrWhiteSpace(validation.FailureReason))
            ZenveTecDiag.Log($"[EXPORT-SMAART] validationReason={validation.FailureReason}");
    }

    private static readonly string[] StripExtensions =
    [
        ".txt",
        ".csv",
        ".frd",
        ".json",
        ".safe",
        ".asc",
        ".titanaeq",
    ];

    private static bool TryStripKnownExportExtension(ref string fileName, ref bool changedFromTitanaeq)
    {
        if (fileName.EndsWith(".titanaeq.json", StringComparison.OrdinalIgnoreCase))
        {
            fileName = fileName[..^".titanaeq.json".Length];
            changedFromTitanaeq = true;
            return true;
        }

        string ext = Path.GetExtension(fileName);
        if (string.IsNullOrEmpty(ext))
            return false;

        // The flag is set before the match loop, which also lists .titanaeq, so this extension is
        // both recorded and removed.
        if (ext.Equals(".titanaeq", StringComparison.OrdinalIgnoreCase))
            changedFromTitanaeq = true;

        foreach (var known in StripExtensions)
        {
            if (!ext.Equals(known, StringComparison.OrdinalIgnoreCase))
                continue;

            fileName = Path.GetFileNameWithoutExtension(fileName);
            return true;
        }

        return false;
    }

    private static int FindHeaderLineIndex(IReadOnlyList<string> lines)
    {
        for (int i = 0; i < lines.Count; i++)
        {
            if (HeaderContainsRequiredColumns(lines[i]))
                return i;
        }

        return -1;
    }

    /// <summary>
    /// The test is a case-insensitive substring match, so "Frequency_Hz" and "Frequency (Hz)" both
    /// pass; a coherence column is not required in the header.
    /// </summary>
    private static bool HeaderContainsRequiredColumns(string line)
    {
        string lower = line.ToLowerInvariant();
        return lower.Contains("frequency", StringComparison.Ordinal)
               && lower.Contains("magnitude", StringComparison.Ordinal)
               && lower.Contains("phase", StringComparison.Ordinal);
    }

    /// <summary>
    /// A row needs exactly four tab-separated fields, each a finite invariant-culture number.
    /// "1000\t-3.5\t45\t0.98" passes; a comma-separated row or a decimal comma such as "3,5" fails.
    /// "NaN" parses but is rejected as non-finite. columnCount is set only when the field count
    /// matches.
    /// </summary>
    private static bool TryParseDataRow(string line, out int columnCount)
    {
        columnCount = 0;
        if (!line.Contains('\t'))
            return false;

        var parts = line.Split('\t');
        if (parts.Length != ExpectedColumnCount)
            return false;

        columnCount = parts.Length;
        foreach (var part in parts)
        {
            var trimmed = part.Trim();
            if (!double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                return false;
            if (!double.IsFinite(value))
                return false;
        }

        return true;
    }
}
