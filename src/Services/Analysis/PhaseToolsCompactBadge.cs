namespace MineLix.Services.Analysis;

/// <summary>Compact in-chart badge for FIR / Phase Tools modes.</summary>
public enum PhaseToolsCompactBadge
{
    /// <summary>
    /// Ready is the zero default, and the other badges take implicit values in declaration order.
    /// </summary>
    Ready,
    RegionReady,
    SmartLock,
    LowCorr,
    Untrusted,
    PreviewOnly,
    FirLocked
}
