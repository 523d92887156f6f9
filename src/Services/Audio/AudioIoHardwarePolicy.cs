namespace MineLix.Services.Audio;

public static class AudioIoUserAlertPolicy
{
    public static bool Enabled { get; }
}

public static class AudioIoWatchPolicyHelper
{
    /// <summary>
    /// True while any measurement phase holds the audio path.
    /// </summary>
    public static bool IsMeasureLifecycleBusy(
        bool isMeasuring,
        bool measureGateBusy,
        bool preparing,
        bool finalizing,
        bool sweepAnalysisRunning)
    {
        return isMeasuring || measureGateBusy || preparing || finalizing || sweepAnalysisRunning;
    }

    /// <summary>
    /// Keeps the passive input stream open for live RTA. Only suppressed while measure lifecycle owns audio.
    /// </summary>
    public static bool RequiresContinuousMonitorCapture(bool inputMonitorActive, bool measureLifecycleBusy)
    {
        return inputMonitorActive && !measureLifecycleBusy;
    }

    public static bool ShouldScanDriverList(bool measureLifecycleBusy, bool inputMonitorActive, int tickCounter)
    {
        // When idle, every tick scans. When busy, every 3rd tick scans without the monitor and
        // every 4th with it. Tick 0 always scans.
        if (!measureLifecycleBusy)
            return true;
        if (!inputMonitorActive)
            return tickCounter % 3 == 0;
        return tickCounter % 4 == 0;
    }

    /// <summary>
    /// Cable-test preflight owns the audio path; surface duplex faults but never mute selector nags.
    /// </summary>
    public static bool IsFaultActionable(
        AudioIoConnectionProbeResult probe,
        bool inputMonitorActive,
        bool measureLifecycleBusy,
        bool cableTestRunning = false)
    {
        if (probe.IsHealthy)
            return false;
        // During a cable test or a measurement, only a lost device/driver and engine errors are
        // surfaced. Stalled streams and other faults are held back.
        if (cableTestRunning)
            return probe.FaultKind is AudioIoFaultKind.DriverMissing or AudioIoFaultKind.EngineError;
        if (measureLifecycleBusy)
            return probe.FaultKind is AudioIoFaultKind.DriverMissing or AudioIoFaultKind.EngineError;
        // A stalled (silent) monitor stream matters only while the input monitor runs. Every other
        // unhealthy kind is actionable.
        if (probe.FaultKind is AudioIoFaultKind.CaptureStalled)
            return inputMonitorActive;
        return true;
    }

    public static bool ShouldConfirmHardwareReconnect(AudioIoFaultKind lastConfirmedFaultKind)
    {
        // Only faults that lost the connection need a reconnect confirmation.
        return lastConfirmedFaultKind is AudioIoFaultKind.DriverMissing or AudioIoFaultKind.EngineError;
    }
}
