/*
 * Guards a single int pending flag with Interlocked, so that at most one coalesced UI update is
 * scheduled at a time. It also decides whether an issued payload is current enough to render. The
 * caller that gets true from TryBeginPending owns the flag until it calls ClearPending or
 * TryRescheduleAfterDrain. Render checks compare the payload's session, generation and revision
 * against the last rendered values.
 */
using System.Threading;

namespace MineLix.Services.Ui;

/// <summary>
/// Pending-coalescer flag management for <c>NoiseTfPhysicsViewModel</c>.
/// </summary>
public static class NoiseTfUiCoalesceGate
{
    public static bool TryBeginPending(ref int pendingFlag)
    {
        // Only the caller that finds the flag at 0 gets true; concurrent callers see 1 and get
        // false.
        return Interlocked.CompareExchange(ref pendingFlag, 1, 0) == 0;
    }

    public static void ClearPending(ref int pendingFlag)
    {
        Interlocked.Exchange(ref pendingFlag, 0);
    }

    /// <summary>
    /// Session / generation ordering for issued payloads (reject stale, wrong session, older generation).
    /// </summary>
    public static bool ShouldRender(
        long sessionId,
        long generationId,
        long displayRevision,
        long currentSessionId,
        long lastGenerationId,
        long lastDisplayRevision,
        bool modeAllowsRender)
    {
        if (!modeAllowsRender)
            return false;
        if (sessionId != currentSessionId)
            return false;
        if (generationId < lastGenerationId)
            return false;
        // Example with last generation 5 and revision 3: payload 5/3 is rejected, 5/4 is accepted,
        // and 6/0 is accepted.
        if (generationId == lastGenerationId && displayRevision <= lastDisplayRevision)
            return false;
        return true;
    }

    /// <summary>
    /// Unlike ShouldRender, this requires a strictly newer generation and ignores display revision.
    /// </summary>
    public static bool ShouldRenderPayload(
        long payloadGenerationId,
        long payloadSessionId,
        long lastRenderedGenerationId,
        long currentSessionId,
        bool modeAllowsRender)
        => modeAllowsRender
           && payloadSessionId == currentSessionId
           && payloadGenerationId > lastRenderedGenerationId;

    public static bool IsStaleGeneration(long payloadGenerationId, long lastRenderedGenerationId)
        => payloadGenerationId <= lastRenderedGenerationId;

    public static bool IsWrongSession(long payloadSessionId, long currentSessionId)
        => payloadSessionId != currentSessionId;

    /// <summary>
    /// After a pending drain: keep one scheduled follow-up only when a newer payload arrived.
    /// </summary>
    public static bool TryRescheduleAfterDrain(
        ref int pendingFlag,
        bool hasNewerPayload,
        bool trimRefreshRequested)
    {
        // The flag is released before it is reclaimed. If another thread claims it in between, the
        // CompareExchange fails and this returns false, so only one follow-up gets scheduled.
        Interlocked.Exchange(ref pendingFlag, 0);
        if (!hasNewerPayload && !trimRefreshRequested)
            return false;

        return Interlocked.CompareExchange(ref pendingFlag, 1, 0) == 0;
    }
}
