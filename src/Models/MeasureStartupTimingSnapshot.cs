/*
 * Immutable record of how long each startup stage took between the Measure click and the sweep
 * start, in milliseconds. The nullable sub-stage fields stay null when that step was not timed,
 * and IoHandoff nests a further breakdown of the I/O handoff.
 */
namespace MineLix.Models;

/// <summary>Click Measure → start sweep timing (ms).</summary>
public sealed class MeasureStartupTimingSnapshot
{
    public long ClickToPreflightEndMs { get; init; }
    public long PreflightToIoReadyMs { get; init; }
    public long IoReadyToCaptureStartMs { get; init; }
    public long CaptureStartToPlaybackStartMs { get; init; }
    public long TotalClickToSweepMs { get; init; }
    public bool IoReused { get; init; }
    public string? SlowestStageNote { get; init; }
    public long? IoReuseCheckMs { get; init; }
    public long? StopMonitorCaptureMs { get; init; }
    public long? EngineReuseReadyMs { get; init; }
    public long? StartCaptureMs { get; init; }
    public long? GenerateSweepMs { get; init; }
    public long? MonitorGateWaitMs { get; init; }
    public IoHandoffTimingSnapshot? IoHandoff { get; init; }
}
