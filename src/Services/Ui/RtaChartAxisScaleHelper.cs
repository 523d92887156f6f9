namespace MineLix.Services.Ui;

/// <summary>
/// Fixed Y-axis scale for RTA and Bars charts — prevents unstable autoscale noise.
/// </summary>
public static class RtaChartAxisScaleHelper
{
    public const string RelativeAxisTitle = "Relative Level (dB)";
    public const string AbsoluteAxisTitle = "RTA Level (dBFS/band)";
    public const string BarsAxisTitle = "Level (dB)";

    public const double BarsAbsoluteMinY = -84d;
    public const double BarsAbsoluteMaxY = -24d;

    /// <summary>
    /// Every spec built in this class sets UseFixedRange true; MajorStep and MinorStep are grid
    /// spacings in dB.
    /// </summary>
    public sealed record AxisScaleSpec(
        double MinY,
        double MaxY,
        double MajorStep,
        double MinorStep,
        string Title,
        bool EmphasizeZeroDbLine,
        bool UseFixedRange);

    public const double RelativeDefaultMinY = -36d;
    public const double RelativeDefaultMaxY = 12d;
    public const double AbsoluteDefaultMinY = -84d;
    public const double AbsoluteDefaultMaxY = -12d;

    /// <summary>Day 24.3 — RTA normalized left-aligned grid (Original Smaart-style).</summary>
    public const double GridMajorStepDb = 6d;
    public const double GridMinorStepDb = 3d;

    /// <summary>Day 24.34 — Smaart-like 12 dB major / 6 dB minor for all visual RTA modes.</summary>
    public const double SmaartLiveMajorStepDb = 12d;
    public const double SmaartLiveMinorStepDb = 6d;

    public const double YScrollIncrementDb = 6d;

    /// <summary>Day 24.34 — fixed live RTA levels grid (Bars / RTA Absolute / Spectrum).</summary>
    public const double LiveRtaSpectrumMinY = -84d;
    public const double LiveRtaSpectrumMaxY = -24d;

    /// <summary>Day 24.34 — Leveled grid with 0 dB target band (24.34 layout).</summary>
    public const double LiveRtaLeveledMinY = -48d;
    public const double LiveRtaLeveledMaxY = 6d;

    /// <summary>Day 24.47 — Pink Noise Measure uses the same visual level window as RTA Bars / Spectrum.</summary>
    public const double PinkNoiseMeasureMinY = -84d;
    public const double PinkNoiseMeasureMaxY = -24d;

    /// <summary>
    /// RelativeNormalized gets −36…+12 dB with a 6/3 dB grid and an emphasized 0 dB line. Every
    /// other mode falls to the absolute −84…−12 dB window, with no emphasized zero line.
    /// </summary>
    public static AxisScaleSpec Resolve(Models.RtaDisplayLevelMode mode)
    {
        return mode == Models.RtaDisplayLevelMode.RelativeNormalized
            ? new AxisScaleSpec(
                MinY: RelativeDefaultMinY,
                MaxY: RelativeDefaultMaxY,
                MajorStep: GridMajorStepDb,
                MinorStep: GridMinorStepDb,
                Title: RelativeAxisTitle,
                EmphasizeZeroDbLine: true,
                UseFixedRange: true)
            : new AxisScaleSpec(
                MinY: AbsoluteDefaultMinY,
                MaxY: AbsoluteDefaultMaxY,
                MajorStep: 6d,
                MinorStep: 3d,
                Title: AbsoluteAxisTitle,
                EmphasizeZeroDbLine: false,
                UseFixedRange: true);
    }

    /// <summary>Day 24.3 — live RTA Spectrum / Bars share the same Y window (-84…-24 dB).</summary>
    public static AxisScaleSpec ResolveLiveRtaSplSpectrumScale()
    {
        // A 60 dB span on a 12 dB major grid puts major lines at −84, −72, −60, −48, −36 and −24.
        return new AxisScaleSpec(
            MinY: LiveRtaSpectrumMinY,
            MaxY: LiveRtaSpectrumMaxY,
            MajorStep: SmaartLiveMajorStepDb,
            MinorStep: SmaartLiveMinorStepDb,
            Title: BarsAxisTitle,
            EmphasizeZeroDbLine: false,
            UseFixedRange: true);
    }

    /// <summary>Day 24.34 — live RTA Leveled Bars (−48…+6 dB).</summary>
    public static AxisScaleSpec ResolveLiveRtaLeveledScale()
    {
        // This is the only live scale that crosses 0 dB, so it alone emphasizes the zero line.
        return new AxisScaleSpec(
            MinY: LiveRtaLeveledMinY,
            MaxY: LiveRtaLeveledMaxY,
            MajorStep: 6d,
            MinorStep: 3d,
            Title: BarsAxisTitle,
            EmphasizeZeroDbLine: true,
            UseFixedRange: true);
    }

    public static AxisScaleSpec ResolveSmaartLiveVisualScale()
    {
        // Returns exactly the spectrum scale, so changing that one changes this one too.
        return ResolveLiveRtaSplSpectrumScale();
    }

    /// <summary>Pink Noise Measure snapshot chart — same fixed level window as live RTA Bars / Spectrum.</summary>
    public static AxisScaleSpec ResolvePinkNoiseMeasureScale()
    {
        return new AxisScaleSpec(
            MinY: PinkNoiseMeasureMinY,
            MaxY: PinkNoiseMeasureMaxY,
            MajorStep: 12d,
            MinorStep: 6d,
            Title: BarsAxisTitle,
            EmphasizeZeroDbLine: false,
            UseFixedRange: true);
    }

    public static AxisScaleSpec ResolveBarsScale(Models.RtaDisplayLevelMode mode)
    {
        // Day 24.4 — Bars share the same Y window as RTA Spectrum (mode argument no longer overrides).
        return ResolveSmaartLiveVisualScale();
    }

    public static AxisScaleSpec Resolve(Models.RtaDisplayLevelMode mode, bool useDetailRange)
    {
        return Resolve(mode);
    }

    /// <summary>
    /// Shifts both ends by scrollDb so the span never changes. For example, −84…−24 scrolled by +6
    /// gives −78…−18. A NaN or infinite scroll, or any result with min ≥ max, returns the
    /// unscrolled window instead.
    /// </summary>
    public static (double Min, double Max) ResolveViewRange(AxisScaleSpec spec, double scrollDb)
    {
        double min = spec.MinY + scrollDb;
        double max = spec.MaxY + scrollDb;
        if (!double.IsFinite(min) || !double.IsFinite(max) || min >= max)
            return (spec.MinY, spec.MaxY);

        return (min, max);
    }

    public static (double Major, double Minor) SanitizeSteps(double majorStep, double minorStep, double fallbackMajor = 12d, double fallbackMinor = 6d)
    {
        // Each step is checked on its own: (0, 3) gives (12, 3). The relation of minor to major is
        // not checked.
        double major = double.IsFinite(majorStep) && majorStep > 0d ? majorStep : fallbackMajor;
        double minor = double.IsFinite(minorStep) && minorStep > 0d ? minorStep : fallbackMinor;
        return (major, minor);
    }

    public static string ToStatusLevelSnippet(Models.RtaDisplayLevelMode mode)
    {
        // Status text comes from the analysis helper, so the chart and the status line name the
        // level mode the same way.
        return Analysis.RtaDisplayLevelModeHelper.ToStatusSnippet(mode);
    }
}
