/*
 * Copies an exported FIR file, plus its optional sidecar meta JSON, into an output folder and
 * writes a JSON summary, an HTML report and a plain-text readme describing a verify session.
 * WriteVerifiedPack first requires a passing verify and an existing exported FIR file.
 * WriteLabReportOnly skips both checks and writes only the summary and the report. Both methods
 * catch any exception and return it as a failed PackResult carrying the exception message, so
 * callers inspect Success rather than catching. All text output is UTF-8 without a byte order
 * mark, and existing files of the same name are overwritten.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using MineLix.Models;

namespace MineLix.Services.Analysis;

/// <summary>Writes verified DALVEVO Galbevel preset pack folders after official verify passes.</summary>
public static class FirVerifyPresetPackWriter
{
    public const string ReadmeFileName = "README_IMPORT_DALVEVO.txt";
    public const string SummaryJsonFileName = "before_after_summary.json";
    public const string VerifyReportHtmlFileName = "verify_report.html";

    public sealed record PackResult(
        bool Success,
        string Message,
        string? PackDirectory);

    /// <summary>
    /// A null result, or a VerifyPass that is not true, yields false.
    /// </summary>
    public static bool CanCreateVerifiedPresetPack(FirVerifyResult? result) =>
        result?.VerifyPass == true;

    public static bool CanCreateVerifiedPresetPack(
        FirVerifyMultiPassResult? result,
        bool technicianModeEnabled) =>
        FirVerifyMultiPassAggregator.CanExportVerifiedPresetPack(result, technicianModeEnabled);

    /// <summary>Official verified DALVEVO Galbevel pack — only after Verify passes.</summary>
    public static PackResult WriteVerifiedPack(
        string outputDirectory,
        FirVerifySession session,
        FirVerifyResult result)
    {
        // This gate runs before anything touches the disk, so a failed verify creates no folder
        // and copies nothing.
        if (!CanCreateVerifiedPresetPack(result))
        {
            return new PackResult(false, "Verify did not pass — customer preset pack disabled.", null);
        }

        // This is checked before CreateDirectory, so a missing FIR file also leaves no output
        // folder behind.
        if (!File.Exists(session.ExportedFirPath))
        {
            return new PackResult(false, "Exported FIR file not found.", null);
        }

        try
        {
            // CreateDirectory does nothing if the folder exists, and overwrite: true lets a
            // repeated export replace the earlier files in place.
            Directory.CreateDirectory(outputDirectory);
            var firName = Path.GetFileName(session.ExportedFirPath);
            var destFir = Path.Combine(outputDirectory, firName);
            File.Copy(session.ExportedFirPath, destFir, overwrite: true);

            // ChangeExtension replaces only the last extension, so "preset.fir" maps to
            // "preset.fir.meta.json" beside it. A missing meta file is skipped without error.
            var metaPath = Path.ChangeExtension(session.ExportedFirPath, ".fir.meta.json");
            if (File.Exists(metaPath))
            {
                var metaName = Path.GetFileName(metaPath);
                File.Copy(metaPath, Path.Combine(outputDirectory, metaName), overwrite: true);
            }

            // If a later write throws, the files already copied or written stay on disk while the
            // result reports failure with a null PackDirectory.
            WriteSummaryJson(Path.Combine(outputDirectory, SummaryJsonFileName), session, result);
            WriteVerifyReportHtml(Path.Combine(outputDirectory, VerifyReportHtmlFileName), session, result);
            WriteReadme(Path.Combine(outputDirectory, ReadmeFileName), session);

            return new PackResult(true, "Verified Galbevel DALVEVO preset pack exported.", outputDirectory);
        }
        catch (Exception ex)
        {
            // Any IO, permission or serialization error ends up here, and PackDirectory is null on
            // every failure path.
            return new PackResult(false, ex.Message, null);
        }
    }

    /// <summary>Lab export after export — report only, no customer wording.</summary>
    public static PackResult WriteLabReportOnly(
        string outputDirectory,
        FirVerifySession session,
        FirVerifyResult result)
    {
        // No VerifyPass or exported-file check happens here, so this path also writes a report for
        // a failed verify.
        try
        {
            Directory.CreateDirectory(outputDirectory);
            WriteSummaryJson(Path.Combine(outputDirectory, SummaryJsonFileName), session, result);
            WriteVerifyReportHtml(Path.Combine(outputDirectory, VerifyReportHtmlFileName), session, result);
            return new PackResult(true, "Lab verify report exported.", outputDirectory);
        }
        catch (Exception ex)
        {
            return new PackResult(false, ex.Message, null);
        }
    }

    private static void WriteSummaryJson(string path, FirVerifySession session, FirVerifyResult result)
    {
        var before = session.Before;
        // With no naming policy set, the anonymous-type property names become the JSON keys as
        // written. Enums go through ToString, so they appear as their names rather than numbers.
        // The MagnitudeDeltaDb key holds MagnitudeAvgDeltaDb.
        var payload = new
        {
            Session = before.SessionName,
            ExportMode = session.ExportMode.ToString(),
            FirPath = session.ExportedFirPath,
            RegionLowHz = before.RegionLowHz,
            RegionHighHz = before.RegionHighHz,
            Taps = before.Taps,
            SampleRateHz = before.SampleRateHz,
            DelayBeforeMs = before.DelayBeforeMs,
            ExpectedFirLatencyMs = before.ExpectedFirLatencyMs,
            ExpectedDelayAfterMs = before.ExpectedDelayAfterMs,
            MeasuredDelayAfterMs = result.MeasuredDelayAfterMs,
            BeforeResidualRmsDeg = before.BeforeResidualRmsDeg,
            AfterResidualRmsDeg = result.AfterResidualRmsDeg,
            ImprovementPercent = result.ImprovementPercent,
            MagnitudeDeltaDb = result.MagnitudeAvgDeltaDb,
            TrebleDeltaDb = result.TrebleDeltaDb,
            VerifyPass = result.VerifyPass,
            Status = result.Status.ToString(),
            Recommendation = result.Recommendation
        };

        // Under System.Text.Json's default number handling, a NaN or infinite double in the
        // payload makes Serialize throw, and the caller's catch turns that into a failed
        // PackResult.
        var json = JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true });
        // new UTF8Encoding(false) writes UTF-8 with no byte order mark.
        File.WriteAllText(path, json, new UTF8Encoding(false));
    }

    private static void WriteVerifyReportHtml(string path, FirVerifySession session, FirVerifyResult result)
    {
        var before = session.Before;
        // The format strings round the region to whole hertz (82.6 becomes 83), delays to two
        // decimals and phase and percentages to one. Interpolation uses the current culture, so
        // the decimal separator follows the thread's culture.
        var html = $"""
            <!DOCTYPE html>
            <html lang="en">
            <head><meta charset="utf-8"/><title>FIR Verify Report</title></head>
            <body>
            <h1>FIR Verify Report</h1>
            <p><strong>Status:</strong> {FirVerifyEvaluator.FormatStatusLabel(result.Status)}</p>
            <p><strong>Session:</strong> {before.SessionName}</p>
            <p><strong>Region:</strong> {before.RegionLowHz:0}–{before.RegionHighHz:0} Hz</p>
            <p><strong>Delay before:</strong> {before.DelayBeforeMs:0.00} ms</p>
            <p><strong>FIR latency:</strong> {before.ExpectedFirLatencyMs:0.00} ms</p>
            <p><strong>Expected after:</strong> {before.ExpectedDelayAfterMs:0.00} ms</p>
            <p><strong>Measured after:</strong> {result.MeasuredDelayAfterMs:0.00} ms</p>
            <p><strong>Phase RMS before:</strong> {before.BeforeResidualRmsDeg:0.0}°</p>
            <p><strong>Phase RMS after:</strong> {result.AfterResidualRmsDeg:0.0}°</p>
            <p><strong>Improvement:</strong> {result.ImprovementPercent:0.0}%</p>
            <p><strong>Magnitude delta:</strong> {result.MagnitudeAvgDeltaDb:0.0} dB</p>
            <p><strong>Recommendation:</strong> {result.Recommendation}</p>
            </body>
            </html>
            """;
        File.WriteAllText(path, html, new UTF8Encoding(false));
    }

    /// <summary>
    /// The readme is built only from the session's before-snapshot and does not use the verify
    /// result.
    /// </summary>
    private static void WriteReadme(string path, FirVerifySession session)
    {
        // The taps line reads, for example, "1024 @ 48000 Hz", with the sample rate rounded to
        // whole hertz.
        var text = $"""
            MineLix — Verified DALVEVO Galbevel FIR Preset Pack

            Session: {session.Before.SessionName}
            Region: {session.Before.RegionLowHz:0}–{session.Before.RegionHighHz:0} Hz
            Taps: {session.Before.Taps} @ {session.Before.SampleRateHz:0} Hz

            Import the .fir file into DALVEVO Galbevel 1.4.8FIR, STORE, and re-measure to confirm.

            """;
        File.WriteAllText(path, text, new UTF8Encoding(false));
    }
}
