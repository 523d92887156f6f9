namespace MineLix.Services.Spl;

/// <summary>
/// Band SPL measure modes matching hardware sound level meter conventions.
/// </summary>
public enum BandSplMeasureMode
{
    /// <summary>
    /// Only FsPeak is explicit. The rest number 1 to 15 in order, so an insertion shifts every
    /// later value.
    /// </summary>
    FsPeak = 0,   // Fs Peak (Linear Sample Peak)
    PeakC,        // Peak C (C-weighted Peak)
    SplFast,      // SPL Fast
    SplAFast,     // SPL A Fast
    SplCFast,     // SPL C Fast
    SplSlow,      // SPL Slow
    SplASlow,     // SPL A Slow
    SplCSlow,     // SPL C Slow
    Leq1,         // Leq 1s
    LAeq1,        // LAeq 1s
    LCeq1,        // LCeq 1s
    Leq10,        // Leq 10s
    LAeq10,       // LAeq 10s
    LCeq10,       // LCeq 10s
    ExposureO,    // Exposure O
    ExposureN     // Exposure N
}
