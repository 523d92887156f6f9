namespace MineLix.Services.Ui;

/// <summary>
/// Coordinates two independent splash gates: minimum display time and main workspace ready.
/// C# service: no provider/driver DLL integration.
/// </summary>
public sealed class SplashStartupCoordinator
{
    private bool _minimumSplashTimeElapsed;
    private bool _mainWorkspaceReady;
    /// <summary>
    /// The event is raised at most once, by whichever Mark call completes the second gate. Calls
    /// can arrive in any order.
    /// </summary>
    private bool _transitionRequested;

    public event Action? ReadyToTransition;

    public bool MinimumSplashTimeElapsed => _minimumSplashTimeElapsed;

    public bool MainWorkspaceReady => _mainWorkspaceReady;

    public bool CanTransition =>
        SplashStartupHelper.CanCloseSplash(_minimumSplashTimeElapsed, _mainWorkspaceReady);

    /// <summary>Call when minimum splash duration has elapsed (timer or wall-clock check).</summary>
    public void MarkMinimumSplashTimeElapsed()
    {
        // Repeat calls are no-ops, so both a timer and a fallback path can call this.
        if (_minimumSplashTimeElapsed)
            return;

        _minimumSplashTimeElapsed = true;
        TryRequestTransition();
    }

    /// <summary>Call when MainWindow PrevView/viewmodel binding is safe for user interaction.</summary>
    public void MarkMainWorkspaceReady()
    {
        if (_mainWorkspaceReady)
            return;

        _mainWorkspaceReady = true;
        TryRequestTransition();
    }

    private void TryRequestTransition()
    {
        if (_transitionRequested || !CanTransition)
            return;

        // The flag is set before invoking, so a handler that calls Mark again cannot raise the
        // event a second time.
        _transitionRequested = true;
        ReadyToTransition?.Invoke();
    }
}
