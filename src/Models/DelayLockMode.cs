namespace MineLix.Models;

/// <summary>How the sweep delay is chosen and held between measurements.</summary>
public enum DelayLockMode
{
    SmartAuto,
    Auto,
    HoldLastGood,
    Manual,
    Off
}
