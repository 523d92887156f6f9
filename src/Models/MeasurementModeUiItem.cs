/*
 * Pairs an analysis mode with its display name for UI lists, and ToString returns that name.
 */
namespace MineLix.Models;

public sealed class MeasurementModeUiItem
{
    public MeasurementModeUiItem(MeasurementAnalysisMode mode, string displayName)
    {
        Mode = mode;
        DisplayName = displayName;
    }

    public MeasurementAnalysisMode Mode { get; }

    public string DisplayName { get; }

    public override string ToString() => DisplayName;
}
