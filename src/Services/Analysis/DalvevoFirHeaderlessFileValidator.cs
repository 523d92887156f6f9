/*
 * Checks a headerless one-column FIR file on disk in stages and returns the first failure found,
 * along with the line count and byte size. Cheap checks come first: existence, non-zero size,
 * readability and an exact line count. Each line must then be a bare finite number with no JSON or
 * comment markers. The file is then re-read by DalvevoGalbevelFirCandidateParser.TryParseStrict
 * and, if that yields coefficients, probed by FirExportTapValidator with energy checks; a size
 * heuristic runs last.
 */
using System;
using System.Globalization;
using System.IO;

namespace MineLix.Services.Analysis;

/// <summary>
/// Validates headerless DALVEVO one-column FIR on disk (512 / 1024 export lengths).
/// </summary>
public static class DalvevoFirHeaderlessFileValidator
{
    public sealed record Result(
        bool Success,
        string? FailureReason,
        int LineCount,
        long FileSizeBytes);

    public static Result Validate(string firPath, int expectedTapCount)
    {
        if (string.IsNullOrWhiteSpace(firPath) || !File.Exists(firPath))
            return new Result(false, "FIR file missing.", 0, 0L);

        long size = new FileInfo(firPath).Length;
        if (size <= 0L)
            return new Result(false, "FIR file is empty.", 0, size);

        string[] lines;
        try
        {
            lines = File.ReadAllLines(firPath);
        }
        catch (Exception ex)
        {
            return new Result(false, $"Cannot read FIR file: {ex.Message}", 0, size);
        }

        // Checked before the per-line loop, so a wrong count is reported even when individual
        // lines are also malformed.
        if (lines.Length != expectedTapCount)
            return new Result(
                false,
                $"FIR line count {lines.Length} != expected {expectedTapCount}.",
                lines.Length,
                size);

        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i];
            if (string.IsNullOrWhiteSpace(line))
                return new Result(false, $"FIR line {i + 1} is empty.", lines.Length, size);
            string trimmed = line.Trim();
            // A brace anywhere in the line rejects it, while a bracket only rejects the line when
            // it comes first.
            if (trimmed.StartsWith('{') || trimmed.StartsWith('[') || trimmed.Contains("{", StringComparison.Ordinal))
                return new Result(false, "FIR file must not contain JSON.", lines.Length, size);
            if (trimmed.StartsWith('#') || trimmed.StartsWith("//", StringComparison.Ordinal))
                return new Result(false, "FIR file must not contain headers or comments.", lines.Length, size);
            // Invariant culture means a comma decimal separator such as 0,5 fails here; NaN and
            // infinity parse but are rejected by the finiteness check.
            if (!double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
                || !double.IsFinite(value))
            {
                return new Result(false, $"FIR line {i + 1} is not a finite double.", lines.Length, size);
            }
        }

        var strictParse = DalvevoGalbevelFirCandidateParser.TryParseStrict(firPath);
        // When the strict parse fails or yields no coefficients, the energy probe is skipped and
        // validation continues to the size check.
        if (strictParse.Success && strictParse.Coefficients is { Length: > 0 })
        {
            var dryProbe = FirExportTapValidator.ValidateDalvevoCenteredTaps(
                strictParse.Coefficients,
                expectedTapCount,
                validateEnergy: true);
            if (!dryProbe.IsValid)
            {
                return new Result(
                    false,
                    dryProbe.BlockReason ?? "FIR export blocked — generated taps are all zero / invalid.",
                    lines.Length,
                    size);
            }
        }

        // The size check runs after all content checks, so a well-formed file can still fail on
        // size alone.
        if (!IsReasonableFileSize(expectedTapCount, size))
        {
            return new Result(
                false,
                $"FIR file size {size} bytes is unusual for {expectedTapCount} taps.",
                lines.Length,
                size);
        }

        return new Result(true, null, lines.Length, size);
    }

    /// <summary>Heuristic: headerless FIR only; tiny = reject; extreme tail padding = reject.</summary>
    private static bool IsReasonableFileSize(int tapCount, long sizeBytes)
    {
        // Fixed windows cover the two export lengths; any other count falls through to a per-tap
        // estimate.
        if (tapCount == 512)
            return sizeBytes >= 4_000L && sizeBytes <= 25_000L;
        if (tapCount == 1024)
            return sizeBytes >= 8_000L && sizeBytes <= 45_000L;

        const long approxBytesPerTap = 18L;
        // Example: 256 taps gives min max(1000, 2304) = 2304 and max 13824 bytes; 100 taps gives
        // min 1000 and max 5400.
        long minBytes = Math.Max(1_000L, tapCount * approxBytesPerTap / 2L);
        long maxBytes = tapCount * approxBytesPerTap * 3L;
        return sizeBytes >= minBytes && sizeBytes <= maxBytes;
    }
}
