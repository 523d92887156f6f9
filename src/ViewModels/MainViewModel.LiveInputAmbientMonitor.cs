/*
 * Decides whether a Live RTA start can adopt the capture already running instead of opening a new
 * one. ShouldOfferLiveRtaCaptureReuse allows reuse while pink noise or a live RTA display is
 * active, or when the reason names a pink or handoff path or one of three fixed reasons.
 * TryReuseLiveRtaExistingCapture then requires capture running on a valid applied routing snapshot
 * with recent frames. On success it gives session ownership to the input monitor, begins a monitor
 * session and starts the RTA timer if needed. LogIoRefreshBypass records starts that use the
 * applied snapshot.
 */
using System;
using System.Threading;
using System.Windows.Threading;
using MineLix.Models;
using MineLix.Models.Audio;
using MineLix.Services.Audio;
using MineLix.Services.Analysis;
using MineLix.Services.Diagnostics;
using MineLix.Services.Measurement;
using MineLix.Services.Ui;
using MathNet.Numerics.IntegralTransforms;
using CommunityToolkit.Mvvm.ComponentModel;

namespace MineLix.ViewModels;

public partial class MainViewModel
{
    private void LogIoRefreshBypass(IoRoutingSnapshot snap)
    {
        DiagnosticLog.IoRefreshGate(
            $"bypass_for_live_monitor using_applied_snapshot=true applyGen={snap.ApplyGeneration}");
        DiagnosticLog.InputMonitor(
            $"start_using_applied_snapshot applyGen={snap.ApplyGeneration} mode={snap.Mode} " +
            $"micIn={snap.MicInputChannelIndex} refIn={snap.RefInputChannelIndex}");
    }
    // =====================================================================
    // Live Input / ambient mic monitor (mic-only, main UI only, single owner)
    // =====================================================================

    internal bool ShouldOfferLiveRtaCaptureReuse(string reason)
    {
        if (IsPinkNoiseSignalType(SelectedSignalType) || IsPinkAmbientMicMonitorDesired() || IsPinkRtaLiveDisplayActive())
            return true;
        if (IsSidebarLiveRtaMonitorActive())
            return true;
        // The "pink" and "handoff" substring tests ignore case, so "PinkStop" matches. The three
        // exact reasons use ==, which is ordinal and case-sensitive.
        return reason.Contains("pink", StringComparison.OrdinalIgnoreCase) ||
               reason.Contains("handoff", StringComparison.OrdinalIgnoreCase) ||
               reason == "request_changed_on" ||
               reason == "reconcile_stale" ||
               reason == "ui_toggle_on";
    }

    internal bool TryReuseLiveRtaExistingCapture(string reason)
    {
        if (!ShouldOfferLiveRtaCaptureReuse(reason))
            return false;

        // The sweep handoff runs before the capture check, so it happens even when reuse is then
        // refused.
        HandoffSweepMeasureSessionToMonitor(reason);
        if (!_audioEngine.IsCapturing)
            return false;

        var routing = ResolveAppliedRoutingSnapshot();
        if (!LiveMonitorIoRefreshGatePolicy.IsValidAppliedSnapshot(routing))
            return false;

        if (!IsCaptureMatchingAppliedRouting(routing))
            return false;

        // A last frame older than 1.5 s blocks reuse unless a pink-stop handoff was recent. A
        // negative age, meaning no frame yet, passes this test.
        if (GetLastCaptureFrameAgeMs() > 1500L && !IsPinkStopCaptureHandoffRecent())
            return false;

        DiagnosticLog.LiveRta(
            $"reuse_existing_capture reason={reason} capturing=true");
        // Phase 6.1: ownership handoff when reusing existing capture
        HandoffSweepMeasureSessionToMonitor(reason);
        SetAudioSessionOwner(ResolveInputMonitorSessionOwner(), reason);
        _inputMonitorActive = true;
        Volatile.Write(ref _monitorPauseRequested, 0);
        _liveMicMonitor.BeginSession(routing, reason);
        MarkInputMonitorStartRequested();
        // The RTA is started only when its token source or timer is missing or the timer is
        // stopped, so a running RTA is left alone.
        if (_rtaCts is null || _rtaTimer is null || !_rtaTimer.IsEnabled)
        {
            _rtaTimerStartSource = "reuse_existing_capture";
            StartLiveRta();
        }
        _startupMicRtaActive = true;
        SyncAudioHardwareStatus();
        RefreshOperatorSmartMeterDisplay();
        return true;
    }
}
