namespace MineLix.Models.AutoEq;

/// <summary>
/// ViewModel-free routing context for a preflight run. Built by the ViewModel from its
/// current Audio Settings selection and snapshots.
/// </summary>
public sealed class AutoEqSignalPreflightRoutingContext
{
    /// <summary>
    /// Device ids and channel indices are plain values, so the context can be used without
    /// reference to the ViewModel.
    /// </summary>
    public string InputDeviceId { get; init; }

    public string OutputDeviceId { get; init; }

    /// <summary>
    /// Has no default, so it stays 0 unless the builder sets it.
    /// </summary>
    public int SampleRate { get; init; }

    /// <summary>0-based physical mic channel index.</summary>
    public int MicInputChannelIndex { get; init; }

    /// <summary>0-based physical reference channel index.</summary>
    public int RefInputChannelIndex { get; init; }

    /// <summary>Wizard reference selection index.</summary>
    public int ReferenceSelectionIndex { get; init; }

    public bool IsAsioMeasurementSetup { get; init; }

    public string AsioDriverName { get; init; }
}
