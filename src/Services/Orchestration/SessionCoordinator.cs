/*
 * Wires the session persistence pieces for one main view model. It creates a single dirty tracker
 * and hands that same instance to the save coordinator, so marks made through DirtyTracker are
 * exactly what a full save reports and clears.
 */
using System.IO;
using MineLix.Services.Diagnostics;
using MineLix.ViewModels;

namespace MineLix.Services.Orchestration;

/// <summary>Shared save/restore coordinator for session persistence.</summary>
public sealed class SessionCoordinator
{
    public SessionCoordinator(MainViewModel owner)
    {
        Owner = owner;
        DirtyTracker = new SessionDirtyTracker();
        SaveCoordinator = new SessionSaveCoordinator(owner, DirtyTracker);
    }

    public MainViewModel Owner { get; }

    public SessionDirtyTracker DirtyTracker { get; }

    public SessionSaveCoordinator SaveCoordinator { get; }

    public void LogSessionSaved(string fullPath)
    {
        DiagnosticLog.Measure("session saved → " + Path.GetFileName(fullPath));
    }
}
