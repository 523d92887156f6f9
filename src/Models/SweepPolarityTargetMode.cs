namespace MineLix.Models;

/// <summary>
/// Which driver group the sweep polarity check scores. Auto is zero, the default, and
/// SweepPolarityTargetCatalog.Resolve turns it into Sub or FullTwoWay.
/// </summary>
public enum SweepPolarityTargetMode
{
    Auto,
    Sub,
    BassWoofer,
    FullTwoWay,
    Treble,
    CrossoverCheck
}
