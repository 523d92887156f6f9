namespace MineLix.Models;

/// <summary>Pink-noise RTA capture length: a quick capture, a 10 s or 20 s room average, or running until stopped.</summary>
public enum PinkRtaCaptureMode
{
    Quick,
    RoomAverage10s,
    RoomAverage20s,
    Infinite
}
