using System.Globalization;
using System.IO;

namespace MineLix.Services.Analysis;

/// <summary>Reads a headerless one-column DALVEVO Galbevel FIR file into coefficients.</summary>
public static class DalvevoGalbevelFirCandidateParser
{
    public sealed record ParseResult(bool Success, double[] Coefficients, string? FailureReason);

    /// <summary>
    /// Strict: every line must hold exactly one finite number in invariant form. Blank lines,
    /// headers, comments and extra columns fail the whole file.
    /// </summary>
    public static ParseResult TryParseStrict(string firPath)
    {
        if (string.IsNullOrWhiteSpace(firPath) || !File.Exists(firPath))
            return Fail("FIR file missing.");

        string[] lines;
        try
        {
            lines = File.ReadAllLines(firPath);
        }
        catch (Exception ex)
        {
            return Fail($"Cannot read FIR file: {ex.Message}");
        }

        if (lines.Length == 0)
            return Fail("FIR file is empty.");

        var coefficients = new double[lines.Length];
        for (int i = 0; i < lines.Length; i++)
        {
            if (!double.TryParse(lines[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
                || !double.IsFinite(value))
            {
                return Fail($"FIR line {i + 1} is not a single finite number.");
            }

            coefficients[i] = value;
        }

        return new ParseResult(true, coefficients, null);
    }

    private static ParseResult Fail(string reason) => new(false, Array.Empty<double>(), reason);
}
