namespace MineLix.Models;

/// <summary>
/// Defines the origin of the reference signal for Transfer Function (TF) deconvolution.
/// </summary>
public enum SweepReferenceSourceKind
{
    /// <summary>
    /// Reference is the original excitation digital signal drawn directly from memory.
    /// </summary>
    InternalSoftware,

    /// <summary>
    /// Reference is a recorded electrical signal from an external input channel (e.g., NoiseTF REF channel).
    /// </summary>
    ExternalInputChannel
}
