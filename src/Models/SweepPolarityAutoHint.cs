namespace MineLix.Models;

/// <summary>Which polarity target the Auto target mode resolves to.</summary>
public enum SweepPolarityAutoHint
{
    FullTwoWay,
    Sub
}
