/*
 * Runs every ASIO driver call on a single background thread in a single-threaded COM apartment
 * (STA). Callers hand it work in one of three ways: fire-and-forget (Post), blocking with a
 * timeout (Invoke), or as a Task (InvokeAsync). Work items go into a concurrent queue, and an
 * auto-reset event wakes the loop. The loop runs items in FIFO order. Waitable items store their
 * result or exception and then signal their own handle. A call made from the host thread itself
 * runs inline, so nested calls cannot deadlock on the queue.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace MineLix.Services.Audio;

/// <summary>
/// Dedicated STA thread for AsioOut and all ASIO driver I/O (required by NAudio.Asio).
/// </summary>
internal sealed class AsioStaThreadHost : IDisposable
{
    private readonly Thread _thread;
    /// <summary>
    /// Set by each enqueue. The loop also wakes every 50 ms without it, so a lost signal only
    /// delays work.
    /// </summary>
    private readonly AutoResetEvent _ready = new(false);
    /// <summary>
    /// Signalled once by RunLoop, so the constructor does not return before the thread is running.
    /// </summary>
    private readonly ManualResetEventSlim _started = new(false);
    private readonly ConcurrentQueue<WorkItem> _queue = new();
    private volatile bool _running = true;
    private volatile bool _disposed;

    /// <summary>Default max wait for synchronous <see cref="Invoke"/> callers (UI probe must not block forever).</summary>
    public const int DefaultInvokeTimeoutMs = 3000;

    public AsioStaThreadHost()
    {
        // The apartment state must be set before Start. After that it cannot change.
        _thread = new Thread(RunLoop)
        {
            IsBackground = true,
            Name = "Galbevel-ASIO-STA",
            Priority = ThreadPriority.AboveNormal
        };
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
        // Blocks until RunLoop has started.
        _started.Wait();
    }

    public void Post(Action action)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Running inline here avoids the host thread waiting on an item that only it could run.
        if (Thread.CurrentThread == _thread)
        {
            action();
            return;
        }

        // No wait handle is signalled for this item. Exceptions from it are only logged by
        // RunLoop.
        _queue.Enqueue(new WorkItem(action, null, waitable: false));
        Pulse();
    }

    public void Invoke(Action action, int timeoutMs = DefaultInvokeTimeoutMs)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (Thread.CurrentThread == _thread)
        {
            action();
            return;
        }

        var item = new WorkItem(action, null, waitable: true);
        EnqueueAndWait(item, timeoutMs);
    }

    public T Invoke<T>(Func<T> func, int timeoutMs = DefaultInvokeTimeoutMs)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (Thread.CurrentThread == _thread)
            return func();

        // Wraps the delegate so any T goes through the object-typed Func slot.
        var item = new WorkItem(null, () => func()!, waitable: true);
        EnqueueAndWait(item, timeoutMs);
        // A null result, or one that is not a T, comes back as default.
        return item.Result is T t ? t : default!;
    }

    /// <summary>
    /// Non-blocking dispatch (for WPF UI thread). Completes when the STA thread finished the action.
    /// </summary>
    public Task InvokeAsync(Action action, CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (cancellationToken.IsCancellationRequested)
            return Task.FromCanceled(cancellationToken);

        if (Thread.CurrentThread == _thread)
        {
            try
            {
                action();
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                return Task.FromException(ex);
            }
        }

        // Continuations run asynchronously, so awaiting code never resumes on the STA thread
        // inside the loop.
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        cancellationToken.Register(() => tcs.TrySetCanceled(cancellationToken));

        _queue.Enqueue(new WorkItem(() =>
        {
            // Checked again on the STA thread, because the token may have fired while the item sat
            // in the queue. The action is then skipped.
            if (cancellationToken.IsCancellationRequested)
            {
                tcs.TrySetCanceled(cancellationToken);
                return;
            }

            try
            {
                action();
                tcs.TrySetResult();
            }
            catch (Exception ex)
            {
                tcs.TrySetException(ex);
            }
        }, null, waitable: true));
        Pulse();
        return tcs.Task;
    }

    private void EnqueueAndWait(WorkItem item, int timeoutMs)
    {
        _queue.Enqueue(item);
        Pulse();

        var sw = System.Diagnostics.Stopwatch.StartNew();
        // A timeout of 0 or less waits forever. Positive values have a floor of 250 ms, so 100
        // becomes 250 and 3000 stays 3000.
        int waitMs = timeoutMs <= 0 ? Timeout.Infinite : Math.Max(250, timeoutMs);
        if (!item.WaitHandle.Wait(waitMs))
        {
            sw.Stop();
            ZenveTecDiag.Log($"AsioStaThreadHost: Invoke timeout {sw.ElapsedMilliseconds} ms (thread={Thread.CurrentThread.Name ?? "?"})");
            throw new TimeoutException($"ASIO STA Invoke timed out after {sw.ElapsedMilliseconds} ms.");
        }

        sw.Stop();
        // Calls that succeed but take 1.5 s or more are logged, to help trace slow driver calls.
        if (sw.ElapsedMilliseconds >= 1500)
            ZenveTecDiag.Log($"AsioStaThreadHost: slow Invoke {sw.ElapsedMilliseconds} ms (thread={Thread.CurrentThread.Name ?? "?"})");

        // Rethrows the action's exception on the calling thread. The stack trace starts again at
        // this throw.
        if (item.Error is not null)
            throw item.Error;
    }

    private void Pulse() => _ready.Set();

    private void RunLoop()
    {
        _started.Set();
        while (_running)
        {
            // The 50 ms timeout lets the loop see _running turn false even without a pulse.
            _ready.WaitOne(50);
            while (_queue.TryDequeue(out var item))
            {
                // Items queued after the shutdown marker are never run, and their waiters are not
                // signalled.
                if (item.IsShutdown)
                {
                    _running = false;
                    return;
                }

                try
                {
                    if (item.Action is not null)
                        item.Action();
                    else if (item.Func is not null)
                        item.Result = item.Func();
                }
                catch (Exception ex)
                {
                    item.Error = ex;
                    // Waitable callers get the exception back through Error or the Task, so only
                    // Post failures are logged.
                    if (!item.IsWaitable)
                        ZenveTecDiag.Log($"AsioStaThreadHost: Post error {ex.GetType().Name}: {ex.Message}");
                }
                finally
                {
                    // Signalled in finally, so a waiter is released whether the action succeeds or
                    // throws.
                    if (item.IsWaitable)
                        item.WaitHandle.Set();
                }
            }
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _running = false;
        // The loop is not pulsed, so it picks up the marker, or sees _running turn false, within
        // about 50 ms.
        _queue.Enqueue(WorkItem.Shutdown);
        // Join waits at most 5 s. If a driver call is stuck, Dispose returns anyway and leaves the
        // background thread running.
        _thread.Join(TimeSpan.FromSeconds(5));
        _ready.Dispose();
    }

    private sealed class WorkItem
    {
        /// <summary>
        /// One shared marker instance. It carries no delegate and is never waitable.
        /// </summary>
        public static readonly WorkItem Shutdown = new(isShutdown: true);

        public Action? Action { get; }
        public Func<object?>? Func { get; }
        public Exception? Error { get; set; }
        public object? Result { get; set; }
        public bool IsShutdown { get; }
        public bool IsWaitable { get; }
        public ManualResetEventSlim WaitHandle { get; } = new(false);

        public WorkItem(Action? action, Func<object?>? func, bool waitable = true)
        {
            Action = action;
            Func = func;
            IsWaitable = waitable;
        }

        private WorkItem(bool isShutdown)
        {
            IsShutdown = isShutdown;
            IsWaitable = false;
        }
    }
}
