/*
 * Turns each tick's peak and optional RMS dBFS samples for an audio channel into a meter reading:
 * a smoothed level, a held peak, a held clip flag, a zone, a visual kind, a 0..1 bar fill, a text
 * and a badge. The static helper holds pure functions. The processor owns one channel's state: the
 * level average, the peak-hold and clip-hold deadlines, and log throttles. Each Process call
 * smooths the level, updates both holds, builds the reading and logs. Process never passes a tick
 * length to SmoothRms, so the smoothing assumes it is called once per 50 ms UI tick.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Diagnostics;
using SysPath = System.IO.Path;
using System.Windows.Threading;
using Microsoft.Win32;
using NAudio.Wave;
using NAudio.CoreAudioApi;
using MineLix.Models;
using MineLix.Models.Audio;
using MineLix.Services;
using MineLix.Services.Audio;
using MineLix.Services.Update;
using System.Timers;
using System.Windows.Automation.Peers;

using InputChannelLevelHelper = MineLix.Services.Audio.InputChannelLevelHelper;

namespace MineLix.Services.Ui;

/// <summary>Pure zone classification + peak-hold/clip-hold — unit-testable without UI.</summary>
public static class IoConfigSmartMeterHelper
{
    /// <summary>
    /// Smoothed levels below this are classed Missing; from here up to just under LowMaxDbfs they
    /// are Low.
    /// </summary>
    public const double MissingBelowDbfs = -60.0;

    /// <summary>
    /// Levels from here up to and including HotMinDbfs are Ok.
    /// </summary>
    public const double LowMaxDbfs = -45.0;

    /// <summary>
    /// Levels above this and up to and including ClipAboveDbfs are Hot.
    /// </summary>
    public const double HotMinDbfs = -6.0;

    /// <summary>
    /// A smoothed level above this is Clip. A raw peak above it also starts or extends the clip
    /// hold.
    /// </summary>
    public const double ClipAboveDbfs = -3.0;

    /// <summary>
    /// Levels at or below this floor show as "-∞ dBFS" and set the bar fill scale.
    /// </summary>
    public const double MeterFloorDbfs = -72.0;

    /// <summary>RMS smoothing time constant (ms).</summary>
    public const double RmsSmoothingTauMs = 150.0;

    /// <summary>
    /// Once set, the held peak keeps its value for this long unless a louder or equal peak arrives.
    /// </summary>
    public const double PeakHoldMs = 750.0;

    /// <summary>
    /// Once a clip is seen, the clip flag stays set for this long after the last clipping peak.
    /// </summary>
    public const double ClipHoldMs = 1500.0;

    /// <summary>
    /// This is the default tick length for SmoothRms and matches how often Process is expected to
    /// run.
    /// </summary>
    public const double UiTickMs = 50.0;

    /// <summary>
    /// Thresholds are checked from loudest down. For example, -3.0 gives Hot, -6.0 gives Ok, -45.0
    /// gives Ok, -50 gives Low and -61 gives Missing. A NaN level fails every comparison and gives
    /// Missing unless a clip is held.
    /// </summary>
    public static IoConfigSmartMeterZone ClassifyZone(double rmsDbfs, bool clipHeld)
    {
        if (clipHeld || rmsDbfs > ClipAboveDbfs)
        {
            return IoConfigSmartMeterZone.Clip;
        }

        if (rmsDbfs > HotMinDbfs)
        {
            return IoConfigSmartMeterZone.Hot;
        }

        if (rmsDbfs >= LowMaxDbfs)
        {
            return IoConfigSmartMeterZone.Ok;
        }

        if (rmsDbfs >= MissingBelowDbfs)
        {
            return IoConfigSmartMeterZone.Low;
        }

        return IoConfigSmartMeterZone.Missing;
    }

    /// <summary>
    /// Ok maps to Good. Anything not listed, including Missing, maps to Missing.
    /// </summary>
    public static OperatorSmartMeterVisualKind ToVisualKind(IoConfigSmartMeterZone zone) =>
        zone switch
        {
            IoConfigSmartMeterZone.Clip => OperatorSmartMeterVisualKind.Clip,
            IoConfigSmartMeterZone.Hot => OperatorSmartMeterVisualKind.Hot,
            IoConfigSmartMeterZone.Ok => OperatorSmartMeterVisualKind.Good,
            IoConfigSmartMeterZone.Low => OperatorSmartMeterVisualKind.Low,
            _ => OperatorSmartMeterVisualKind.Missing,
        };

    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator, so -12.345 becomes "-12.3 dBFS".
    /// NaN, infinity and values at or below -72 all become "-∞ dBFS".
    /// </summary>
    public static string FormatDbfsText(double dbfs) =>
        double.IsFinite(dbfs) && dbfs > MeterFloorDbfs
            ? $"{dbfs.ToString("0.0", CultureInfo.InvariantCulture)} dBFS"
            : "-∞ dBFS";

    /// <summary>Map dBFS → 0..1 bar fill for track width binding.</summary>
    public static double NormalizeLevel(double dbfs) =>
        InputChannelLevelHelper.NormalizeDbfsMeter(dbfs, MeterFloorDbfs);

    /// <summary>
    /// The testing flag overrides the zone. Otherwise each zone maps to its uppercase label.
    /// </summary>
    public static string ResolveMicBadge(IoConfigSmartMeterZone zone, bool testing = false)
    {
        if (testing)
        {
            return "Testing";
        }

        return zone switch
        {
            IoConfigSmartMeterZone.Clip => "CLIP",
            IoConfigSmartMeterZone.Hot => "HOT",
            IoConfigSmartMeterZone.Ok => "OK",
            IoConfigSmartMeterZone.Low => "LOW",
            _ => "MISSING",
        };
    }

    /// <summary>
    /// This matches the mic badge except that Ok names whether the reference is internal or
    /// external.
    /// </summary>
    public static string ResolveRefBadge(IoConfigSmartMeterZone zone, bool usesInternalRef, bool testing = false)
    {
        if (testing)
        {
            return "Testing";
        }

        return zone switch
        {
            IoConfigSmartMeterZone.Clip => "CLIP",
            IoConfigSmartMeterZone.Hot => "HOT",
            IoConfigSmartMeterZone.Ok => usesInternalRef ? "Internal OK" : "External OK",
            IoConfigSmartMeterZone.Low => "LOW",
            _ => "MISSING",
        };
    }

    /// <summary>
    /// Checks run in priority order: testing, then failure, then an audible zone. When the host is
    /// active, Low and Clip also show Active. Missing always ends up Idle unless testing or failed.
    /// </summary>
    public static string ResolveOutBadge(
        IoConfigSmartMeterZone zone,
        bool testing,
        bool testFailed,
        bool hostActive)
    {
        if (testing)
        {
            return "Testing";
        }

        if (testFailed)
        {
            return "FAIL";
        }

        if (zone is IoConfigSmartMeterZone.Ok or IoConfigSmartMeterZone.Hot)
        {
            return "Active";
        }

        if (hostActive && zone != IoConfigSmartMeterZone.Missing)
        {
            return "Active";
        }

        return zone switch
        {
            IoConfigSmartMeterZone.Low => "LOW",
            IoConfigSmartMeterZone.Clip => "CLIP",
            _ => "Idle",
        };
    }

    /// <summary>
    /// Exponential moving average in dB domain: ema_next = ema + alpha * (x - ema),
    /// alpha = 1 - exp(-tickMs / tauMs).
    /// </summary>
    public static double SmoothRms(double previousEma, double sampleDbfs, double tickMs = UiTickMs)
    {
        // A NaN or infinite sample is ignored and the previous average is kept.
        if (!double.IsFinite(sampleDbfs))
        {
            return previousEma;
        }

        // A NaN previous value, as set at start and after Reset, is seeded directly with the
        // sample.
        if (!double.IsFinite(previousEma))
        {
            return sampleDbfs;
        }

        // With a 50 ms tick and a 150 ms time constant, alpha = 1 - e^(-1/3), about 0.283. So an
        // average of -60 and a sample of -20 gives about -48.7.
        var alpha = 1.0 - Math.Exp(-tickMs / RmsSmoothingTauMs);
        return previousEma + (alpha * (sampleDbfs - previousEma));
    }

    /// <summary>
    /// Returns true only when the held value was replaced. Non-finite peaks leave the hold
    /// unchanged.
    /// </summary>
    public static bool UpdatePeakHold(
        ref double peakHoldDbfs,
        ref DateTime peakHoldUntilUtc,
        double peakDbfs,
        DateTime nowUtc)
    {
        if (!double.IsFinite(peakDbfs))
        {
            return false;
        }

        // The held peak is replaced when there is no hold yet, when the new peak is equal or
        // louder, or when the deadline has passed. Each replacement restarts the 750 ms window.
        // For example, with -10 held from t, a -20 sample at t+300 keeps -10, and at t+750 it
        // replaces it.
        if (!double.IsFinite(peakHoldDbfs) ||
            peakDbfs >= peakHoldDbfs ||
            nowUtc >= peakHoldUntilUtc)
        {
            peakHoldDbfs = peakDbfs;
            peakHoldUntilUtc = nowUtc.AddMilliseconds(PeakHoldMs);
            return true;
        }

        return false;
    }

    public static bool UpdateClipHold(
        ref bool clipHeld,
        ref DateTime clipHoldUntilUtc,
        double peakDbfs,
        DateTime nowUtc)
    {
        // Each clipping peak sets the flag and pushes the deadline 1500 ms past this tick.
        if (double.IsFinite(peakDbfs) && peakDbfs > ClipAboveDbfs)
        {
            clipHeld = true;
            clipHoldUntilUtc = nowUtc.AddMilliseconds(ClipHoldMs);
            return true;
        }

        // With no new clip, the flag clears only once the deadline is reached. A non-finite peak
        // can still let it expire.
        if (clipHeld && nowUtc >= clipHoldUntilUtc)
        {
            clipHeld = false;
        }

        return clipHeld;
    }

    /// <summary>
    /// Build a full reading from a pre-smoothed RMS/peak sample (caller owns smoothing state).
    /// </summary>
    public static Reading BuildReading(
        double rmsDbfs,
        double peakDbfs,
        double peakHoldDbfs,
        bool clipHeld,
        Func<IoConfigSmartMeterZone, string> badgeFactory)
    {
        // The zone comes from the level passed in, which Process smooths, together with the clip
        // flag. A held clip therefore forces Clip even when the smoothed level is quiet.
        var zone = ClassifyZone(rmsDbfs, clipHeld);
        var visual = ToVisualKind(zone);
        return new Reading(
            rmsDbfs,
            peakDbfs,
            peakHoldDbfs,
            NormalizeLevel(rmsDbfs),
            zone,
            visual,
            clipHeld,
            FormatDbfsText(rmsDbfs),
            badgeFactory(zone));
    }

    /// <summary>
    /// LevelNormalized and DbText come from the RMS value. PeakDbfs is the raw peak of the tick.
    /// </summary>
    public sealed record Reading(
        double RmsDbfs,
        double PeakDbfs,
        double PeakHoldDbfs,
        double LevelNormalized,
        IoConfigSmartMeterZone Zone,
        OperatorSmartMeterVisualKind VisualKind,
        bool ClipHeld,
        string DbText,
        string Badge);
}

/// <summary>Stateful per-channel processor for the IO-Config Smart Meter.</summary>
public sealed class IoConfigSmartMeterProcessor
{
    /// <summary>
    /// NaN marks "no value yet", so the first sample seeds both the average and the peak hold.
    /// </summary>
    private double _rmsEma = double.NaN;
    private DateTime _peakHoldUntilUtc;
    private double _peakHoldDbfs = double.NaN;
    private bool _clipHeld;
    private DateTime _clipHoldUntilUtc;
    /// <summary>
    /// Starting at Missing means the first state log appears only when the zone first leaves
    /// Missing.
    /// </summary>
    private IoConfigSmartMeterZone _lastLoggedZone = IoConfigSmartMeterZone.Missing;
    /// <summary>
    /// MinValue makes the first throttle check pass immediately.
    /// </summary>
    private DateTime _lastStateLogUtc = DateTime.MinValue;
    private DateTime _lastMeterLogUtc = DateTime.MinValue;

    public IoConfigSmartMeterHelper.Reading Process(
        double peakDbfs,
        double? rmsDbfs,
        Func<IoConfigSmartMeterZone, string> badgeFactory,
        string? logChannel = null,
        DateTime? nowUtc = null)
    {
        var now = nowUtc ?? DateTime.UtcNow;
        // Without an RMS sample, the peak stands in, so the smoothed level then follows peaks.
        var rawRms = rmsDbfs ?? peakDbfs;
        // All three state updates run before the reading is built, so the reading reflects this
        // tick.
        _rmsEma = IoConfigSmartMeterHelper.SmoothRms(_rmsEma, rawRms);
        IoConfigSmartMeterHelper.UpdatePeakHold(ref _peakHoldDbfs, ref _peakHoldUntilUtc, peakDbfs, now);
        IoConfigSmartMeterHelper.UpdateClipHold(ref _clipHeld, ref _clipHoldUntilUtc, peakDbfs, now);

        var reading = IoConfigSmartMeterHelper.BuildReading(_rmsEma, peakDbfs, _peakHoldDbfs, _clipHeld, badgeFactory);
        LogIfNeeded(reading, logChannel, now);
        return reading;
    }

    /// <summary>
    /// Deadlines and log timestamps are kept. With the peak at NaN and the clip flag cleared, the
    /// next sample starts fresh anyway.
    /// </summary>
    public void Reset()
    {
        _rmsEma = double.NaN;
        _peakHoldDbfs = double.NaN;
        _clipHeld = false;
        _lastLoggedZone = IoConfigSmartMeterZone.Missing;
    }

    private void LogIfNeeded(
        IoConfigSmartMeterHelper.Reading reading,
        string? channel,
        DateTime now)
    {
        // A blank channel name turns off all logging for this call.
        if (string.IsNullOrWhiteSpace(channel))
        {
            return;
        }

        // The level line is written at most once every 500 ms.
        if ((now - _lastMeterLogUtc).TotalMilliseconds >= 500.0)
        {
            _lastMeterLogUtc = now;
            ZenveTecDiag.Log(
                $"[IO-METER] channel={channel} rmsDbfs={reading.RmsDbfs:0.0} peakDbfs={reading.PeakDbfs:0.0} peakHold={reading.PeakHoldDbfs:0.0}");
        }

        // A zone change is logged at most every 250 ms. The last logged zone updates only when a
        // line is written, so a change that falls inside the window is logged on a later tick if
        // it persists.
        if (reading.Zone != _lastLoggedZone)
        {
            if ((now - _lastStateLogUtc).TotalMilliseconds >= 250.0)
            {
                _lastStateLogUtc = now;
                _lastLoggedZone = reading.Zone;
                ZenveTecDiag.Log(
                    $"[IO-METER-STATE] channel={channel} state={reading.Badge} zone={reading.Zone} rms={reading.RmsDbfs:0.0}");
            }
        }

        // This line is not throttled and is written on every call while a clip is held.
        if (reading.ClipHeld && reading.Zone == IoConfigSmartMeterZone.Clip)
        {
            ZenveTecDiag.Log($"[IO-CLIP] channel={channel} peakDbfs={reading.PeakDbfs:0.0}");
        }
    }
}
