/*
 * Turns work-area and window dimensions into layout decisions and pixel sizes for the main window
 * and its panels. IsCompactLayout produces the compact flag that FitWindowToWorkArea and the
 * sidebar, inspector, plot and snapshot-strip resolvers take as input, so callers compute it first
 * and pass it along. The noise-workspace checks instead take the current window width or height
 * directly, and their results feed the right info column resolvers. Each resolver picks between a
 * normal and a compact constant, and the right column width and minimum also drop to zero when the
 * panel is hidden or its drawer is closed. No state is kept: every method works only from its
 * arguments.
 */
using System;

namespace MineLix.Services.Ui;

public static class SmallScreenLayoutHelper
{
    public const double CompactWorkAreaWidthThreshold = 1450;
    public const double CompactWorkAreaHeightThreshold = 850;
    /// <summary>
    /// Subtracted once from each work-area dimension in FitWindowToWorkArea, so a window capped at
    /// the work area and then centered keeps 8 on each side.
    /// </summary>
    public const double FitMargin = 16;
    public const double NoiseTfCompactWidthThreshold = 1400;
    /// <summary>
    /// Lower than NoiseTfCompactWidthThreshold, so any width in drawer mode (below 1150) is also
    /// compact, while widths from 1150 to 1399 are compact without a drawer.
    /// </summary>
    public const double NoiseTfDrawerWidthThreshold = 1150;
    public const double NoiseTfScrollHeightThreshold = 800;

    public const double NormalWindowMinWidth = 980;
    public const double CompactWindowMinWidth = 900;
    public const double NormalWindowMinHeight = 620;
    public const double CompactWindowMinHeight = 540;

    public const double NormalLeftSidebarWidth = 240;
    public const double CompactLeftSidebarWidth = 208;
    public const double NormalLeftSidebarMinWidth = 230;
    public const double CompactLeftSidebarMinWidth = 190;
    public const double NormalLeftSidebarMaxWidth = 250;
    public const double CompactLeftSidebarMaxWidth = 220;

    public const double NormalAnalysisPlotMinHeight = 400;
    public const double CompactAnalysisPlotMinHeight = 280;

    public const double NormalInspectorWidth = 280;
    public const double CompactInspectorWidth = 240;
    public const double NormalInspectorMinWidth = 240;
    public const double CompactInspectorMinWidth = 220;

    public const double NormalMeasurementSnapshotStripMinHeight = 52;
    public const double CompactMeasurementSnapshotStripMinHeight = 40;
    /// <summary>
    /// Only consulted when the layout is compact; see ShouldShowMeasurementSnapshotStrip.
    /// </summary>
    public const double CollapseSnapshotStripHeightThreshold = 650;

    public const double ChartRightInfoColumnWidth = 204;
    public const double ChartRightInfoColumnMinWidth = 188;
    public const double ChartRightInfoColumnMaxWidth = 215;
    public const double ChartRightCompactColumnWidth = 188;
    public const double ChartRightCompactColumnMinWidth = 176;
    public const double ChartRightCompactColumnMaxWidth = 200;

    /// <summary>
    /// Either short side is enough: a 1920×800 work area is compact because 800 &lt; 850, even
    /// though its width is ample.
    /// </summary>
    public static bool IsCompactLayout(double workAreaWidth, double workAreaHeight)
    {
        return workAreaWidth < CompactWorkAreaWidthThreshold ||
               workAreaHeight < CompactWorkAreaHeightThreshold;
    }

    /// <summary>噪声工作区右侧：窗口宽度低于此值切换为窄列模式。</summary>
    public static bool IsNoiseTfRightPanelCompact(double windowWidth) =>
        windowWidth < NoiseTfCompactWidthThreshold;

    /// <summary>噪声工作区右侧：极窄宽度切换为抽屉模式。</summary>
    public static bool IsNoiseTfRightPanelDrawer(double windowWidth) =>
        windowWidth < NoiseTfDrawerWidthThreshold;

    /// <summary>噪声工作区左侧：低矮窗口优先滚动侧栏而非压缩结论卡片。</summary>
    public static bool NeedsSidebarScrollPriority(double windowHeight) =>
        windowHeight < NoiseTfScrollHeightThreshold;

    public static FitWindowResult FitWindowToWorkArea(
        double currentWidth,
        double currentHeight,
        double workAreaLeft,
        double workAreaTop,
        double workAreaWidth,
        double workAreaHeight,
        bool isCompactLayout)
    {
        // The compact floor (900×540 against 980×620) lets the window fit smaller work areas.
        var minWidth = isCompactLayout ? CompactWindowMinWidth : NormalWindowMinWidth;
        var minHeight = isCompactLayout ? CompactWindowMinHeight : NormalWindowMinHeight;

        // Shrinks a window larger than the work area minus FitMargin, but never below the minimum
        // and never grows it: with a 1366-wide compact work area and a 1600-wide window, max(900,
        // 1350) = 1350 and min(1600, 1350) = 1350.
        var width = Math.Min(
            currentWidth,
            Math.Max(minWidth, workAreaWidth - FitMargin));
        var height = Math.Min(
            currentHeight,
            Math.Max(minHeight, workAreaHeight - FitMargin));

        // Centers the window, and the Max pins the edge to the work area when the window is wider:
        // a 900-wide window in an 800-wide work area gives L + (−50), clamped to L, so the
        // overflow goes off the right side.
        var left = Math.Max(workAreaLeft, workAreaLeft + (workAreaWidth - width) / 2);
        var top = Math.Max(workAreaTop, workAreaTop + (workAreaHeight - height) / 2);

        return new FitWindowResult(width, height, left, top);
    }

