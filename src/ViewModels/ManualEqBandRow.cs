/*
 * Holds one editable peaking band of the manual EQ. Each of its four observable properties calls
 * the owner's callback after a change. ToDto copies the values as entered, while ToClampedDto
 * limits them first.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MineLix.Models;

namespace MineLix.ViewModels;

/// <summary>One band of the Manual EQ editor; every edit calls back to the owner.</summary>
public partial class ManualEqBandRow(int bandNumber, Action onAnyChange) : ObservableObject
{
    private readonly Action _onAnyChange = onAnyChange;

    public int BandNumber { get; internal set; } = bandNumber;

    [ObservableProperty]
    private bool _enabled = true;

    public ManualEqBandDto ToDto() => new()
    {
        Enabled = Enabled,
        Type = "PEQ",
        Freq = FreqHz,
        GainDb = GainDb,
        Q = Q,
    };

    public ManualEqBandDto ToClampedDto()
    {
        // Out-of-range input is pulled to the nearest limit rather than rejected, e.g. FreqHz
        // 25000 gives 20000 and Q 0.1 gives 0.2.
        var f = Math.Clamp(FreqHz, 16.0, 20_000.0);
        var g = Math.Clamp(GainDb, -12.0, 12.0);
        var q = Math.Clamp(Q, 0.2, 12.0);
        return new ManualEqBandDto
        {
            Enabled = Enabled,
            Type = "PEQ",
            Freq = f,
            GainDb = g,
            Q = q,
        };
    }

    [ObservableProperty]
    private double _freqHz = 1000;

    [ObservableProperty]
    private double _gainDb;

    [ObservableProperty]
    private double _q = 1.0;

    /// <summary>
    /// The generated setters call these hooks only when the value really changes, so setting a
    /// property to its current value does not notify the owner.
    /// </summary>
    partial void OnEnabledChanged(bool value) => _onAnyChange();

    partial void OnFreqHzChanged(double value) => _onAnyChange();

    partial void OnGainDbChanged(double value) => _onAnyChange();

    partial void OnQChanged(double value) => _onAnyChange();
}
