namespace MineLix.Models;

/// <summary>
/// Level band of a live input (mic or reference), from LiveSignalClassifier: up to -60 dBFS
/// NoSignal, up to -30 Low, up to -12 Good, up to -3 High, above that (or a peak near full scale)
/// Clip.
/// </summary>
public enum LiveSignalBand
{
    NoSignal,
    Low,
    Good,
    High,
    Clip
}
