namespace MineLix.Models;

/// <summary>
/// Analysis mode of a measurement. The Galbevel modes stay together from GalbevelLockedAutoEq to
/// GalbevelTripleSweep, because code tests that range. Saved by name.
/// </summary>
public enum MeasurementAnalysisMode
{
    StandardRta,
    VocalMicAutoEq,
    InARoom,
    GalbevelLockedAutoEq,
    GalbevelMusicAutoEq,
    GalbevelVocalAutoEq,
    GalbevelTripleSweepAutoEq,
    GalbevelTripleSweepHpdAutoEq,
    GalbevelTripleSweep
}
