namespace MineLix.Models;

/// <summary>Recommended alignment window kind from <see cref="TwoSpeakerAlignMode"/>.</summary>
public enum TwoSpeakerAlignPairKind
{
    /// <summary>
    /// These numbers differ from TwoSpeakerAlignMode: SubSub is 3 there and 1 here.
    /// </summary>
    FullSub = 0,
    SubSub = 1,
    FullFull = 2,
    BassMid = 3,
    MidTreble = 4,
    Custom = 5
}
