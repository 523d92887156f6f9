namespace MineLix.Models;

/// <summary>
/// Values are implicit: NoiseTf is 0 and the default, and inserting a member before Sweep shifts
/// Sweep's value.
/// </summary>
public enum TransferFunctionSourceKind
{
    NoiseTf, // Noise TF measurement
    Sweep    // Single sweep frequency response
}
