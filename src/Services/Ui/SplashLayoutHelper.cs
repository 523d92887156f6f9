/*
 * Turns a work-area size into a splash window size and top-left position. ComputeSplashSize
 * decides compact mode with IsCompactSplash, caps the normal size to the work area minus the
 * margin, caps again to the compact maxima when compact, and then applies the minimum size. The
 * caller passes the resulting width and height to CenterInWorkArea together with the work-area
 * origin.
 */
namespace MineLix.Services.Ui;

/// <summary>Splash window size + position (WorkArea / DPI aware).</summary>
public static class SplashLayoutHelper
{
    public const double NormalWidth = 900;
    public const double NormalHeight = 520;
    public const double CompactMaxWidth = 760;
    public const double CompactMaxHeight = 440;
    public const double WorkAreaMargin = 80;
    public const double MinWidth = 620;
    public const double MinHeight = 360;

    /// <summary>Below this WorkArea width or height, Splash uses Compact mode (13-inch / 1366×768 / 100% scale screens).</summary>
    public const double CompactWorkAreaWidthThreshold = 1100;
    public const double CompactWorkAreaHeightThreshold = 650;

    public static bool IsCompactSplash(double workAreaWidth, double workAreaHeight) =>
        workAreaWidth < CompactWorkAreaWidthThreshold
        || workAreaHeight < CompactWorkAreaHeightThreshold;

    /// <summary>
    /// Example: a 1024×728 work area is compact because 1024 &lt; 1100, so 900×520 is capped to
    /// 760×440 and stays at that size. A 1920×1040 area gives 900×520 and is not compact.
    /// </summary>
    public static SplashSizeResult ComputeSplashSize(double workAreaWidth, double workAreaHeight)
    {
        var compact = IsCompactSplash(workAreaWidth, workAreaHeight);

        var width = Math.Min(NormalWidth, workAreaWidth - WorkAreaMargin);
        var height = Math.Min(NormalHeight, workAreaHeight - WorkAreaMargin);

        if (compact)
        {
            width = Math.Min(width, CompactMaxWidth);
            height = Math.Min(height, CompactMaxHeight);
        }

        // The minimum wins over the work area: a 600×400 area gives 520×320 before this step and
        // 620×360 after it.
        width = Math.Max(MinWidth, Math.Min(width, workAreaWidth - WorkAreaMargin));
        height = Math.Max(MinHeight, Math.Min(height, workAreaHeight - WorkAreaMargin));

        return new SplashSizeResult(width, height, compact);
    }

    public static (double left, double top) CenterInWorkArea(
        double splashWidth,
        double splashHeight,
        double workAreaLeft,
        double workAreaTop,
        double workAreaWidth,
        double workAreaHeight)
    {
        // Half the spare space on each axis, offset by the work-area origin. For example, a
        // 760-wide splash in a 1024-wide area starting at left 0 gets left 132, and a splash wider
        // than the area gets a negative offset.
        var left = workAreaLeft + (workAreaWidth - splashWidth) / 2;
        var top = workAreaTop + (workAreaHeight - splashHeight) / 2;
        return (left, top);
    }

    public readonly record struct SplashSizeResult(double Width, double Height, bool IsCompact);
}
