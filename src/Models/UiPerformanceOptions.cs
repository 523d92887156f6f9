/*
 * Mutable UI refresh settings. Two presets fix per-surface frame rates and visual effects by mode,
 * and the interval properties turn each frame rate into a timer period in milliseconds.
 */
namespace MineLix.Models;

/// <summary>Mục tiêu FPS per surface.</summary>
public sealed class UiPerformanceOptions
{
    public UiPerformanceMode Mode { get; set; }
    public bool EnableAnimations { get; set; } = true;
    public bool EnableShadows { get; set; } = true;
    public int ChartFps { get; set; } = 20;
    public int MeterFps { get; set; } = 24;
    public int StatusFps { get; set; } = 8;
    public int SpectrogramFps { get; set; } = 12;
    public int WaterfallFps { get; set; } = 8;
    public bool LazyLoadPanels { get; set; }
    public bool ForceSoftwareRendering { get; set; }

    public static UiPerformanceOptions CreateStandard() => new()
    {
        Mode = UiPerformanceMode.Standard,
        EnableAnimations = true,
        EnableShadows = true,
        ChartFps = 20,
        MeterFps = 20,
        StatusFps = 8,
        SpectrogramFps = 10,
        WaterfallFps = 6,
        LazyLoadPanels = true,
        ForceSoftwareRendering = false
    };

    /// <summary>
    /// The Lite preset does not set StatusFps, so it keeps the property default of 8.
    /// </summary>
    public static UiPerformanceOptions CreateLite() => new()
    {
        Mode = UiPerformanceMode.Lite,
        EnableAnimations = false,
        EnableShadows = false,
        ChartFps = 20,
        MeterFps = 22,
        SpectrogramFps = 10,
        WaterfallFps = 5,
        LazyLoadPanels = true,
        ForceSoftwareRendering = false
    };

    /// <summary>
    /// Any mode other than Lite, including Standard, gets the standard preset.
    /// </summary>
    public static UiPerformanceOptions FromMode(UiPerformanceMode mode) =>
        mode == UiPerformanceMode.Lite ? CreateLite() : CreateStandard();

    /// <summary>Áp defaults theo mode — chỉ UI, không chạm logic đo.</summary>
    public void ApplyModePreset(UiPerformanceMode mode)
    {
        // Copies every preset value except ForceSoftwareRendering, which keeps its current
        // setting.
        var preset = FromMode(mode);
        Mode = preset.Mode;
        EnableAnimations = preset.EnableAnimations;
        EnableShadows = preset.EnableShadows;
        ChartFps = preset.ChartFps;
        MeterFps = preset.MeterFps;
        StatusFps = preset.StatusFps;
        SpectrogramFps = preset.SpectrogramFps;
        WaterfallFps = preset.WaterfallFps;
        LazyLoadPanels = preset.LazyLoadPanels;
    }

    /// <summary>
    /// Each fallback interval applies only when the frame rate is zero or negative.
    /// </summary>
    public int ChartIntervalMs => FpsToIntervalMs(ChartFps, 67);
    public int MeterIntervalMs => FpsToIntervalMs(MeterFps, 55);
    public int StatusIntervalMs => FpsToIntervalMs(StatusFps, 125);
    public int SpectrogramIntervalMs => FpsToIntervalMs(SpectrogramFps, 85);
    public int WaterfallIntervalMs => FpsToIntervalMs(WaterfallFps, 120);

    private static int FpsToIntervalMs(int fps, int fallbackMs)
    {
        if (fps <= 0)
            return fallbackMs;
        // Divides 1000 ms by fps, rounds, then clamps to 16–500 ms: 24 fps gives 42, 12 fps gives
        // 83, 1 fps is capped at 500, and 100 fps is raised to 16.
        return Math.Clamp((int)Math.Round(1000.0 / fps), 16, 500);
    }
}
