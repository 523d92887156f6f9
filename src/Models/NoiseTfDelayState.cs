/*
 * Immutable record of the delay state behind the noise transfer-function view: the live and
 * accepted estimates, a found estimate with its session, and whether a delay was inserted along
 * with a fine correction. The derived properties reduce these to one usable delay. They give null
 * or zero when nothing is inserted, the stored delay is not finite, or raw view is on.
 */
using MineLix.Services.Analysis;

namespace MineLix.Models;

public sealed record NoiseTfDelayState(
    NoiseTfDelayEstimate? CurrentEstimate,
    NoiseTfDelayEstimate? AcceptedCandidate,
    NoiseTfDelayEstimate? FoundEstimate = null,
    long FoundSessionId = 0,
    double? InsertedDelayMs = null,
    double FineCorrectionMs = 0,
    bool IsInserted = false,
    PhaseCompensationConvention? InsertConvention = null,
    NoiseTfFineRunStatus FineStatus = NoiseTfFineRunStatus.NotRun,
    string FineStatusDetail = "",
    double? LastFineResidualBeforeClampMs = null,
    double? LastFineResidualAfterClampMs = null,
    int LastFineValidBinCount = 0,
    bool IsRawView = false)
{
    public static NoiseTfDelayState Empty { get; } = new(
        CurrentEstimate: null,
        AcceptedCandidate: null,
        FoundEstimate: null);

    /// <summary>
    /// Null unless inserted, outside raw view and with a finite base delay; for example, 2.5 ms
    /// inserted plus a 0.1 ms fine correction gives 2.6 ms.
    /// </summary>
    public double? EffectiveInsertedDelayMs =>
        !IsRawView && IsInserted && InsertedDelayMs is { } d && double.IsFinite(d)
            ? d + FineCorrectionMs
            : null;

    public double? LastFoundDelayMs => FoundDelayMs;

    public double? FoundDelayMs =>
        FoundEstimate is { HasFiniteDelay: true } f && double.IsFinite(f.DelayMs)
            ? f.DelayMs
            : null;

    /// <summary>
    /// Unlike EffectiveInsertedDelayMs, this ignores IsRawView and the fine correction, and falls
    /// back to 0 rather than null.
    /// </summary>
    public double MeasurementDelayMs =>
        IsInserted && InsertedDelayMs is { } m && double.IsFinite(m) ? m : 0.0;

    public double AppliedDelayMs => MeasurementDelayMs;

    public double FineDelayMs => IsInserted ? FineCorrectionMs : 0.0;

    public bool IsDelayLocked => IsInserted && !IsRawView;

    public double EffectiveDelayMs => EffectiveInsertedDelayMs ?? 0.0;

    /// <summary>
    /// Compensated phase is shown only when an effective delay exists, so raw view or no insertion
    /// always shows raw phase.
    /// </summary>
    public NoiseTfPhaseDisplayMode PhaseDisplayMode =>
        EffectiveInsertedDelayMs is not null
            ? NoiseTfPhaseDisplayMode.DelayCompensated
            : NoiseTfPhaseDisplayMode.Raw;
}
