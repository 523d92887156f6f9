/*
 * Counts completed verify passes against a fixed requested count and records cancellation. The
 * caller asks ShouldScheduleNextPass before a pass, calls RecordPassCompleted after it, and then
 * checks ShouldFinalizeAfterPass.
 */
namespace MineLix.Services.Ui;

/// <summary>Phase 6B — sequential multi-pass bookkeeping; does not start measurements.</summary>
public sealed class FirVerifyRunOrchestrator
{
    public FirVerifyRunOrchestrator(int requestedPasses)
    {
        if (requestedPasses <= 0)
            throw new ArgumentOutOfRangeException(nameof(requestedPasses));

        RequestedPasses = requestedPasses;
    }

    public int RequestedPasses { get; }

    public int CompletedPasses { get; private set; }

    public bool CancelRequested { get; private set; }

    public bool IsRunning => !CancelRequested && CompletedPasses < RequestedPasses;

    public void RequestCancel() => CancelRequested = true;

    public bool ShouldScheduleNextPass() =>
        !CancelRequested && CompletedPasses < RequestedPasses;

    public void RecordPassCompleted()
    {
        // Completions reported beyond the request are ignored, so CompletedPasses never exceeds
        // RequestedPasses.
        if (CompletedPasses >= RequestedPasses)
            return;
        CompletedPasses++;
    }

    /// <summary>
    /// The index is one-based: with 3 requested and 1 done, ProgressLine shows pass 2/3.
    /// </summary>
    public int NextPassIndex => CompletedPasses + 1;

    public string ProgressLine => FirVerifyModeCatalog.FormatProgressLine(NextPassIndex, RequestedPasses);

    public bool ShouldFinalizeAfterPass() =>
        CancelRequested || CompletedPasses >= RequestedPasses;
}
