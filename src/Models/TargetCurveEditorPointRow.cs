using CommunityToolkit.Mvvm.ComponentModel;

namespace MineLix.Models;

/// <summary>
/// One row in the custom target curve editor: editable frequency (Hz) and gain (dB) for the line preview.
/// </summary>
public sealed partial class TargetCurveEditorPointRow : ObservableObject
{
    /// <summary>
    /// Assigns the backing fields directly, so construction raises no PropertyChanged. The
    /// generated FrequencyHz and GainDb properties notify on later edits.
    /// </summary>
    public TargetCurveEditorPointRow(double frequencyHz, double gainDb)
    {
        _frequencyHz = frequencyHz;
        _gainDb = gainDb;
    }

    [ObservableProperty]
    private double _frequencyHz;

    [ObservableProperty]
    private double _gainDb;
}
