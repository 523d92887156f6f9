namespace MineLix.Services.Analysis;

using System;
using System.Windows;

/// <summary>
/// Pure layout rules for stacked vs phase-only vs magnitude-only measurement charts (unit-testable).
/// </summary>
public static class AnalysisChartLayoutHelper
{
    /// <summary>Phase plot share when both charts are visible (panel-only; engine unchanged).</summary>
    public const double StackedPhaseRowWeight = 44;

    /// <summary>Magnitude plot share when both charts are visible.</summary>
    public const double StackedMagnitudeRowWeight = 56;

    /// <summary>
    /// Fixed strip between phase and magnitude plots — always hosts the cursor time readout
    /// when two-chart mode is active (even if no cursors yet).
    /// </summary>
    public const double CursorSeamRowHeightPx = 30;

    /// <summary>
    /// Modes are compared ordinally, so a string must match exactly, including case and spacing.
    /// Any other string, null included, shows both phase and magnitude rows with the stacked 44/56
    /// split.
    /// </summary>
    public const string ModeMagnitudeOnly = "Magnitude only";
    public const string ModePhaseOnly = "Phase only";
    public const string ModeMagnitudePhase = "Magnitude + Phase";
    public const string ModeIr = "IR";
    public const string ModeIrPolarity = "IR Polarity";

    public static bool IsIrChartMode(string displayMode) =>
        string.Equals(displayMode, ModeIr, StringComparison.Ordinal)
        || string.Equals(displayMode, ModeIrPolarity, StringComparison.Ordinal);

    public static bool IsIrPolarityMode(string displayMode) =>
        string.Equals(displayMode, ModeIrPolarity, StringComparison.Ordinal);

    /// <summary>
    /// Full maps to (NaN, NaN) in ResolveIrViewport, which means no fixed X range.
    /// </summary>
    public enum IrChartViewportPreset
    {
        /// <summary>−0.75 ms … +2.5 ms.</summary>
        Direct,
        /// <summary>−1 ms … +5 ms.</summary>
        Wide,
        /// <summary>Full IR (auto X reset).</summary>
        Full
    }

    /// <summary>
    /// IR mode uses full Y space — no seam strip between (hidden) plot rows.
    /// </summary>
    public static GridLength ResolveCursorSeamRowHeight(bool phaseRowVisible, bool magnitudeRowVisible)
    {
        // Only the magnitude row decides the seam. Phase-only and IR modes get no strip; the phase
        // flag does not change the result.
        if (!magnitudeRowVisible)
            return new GridLength(0);
        return new GridLength(CursorSeamRowHeightPx);
    }

    public static bool IsCursorSeamReadoutRowVisible(bool phaseRowVisible, bool magnitudeRowVisible) =>
        magnitudeRowVisible;

    public static bool IsPhaseChartRowVisible(string displayMode)
    {
        if (IsIrChartMode(displayMode))
            return false;
        return !string.Equals(displayMode, ModeMagnitudeOnly, StringComparison.Ordinal);
    }

    public static bool IsIrChartRowVisible(string displayMode) =>
        IsIrChartMode(displayMode);

    public static bool IsMagnitudeChartRowVisible(string displayMode)
    {
        if (IsIrChartMode(displayMode))
            return false;
        return !string.Equals(displayMode, ModePhaseOnly, StringComparison.Ordinal);
    }

    /// <summary>
    /// IR mode takes the top row at full star, the same as phase-only.
    /// </summary>
    public static GridLength ResolveTopChartRowHeight(string displayMode)
    {
        if (IsIrChartMode(displayMode))
            return new GridLength(1, GridUnitType.Star);
        if (string.Equals(displayMode, ModeMagnitudeOnly, StringComparison.Ordinal))
            return new GridLength(0);
        if (string.Equals(displayMode, ModePhaseOnly, StringComparison.Ordinal))
            return new GridLength(1, GridUnitType.Star);
        return new GridLength(StackedPhaseRowWeight, GridUnitType.Star);
    }

    /// <summary>Row heights for (phase, magnitude) in frequency measure mode.</summary>
    public static (GridLength Phase, GridLength Magnitude) ResolveRowHeights(string displayMode)
    {
        // IR mode reuses the phase slot and collapses magnitude to zero.
        if (IsIrChartMode(displayMode))
            return (new GridLength(1, GridUnitType.Star), new GridLength(0));
        if (string.Equals(displayMode, ModeMagnitudeOnly, StringComparison.Ordinal))
            return (new GridLength(0), new GridLength(1, GridUnitType.Star));
        if (string.Equals(displayMode, ModePhaseOnly, StringComparison.Ordinal))
            return (new GridLength(1, GridUnitType.Star), new GridLength(0));
        // Star weights share the height left after the 30 px seam. In a 600 px panel the 570 px
        // remainder gives phase 250.8 px and magnitude 319.2 px.
        return (
            new GridLength(StackedPhaseRowWeight, GridUnitType.Star),
            new GridLength(StackedMagnitudeRowWeight, GridUnitType.Star));
    }

    public static GridLength ResolveIrChartRowHeight(string displayMode) =>
        new(0);

    /// <summary>X viewport in milliseconds: (min, max). Use NaN,NaN for Full.</summary>
    public static (double MinMs, double MaxMs) ResolveIrViewport(IrChartViewportPreset preset) => preset switch
    {
        IrChartViewportPreset.Wide => (-1d, 5d),
        IrChartViewportPreset.Full => (double.NaN, double.NaN),
        _ => (-0.75, 2.5)
    };
}
