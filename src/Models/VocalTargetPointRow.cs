using CommunityToolkit.Mvvm.ComponentModel;

namespace MineLix.Models;

/// <summary>One editable Hz / dB point of the custom vocal target.</summary>
public sealed partial class VocalTargetPointRow : ObservableObject
{
    [ObservableProperty]
    private double _frequencyHz;

    [ObservableProperty]
    private double _gainDb;
}
