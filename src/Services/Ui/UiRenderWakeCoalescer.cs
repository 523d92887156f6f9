using System.Threading;

namespace MineLix.Services.Ui;

/// <summary>
/// Limits dispatcher render posts to at most one queued wake with one repost while a render runs,
/// so analysis-produced frames cannot spin the UI thread and indefinitely delay render progress.
/// Session tokens drop post-stop-clear queued work without blocking render delegates.
/// </summary>
public sealed class UiRenderWakeCoalescer
{
    /// <summary>
    /// State moves from Idle to Posted to Rendering, and then back to Idle, or to Posted when a
    /// repost is due.
    /// </summary>
    private long _session = 1;
    private int _state;
    private int _needsRepost;

    public const int StateIdle = 0;
    public const int StatePosted = 1;
    public const int StateRendering = 2;

    public long Session => Volatile.Read(ref _session);

    public int State => Volatile.Read(ref _state);

    /// <summary>
    /// This clears any pending repost and makes every post scheduled under the old session skip
    /// itself. State is left as is; a stale post returns it to Idle.
    /// </summary>
    public long BumpSession()
    {
        Volatile.Write(ref _needsRepost, 0);
        return Interlocked.Increment(ref _session);
    }

    /// <returns>True when a new dispatcher post must be scheduled by the caller.</returns>
    public bool TryRequestPost()
    {
        UiPerformanceCounters.RecordDispatcherRenderPostRequested();
        // Only the caller that wins the Idle-to-Posted swap schedules a post. Every other request,
        // whether a post is queued or a render is running, just marks one repost.
        if (Interlocked.CompareExchange(ref _state, StatePosted, StateIdle) == StateIdle)
            return true;
        Volatile.Write(ref _needsRepost, 1);
        UiPerformanceCounters.RecordDispatcherRenderPostCoalesced();
        return false;
    }

    public bool TryBeginExecute(long sessionAtSchedule, out long executeSession)
    {
        executeSession = sessionAtSchedule;
        if (sessionAtSchedule != Volatile.Read(ref _session))
        {
            // A repost marked under the new session is served by this post under that session.
            if (Volatile.Read(ref _needsRepost) != 0)
            {
                executeSession = Volatile.Read(ref _session);
            }
            else
            {
                // Only Posted is returned to Idle here, so a render already running keeps its
                // Rendering state.
                Interlocked.CompareExchange(ref _state, StateIdle, StatePosted);
                UiPerformanceCounters.RecordStaleSessionRenderSkipped();
                return false;
            }
        }

        // This fails when the state is no longer Posted, for example after AbortToIdle.
        if (Interlocked.CompareExchange(ref _state, StateRendering, StatePosted)
            != StatePosted)
        {
            UiPerformanceCounters.RecordStaleSessionRenderSkipped();
            return false;
        }

        UiPerformanceCounters.RecordDispatcherRenderPostExecuted();
        return true;
    }

    /// <returns>True when another dispatcher post must be scheduled.</returns>
    public bool EndExecuteAndShouldRepost(long executeSession)
    {
        // If the session changed during the render, the repost is dropped and the state goes to
        // Idle.
        if (executeSession != Volatile.Read(ref _session))
        {
            Interlocked.Exchange(ref _state, StateIdle);
            Volatile.Write(ref _needsRepost, 0);
            return false;
        }

        if (Interlocked.Exchange(ref _needsRepost, 0) != 0)
        {
            // The state goes straight back to Posted, so no TryRequestPost call can schedule a
            // second post. The caller must post the repost itself.
            Interlocked.Exchange(ref _state, StatePosted);
            return true;
        }

        Interlocked.Exchange(ref _state, StateIdle);
        return false;
    }

    public void AbortToIdle()
    {
        Interlocked.Exchange(ref _state, StateIdle);
        Volatile.Write(ref _needsRepost, 0);
    }
}
