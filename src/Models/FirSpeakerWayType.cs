namespace MineLix.Models;

/// <summary>Speaker way a FIR is built for, in the order of the way combo box (Auto = infer).</summary>
public enum FirSpeakerWayType
{
    Auto,
    Sub,
    Low,
    Mid,
    High,
    Treble,
    Horn,
    Fullrange
}
