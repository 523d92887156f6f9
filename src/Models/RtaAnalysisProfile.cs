namespace MineLix.Models;

/// <summary>Live RTA analysis preset: FFT size, display resolution and averaging (see RtaAnalysisProfileHelper).</summary>
public enum RtaAnalysisProfile
{
    Fast,
    Smooth,
    SmaartLike
}
