namespace MineLix.Models;

/// <summary>
/// Colour state of an operator smart signal meter: Idle (muted), Ready and Good (green), Testing
/// (blue), Missing (grey), Low (yellow), Hot (orange), Clip (red), Paused.
/// </summary>
public enum OperatorSmartMeterVisualKind
{
    Idle,
    Ready,
    Testing,
    Missing,
    Low,
    Good,
    Hot,
    Clip,
    Paused
}
