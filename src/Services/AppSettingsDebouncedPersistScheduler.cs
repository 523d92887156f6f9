/*
 * Delays a settings save until calls to Schedule stop arriving for the debounce interval. Each
 * Schedule cancels the previous pending CancellationTokenSource and starts a thread-pool delay
 * tied to a new one. When the delay finishes, the callback is posted to the UI thread, where it
 * runs execute only if its source is still the current one and canExecute returns true. _gate
 * guards _cts. _executingCount counts executes in progress so that CancelPendingAndDrain and
 * Dispose can wait for them to finish.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MineLix.Services;

namespace MineLix.Services;

/// <summary>
/// P1-B: trailing-edge debounce for AppSettings disk saves (default 750 ms).
/// Cancellation before execute must not call <see cref="Func{T}"/> or disk save.
/// </summary>
public sealed class AppSettingsDebouncedPersistScheduler : IDisposable
{
    public const int DefaultDebounceMilliseconds = 750;

    private readonly int _debounceMilliseconds;
    private readonly Action<Action> _postToUiThread;
    private readonly object _gate = new();
    private CancellationTokenSource? _cts;
    private int _executingCount;
    private bool _disposed;

    public AppSettingsDebouncedPersistScheduler(
        Action<Action>? postToUiThread = null,
        int debounceMilliseconds = DefaultDebounceMilliseconds)
    {
        // The bounds are inclusive: 500 and 1000 are accepted, while 499 or 1001 throws.
        if (debounceMilliseconds is < 500 or > 1000)
        {
            throw new ArgumentOutOfRangeException(
                nameof(debounceMilliseconds),
                debounceMilliseconds,
                "P1-B debounce must be between 500 and 1000 ms.");
        }

        _debounceMilliseconds = debounceMilliseconds;
        // With no UI dispatcher supplied, the posted callback runs inline on the thread-pool
        // thread that finished the delay.
        _postToUiThread = postToUiThread ?? (static action => action());
    }

    public int DebounceMilliseconds => _debounceMilliseconds;

    public bool HasPending
    {
        get
        {
            lock (_gate)
            {
                var cts = _cts;
                // This reads false once a save has claimed the source or CancelPendingCore has
                // cleared it, because both set _cts to null.
                return cts is not null && !cts.IsCancellationRequested;
            }
        }
    }

    public bool IsExecuting => Volatile.Read(ref _executingCount) > 0;

    public void Schedule(Func<bool> canExecute, Action execute)
    {
        ArgumentNullException.ThrowIfNull(canExecute);
        ArgumentNullException.ThrowIfNull(execute);
        ObjectDisposedException.ThrowIf(_disposed, this);

        AppSettingsPerformanceCounters.RecordDebounceSchedule();

        CancellationTokenSource cts;
        lock (_gate)
        {
            // The check is repeated under the lock because Dispose may have set _disposed after
            // the unlocked throw check above.
            if (_disposed)
            {
                return;
            }

            var previous = _cts;
            if (previous is not null)
            {
                AppSettingsPerformanceCounters.RecordDebounceCoalesce();
                try
                {
                    // Cancelling makes the earlier Task.Delay throw, so that task returns early.
                    // For example, three calls within 750 ms record two coalesces and produce one
                    // execute, 750 ms after the last call.
                    previous.Cancel();
                    previous.Dispose();
                }
                catch
                {
                    // best-effort cancellation
                }
            }

            cts = new CancellationTokenSource();
            _cts = cts;
        }

        var token = cts.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(_debounceMilliseconds, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            _postToUiThread(() =>
            {
                // This catches a cancellation that arrives after the delay ended but before the UI
                // thread ran the callback.
                if (token.IsCancellationRequested)
                {
                    return;
                }

                lock (_gate)
                {
                    // Only the task whose source is still current may continue. A later Schedule
                    // or a cancel has already replaced or cleared _cts.
                    if (_disposed || !ReferenceEquals(_cts, cts))
                    {
                        return;
                    }

                    // _cts is cleared before execute runs, so a Schedule made during execute
                    // starts a new debounce instead of cancelling this one.
                    _cts = null;
                }

                try
                {
                    cts.Dispose();
                }
                catch
                {
                    // ignore
                }

                // When canExecute is false the save is dropped, and nothing here schedules it
                // again.
                if (!canExecute())
                {
                    return;
                }

                // The counter rises only after the claim, so a drain waits for running saves and
                // not for pending delays.
                Interlocked.Increment(ref _executingCount);
                try
                {
                    AppSettingsPerformanceCounters.RecordDebounceExecute();
                    execute();
                }
                finally
                {
                    Interlocked.Decrement(ref _executingCount);
                }
            });
        }, CancellationToken.None);
    }

    public void CancelPending()
    {
        CancelPendingCore();
    }

    public void CancelPendingAndDrain(TimeSpan? timeout = null)
    {
        CancelPendingCore();
        WaitForExecuteDrain(timeout ?? TimeSpan.FromSeconds(5));
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // _disposed is set first so that any callback already posted returns without saving. The
        // drain then waits up to 2 s and throws TimeoutException if a save is still running.
        _disposed = true;
        CancelPendingAndDrain(TimeSpan.FromSeconds(2));
    }

    private void CancelPendingCore()
    {
        lock (_gate)
        {
            var cts = _cts;
            _cts = null;
            if (cts is null)
            {
                return;
            }

            try
            {
                cts.Cancel();
                cts.Dispose();
            }
            catch
            {
                // best-effort cancellation
            }
        }
    }

    private void WaitForExecuteDrain(TimeSpan timeout)
    {
        // The deadline comes from the millisecond tick count. The wait polls every 1 ms until the
        // execute counter reaches zero or the deadline passes.
        var deadline = Environment.TickCount64 + (long)timeout.TotalMilliseconds;
        while (Volatile.Read(ref _executingCount) > 0)
        {
            if (Environment.TickCount64 >= deadline)
            {
                throw new TimeoutException("Timed out waiting for debounced settings save to finish.");
            }

            Thread.Sleep(1);
        }
    }
}
