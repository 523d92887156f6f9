namespace MineLix.Models;

/// <summary>Noise TF delay FIND route: full-band GCC (Normal), robust LF band, expert or sub band.</summary>
public enum NoiseTfFindMode
{
    Normal,
    Robust,
    Expert,
    Sub
}
