/*
 * Maps the CPU, DSP, frame-rate, RAM, dropout and heavy-module readings of a performance snapshot
 * to severity levels, and formats them as HUD text and as one [PERF] log line. ResolveColorHex
 * turns the levels from the Resolve methods into hex strings. FormatStatusLine and
 * FormatPerfLogLine build on the per-field formatters.
 */
using System.Globalization;
using MineLix.Models;

namespace MineLix.Services.Diagnostics;

/// <summary>Static formatting for the [PERF] HUD and its DiagnosticLog line.</summary>
public static class PerformanceHudPresentationHelper
{
    public static PerformanceHudLevel ResolveCpuLevel(double cpuPercent)
    {
        // Strict bounds put each boundary value in the higher level, so 25.0 is Moderate and 80.0
        // is Critical. NaN matches no relational arm and falls through to Critical.
        return cpuPercent switch
        {
            < 25.0 => PerformanceHudLevel.Normal,
            < 60.0 => PerformanceHudLevel.Moderate,
            < 80.0 => PerformanceHudLevel.High,
            _ => PerformanceHudLevel.Critical
        };
    }

    public static PerformanceHudLevel ResolveDspLevel(double dspPercent)
    {
        return dspPercent switch
        {
            < 30.0 => PerformanceHudLevel.Normal,
            < 55.0 => PerformanceHudLevel.Moderate,
            < 80.0 => PerformanceHudLevel.High,
            _ => PerformanceHudLevel.Critical
        };
    }

    public static PerformanceHudLevel ResolveFpsLevel(double fps)
    {
        // Higher is better here, so the arms use >=: 55 is Normal, 54.9 is Moderate, and 0 or NaN
        // is Critical.
        return fps switch
        {
            >= 55.0 => PerformanceHudLevel.Normal,
            >= 28.0 => PerformanceHudLevel.Moderate,
            >= 18.0 => PerformanceHudLevel.High,
            _ => PerformanceHudLevel.Critical
        };
    }

    public static PerformanceHudLevel ResolveRamLevel(long ramMegabytes)
    {
        // A value of 1024 MB falls in High and 2048 MB in Critical, while negative values land in
        // Normal.
        return ramMegabytes switch
        {
            < 500 => PerformanceHudLevel.Normal,
            < 1024 => PerformanceHudLevel.Moderate,
            < 2048 => PerformanceHudLevel.High,
            _ => PerformanceHudLevel.Critical
        };
    }

    public static PerformanceHudLevel ResolveDropLevel(long drops)
    {
        // The bounds are inclusive: zero or negative drops are Normal, 5 is Moderate and 21 is
        // Critical.
        return drops switch
        {
            <= 0 => PerformanceHudLevel.Normal,
            <= 5 => PerformanceHudLevel.Moderate,
            <= 20 => PerformanceHudLevel.High,
            _ => PerformanceHudLevel.Critical
        };
    }

    public static PerformanceHudLevel ResolveHeavyLevel(PerformanceMonitorModule module)
    {
        // Every module other than None is Moderate, so this never reaches High or Critical.
        return module == PerformanceMonitorModule.None
            ? PerformanceHudLevel.Normal
            : PerformanceHudLevel.Moderate;
    }

    public static string FormatCpu(double? cpuPercent)
    {
        return cpuPercent is { } value && double.IsFinite(value)
            ? $"CPU {value:0}%"
            : "CPU --%";
    }

    public static string FormatDsp(double? dspPercent, bool available)
    {
        return available && dspPercent is { } value && double.IsFinite(value)
            ? $"DSP {value:0}%"
            : "DSP --";
    }

    public static string FormatFps(double fps)
    {
        // Zero or negative rates show as FPS --, although ResolveFpsLevel rates them Critical.
        return double.IsFinite(fps) && fps > 0.0
            ? $"FPS {fps:0}"
            : "FPS --";
    }

    public static string FormatRam(long ramMegabytes)
    {
        return ramMegabytes > 0
            ? $"RAM {ramMegabytes}M"
            : "RAM --";
    }

    public static string FormatDrop(long drops)
    {
        return $"Drop {drops}";
    }

    public static string FormatHeavy(PerformanceMonitorModule module)
    {
        return $"Heavy: {FormatHeavyLabel(module)}";
    }

    public static string FormatHeavyLabel(PerformanceMonitorModule module)
    {
        // Values with no case here print as None, the same as None itself.
        return module switch
        {
            PerformanceMonitorModule.AudioCapture => "Audio",
            PerformanceMonitorModule.RtaFft => "FFT",
            PerformanceMonitorModule.SweepAnalysis => "Sweep",
            PerformanceMonitorModule.DelayFinder => "Delay",
            PerformanceMonitorModule.ChartRender => "Chart",
            PerformanceMonitorModule.IoLiveMeter => "Meter",
            PerformanceMonitorModule.Logging => "Log",
            _ => "None"
        };
    }

    public static string FormatStatusLine(PerformanceHudSnapshot snapshot)
    {
        // Example: CPU 12% | DSP -- | FPS 60 | RAM 512M | Drop 0 | Heavy: Audio.
        return string.Join(" | ", new[]
        {
            FormatCpu(snapshot.CpuPercent),
            FormatDsp(snapshot.DspLoadPercent, snapshot.DspAvailable),
            FormatFps(snapshot.UiFps),
            FormatRam(snapshot.RamMegabytes),
            FormatDrop(snapshot.DropoutCount),
            FormatHeavy(snapshot.HeavyModule)
        });
    }

    public static string ResolveColorHex(PerformanceHudLevel level)
    {
        // The last hex string is the fallback for values outside the four named levels.
        return level switch
        {
            PerformanceHudLevel.Normal => "#4ADE80",
            PerformanceHudLevel.Moderate => "#FFB020",
            PerformanceHudLevel.High => "#FF8C42",
            PerformanceHudLevel.Critical => "#FF5D73",
            _ => "#9AA3B2"
        };
    }

    /// <summary>Single DiagnosticLog line format for live performance.</summary>
    public static string FormatPerfLogLine(PerformanceHudSnapshot snapshot)
    {
        // The log uses one decimal and the invariant culture. Only a null CPU reading becomes --,
        // and DSP also needs DspAvailable.
        var cpu = snapshot.CpuPercent?.ToString("0.0", CultureInfo.InvariantCulture) ?? "--";
        var dsp = snapshot.DspAvailable && snapshot.DspLoadPercent is { } dspLoad
            ? dspLoad.ToString("0.0", CultureInfo.InvariantCulture)
            : "--";
        // The frame rate is written as is, so a zero rate logs 0.0 rather than --.
        var fps = snapshot.UiFps.ToString("0.0", CultureInfo.InvariantCulture);
        return
            $"[PERF] cpu={cpu} dsp={dsp} fps={fps} ramMb={snapshot.RamMegabytes} " +
            $"dropouts={snapshot.DropoutCount} heavy={FormatHeavyLabel(snapshot.HeavyModule)}";
    }
}
