using System.Collections.Generic;

namespace MineLix.Models;

/// <summary>
/// Výsledok vyhodnotenia dôvery Phase nad vybraným pásmom.
/// </summary>
public sealed record PhaseRegionTrustResult
{
    /// <summary>
    /// These flags are set independently; nothing in the record forces a later stage to imply an
    /// earlier one.
    /// </summary>
    public required bool CanAnalyze { get; init; }
    public required bool CanFinePreview { get; init; }
    public required bool CanFineApply { get; init; }
    public required bool CanExportFir { get; init; }
    public required PhaseRegionQuality Quality { get; init; }
    public required string BannerMessage { get; init; }
    public required IReadOnlyList<string> BlockReasons { get; init; }
    /// <summary>
    /// Signalizuje, že Apply phase bude použité, hoci gate nie je plne dôveryhodný.
    /// </summary>
    public bool RequiresUntrustedAcknowledgement { get; init; }

    /// <summary>
    /// Not required: left unset, this enum holds its zero value, the flags stay false, and
    /// ExportTooltip is empty, not null.
    /// </summary>
    public RegionTrustScore RegionTrust { get; init; }
    public bool ExportAllowedViaManualDelay { get; init; }
    public bool ExportRequiresManualDelayWarning { get; init; }
    public bool ExportAllowedViaSmartLock { get; init; }
    public bool ExportRequiresSmartLockWarning { get; init; }
    public string ExportTooltip { get; init; } = string.Empty;
}
