using System.Globalization;
using System.Text;
using MineLix.Models;

namespace MineLix.Services;

/// <summary>
/// DALVEVO DSP PEQ preset text: '#' comment lines, a "Channel=" line, a header row and one
/// comma-separated row per band (Band,Type,FrequencyHz,GainDb,Q,Enabled), invariant culture.
/// </summary>
public static class DalvevoDspPresetFormat
{
    public const string HeaderRow = "Band,Type,FrequencyHz,GainDb,Q,Enabled";

    public static string BuildExportText(string sessionName, string channel, IReadOnlyList<PeqBandDto> bands)
    {
        var inv = CultureInfo.InvariantCulture;
        var sb = new StringBuilder();
        sb.AppendLine("# DALVEVO DSP preset — MineLix");
        sb.AppendLine("# Session: " + (string.IsNullOrWhiteSpace(sessionName) ? "Session" : sessionName.Trim()));
        sb.AppendLine(inv, $"# Exported: {DateTime.Now:yyyy-MM-dd HH:mm}");
        sb.AppendLine("Channel=" + channel.Trim());
        sb.AppendLine(HeaderRow);
        foreach (var b in bands)
        {
            string type = string.IsNullOrWhiteSpace(b.Type) ? "PEQ" : b.Type.Trim();
            sb.AppendLine(inv, $"{b.Band},{type},{b.FrequencyHz:0.##},{b.GainDb:0.##},{b.Q:0.###},{(b.Enabled ? 1 : 0)}");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Reads the PEQ rows of a preset (other filter types are skipped). Comma, semicolon or tab
    /// separate the fields; Enabled is optional and defaults to on. A row that cannot be read, or a
    /// file without PEQ rows, fails with a message.
    /// </summary>
    public static bool TryParseImport(string text, out List<PeqBandDto> bands, out string? error)
    {
        bands = new List<PeqBandDto>();
        error = null;
        if (string.IsNullOrWhiteSpace(text))
        {
            error = "Preset file is empty.";
            return false;
        }

        var lines = text.Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i].Trim();
            if (line.Length == 0 || line.StartsWith('#') || line.StartsWith("Channel=", StringComparison.OrdinalIgnoreCase))
                continue;

            string[] f = line.Split(new[] { ',', ';', '\t' }, StringSplitOptions.TrimEntries);
            if (f[0].Equals("Band", StringComparison.OrdinalIgnoreCase))
                continue;

            if (f.Length < 5
                || !int.TryParse(f[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int band)
                || !TryParseDouble(f[2], out double freq) || freq <= 0
                || !TryParseDouble(f[3], out double gain)
                || !TryParseDouble(f[4], out double q))
            {
                error = $"Line {i + 1}: cannot read PEQ band.";
                bands.Clear();
                return false;
            }

            string type = string.IsNullOrWhiteSpace(f[1]) ? "PEQ" : f[1];
            if (!type.Equals("PEQ", StringComparison.OrdinalIgnoreCase))
                continue;

            bands.Add(new PeqBandDto
            {
                Band = band,
                Type = "PEQ",
                FrequencyHz = freq,
                GainDb = gain,
                Q = q,
                Enabled = f.Length < 6 || f[5] is not ("0" or "false" or "False" or "FALSE")
            });
        }

        if (bands.Count == 0)
        {
            error = "No PEQ bands found in preset.";
            return false;
        }

        return true;
    }

    private static bool TryParseDouble(string s, out double value) =>
        double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && double.IsFinite(value);
}
