namespace MineLix.Models;

/// <summary>
/// Values are implicit: NoiseTf is 0 and the default, and inserting a member before Sweep shifts
/// Sweep's value.
/// NoiseTransferFunction and SweepTransferFunction name the same two values. Their member names
/// are written as trace-type strings, so renaming one changes exported files.
/// </summary>
public enum TransferFunctionSourceKind
{
    NoiseTf, // Noise TF measurement
    Sweep,   // Single sweep frequency response
    NoiseTransferFunction = NoiseTf,
    SweepTransferFunction = Sweep
}
