/*
 * Flags for mic capture users; each member is its own bit, so values combine with OR.
 */
using System;

namespace MineLix.Models.Audio;

[Flags]
public enum MicCaptureConsumer
{
    None = 0,
    LiveRta = 1,
    Spl = 2,
    MicCal = 4,
    PinkAmbient = 8,
    MainMeter = 16
}
