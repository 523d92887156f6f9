namespace MineLix.Models;

/// <summary>
/// Capture-quality flags for a single FIR Verify measurement.
/// </summary>
public sealed class FirVerifyMeasurementQuality
{
    public bool ClippingSuspected { get; init; }
    public bool GateSuspected { get; init; }
    public bool NoRef { get; init; }
    public bool NoMic { get; init; }
    /// <summary>
    /// Neither AlignmentCorrelation nor GateSuspected feeds IsHardInvalid.
    /// </summary>
    public double? AlignmentCorrelation { get; init; }

    /// <summary>True when the capture is missing a channel or clipped.</summary>
    public bool IsHardInvalid => NoRef || NoMic || ClippingSuspected;

    /// <summary>
    /// Same value as IsHardInvalid, so a capture with a suspected gate still counts as usable.
    /// </summary>
    public bool IsUnusable => IsHardInvalid;
}
