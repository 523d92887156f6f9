/*
 * Measures the main input's mic channel and, when routed, its reference channel for each
 * interleaved callback block, converting peak and RMS to dBFS and grading each level into a state.
 * The newest reading is kept under a lock, so UI or consumer threads can poll it while the audio
 * callback writes it. BeginSession and EndSession set or clear the routing and reset the reading
 * and its callback counter. ProcessInterleaved adopts its own routing when no session set one.
 * Diagnostic lines are throttled per category (MicCal, SPL or pink, RTA, main meter) to one per
 * 300 ms each.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using MineLix.Models.Audio;
using MineLix.Services.Diagnostics;

namespace MineLix.Services.Audio;

/// <summary>
/// Single shared main-input observer for Live Mic Check, Acoustics RTA and SPL consumers.
/// Samples the same interleaved main input callback buffer as the MainMic classifier — never recreates ASIO I/O.
/// </summary>
public sealed class LiveMicInputMonitorService
{
    /// <summary>
    /// Minimum gap in milliseconds between two log lines of the same category, compared against
    /// Environment.TickCount64 differences.
    /// </summary>
    private const int RawLogIntervalMs = 300;

    /// <summary>
    /// Guards _reading, _routing and _callbackCount so a reader never sees a half-written set; the
    /// log tick fields are read and written outside it.
    /// </summary>
    private readonly object _lock = new();
    private LiveMicInputMonitorReading _reading = LiveMicInputMonitorReading.Empty;
    private IoRoutingSnapshot? _routing;
    private long _callbackCount;
    private long _lastRtaRawLogTicks;
    private long _lastMicCalRawLogTicks;
    private long _lastSplRawLogTicks;
    private long _lastMainMeterLogTicks;

    public LiveMicInputMonitorReading CurrentReading
    {
        get { lock (_lock) return _reading; }
    }

    public IoRoutingSnapshot? ActiveRouting
    {
        get { lock (_lock) return _routing; }
    }

    /// <summary>
    /// The old reading survives only when preserveLiveReading is true and it already holds frames
    /// with a timestamp; then levels and callback count carry over and only generation and source
    /// change. Note the null-routing difference: a reset uses generation 0, a preserve keeps the
    /// previous generation.
    /// </summary>
    public void BeginSession(IoRoutingSnapshot? routing, string consumer, bool preserveLiveReading = false)
    {
        lock (_lock)
        {
            _routing = routing;
            if (!preserveLiveReading || !_reading.HasInputFrames || _reading.LastFrameUtc == null)
            {
                _callbackCount = 0;
                _reading = LiveMicInputMonitorReading.Empty with
                {
                    ApplyGeneration = routing?.ApplyGeneration ?? 0,
                    Source = consumer,
                };
            }
            else
            {
                _reading = _reading with
                {
                    ApplyGeneration = routing?.ApplyGeneration ?? _reading.ApplyGeneration,
                    Source = consumer,
                };
            }
        }

        // Logged after the lock is released so the audio callback never waits on log output.
        DiagnosticLog.Audio(
            $"[LIVE-MIC-MONITOR] begin applyGen={routing?.ApplyGeneration ?? 0} consumer={consumer} " +
            $"preserveReading={preserveLiveReading.ToString().ToLowerInvariant()} " +
            $"micIn={routing?.MicInputChannelIndex ?? -1} refIn={routing?.RefInputChannelIndex ?? -1}");
    }

    /// <summary>
    /// Clearing _routing lets the next ProcessInterleaved adopt the routing passed to it.
    /// </summary>
    public void EndSession(string reason)
    {
        lock (_lock)
        {
            _routing = null;
            _reading = LiveMicInputMonitorReading.Empty;
            _callbackCount = 0;
        }

        DiagnosticLog.Audio($"[LIVE-MIC-MONITOR] end reason={reason}");
    }

    /// <summary>
    /// Process one RAW ASIO main-input callback block. Do not apply trim or gate.
    /// </summary>
    public LiveMicInputMonitorReading ProcessInterleaved(
        ReadOnlySpan<float> interleaved,
        int channels,
        IoRoutingSnapshot? routing,
        string source,
        bool refInternal = false)
    {
        // An empty block or a channel count below 1 changes nothing, not even the callback count,
        // and just returns the last stored reading.
        if (interleaved.IsEmpty || channels < 1)
        {
            return CurrentReading;
        }

        var ch = Math.Max(1, channels);
        // Out-of-range indexes are clamped, e.g. mic index 5 with 2 channels reads channel 1;
        // without routing channel 0 is read.
        var micIdx = routing != null ? Math.Clamp(routing.MicInputChannelIndex, 0, ch - 1) : 0;

        var micRms = InputChannelLevelHelper.LinearToDbfs(
            InputChannelLevelHelper.ComputeRmsLinear(interleaved, ch, micIdx));
        var micPeakAbs = InputChannelLevelHelper.ComputePeakAbs(interleaved, ch, micIdx);
        // A silent block gives negative infinity directly instead of converting a zero peak.
        var micPeak = micPeakAbs > 0f
            ? InputChannelLevelHelper.LinearToDbfs(micPeakAbs)
            : double.NegativeInfinity;

        double refRms = double.NegativeInfinity;
        double refPeak = double.NegativeInfinity;
        var refState = LiveMicInputMonitorState.Missing;

        // With an internal reference or no routing, the reference keeps -inf levels and the
        // Missing state.
        if (!refInternal && routing != null)
        {
            var refIdx = Math.Clamp(routing.RefInputChannelIndex, 0, ch - 1);
            refRms = InputChannelLevelHelper.LinearToDbfs(
                InputChannelLevelHelper.ComputeRmsLinear(interleaved, ch, refIdx));
            var refPeakAbs = InputChannelLevelHelper.ComputePeakAbs(interleaved, ch, refIdx);
            refPeak = refPeakAbs > 0f
                ? InputChannelLevelHelper.LinearToDbfs(refPeakAbs)
                : double.NegativeInfinity;
            refState = ResolveState(refPeak, refRms);
        }

        var micState = ResolveState(micPeak, micRms);
        // Samples per channel, used only in the log line; a trailing partial frame is dropped by
        // integer division, e.g. 1001 samples over 2 channels gives 500.
        var frames = interleaved.Length / ch;
        LiveMicInputMonitorReading reading;

        lock (_lock)
        {
            // A routing set by BeginSession wins over the per-call one and is never overwritten
            // here.
            if (_routing == null)
            {
                _routing = routing;
            }

            // Counts non-empty blocks since the last reset; the generation below prefers this
            // call's routing, then the stored one, then 0.
            _callbackCount++;
            reading = new LiveMicInputMonitorReading(
                MicPeakDbfs: micPeak,
                MicRmsDbfs: micRms,
                RefPeakDbfs: refPeak,
                RefRmsDbfs: refRms,
                HasInputFrames: true,
                CallbackCount: _callbackCount,
                LastFrameUtc: DateTime.UtcNow,
                MicState: micState,
                RefState: refState,
                ApplyGeneration: routing?.ApplyGeneration ?? _routing?.ApplyGeneration ?? 0,
                Source: source);
            _reading = reading;
        }

        LogRawThrottled(source, frames, ch, reading);
        return reading;
    }

    /// <summary>
    /// Shares the 300 ms interval but keeps its own timestamp, so it is throttled independently of
    /// the capture logs.
    /// </summary>
    public void LogMainMeterThrottled(double micDbfs, double refDbfs, int applyGen)
    {
        var now = Environment.TickCount64;
        if (now - _lastMainMeterLogTicks < RawLogIntervalMs)
        {
            return;
        }

        _lastMainMeterLogTicks = now;
        DiagnosticLog.MainMeter(
            $"micDbfs={Fmt(micDbfs)} refDbfs={Fmt(refDbfs)} source=LiveMicInputMonitor applyGen={applyGen}");
    }

    /// <summary>
    /// Routes by substring of the source; MicCal is tested first, so a source naming both MicCal
    /// and Spl logs only as MicCal, and any other source logs as RTA. Separate timestamps keep one
    /// busy category from silencing another.
    /// </summary>
    private void LogRawThrottled(string source, int frames, int channels, LiveMicInputMonitorReading r)
    {
        var now = Environment.TickCount64;

        if (source.Contains("MicCal", StringComparison.OrdinalIgnoreCase))
        {
            if (now - _lastMicCalRawLogTicks < RawLogIntervalMs)
            {
                return;
            }

            _lastMicCalRawLogTicks = now;
            DiagnosticLog.MicCalCapRaw(
                $"gen={r.ApplyGeneration} frames={frames} channels={channels} " +
                $"micPeak={Fmt(r.MicPeakDbfs)} micRms={Fmt(r.MicRmsDbfs)} " +
                $"refPeak={Fmt(r.RefPeakDbfs)} refRms={Fmt(r.RefRmsDbfs)}");
            return;
        }

        if (source.Contains("Spl", StringComparison.OrdinalIgnoreCase)
            || source.Contains("Pink", StringComparison.OrdinalIgnoreCase))
        {
            if (now - _lastSplRawLogTicks < RawLogIntervalMs)
            {
                return;
            }

            _lastSplRawLogTicks = now;
            DiagnosticLog.SplCapRaw(
                $"gen={r.ApplyGeneration} frames={frames} channels={channels} " +
                $"micPeak={Fmt(r.MicPeakDbfs)} micRms={Fmt(r.MicRmsDbfs)} " +
                $"refPeak={Fmt(r.RefPeakDbfs)} refRms={Fmt(r.RefRmsDbfs)}");
            return;
        }

        if (now - _lastRtaRawLogTicks < RawLogIntervalMs)
        {
            return;
        }

        _lastRtaRawLogTicks = now;
        DiagnosticLog.RtaCapRaw(
            $"gen={r.ApplyGeneration} frames={frames} channels={channels} " +
            $"micPeak={Fmt(r.MicPeakDbfs)} micRms={Fmt(r.MicRmsDbfs)} " +
            $"refPeak={Fmt(r.RefPeakDbfs)} refRms={Fmt(r.RefRmsDbfs)}");
    }

    /// <summary>
    /// Worked thresholds: level -2 is Clip, -4 Hot, -30 Ok, -50 Low, -60 or a non-finite value
    /// Missing. RMS is used only when the peak is not finite.
    /// </summary>
    private static LiveMicInputMonitorState ResolveState(double peakDb, double rmsDb)
    {
        // Prefer peak — transient tone/speech is the operator signal, not grand RMS.
        var level = double.IsFinite(peakDb) ? peakDb : rmsDb;
        if (!double.IsFinite(level) || level <= -60.0)
        {
            return LiveMicInputMonitorState.Missing;
        }

        if (level > -3.0)
        {
            return LiveMicInputMonitorState.Clip;
        }

        if (level > -6.0)
        {
            return LiveMicInputMonitorState.Hot;
        }

        if (level <= -45.0)
        {
            return LiveMicInputMonitorState.Low;
        }

        return LiveMicInputMonitorState.Ok;
    }

    /// <summary>
    /// One decimal in invariant culture; NaN and positive infinity also print as "-inf".
    /// </summary>
    private static string Fmt(double db) =>
        double.IsFinite(db) ? db.ToString("0.0", CultureInfo.InvariantCulture) : "-inf";
}
