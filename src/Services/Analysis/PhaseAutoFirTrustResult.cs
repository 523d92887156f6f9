namespace MineLix.Services.Analysis;

/// <summary>
/// Extended trust gate for Phase Tools Auto FIR — base <see cref="Models.PhaseRegionTrustResult"/> plus
/// preview vs export flags.
/// </summary>
public sealed record PhaseAutoFirTrustResult(
    Models.PhaseRegionTrustResult BaseTrust,
    bool CanPreview,
    bool CanExportAutoFir,
    string ExportBlockedReason,
    bool ShowManualDelayExportWarning = false,
    string ExportWarningLine = "",
    Models.RegionTrustScore? RegionTrust = null);
