/*
 * Turns the main view model's PEQ bands into three export forms: a readable text block with a
 * session, mode and target header, a CSV table, and an indented camelCase JSON snapshot. Each
 * builder reads the view model at the moment of the call and shares no state with the others, so
 * they can be called in any order. SafeExportFileStem derives a file name stem from the session
 * name, and the two Log methods record exports in the diagnostic log.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using MineLix.Models;
using MineLix.Services.Diagnostics;
using MineLix.Services.Locked;
using MineLix.ViewModels;

namespace MineLix.Services.Orchestration;

/// <summary>
/// PEQ export formatters (text, CSV, JSON), file name helper and export logging.
/// </summary>
public static class ExportCoordinator
{
    public static void LogClipboardCopy() =>
        DiagnosticLog.Export("PEQ text copied to clipboard");

    /// <summary>
    /// Only the file name is logged, not its directory.
    /// </summary>
    public static void LogFileWritten(string kind, string fullPath) =>
        DiagnosticLog.Export($"{kind} written → {Path.GetFileName(fullPath)}");

    public static string BuildExportText(MainViewModel vm)
    {
        var sb = new StringBuilder();
        sb.AppendLine("MineLix");
        sb.AppendLine($"Session: {vm.SessionName}");
        // Galbevel triple-sweep sessions describe the mode, speaker model preset and target in
        // detail; any other session only names the selected target preset.
        if (vm.IsGalbevelTripleSweepMode)
        {
            // With no analysis mode item selected, the switch falls to the default arm and reports
            // the Locked mode.
            sb.AppendLine(
                vm.SelectedAnalysisModeItem?.Mode switch
                {
                    MeasurementAnalysisMode.GalbevelMusicAutoEq => "Mode: Galbevel Music Auto EQ",
                    MeasurementAnalysisMode.GalbevelVocalAutoEq => "Mode: Galbevel Vocal Auto EQ",
                    _ => "Mode: Galbevel Locked Auto EQ"
                });
            var speakerPresetLabel = vm.SelectedGalbevelSpeakerModelItem?.DisplayName ?? "Default Galbevel";
            sb.AppendLine($"Speaker model preset: {speakerPresetLabel}");
            if (vm.IsGalbevelLockedAutoEqMode)
            {
                // The custom curve is named only when that target mode is chosen, a file path is
                // set and loading left no error; otherwise the built-in reference line is written.
                if (vm.SelectedGalbevelLockedTargetModeItem?.Mode == GalbevelLockedTargetMode.CustomCurve
                    && !string.IsNullOrWhiteSpace(vm.GalbevelLockedCustomTargetFilePath)
                    && string.IsNullOrEmpty(vm.GalbevelLockedCustomTargetLoadError))
                {
                    sb.AppendLine(
                        $"Target: custom file — {vm.GalbevelLockedCustomTargetDisplayLabel} " +
                        $"(solver toward this curve; ref catalog v{GalbevelLockedReferenceProvider.Instance.PresetVersion}).");
                }
                else
                {
                    sb.AppendLine(
                        $"Target: Galbevel Reference — preset nội bộ Galbevel Locked v{GalbevelLockedReferenceProvider.Instance.PresetVersion} " +
                        "(PEQ export = correction only).");
                }
            }
            else
            {
                sb.AppendLine(
                    vm.SelectedAnalysisModeItem?.Mode == MeasurementAnalysisMode.GalbevelMusicAutoEq
                        ? "Target: Galbevel Music profile (+ speaker model offset)."
                        : "Target: Galbevel Vocal profile (+ speaker model offset).");
            }
        }
        else
        {
            sb.AppendLine($"Target: {vm.SelectedTargetPreset?.DisplayName ?? "(chưa chọn)"}");
        }

        // Local time without an offset; the JSON export uses an ISO 8601 stamp that carries the
        // offset.
        sb.AppendLine($"Timestamp: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine();
        foreach (var b in vm.PeqBands)
        {
            // Gain keeps one decimal and Q two, both in invariant culture so the decimal point is
            // always a dot; for example Q 0.7071 prints as 0.71.
            var hz = FormatFrequencyHz(b.Frequency);
            var gain = b.Gain.ToString("F1", CultureInfo.InvariantCulture);
            var q = b.Q.ToString("F2", CultureInfo.InvariantCulture);
            var on = b.IsEnabled ? "ON" : "OFF";
            sb.AppendLine($"Band {b.Band} | {b.Type} | {hz} Hz | {gain} dB | Q {q} | {on}");
        }

        return sb.ToString();
    }

    public static string BuildExportCsv(MainViewModel vm)
    {
        var sb = new StringBuilder();
        // Header columns follow the order of the Append calls below; only Type and Note go through
        // CsvEscape, since invariant-culture numbers contain no commas.
        sb.AppendLine("Band,Type,FrequencyHz,GainDb,Q,Enabled,Note");
        foreach (var b in vm.PeqBands)
        {
            sb.Append(b.Band.ToString(CultureInfo.InvariantCulture)).Append(',');
            sb.Append(CsvEscape(b.Type)).Append(',');
            // G17 keeps enough digits to parse back to the same double, e.g. 0.1 is written as
            // 0.10000000000000001.
            sb.Append(b.Frequency.ToString("G17", CultureInfo.InvariantCulture)).Append(',');
            sb.Append(b.Gain.ToString("G17", CultureInfo.InvariantCulture)).Append(',');
            sb.Append(b.Q.ToString("G17", CultureInfo.InvariantCulture)).Append(',');
            sb.Append(b.IsEnabled ? "true" : "false").Append(',');
            sb.AppendLine(CsvEscape(b.Note));
        }

        return sb.ToString();
    }

    public static string BuildExportJson(MainViewModel vm)
    {
        // TargetPreset follows the same branches as the text header, but its custom case checks
        // only the target mode and the load error, not the file path; outside triple-sweep mode an
        // unselected preset gives an empty string.
        var snapshot = new EqExportSnapshot
        {
            Session = vm.SessionName,
            CreatedAt = DateTimeOffset.Now.ToString("O", CultureInfo.InvariantCulture),
            TargetPreset = vm.IsGalbevelTripleSweepMode
                ? (vm.IsGalbevelLockedAutoEqMode
                    ? (vm.SelectedGalbevelLockedTargetModeItem?.Mode == GalbevelLockedTargetMode.CustomCurve
                       && string.IsNullOrEmpty(vm.GalbevelLockedCustomTargetLoadError)
                        ? $"GalbevelLocked_custom_v{GalbevelLockedReferenceProvider.Instance.PresetVersion}"
                        : $"GalbevelLocked_correction_only_v{GalbevelLockedReferenceProvider.Instance.PresetVersion}")
                    : (vm.SelectedAnalysisModeItem?.Mode == MeasurementAnalysisMode.GalbevelMusicAutoEq
                        ? $"GalbevelMusic_v{GalbevelLockedReferenceProvider.Instance.PresetVersion}_{vm.SelectedGalbevelSpeakerModelItem?.Preset.ToString() ?? "DefaultGalbevel"}"
                        : $"GalbevelVocal_v{GalbevelLockedReferenceProvider.Instance.PresetVersion}_{vm.SelectedGalbevelSpeakerModelItem?.Preset.ToString() ?? "DefaultGalbevel"}"))
                : vm.SelectedTargetPreset?.DisplayName ?? string.Empty,
            MeasuredAvailable = vm.IsMeasuredSpectrumAvailable(),
            PeqBands = vm.PeqBands.Select(
                    static b => new EqExportBandSnapshot
                    {
                        Band = b.Band,
                        Type = b.Type,
                        FrequencyHz = b.Frequency,
                        GainDb = b.Gain,
                        Q = b.Q,
                        Enabled = b.IsEnabled,
                        Note = b.Note ?? string.Empty
                    })
                .ToList()
        };

        // UnsafeRelaxedJsonEscaping leaves non-ASCII text and HTML-sensitive characters such as <
        // and & unescaped, so names and notes stay readable in the file.
        var options = new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        return JsonSerializer.Serialize(snapshot, options);
    }

    private static string FormatFrequencyHz(double hz)
    {
        if (double.IsNaN(hz) || double.IsInfinity(hz))
        {
            return "?";
        }

        // Values within 0.05 Hz of a whole number print as that integer, e.g. 999.97 → 1000;
        // others keep up to two decimals, e.g. 1000.5 → 1000.5 and 63.123 → 63.12.
        var rounded = Math.Round(hz);
        if (Math.Abs(hz - rounded) < 0.05)
        {
            return rounded.ToString("0", CultureInfo.InvariantCulture);
        }

        return hz.ToString("0.##", CultureInfo.InvariantCulture);
    }

    private static string CsvEscape(string? value)
    {
        var s = value ?? string.Empty;
        // Null becomes an empty field; a value is quoted only when it holds a comma, quote or line
        // break, with inner quotes doubled, e.g. a"b → "a""b".
        if (s.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0)
        {
            return s;
        }

        return "\"" + s.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    }

    public static string SafeExportFileStem(string sessionName)
    {
        // Blank or null names become session; each character the platform forbids in file names
        // becomes an underscore, e.g. A/B → A_B, and the result is trimmed again.
        var raw = string.IsNullOrWhiteSpace(sessionName) ? "session" : sessionName.Trim();
        foreach (var c in Path.GetInvalidFileNameChars())
        {
            raw = raw.Replace(c, '_');
        }

        raw = raw.Trim();
        return raw.Length > 0 ? raw : "session";
    }
}
