/*
 * Immutable pairing of a sweep quality value with its label.
 */
namespace MineLix.Models;

public sealed class SweepQualityUiItem
{
    public SweepQualityUiItem(SweepQuality quality, string label)
    {
        Quality = quality;
        Label = label;
    }

    public SweepQuality Quality { get; }

    public string Label { get; }
}
