/*
 * Immutable display snapshot of one SPL monitor. Most text defaults to empty, the primary value
 * text to an em dash, and both dB readings to NaN until they are set.
 */
namespace MineLix.Models;

public sealed class SplMonitorUiSnapshot
{
    public Guid Id { get; init; }

    public string DisplayName { get; init; } = "";

    public string ChannelLabel { get; init; } = "";

    public string ModeLabel { get; init; } = "";

    public string PrimaryValueText { get; init; } = "—";

    public string UnitText { get; init; } = "";

    public string PeakLineText { get; init; } = "";

    public string StatusText { get; init; } = "";

    public double PeakDb { get; init; } = double.NaN;

    public double PrimaryDb { get; init; } = double.NaN;

    public SplMonitorSignalState SignalState { get; init; }

    public bool IsRunning { get; init; }

    public bool IsCalibrated { get; init; }

    /// <summary>
    /// Defaults to true, unlike the other flags, so a snapshot built without setting it reports the
    /// input as available.
    /// </summary>
    public bool IsInputAvailable { get; init; } = true;

    public int InputChannelIndex { get; init; }
}
