using System.Collections.Generic;
using MineLix.Models.Audio;

namespace MineLix.Services.Audio;

/// <summary>Risultato di una enumerazione device: ingressi e uscite.</summary>
public sealed record AudioDeviceDiscoverySnapshot(
    IReadOnlyList<AudioApiDeviceInfo> Inputs,
    IReadOnlyList<AudioApiDeviceInfo> Outputs);
