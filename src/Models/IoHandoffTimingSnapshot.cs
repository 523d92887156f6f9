namespace MineLix.Models;

/// <summary>
/// v1.5.0-beta.1 — Sprint 1 FIX 1 — bước 9: per-marker timing codes for the
/// four I/O handoff stages documented in
/// <c>docs/AUDIO_IO_HANDOFF_SMALL_PATCH_PLAN_2026-07-12.md</c> §1, §4 and §9.
///
/// <para>Created once per <see cref="AppAudioService.RequestDisableIo"/> /
/// <see cref="AppAudioService.RequestEnableIo"/> transition and cleared when
/// either the handoff completes (success or timeout), the app session ends
/// (<see cref="AppAudioService.ResetForNewSessionAfterClose"/>) or the device
/// list is rebuilt by <see cref="AppAudioService.EnsureDevicesLoaded"/>.</para>
///
/// <para>Field semantics (ms relative to handoff request; 0 ⇒ marker not yet
/// emitted):</para>
/// <list type="bullet">
///   <item><description><see cref="RequestPauseMonitorMs"/> - T0 of the request itself.</description></item>
///   <item><description><see cref="MeterLoopExitMs"/> - END of <c>_meterTask</c> (exception branch &lt;= 300 ms per Stage 1 in the plan doc, then task.Wait returns).</description></item>
///   <item><description><c>CaptureStopMs</c> - <see langword="null"/> in the App Audio path
///   because <c>RequestDisableIo</c> does NOT touch <c>_captureProvider</c>; kept on the
///   snapshot for symmetry with the plan doc and for a future "named pipe / Snapshot B"
///   stage where the capture tap may also need to drain.</description></item>
///   <item><description><see cref="EngineLockAcquiredMs"/> - <c>_engineGate.WaitAsync()</c>
///   returns and <c>_capture?.Stop()</c> + <c>_manager?.UpdateDevices()</c> and
///   <c>_manager?.DisposeAll()</c> complete inside the lock.</description></item>
///   <item><description><see cref="DeviceReadyMs"/> - <c>_playback</c> / <c>_capture</c>
///   instances have been replaced (or, for disable, disposed and nulled). This is the
///   marker that drives <see cref="AppAudioService.AppAudioStateChanged"/>.</description></item>
///   <item><description><see cref="TimedOut"/> - <c>true</c> ⇒ at least one stage exceeded
///   the 1500 ms recovery deadline (Stage 1 in plan §4) and the forced cleanup
///   (Stage 2 in plan §4) ran.</description></item>
///   <item><description><see cref="ForceCleanupUsed"/> - <c>true</c> ⇒ the timeout branch
///   actually invoked <c>_manager.DisposeAll()</c> outside the singleton <c>_engineGate</c>
///   (escape hatch defined in plan §4.2 for genuine WASAPI / GWS COM hangs).</description></item>
/// </list>
/// </summary>
public sealed class IoHandoffTimingSnapshot
{
    /// <summary>T_pause — <c>RequestDisableIo</c> / <c>RequestEnableIo</c> received.</summary>
    public long RequestPauseMonitorMs { get; init; }

    /// <summary>End of <c>_meterTask</c> (loop exception branch ≤ 300 ms per Stage 1).</summary>
    public long MeterLoopExitMs { get; init; }

    /// <summary>
    /// T_capture_stop — only populated when the request also drains the capture
    /// provider (Snapshot B / future). <c>null</c> in the App Audio path because
    /// <c>RequestDisableIo</c> keeps <c>_captureProvider</c> alive (it still
    /// drives RT60 + capture-only meter spectrum).
    /// </summary>
    public long? CaptureStopMs { get; init; }

    /// <summary>
    /// T_engine_lock — <c>_engineGate.WaitAsync()</c> returned and the
    /// <c>_capture?.Stop()</c> + <c>_manager?.UpdateDevices()</c> +
    /// <c>_manager?.DisposeAll()</c> block finished inside the lock.
    /// </summary>
    public long EngineLockAcquiredMs { get; init; }

    /// <summary>
    /// T_device_ready — <c>_playback</c> / <c>_capture</c> instances are in
    /// their final state (replaced for enable, disposed for disable) and the
    /// <c>AppAudioStateChanged</c> continuation has dispatched.
    /// </summary>
    public long DeviceReadyMs { get; init; }

    /// <summary>
    /// <c>true</c> ⇒ at least one stage exceeded the plan §4.1 budget
    /// (800 / 1000 / 500 ms) and the safety deadline (1500 ms) tripped.
    /// </summary>
    public bool TimedOut { get; init; }

    /// <summary>
    /// <c>true</c> ⇒ the timeout branch ran <c>_manager.DisposeAll()</c> outside
    /// the singleton <c>_engineGate</c> (plan §4.2 escape hatch — last resort
    /// for genuine WASAPI / GWS COM hangs).
    /// </summary>
    public bool ForceCleanupUsed { get; init; }
}