    public static double ResolveAnalysisPlotMinHeight(bool isCompactLayout) =>
        isCompactLayout ? CompactAnalysisPlotMinHeight : NormalAnalysisPlotMinHeight;

    public static double ResolveLeftSidebarWidth(bool isCompactLayout) =>
        isCompactLayout ? CompactLeftSidebarWidth : NormalLeftSidebarWidth;

    public static double ResolveLeftSidebarMinWidth(bool isCompactLayout) =>
        isCompactLayout ? CompactLeftSidebarMinWidth : NormalLeftSidebarMinWidth;

    public static double ResolveLeftSidebarMaxWidth(bool isCompactLayout) =>
        isCompactLayout ? CompactLeftSidebarMaxWidth : NormalLeftSidebarMaxWidth;

    public static double ResolveInspectorPanelWidth(bool isCompactLayout) =>
        isCompactLayout ? CompactInspectorWidth : NormalInspectorWidth;

    public static double ResolveInspectorPanelMinWidth(bool isCompactLayout) =>
        isCompactLayout ? CompactInspectorMinWidth : NormalInspectorMinWidth;

    public static double ResolveMeasurementSnapshotStripMinHeight(bool isCompactLayout) =>
        isCompactLayout
            ? CompactMeasurementSnapshotStripMinHeight
            : NormalMeasurementSnapshotStripMinHeight;

    /// <summary>
    /// Non-compact layouts always show the strip; compact ones hide it only when the work area is
    /// shorter than 650.
    /// </summary>
    public static bool ShouldShowMeasurementSnapshotStrip(bool isCompactLayout, double workAreaHeight)
    {
        return !isCompactLayout || workAreaHeight >= CollapseSnapshotStripHeightThreshold;
    }

    /// <summary>
    /// Returns zero when the panels are off, or when drawer mode is on but the drawer is closed; an
    /// open drawer or non-drawer mode gets the compact 188 or the normal 204.
    /// </summary>
    public static double ResolveChartRightInfoColumnWidth(
        bool showOperatorChartRightInfoPanels,
        bool isNoiseTfDrawerMode,
        bool isNoiseTfDrawerOpen,
        bool isNoiseTfCompact)
    {
        if (!showOperatorChartRightInfoPanels)
        {
            return 0;
        }

        if (isNoiseTfDrawerMode && !isNoiseTfDrawerOpen)
        {
            return 0;
        }

        return isNoiseTfCompact
            ? ChartRightCompactColumnWidth
            : ChartRightInfoColumnWidth;
    }

    /// <summary>
    /// Uses the same zero rules as ResolveChartRightInfoColumnWidth, so a hidden column has no
    /// minimum width either.
    /// </summary>
    public static double ResolveChartRightInfoColumnMinWidth(
        bool showOperatorChartRightInfoPanels,
        bool isNoiseTfDrawerMode,
        bool isNoiseTfDrawerOpen,
        bool isNoiseTfCompact)
    {
        if (!showOperatorChartRightInfoPanels)
        {
            return 0;
        }

        if (isNoiseTfDrawerMode && !isNoiseTfDrawerOpen)
        {
            return 0;
        }

        return isNoiseTfCompact
            ? ChartRightCompactColumnMinWidth
            : ChartRightInfoColumnMinWidth;
    }

    /// <summary>
    /// Unlike the width and minimum resolvers, ignores visibility and drawer state.
    /// </summary>
    public static double ResolveChartRightInfoColumnMaxWidth(bool isNoiseTfCompact) =>
        isNoiseTfCompact ? ChartRightCompactColumnMaxWidth : ChartRightInfoColumnMaxWidth;

    /// <summary>兼容旧调用：非噪声工作区默认宽屏列宽。</summary>
    public static double ResolveChartRightInfoColumnWidth(bool showOperatorChartRightInfoPanels) =>
        ResolveChartRightInfoColumnWidth(
            showOperatorChartRightInfoPanels,
            isNoiseTfDrawerMode: false,
            isNoiseTfDrawerOpen: true,
            isNoiseTfCompact: false);

    /// <summary>
    /// Passes the same non-drawer, non-compact defaults as the single-argument width overload,
    /// giving 188 or 0.
    /// </summary>
    public static double ResolveChartRightInfoColumnMinWidth(bool showOperatorChartRightInfoPanels) =>
        ResolveChartRightInfoColumnMinWidth(
            showOperatorChartRightInfoPanels,
            isNoiseTfDrawerMode: false,
            isNoiseTfDrawerOpen: true,
            isNoiseTfCompact: false);

    /// <summary>
    /// Size and position from FitWindowToWorkArea, in the same units as the work-area arguments.
    /// </summary>
    public readonly record struct FitWindowResult(double Width, double Height, double Left, double Top);
}
