/*
 * Builds the text outputs of the Manual EQ editor and finds where they are saved. The bands are
 * passed in already clamped. BuildPlainText makes a human-readable summary and BuildCsv makes a
 * four-column table with full double precision. ExportsDirectory is a fixed folder under the
 * storage root, and EnsureExportsDirectoryExists creates it before a save dialog opens there.
 * TryGuessEditorVersionFromLog reads the newest session log to recover an editor version string.
 * It returns null on any failure.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using MineLix.Models;

namespace MineLix.Services;

/// <summary>Export Manual EQ bands as plain text or CSV (machine-readable schema).</summary>
public static class ManualEqExportService
{
    public static string ExportsDirectory =>
        Path.Combine(StorageRoot.Root, "exports");

    public static void EnsureExportsDirectoryExists() => Directory.CreateDirectory(ExportsDirectory);

    /// <summary>editor-x.y.z when present for provenance.</summary>
    public static string? TryGuessEditorVersionFromLog(SessionLogService? sessionLog)
    {
        try
        {
            var log = sessionLog ?? new SessionLogService();
            var path = Directory.GetFiles(log.LogDirectory, "editor-*.txt")
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .FirstOrDefault();
            if (path is null)
                return null;
            // Reverse buffers every line of the file before Take limits the scan to the last 400.
            foreach (var line in File.ReadLines(path).Reverse().Take(400))
            {
                var i = line.IndexOf("editor-", StringComparison.OrdinalIgnoreCase);
                if (i < 0)
                    continue;
                var start = i + "editor-".Length;
                var end = start;
                while (end < line.Length && (char.IsLetterOrDigit(line[end]) || line[end] == '.' || line[end] == '-'))
                    end++;
                var tail = line[start..end].Trim();
                if (tail.Length > 0)
                    return tail;
            }
        }
        catch
        {
            // ignore
        }

        return null;
    }

    public static string BuildPlainText(string title, IReadOnlyList<ManualEqBandDto> bands)
    {
        var sb = new StringBuilder();
        sb.AppendLine(title.Trim());
        sb.AppendLine();
        sb.AppendLine("Manual EQ");
        foreach (var b in bands)
        {
            // Positive gains get a plus sign and zero prints bare, so one band prints as "1000 /
            // +3.0 dB / 1.00 / Enabled". Disabled bands are listed too.
            var g = b.GainDb.ToString("+0.0;-0.0;0", CultureInfo.InvariantCulture);
            var q = b.Q.ToString("0.00", CultureInfo.InvariantCulture);
            var emh = b.Enabled ? "Enabled" : "Disabled";
            sb.AppendLine(CultureInfo.InvariantCulture, $"{b.Freq:0} / {g} dB / {q} / {emh}");
        }

        return sb.ToString();
    }

    public static string BuildCsv(IReadOnlyList<ManualEqBandDto> bands)
    {
        var sb = new StringBuilder();
        sb.Append("Frequency Hz,Gain dB,Q,Enabled");
        sb.AppendLine();
        foreach (var b in bands)
        {
            var e = b.Enabled ? "true" : "false";
            // G17 with the invariant culture gives values that round-trip exactly and always use
            // '.', so a decimal separator can never be mistaken for the comma delimiter.
            var line = string.Format(
                CultureInfo.InvariantCulture,
                "{0},{1},{2},{3}",
                b.Freq.ToString("G17", CultureInfo.InvariantCulture),
                b.GainDb.ToString("G17", CultureInfo.InvariantCulture),
                b.Q.ToString("G17", CultureInfo.InvariantCulture),
                e);
            sb.AppendLine(line);
        }

        return sb.ToString();
    }
}
