/*
 * Anchor and mode choices for two-speaker alignment; both enums set Auto as 0, so each defaults to
 * Auto.
 */
namespace MineLix.Models;

public enum TwoSpeakerAlignAnchor
{
    Auto = 0,
    KeepSpeaker1 = 1,
    KeepSpeaker2 = 2
}

public enum TwoSpeakerAlignMode
{
    Auto = 0,
    FullSubNear = 1,
    FullSubFar4to10m = 2,
    SubSub = 3,
    BassMid = 4,
    MidTreble = 5,
    Custom = 6
}
