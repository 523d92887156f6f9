using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MineLix.Models.AutoEq;

namespace MineLix.Services.Analysis.AutoEq;

/// <summary>
/// Writes the Auto EQ plan as a PEQ pack for manual DSP entry: &lt;stem&gt;.peq.json, .peq.csv and
/// .peq.txt in one folder, all from the same plan and timestamp.
/// </summary>
public sealed class AutoEqPeqExportService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static string DefaultExportDirectory => StorageRoot.Sub(Path.Combine("Exports", "AutoEq"));

    /// <summary>"&lt;session&gt;_autoeq_yyyyMMdd_HHmmss" (UTC); invalid file-name characters become '_'.</summary>
    public static string BuildFileStem(string? sessionName, DateTime exportedAtUtc)
    {
        var name = string.IsNullOrWhiteSpace(sessionName) ? "session" : sessionName.Trim();
        foreach (var c in Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');
        return $"{name}_autoeq_{exportedAtUtc.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture)}";
    }

    /// <summary>
    /// Validates with <see cref="AutoEqPeqExportGate"/> first; only enabled filters are written.
    /// A failure to write gives Success false with the error as BlockReason.
    /// </summary>
    public AutoEqPeqExportResult TryExportPack(
        AutoEqPeqExportContext context,
        string exportFolder,
        string? sessionName,
        DateTime exportedAtUtc)
    {
        if (!AutoEqPeqExportGate.TryValidate(context, out var blockReason, out var warnings))
            return new AutoEqPeqExportResult { Success = false, BlockReason = blockReason };

        var plan = context.Plan!;
        var filters = plan.Filters.Where(f => f.Enabled).ToList();
        var fingerprint = ComputeExportFingerprint(plan, filters);
        var stem = BuildFileStem(sessionName, exportedAtUtc);
        var jsonPath = Path.Combine(exportFolder, stem + ".peq.json");
        var csvPath = Path.Combine(exportFolder, stem + ".peq.csv");
        var txtPath = Path.Combine(exportFolder, stem + ".peq.txt");
        try
        {
            Directory.CreateDirectory(exportFolder);
            File.WriteAllText(jsonPath, BuildJson(plan, filters, context.TargetName, exportedAtUtc, fingerprint, warnings));
            File.WriteAllText(csvPath, BuildCsv(filters));
            File.WriteAllText(txtPath, BuildText(plan, filters, context.TargetName, exportedAtUtc));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return new AutoEqPeqExportResult { Success = false, BlockReason = "Export failed: " + ex.Message };
        }

        return new AutoEqPeqExportResult
        {
            Success = true,
            JsonPath = jsonPath,
            CsvPath = csvPath,
            TxtPath = txtPath,
            ExportFolder = exportFolder,
            ExportFingerprint = fingerprint,
            ExportedAtUtc = exportedAtUtc,
            ExportWarnings = warnings,
        };
    }

    /// <summary>One row a filter: Index,Type,FrequencyHz,GainDb,Q (invariant culture).</summary>
    public static string BuildCsv(IReadOnlyList<AutoEqPeqFilter> filters)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Index,Type,FrequencyHz,GainDb,Q");
        foreach (var f in filters)
        {
            sb.AppendLine(string.Create(
                CultureInfo.InvariantCulture,
                $"{f.Index},{FormatType(f.Type)},{f.FrequencyHz:0.##},{f.GainDb:0.##},{f.Q:0.###}"));
        }

        return sb.ToString();
    }

    private static string BuildText(AutoEqPlan plan, IReadOnlyList<AutoEqPeqFilter> filters, string? targetName, DateTime exportedAtUtc)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Auto EQ PEQ list");
        sb.AppendLine(CultureInfo.InvariantCulture, $"Exported: {exportedAtUtc:yyyy-MM-dd HH:mm:ss} UTC");
        sb.AppendLine("Target: " + (targetName ?? "—"));
        sb.AppendLine(CultureInfo.InvariantCulture, $"Required headroom: {plan.RequiredHeadroomDb:0.0} dB");
        sb.AppendLine();
        foreach (var f in filters)
        {
            var gain = f.GainDb.ToString("+0.0;-0.0;0", CultureInfo.InvariantCulture);
            sb.AppendLine(CultureInfo.InvariantCulture, $"{f.Index}. {FormatType(f.Type)} {f.FrequencyHz:0} Hz / {gain} dB / Q {f.Q:0.00}");
        }

        return sb.ToString();
    }

    private static string BuildJson(
        AutoEqPlan plan,
        IReadOnlyList<AutoEqPeqFilter> filters,
        string? targetName,
        DateTime exportedAtUtc,
        string fingerprint,
        IReadOnlyList<string> warnings)
    {
        var doc = new
        {
            format = "autoeq-peq",
            version = 1,
            exportedAtUtc,
            exportFingerprint = fingerprint,
            planFingerprint = plan.PlanFingerprint,
            sessionFingerprint = plan.SessionFingerprint,
            targetFingerprint = plan.TargetFingerprint,
            targetName,
            requiredHeadroomDb = plan.RequiredHeadroomDb,
            warnings = plan.WarningMessages.Concat(warnings).ToList(),
            filters = filters.Select(f => new
            {
                index = f.Index,
                type = FormatType(f.Type),
                frequencyHz = f.FrequencyHz,
                gainDb = f.GainDb,
                q = f.Q,
                reason = f.Reason,
            }).ToList(),
        };
        return JsonSerializer.Serialize(doc, JsonOptions);
    }

    private static string FormatType(AutoEqPeqFilterType type) => type switch
    {
        AutoEqPeqFilterType.LowShelf => "LowShelf",
        AutoEqPeqFilterType.HighShelf => "HighShelf",
        _ => "PEQ",
    };

    /// <summary>Hash of the plan fingerprint and the written filters; 16 hex characters.</summary>
    private static string ComputeExportFingerprint(AutoEqPlan plan, IReadOnlyList<AutoEqPeqFilter> filters)
    {
        var sb = new StringBuilder();
        sb.Append(plan.PlanFingerprint ?? "none").Append('|');
        foreach (var f in filters)
            sb.Append(string.Create(CultureInfo.InvariantCulture, $"{f.Index}:{f.Type}:{f.FrequencyHz:R}:{f.GainDb:R}:{f.Q:R};"));
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()));
        return Convert.ToHexString(hash.AsSpan(0, 8));
    }
}
