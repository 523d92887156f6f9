/*
 * Keeps a fixed catalogue of ten FIR-related export locations. Each entry is tagged with a kind
 * saying whether it is guarded production, lab, pack copy, low-level writer, test-only or not FIR
 * at all. Two queries read the catalogue: one checks the guarded kinds against the low-level
 * writer kind, and one returns the production subset. Nothing changes the list after it is
 * initialised.
 */
namespace MineLix.Services.Analysis;

/// <summary>Documents all known FIR export paths; only guarded paths are production.</summary>
public static class FirExportBypassAudit
{
    /// <summary>
    /// Classifies each catalogue entry. The two query methods select entries by these values, so a
    /// new member needs a decision on whether those filters should include it.
    /// </summary>
    public enum ExportPathKind
    {
        GuardedProduction,
        GuardedLegacyLab,
        VerifiedPackCopy,
        LowLevelWriter,
        TestOnly,
        NotFirExport
    }

    public sealed record ExportPath(string Id, string Location, ExportPathKind Kind, string Notes);

    /// <summary>
    /// Built once as a collection expression, so every caller sees the same ten entries in this
    /// order.
    /// </summary>
    public static IReadOnlyList<ExportPath> DocumentedPaths { get; } =
    [
        new("auto-fir-export", "MainViewModel.PhaseRegionAutoFir.ExportAutoFirZeroInternal", ExportPathKind.GuardedProduction,
            "All formats via FirGuardedExportService + FirExportRouteGuard."),
        new("legacy-phase-fir-export", "MainViewModel.PhaseRegion.ExportPhaseFirCorrectionAsync", ExportPathKind.GuardedLegacyLab,
            "Lab-only via FirGuardedExportService; no official route."),
        new("verified-preset-pack", "FirVerifyPresetPackWriter.WriteVerifiedPack", ExportPathKind.VerifiedPackCopy,
            "Copies FIR already exported through guarded path; pack metadata only."),
        new("dalvevo-format-writer", "DalvevoGalbevelFirExportFormat.*", ExportPathKind.LowLevelWriter,
            "Called only from FirGuardedExportService in production."),
        new("phase-fir-export-service", "PhaseFirExportService.WriteFile", ExportPathKind.LowLevelWriter,
            "Internal; WAV helper for FirGuardedExportService only."),
        new("unit-tests", "tests/**", ExportPathKind.TestOnly,
            "Direct format writers allowed in tests."),
        new("measurement-report", "MainViewModel.MeasurementReport", ExportPathKind.NotFirExport,
            "JSON measurement report, not FIR coefficients."),
        new("session-settings", "MainViewModel session export / AppSettingsStore", ExportPathKind.NotFirExport,
            "App settings and session JSON, not FIR."),
        new("peq-manual-export", "ManualEqEditorViewModel", ExportPathKind.NotFirExport,
            "PEQ preset text/CSV, not FIR taps."),
        new("sweep-debug-capture", "SweepRawCaptureExportService / SweepDebugCapture", ExportPathKind.NotFirExport,
            "Raw sweep debug capture, not FIR export.")
    ];

    /// <summary>
    /// Selects the entries of the guarded production, legacy lab and verified pack kinds, and
    /// reports whether none of them is marked as a low-level writer; an empty selection yields
    /// true.
    /// </summary>
    public static bool AllProductionPathsGuarded() =>
        DocumentedPaths
            .Where(p => p.Kind is ExportPathKind.GuardedProduction or ExportPathKind.GuardedLegacyLab or ExportPathKind.VerifiedPackCopy)
            .All(p => p.Kind != ExportPathKind.LowLevelWriter);

    /// <summary>
    /// Returns a fresh list of the guarded production and legacy lab entries, which is two entries
    /// with the current catalogue. Verified pack copies are left out, in line with their note that
    /// they copy an already exported file.
    /// </summary>
    public static IReadOnlyList<ExportPath> ProductionFirExportPaths() =>
        DocumentedPaths.Where(p => p.Kind is ExportPathKind.GuardedProduction or ExportPathKind.GuardedLegacyLab).ToList();
}
