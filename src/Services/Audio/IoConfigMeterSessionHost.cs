/*
 * Keeps one level-meter session behind a lock and creates a new one whenever the current session
 * is missing or disposed. Creations and starts both advance a generation number that appears in
 * its log lines. Listeners subscribe to the host's LevelsUpdated, and the host forwards the
 * session's event to them until the host is disposed. TryRestartAsync builds a fresh request and
 * runs Stop and then TryStart, refusing a restart while another is in flight.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MineLix.Services.Diagnostics;

namespace MineLix.Services.Audio;

/// <summary>
/// Owns a single render-scoped meter session.
/// </summary>
public sealed class IoConfigMeterSessionHost : IDisposable
{
    /// <summary>
    /// Guards session replacement, start, stop and dispose; the event accessors do not take it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Lets only one restart body run at a time; it is disposed at the end of Dispose.
    /// </summary>
    private readonly SemaphoreSlim _restartLock = new(1, 1);
    private IoConfigLevelMeterSession? _session;
    private Action? _levelsUpdatedHandler;
    /// <summary>
    /// Advanced both when a session is created and on each start, e.g. a fresh host's first
    /// TryStart creates generation 1 and then starts generation 2.
    /// </summary>
    private int _generation;
    private bool _disposed;
    /// <summary>
    /// Holds 0 or 1 and is swapped atomically, so a second TryRestartAsync returns false at once
    /// instead of queuing.
    /// </summary>
    private int _restartInFlight;

    public bool IsDisposed => _disposed;

    public int Generation => _generation;

    public event Action? LevelsUpdated
    {
        add
        {
            // The forwarder is attached only once at least one handler exists, so subscribing is
            // what links the host to the session.
            _levelsUpdatedHandler += value;
            AttachForwarder();
        }
        remove
        {
            _levelsUpdatedHandler -= value;
            DetachForwarder();
        }
    }

    /// <summary>
    /// Wraps an existing session as generation 1; its event is forwarded only after a handler is
    /// added to the host.
    /// </summary>
    public static IoConfigMeterSessionHost FromExisting(IoConfigLevelMeterSession session)
    {
        var host = new IoConfigMeterSessionHost { _session = session, _generation = 1 };
        ZenveTecDiag.Log("[IO-METER-SESSION] create generation=1 reason=wrap_existing");
        return host;
    }

    public bool TryStart(IoConfigMeterRequest request)
    {
        if (_disposed)
        {
            ZenveTecDiag.Log("[IO-METER-SESSION] start_skip reason=host_disposed");
            return false;
        }

        // The disposed flag is checked again under the lock because Dispose may have run between
        // the first check and taking the lock.
        lock (_gate)
        {
            if (_disposed)
            {
                ZenveTecDiag.Log("[IO-METER-SESSION] start_skip reason=host_disposed");
                return false;
            }

            EnsureSession();
            _generation++;
            ZenveTecDiag.Log($"[IO-METER-SESSION] start generation={_generation}");
            // Returns the session's own result, so false here means the wrapped session refused
            // the start.
            return _session!.TryStart(request);
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            if (_session is null || _session.IsDisposed)
            {
                return;
            }

            ZenveTecDiag.Log($"[IO-METER-SESSION] stop generation={_generation}");
            _session.Stop();
        }
    }

    public async Task<bool> TryRestartAsync(Func<IoConfigMeterRequest> buildRequest)
    {
        if (_disposed)
        {
            ZenveTecDiag.Log("[IO-METER-SESSION] restart_skip reason=host_disposed");
            return false;
        }

        if (Interlocked.CompareExchange(ref _restartInFlight, 1, 0) != 0)
        {
            ZenveTecDiag.Log("[IO-METER-SESSION] restart_skip reason=already_running");
            return false;
        }

        try
        {
            // ConfigureAwait(true) resumes on the captured synchronization context, so the restart
            // continues on the caller's context.
            await _restartLock.WaitAsync().ConfigureAwait(true);
            try
            {
                if (_disposed)
                {
                    ZenveTecDiag.Log("[IO-METER-SESSION] restart_skip reason=host_disposed");
                    return false;
                }

                Stop();
                // buildRequest runs while the semaphore is held, so it sees the state left by
                // Stop.
                return TryStart(buildRequest());
            }
            finally
            {
                _restartLock.Release();
            }
        }
        finally
        {
            Interlocked.Exchange(ref _restartInFlight, 0);
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            if (_session is not null)
            {
                ZenveTecDiag.Log($"[IO-METER-SESSION] dispose generation={_generation}");
                DetachForwarder();
                _session.Dispose();
                _session = null;
            }
        }

        _restartLock.Dispose();
    }

    private void EnsureSession()
    {
        // A replaced session is detached first so it can no longer reach the host's listeners.
        if (_session is null || _session.IsDisposed)
        {
            if (_session is not null)
            {
                DetachForwarder();
            }

            _session = new IoConfigLevelMeterSession();
            _generation++;
            ZenveTecDiag.Log($"[IO-METER-SESSION] create generation={_generation}");
            AttachForwarder();
        }
    }

    private void AttachForwarder()
    {
        if (_session is not null && _levelsUpdatedHandler is not null)
        {
            // Removing before adding keeps exactly one subscription even when this is called
            // repeatedly.
            _session.LevelsUpdated -= OnSessionLevelsUpdated;
            _session.LevelsUpdated += OnSessionLevelsUpdated;
        }
    }

    private void DetachForwarder()
    {
        if (_session is not null)
        {
            _session.LevelsUpdated -= OnSessionLevelsUpdated;
        }
    }

    private void OnSessionLevelsUpdated()
    {
        // A callback that arrives after disposal is logged and dropped instead of reaching
        // listeners.
        if (_disposed)
        {
            ZenveTecDiag.Log($"[IO-METER-SESSION] ignore_old_callback generation={_generation} reason=host_disposed");
            return;
        }

        _levelsUpdatedHandler?.Invoke();
    }
}
