/*
 * Immutable view model for one Smart FIR workflow recommendation. It carries the state, the
 * primary and secondary actions with their labels, the warning level, status badges, info lines,
 * trace snapshots, workflow steps and the export and verify permissions. Strings default to empty,
 * badges to an em dash and lists to empty arrays, so only SuggestedTaps and SuggestedRegionLine
 * are null when left unset.
 */
namespace MineLix.Models;

public sealed class SmartFirRecommendation
{
    public SmartFirWorkflowState State { get; init; }

    public string Title { get; init; } = string.Empty;

    public string Message { get; init; } = string.Empty;

    public SmartFirPrimaryAction PrimaryAction { get; init; }

    public string PrimaryActionLabel { get; init; } = string.Empty;

    public SmartFirPrimaryAction SecondaryAction { get; init; }

    public string SecondaryActionLabel { get; init; } = string.Empty;

    public SmartFirWarningLevel WarningLevel { get; init; }

    // --- Status badges ---

    public string RefMicBadge { get; init; } = "—";

    /// <summary>
    /// Like the other badges, this starts as an em dash placeholder until a status is set.
    /// </summary>
    public string DelayBadge { get; init; } = "—";

    public string RegionBadge { get; init; } = "—";

    public string FirMagBadge { get; init; } = "—";

    public string FirEffectBadge { get; init; } = "—";

    public string DalvevoBadge { get; init; } = "—";

    public string VerifyBadge { get; init; } = "—";

    public string WorkflowInfoLine { get; init; } = string.Empty;

    public string PhaseMetricsLine { get; init; } = string.Empty;

    public IReadOnlyList<string> DalvevoChecklistLines { get; init; } = Array.Empty<string>();

    public IReadOnlyList<SmartFirTraceSnapshot> TraceSnapshots { get; init; } = Array.Empty<SmartFirTraceSnapshot>();

    public IReadOnlyList<SmartFirWorkflowStep> WorkflowSteps { get; init; } = Array.Empty<SmartFirWorkflowStep>();

    public bool CanExportOfficial { get; init; }

    public bool CanExportLab { get; init; }

    public bool CanVerify { get; init; }

    public bool CanExportCustomerPack { get; init; }

    public bool RequiresDalvevoImportAck { get; init; }

    /// <summary>
    /// Null when no tap count is suggested.
    /// </summary>
    public int? SuggestedTaps { get; init; }

    public string SuggestedRegionLine { get; init; }
}
