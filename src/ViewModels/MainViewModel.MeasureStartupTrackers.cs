/*
 * Nested types of MainViewModel that time the start of a measurement and label items for selection
 * lists. Each tracker class starts a Stopwatch when it is constructed and stores elapsed
 * milliseconds at the points its Mark methods are called. ToSnapshot turns those marks into stage
 * durations, and leaves an optional duration null when its end mark is not later than its start
 * mark. The I/O handoff snapshot can be attached to the startup tracker, so one startup snapshot
 * carries both sets of timings. WorkflowScope runs a supplied action when disposed, and the
 * records pair a value with a display label.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NAudio.Wave;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Threading;
using MineLix.Models;
using MineLix.Services;
using MineLix.Services.Audio;
using MineLix.ViewModels;
using MineLix.Views;

namespace MineLix.ViewModels
{
    public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
    {
        /// <summary>
        /// Pairs an averaging depth with the text shown for it; as a record it compares by both
        /// values.
        /// </summary>
        public sealed record LiveRtaSpectrumAverageUiItem(int Depth, string Label);

        /// <summary>
        /// Carries the outcome of a FIR build: the success flag, the tap selection, which may be
        /// null, and the failure message.
        /// </summary>
        internal sealed record LabFirBuildResult(
            bool Success,
            OperatorAutoTapSelection? TapSelection,
            string FailureMessage);

        /// <summary>
        /// Marks are milliseconds since this tracker was created, and any mark never set stays 0,
        /// which ToSnapshot relies on.
        /// </summary>
        private sealed class MeasureIoHandoffTracker
        {
            private long _requestPauseMs;
            private long _meterLoopExitMs;
            private long _forceCleanupStartMs;
            private long _captureStopMs;
            private long _engineLockMs;
            private long _deviceReadyMs;
            private bool _timedOut;

            public void MarkRequestPauseMonitor() => _requestPauseMs = _sw.ElapsedMilliseconds;
            public void MarkMeterLoopExit() => _meterLoopExitMs = _sw.ElapsedMilliseconds;
            public void MarkForceCleanupStart() => _forceCleanupStartMs = _sw.ElapsedMilliseconds;
            public void MarkCaptureDisposed() => _captureStopMs = _sw.ElapsedMilliseconds;
            public void MarkEngineLockAcquired() => _engineLockMs = _sw.ElapsedMilliseconds;
            public void MarkDeviceReady() => _deviceReadyMs = _sw.ElapsedMilliseconds;
            public void MarkTimedOut() => _timedOut = true;

            /// <summary>
            /// CaptureStopMs is the only relative value and needs a force-cleanup mark that comes
            /// before the capture mark; for example, cleanup at 120 and dispose at 180 give 60.
            /// With no cleanup mark it is null. TimedOut is true if either the argument or
            /// MarkTimedOut says so.
            /// </summary>
            public IoHandoffTimingSnapshot ToSnapshot(bool forceCleanupUsed, bool timedOut) =>
                new()
                {
                    RequestPauseMonitorMs = _requestPauseMs,
                    MeterLoopExitMs = _meterLoopExitMs,
                    CaptureStopMs = _forceCleanupStartMs > 0 && _captureStopMs > _forceCleanupStartMs
                        ? _captureStopMs - _forceCleanupStartMs
                        : null,
                    EngineLockAcquiredMs = _engineLockMs,
                    DeviceReadyMs = _deviceReadyMs,
                    TimedOut = timedOut || _timedOut,
                    ForceCleanupUsed = forceCleanupUsed,
                };

            /// <summary>
            /// Declared last but set at construction, so every mark counts from the moment the
            /// tracker was created.
            /// </summary>
            private readonly Stopwatch _sw = Stopwatch.StartNew();
        }

        /// <summary>
        /// Records when each startup step happens relative to tracker creation, so the caller must
        /// create it at the click and mark steps in order.
        /// </summary>
        private sealed class MeasureStartupTimingTracker
        {
            private long _preflightEndMs;
            private long _ioInitStartMs;
            private long _ioReuseCheckMs;
            private long _stopMonitorCaptureMs;
            private long _ioReadyMs;
            private long _captureStartMs;
            private long _captureReadyMs;
            private long _sweepGenerationStartMs;
            private long _sweepGenerationEndMs;
            private long _playbackStartMs;
            private long _monitorGateWaitStartMs;
            private long _monitorGateWaitEndMs;
            private bool _ioReused;
            /// <summary>
            /// Stays null unless AttachIoHandoff is called, and is passed through to the snapshot
            /// unchanged.
            /// </summary>
            private IoHandoffTimingSnapshot? _ioHandoff;

            public void AttachIoHandoff(IoHandoffTimingSnapshot snap) => _ioHandoff = snap;

            public void MarkMonitorGateWaitStart() => _monitorGateWaitStartMs = _sw.ElapsedMilliseconds;
            public void MarkMonitorGateWaitEnd() => _monitorGateWaitEndMs = _sw.ElapsedMilliseconds;
            public void MarkPreflightEnd() => _preflightEndMs = _sw.ElapsedMilliseconds;
            /// <summary>
            /// The reuse flag set here, and updated by MarkIoReuseCheckDone, decides whether
            /// EngineReuseReadyMs is computed.
            /// </summary>
            public void MarkIoInitStart(bool reused)
            {
                _ioReused = reused;
                _ioInitStartMs = _sw.ElapsedMilliseconds;
            }
            public void MarkIoReuseCheckDone(bool reused)
            {
                _ioReused = reused;
                _ioReuseCheckMs = _sw.ElapsedMilliseconds;
            }
            public void MarkStopMonitorCaptureDone() => _stopMonitorCaptureMs = _sw.ElapsedMilliseconds;
            public void MarkIoReady() => _ioReadyMs = _sw.ElapsedMilliseconds;
            public void MarkCaptureStart() => _captureStartMs = _sw.ElapsedMilliseconds;
            public void MarkCaptureReady() => _captureReadyMs = _sw.ElapsedMilliseconds;
            public void MarkSweepGenerationStart() => _sweepGenerationStartMs = _sw.ElapsedMilliseconds;
            public void MarkSweepGenerationEnd() => _sweepGenerationEndMs = _sw.ElapsedMilliseconds;
            public void MarkPlaybackStart() => _playbackStartMs = _sw.ElapsedMilliseconds;

            public MeasureStartupTimingSnapshot ToSnapshot()
            {
                // Math.Max clamps missing or out-of-order marks to 0; for example, preflight end
                // at 40 and I/O ready at 250 give 210, while an unset I/O ready mark gives 0
                // rather than -40.
                var preflightMs = Math.Max(0, _ioReadyMs - _preflightEndMs);
                var ioReadyToCaptureMs = Math.Max(0, _captureStartMs - _ioReadyMs);
                var captureToPlaybackMs = Math.Max(0, _playbackStartMs - _captureStartMs);
                // When playback was never marked, the total falls back to the time elapsed so far,
                // so a snapshot taken mid-run still reports progress.
                var totalToSweepMs = _playbackStartMs > 0
                    ? _playbackStartMs
                    : _sw.ElapsedMilliseconds;
                // The optional stages form a chain: the reuse check is measured from I/O init
                // start, and stop-monitor capture from the reuse check.
                var ioReuseCheckMs = _ioReuseCheckMs > _ioInitStartMs
                    ? _ioReuseCheckMs - _ioInitStartMs
                    : (long?)null;
                var stopMonitorCaptureMs = _stopMonitorCaptureMs > _ioReuseCheckMs
                    ? _stopMonitorCaptureMs - _ioReuseCheckMs
                    : (long?)null;
                // Engine reuse readiness is measured from stop-monitor capture, and only when the
                // last reuse flag set was true.
                var engineReuseReadyMs = _ioReused && _ioReadyMs > _stopMonitorCaptureMs
                    ? _ioReadyMs - _stopMonitorCaptureMs
                    : (long?)null;
                var startCaptureMs = _captureReadyMs > _captureStartMs
                    ? _captureReadyMs - _captureStartMs
                    : (long?)null;
                var generateSweepMs = _sweepGenerationEndMs > _sweepGenerationStartMs
                    ? _sweepGenerationEndMs - _sweepGenerationStartMs
                    : (long?)null;
                var monitorGateWaitMs = _monitorGateWaitEndMs > _monitorGateWaitStartMs
                    ? _monitorGateWaitEndMs - _monitorGateWaitStartMs
                    : (long?)null;
                // Picks the largest of the three main stages; OrderByDescending keeps the original
                // order for equal values, so a tie goes to the stage listed first.
                var slowest = new[]
                {
                    ("Preflight → I/O ready", preflightMs),
                    ("I/O ready → capture start", ioReadyToCaptureMs),
                    ("Capture start → playback/sweep", captureToPlaybackMs)
                }.OrderByDescending(static s => s.Item2).First();

                return new MeasureStartupTimingSnapshot
                {
                    ClickToPreflightEndMs = _preflightEndMs,
                    PreflightToIoReadyMs = preflightMs,
                    IoReadyToCaptureStartMs = ioReadyToCaptureMs,
                    CaptureStartToPlaybackStartMs = captureToPlaybackMs,
                    TotalClickToSweepMs = totalToSweepMs,
                    IoReused = _ioReused,
                    SlowestStageNote = slowest.Item2 > 0 ? $"{slowest.Item1} ({slowest.Item2} ms)" : null,
                    IoReuseCheckMs = ioReuseCheckMs,
                    StopMonitorCaptureMs = stopMonitorCaptureMs,
                    EngineReuseReadyMs = engineReuseReadyMs,
                    StartCaptureMs = startCaptureMs,
                    GenerateSweepMs = generateSweepMs,
                    MonitorGateWaitMs = monitorGateWaitMs,
                    IoHandoff = _ioHandoff,
                };
            }

            private readonly Stopwatch _sw = Stopwatch.StartNew();
        }

        public sealed record OperatorMeasurementModeUiItem(OperatorMeasurementMode Mode, string Label);

        /// <summary>
        /// Lets a using block end a workflow step: the supplied action runs when Dispose is called.
        /// </summary>
        private sealed class WorkflowScope : IDisposable
        {
            private Action _onDispose;

            public WorkflowScope(Action onDispose) => _onDispose = onDispose;

            public void Dispose()
            {
                _onDispose.Invoke();
            }
        }

        /// <summary>
        /// These records give value equality on both members, so two items with the same value and
        /// label compare equal.
        /// </summary>
        public sealed record PinkNoiseModeUiItem(PinkNoiseMode Mode, string Label);

        public sealed record PinkRtaCaptureModeUiItem(PinkRtaCaptureMode Mode, string Label);

        public sealed record RtaAnalysisProfileUiItem(RtaAnalysisProfile Profile, string Label);

        public sealed partial record RtaChartDisplayStyleUiItem(RtaChartDisplayStyle Style, string Label);
    }
}
