/*
 * Decides when a stuck phase tools busy flag may be cleared, and writes busy transitions and
 * blocked commands to ZenveTecDiag under one tag. CanRecoverStaleBusy allows recovery at once when
 * the flag is not set or no start time was recorded. It refuses during the first RecoveryTimeout,
 * and after that allows recovery only while neither fine delay nor FIR verify is running.
 */
using MineLix.Services.Audio;

namespace MineLix.Services.Ui;

/// <summary>
/// Bounded recovery for stale Phase tools busy — never clears while compute is live.
/// </summary>
public static class PhaseToolsBusyLifecycleHelper
{
    public const string LogTag = "[PhaseToolsBusy]";
    public const string TimeoutRecoveryStatus = "Recovered phase tools busy timeout — retry Auto FIR.";
    public const string StillRebuildingStatus = "Phase tools still rebuilding — wait or cancel.";
    public const string WaitingForPhaseToolsStatus = "Auto Lab FIR waiting for phase tools to finish...";

    public static readonly TimeSpan RecoveryTimeout = TimeSpan.FromSeconds(10);

    public static void LogSetTrue(string source) =>
        ZenveTecDiag.Log($"{LogTag} set true source={source}");

    public static void LogSetFalse(string source) =>
        ZenveTecDiag.Log($"{LogTag} set false source={source}");

    public static void LogBlockedCommand(string command, string reason) =>
        ZenveTecDiag.Log($"{LogTag} blocked command={command} reason={reason}");

    public static bool HasActiveWork(bool isFineDelayRunning, bool isFirVerifyRunning) =>
        isFineDelayRunning || isFirVerifyRunning;

    public static bool CanRecoverStaleBusy(
        bool isPhaseToolsBusy,
        DateTime busySinceUtc,
        bool isFineDelayRunning,
        bool isFirVerifyRunning)
    {
        if (!isPhaseToolsBusy)
            return true;
        // An unset DateTime means the busy start was never recorded, so age cannot be measured and
        // recovery is allowed.
        if (busySinceUtc == default)
            return true;
        // Busy for 9 s gives false whatever work is running. Busy for 12 s with FIR verify still
        // running is also false.
        if (DateTime.UtcNow - busySinceUtc < RecoveryTimeout)
            return false;
        return !HasActiveWork(isFineDelayRunning, isFirVerifyRunning);
    }
}
