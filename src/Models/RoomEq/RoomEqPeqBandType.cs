/*
 * RoomEQ band types fixed at 0 to 4: Peq, two shelves, Hpf and Lpf.
 */
namespace MineLix.Models.RoomEq;

public enum RoomEqPeqBandType
{
    Peq = 0,
    LowShelf = 1,
    HighShelf = 2,
    Hpf = 3,
    Lpf = 4
}
