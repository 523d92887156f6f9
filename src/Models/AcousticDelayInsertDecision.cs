/*
 * Immutable outcome of deciding whether a measured acoustic delay may be inserted. It carries the
 * flags for the trusted and technician-forced lab insert paths, the status lines shown for each,
 * and the in-band coherence figures behind the decision.
 */
namespace MineLix.Models;

public sealed class AcousticDelayInsertDecision
{
    public bool CanTrustedInsert { get; init; }
    public bool CanTechnicianForceLabInsert { get; init; }
    public bool IsHardBlocked { get; init; }
    public string Reason { get; init; } = string.Empty;
    public string TrustedInsertLine { get; init; } = string.Empty;
    public string LabInsertLine { get; init; } = string.Empty;
    public string OfficialFirLine { get; init; } = "Official FIR: locked until trusted re-measure.";
    public bool HasEtcPeak { get; init; }
    public bool CoherenceMetricAvailable { get; init; }
    /// <summary>
    /// The coherence, valid-point and passband figures stay NaN unless set, so a default instance
    /// reports no metrics.
    /// </summary>
    public double AvgCoherenceInBand { get; init; } = double.NaN;
    public double MinCoherenceInBand { get; init; } = double.NaN;
    public double ValidPointRatio { get; init; } = double.NaN;
    public double PassbandStartHz { get; init; } = double.NaN;
    public double PassbandEndHz { get; init; } = double.NaN;
    public string PeakConfidenceLabel { get; init; } = string.Empty;
    public string ForceLabHiddenReason { get; init; } = string.Empty;

    /// <summary>
    /// Builds a decision that blocks both insert paths. The reason is placed into both status lines
    /// and reused as the hidden reason for a forced lab insert. CanTrustedInsert and
    /// CanTechnicianForceLabInsert keep their default of false.
    /// </summary>
    public static AcousticDelayInsertDecision HardBlocked(string reason) =>
        new()
        {
            IsHardBlocked = true,
            Reason = reason,
            TrustedInsertLine = "Trusted Insert: blocked — " + reason,
            LabInsertLine = "Lab Insert: blocked — " + reason,
            OfficialFirLine = "Official FIR: locked until trusted re-measure.",
            ForceLabHiddenReason = reason
        };
}
