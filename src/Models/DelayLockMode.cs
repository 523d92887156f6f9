namespace MineLix.Models;

/// <summary>
/// How the sweep delay is chosen and held between measurements. Auto is the default value
/// (DelayLockContext.AutoDefault).
/// </summary>
public enum DelayLockMode
{
    Auto,
    SmartAuto,
    HoldLastGood,
    Manual,
    Off
}
