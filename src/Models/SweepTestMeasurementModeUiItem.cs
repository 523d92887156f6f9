/*
 * Immutable pairing of a sweep test measurement mode with its display name, both set only by the
 * constructor.
 */
namespace MineLix.Models;

public sealed class SweepTestMeasurementModeUiItem
{
    public SweepTestMeasurementModeUiItem(SweepTestMeasurementMode mode, string displayName)
    {
        Mode = mode;
        DisplayName = displayName;
    }

    public SweepTestMeasurementMode Mode { get; }

    public string DisplayName { get; }
}
