/*
 * Turns a list of parametric EQ bands into export text in one of three layouts chosen by Format,
 * and any unlisted format value falls back to the generic CSV. Every layout writes one row per
 * band: a 1-based band number, the enabled flag, the type name, and frequency, Q and gain printed
 * in invariant culture with at most two decimals, so the output does not depend on the machine's
 * locale. The Galbevel DSP CSV adds two '#' header lines with the preset name and keeps only
 * enabled bands. The FIR Designer table adds the same kind of header but separates columns with
 * tabs and keeps disabled bands.
 */
using System.Globalization;
using System.Text;
using MineLix.Models.RoomEq;

namespace MineLix.Services.Analysis.RoomEq;

/// <summary>Formats Room EQ export rows (Room EQ MVP only).</summary>
public static class RoomEqExportFormatter
{
    public static string Format(
        RoomEqExportFormat format,
        IReadOnlyList<RoomEqPeqBand> bands,
        string presetName)
    {
        return format switch
        {
            RoomEqExportFormat.GalbevelDspPeqCsv => BuildGalbevelDspCsv(bands, presetName),
            RoomEqExportFormat.GalbevelFirDesignerPeqTable => BuildFirDesignerTable(bands, presetName),
            RoomEqExportFormat.GenericPeqCsv => BuildGenericCsv(bands),
            _ => BuildGenericCsv(bands),
        };
    }

    public static string BuildGenericCsv(IReadOnlyList<RoomEqPeqBand> bands)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Band,Enabled,Type,FrequencyHz,Q,GainDb");
        var i = 1;
        foreach (var b in bands)
        {
            sb.Append(i);
            sb.Append(',');
            sb.Append(b.Enabled ? "true" : "false");
            sb.Append(',');
            sb.Append(FormatType(b.Type));
            sb.Append(',');
            // The 0.## format drops trailing zeros and rounds to two places: 1000 prints as 1000,
            // 0.707 as 0.71 and -3.456 as -3.46.
            sb.AppendFormat(CultureInfo.InvariantCulture, "{0:0.##}", b.FrequencyHz);
            sb.Append(',');
            sb.AppendFormat(CultureInfo.InvariantCulture, "{0:0.##}", b.Q);
            sb.Append(',');
            sb.AppendFormat(CultureInfo.InvariantCulture, "{0:0.##}", b.GainDb);
            sb.AppendLine();
            i++;
        }

        return sb.ToString();
    }

    public static string BuildGalbevelDspCsv(IReadOnlyList<RoomEqPeqBand> bands, string presetName)
    {
        var sb = new StringBuilder();
        sb.AppendLine("# Galbevel Room EQ -> Galbevel DSP PEQ CSV");
        sb.AppendLine($"# Preset: {presetName}");
        sb.AppendLine("Band,Enabled,Type,FrequencyHz,Q,GainDb");
        // Disabled bands are filtered out before numbering, so the numbers stay contiguous: with
        // bands enabled, disabled, enabled, the rows are numbered 1 and 2.
        var i = 1;
        foreach (var b in bands.Where(x => x.Enabled))
        {
            sb.Append(i);
            sb.Append(',');
            // Written as a literal because only enabled bands reach this loop.
            sb.Append("true,");
            sb.Append(FormatType(b.Type));
            sb.Append(',');
            sb.AppendFormat(CultureInfo.InvariantCulture, "{0:0.##}", b.FrequencyHz);
            sb.Append(',');
            sb.AppendFormat(CultureInfo.InvariantCulture, "{0:0.##}", b.Q);
            sb.Append(',');
            sb.AppendFormat(CultureInfo.InvariantCulture, "{0:0.##}", b.GainDb);
            sb.AppendLine();
            i++;
        }

        return sb.ToString();
    }

    public static string BuildFirDesignerTable(IReadOnlyList<RoomEqPeqBand> bands, string presetName)
    {
        var sb = new StringBuilder();
        sb.AppendLine("# Galbevel Room EQ -> FIR Designer PEQ");
        sb.AppendLine($"# Preset: {presetName}");
        sb.AppendLine("Band\tEnabled\tType\tFrequencyHz\tQ\tGainDb");
        var i = 1;
        foreach (var b in bands)
        {
            sb.Append(i);
            sb.Append('\t');
            sb.Append(b.Enabled ? "true" : "false");
            sb.Append('\t');
            sb.Append(FormatType(b.Type));
            sb.Append('\t');
            sb.AppendFormat(CultureInfo.InvariantCulture, "{0:0.##}", b.FrequencyHz);
            sb.Append('\t');
            sb.AppendFormat(CultureInfo.InvariantCulture, "{0:0.##}", b.Q);
            sb.Append('\t');
            sb.AppendFormat(CultureInfo.InvariantCulture, "{0:0.##}", b.GainDb);
            sb.AppendLine();
            i++;
        }

        return sb.ToString();
    }

    /// <summary>
    /// Shelves and filters get explicit names; Peq and any other type value print as PEQ.
    /// </summary>
    private static string FormatType(RoomEqPeqBandType type)
    {
        return type switch
        {
            RoomEqPeqBandType.LowShelf => "LowShelf",
            RoomEqPeqBandType.HighShelf => "HighShelf",
            RoomEqPeqBandType.Hpf => "HPF",
            RoomEqPeqBandType.Lpf => "LPF",
            _ => "PEQ",
        };
    }
}
