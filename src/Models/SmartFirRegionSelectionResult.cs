/*
 * Outcome of choosing a Smart FIR phase region. It carries bounds and a score, and it can carry
 * the best candidate's band label, the best reject reason and per-candidate diagnostics.
 */
namespace MineLix.Models;

public sealed class SmartFirRegionSelectionResult
{
    public bool Success { get; init; }

    public string Reason { get; init; } = string.Empty;

    public string DetailedUserMessage { get; init; } = string.Empty;

    public PhaseRegionBounds Bounds { get; init; }

    public double Score { get; init; }

    public bool IsLabFallback { get; init; }

    public string BestCandidateBandLabel { get; init; }

    public string BestRejectReason { get; init; }

    public IReadOnlyList<SmartFirRegionCandidateDiagnostic> CandidateDiagnostics { get; init; }
        = Array.Empty<SmartFirRegionCandidateDiagnostic>();

    /// <summary>
    /// On success this returns Reason. On failure it prefers DetailedUserMessage, falling back to
    /// Reason when that message is null, empty or whitespace.
    /// </summary>
    public string ResolveUserMessage()
    {
        if (Success)
        {
            return Reason;
        }

        if (!string.IsNullOrWhiteSpace(DetailedUserMessage))
        {
            return DetailedUserMessage;
        }

        return Reason;
    }

    /// <summary>
    /// DetailedUserMessage falls back to reason and the diagnostics fall back to an empty array, so
    /// neither is null after Fail. Bounds stays at its default.
    /// </summary>
    public static SmartFirRegionSelectionResult Fail(
        string reason,
        string bestCandidateBand = null,
        string bestRejectReason = null,
        IReadOnlyList<SmartFirRegionCandidateDiagnostic> candidateDiagnostics = null,
        string detailedFailReason = null)
    {
        return new SmartFirRegionSelectionResult
        {
            Success = false,
            Reason = reason,
            BestCandidateBandLabel = bestCandidateBand,
            BestRejectReason = bestRejectReason,
            DetailedUserMessage = detailedFailReason ?? reason,
            CandidateDiagnostics = candidateDiagnostics ?? Array.Empty<SmartFirRegionCandidateDiagnostic>()
        };
    }
}
