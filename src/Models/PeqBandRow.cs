/*
 * Holds one editable PEQ band; the toolkit generates change-notifying properties from these
 * private fields, so bound controls refresh on edit.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace MineLix.Models;

public partial class PeqBandRow : ObservableObject
{
    [ObservableProperty]
    private int _band;

    /// <summary>
    /// Starts as "PEQ", the same default as PeqBandDto.
    /// </summary>
    [ObservableProperty]
    private string _type = "PEQ";

    [ObservableProperty]
    private double _frequency;

    [ObservableProperty]
    private double _gain;

    [ObservableProperty]
    private double _q;

    [ObservableProperty]
    private bool _isEnabled = true;

    [ObservableProperty]
    private string _note = string.Empty;
}
