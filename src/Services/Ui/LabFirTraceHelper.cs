/*
 * Builds snapshot names and a diagnostic trace line for FIR lab region exports.
 * BuildRegionExportSnapshotName chooses a manual name carrying a compact band label, or a fixed
 * smart-auto name, and LogExportTrace writes that name together with source, region, planned
 * latency, measured delay and export path.
 */
using System.Globalization;
using MineLix.Models;
using MineLix.Services.Audio;

namespace MineLix.Services.Ui;

/// <summary>Snapshot naming and export trace for Lab FIR region exports.</summary>
public static class LabFirTraceHelper
{
    public const string BeforeFirBypassSnapshotName = "BEFORE_FIR_BYPASS";
    public const string AfterFirEnableSnapshotName = "AFTER_FIR_ENABLE";

    public static string BuildRegionExportSnapshotName(FirLabRegionSource source, PhaseRegionBounds region)
    {
        // User-selected regions are named by their band, for example MANUAL_1.5K_3K. Automatic
        // ones get one of two fixed names, depending on whether the fallback source was used.
        if (FirLabRegionSourceMeta.IsUserSelected(source))
            return $"MANUAL_{FormatCompactBand(region)}";
        return source is FirLabRegionSource.SmartAutoFallback
            ? "SMART_AUTO_REGION_FALLBACK"
            : "SMART_AUTO_REGION";
    }

    public static string FormatCompactBand(PhaseRegionBounds bounds)
    {
        var lowK = bounds.LowHz / 1000.0;
        var highK = bounds.HighHz / 1000.0;
        // Kilohertz form is used only when both edges are at least 1000 Hz: 1500 and 3000 give
        // "1.5K_3K", but 200 and 3000 give "200_3000".
        if (bounds.LowHz >= 1000.0 && bounds.HighHz >= 1000.0)
            return string.Create(CultureInfo.InvariantCulture, $"{lowK:0.#}K_{highK:0.#}K");
        return string.Create(CultureInfo.InvariantCulture, $"{bounds.LowHz:0}_{bounds.HighHz:0}");
    }

    public static void LogExportTrace(
        PhaseZeroFirPlan plan,
        double? measuredDelayMs,
        FirLabRegionSource source,
        PhaseRegionBounds region,
        string? exportPath)
    {
        // A missing or non-finite delay (NaN or infinity) is logged as a dash instead of a number.
        var delayText = measuredDelayMs is { } delay && double.IsFinite(delay)
            ? $"{delay:0.##}"
            : "—";
        ZenveTecDiag.Log(
            $"[LabFirTrace] source={FirLabRegionSourceMeta.ToMetaString(source)} " +
            $"region={region.LowHz:0}-{region.HighHz:0} Hz " +
            $"expectedFirLatencyMs={plan.LatencyMs:0.##} measuredDelayMs={delayText} " +
            $"path={exportPath ?? "—"} " +
            $"snapshot={BuildRegionExportSnapshotName(source, region)}");
    }
}
