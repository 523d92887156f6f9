namespace MineLix.Models;

/// <summary>
/// Stored by name in the user settings (AudioRoutingPresetName), so renaming a member changes saved
/// files.
/// </summary>
public enum AudioRoutingPresetKind
{
    /// <summary>The backend's own default channel map.</summary>
    Default = 0,

    /// <summary>Smaart-style ASIO transfer function: excitation + REF send out, REF + MIC in.</summary>
    SmaartStyleAsioTf,

    /// <summary>Channels chosen by the user in the channel map.</summary>
    Manual
}
