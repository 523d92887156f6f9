/*
 * Recovers and supervises the ambient microphone monitor. ForceRestartAmbientMicMonitor reuses a
 * capture whose last frame is at most one second old. It tears down a capture whose frames have
 * gone stale, and otherwise schedules a fresh monitor start. SchedulePinkStopWatchdog polls in the
 * background for up to 3 s, waiting for a valid input session with frames no older than 250 ms,
 * and forces a restart tagged "pink_stop" if none appears. NotifyInputMonitorStartSuccess keeps
 * the start-requested marker in step with whether capture is really running.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using MineLix.Models;
using MineLix.Models.Audio;
using MineLix.Services.Audio;
using MineLix.Services.Analysis;
using MineLix.Services.Audio.Backends;
using MineLix.Services.Diagnostics;
using MineLix.Services.Ui;
using CommunityToolkit.Mvvm.ComponentModel;
using DebugLog = System.Diagnostics.Debug;

namespace MineLix.ViewModels;

public partial class MainViewModel
{
    internal void ForceRestartAmbientMicMonitor(string source)
    {
        DiagnosticLog.NoiseWatchdog($"force_restart source={source}");
        DiagnosticLog.PinkWatchdog($"force_restart source={source}");
        // The pause request is cleared before the reuse check, so both the reuse path and a
        // scheduled start see no pending pause.
        Volatile.Write(ref _monitorPauseRequested, 0);

        var frameAgeMs = GetLastCaptureFrameAgeMs();
        // A negative age means no frame has been recorded and counts as unhealthy. For example, an
        // age of 400 ms is healthy and 1200 ms is not.
        var captureHealthy = frameAgeMs >= 0 && frameAgeMs <= 1000;
        if (_audioEngine.IsCapturing && captureHealthy && TryReuseActiveCaptureForAmbientMonitor(source))
            return;

        // Capture reports running but frames are stale, so both capture and playback are stopped
        // before the monitor is reopened.
        if (_audioEngine.IsCapturing && !captureHealthy)
        {
            DiagnosticLog.PinkWatchdog(
                $"force_restart zombie_capture frameAgeMs={frameAgeMs} — teardown then reopen");
            TryStopCaptureSafe();
            TryStopPlaybackSafe();
        }

        // The monitor flag is dropped only when capture is really off, so the scheduled start
        // treats the monitor as inactive.
        if (!_audioEngine.IsCapturing)
            _inputMonitorActive = false;

        ScheduleTryStartInputMonitorAsync();
    }

    internal void SchedulePinkStopWatchdog()
    {
        // Cancelling and disposing the previous source means only the latest watchdog can trigger
        // a restart, and each call starts a new 3 s window.
        _pinkStopWatchdogCts?.Cancel();
        _pinkStopWatchdogCts?.Dispose();
        _pinkStopWatchdogCts = new System.Threading.CancellationTokenSource();

        var token = _pinkStopWatchdogCts.Token;
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            var deadline = Stopwatch.StartNew();
            const int maxMs = 3000;

            while (deadline.Elapsed.TotalMilliseconds < maxMs && !token.IsCancellationRequested)
            {
                var session = TryGetInputSession();
                var frameAgeMs = GetLastCaptureFrameAgeMs();
                // Uses a stricter freshness limit (250 ms) than the 1000 ms that
                // ForceRestartAmbientMicMonitor accepts for reuse.
                var healthy = session is { IdentityValid: true } &&
                              frameAgeMs >= 0 &&
                              frameAgeMs <= 250;

                if (healthy)
                {
                    DiagnosticLog.PinkWatchdog($"confirmed_under_ambient_mic_state elapsedMs={deadline.ElapsedMilliseconds} frameAgeMs={frameAgeMs}");
                    return;
                }

                try
                {
                    // Task.Delay throws when the token is cancelled, and the catch then ends the
                    // watchdog without a restart.
                    await System.Threading.Tasks.Task.Delay(100, token);
                }
                catch { return; }
            }

            // The loop can also exit through cancellation between checks, so only a real timeout
            // reaches the forced restart.
            if (token.IsCancellationRequested)
                return;

            DiagnosticLog.PinkWatchdog($"timeout_no_frames_age={GetLastCaptureFrameAgeMs()} elapsedMs={deadline.ElapsedMilliseconds}");
            ForceRestartAmbientMicMonitor("pink_stop");
        }, token);
    }

    internal void NotifyInputMonitorStartSuccess(bool capturing)
    {
        // The marker is set only when the start produced live capture and is cleared otherwise.
        if (capturing)
        {
            MarkInputMonitorStartRequested();
        }
        else
        {
            ClearInputMonitorStartRequested();
        }

        DiagnosticLog.InputMonitor($"start_success capturing={capturing}");
    }
}
