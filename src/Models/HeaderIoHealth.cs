namespace MineLix.Models;

/// <summary>
/// Header I/O lamp. InactiveZero is the value before the first device status arrives.
/// </summary>
public enum HeaderIoHealth
{
    InactiveZero = 0,
    Ready,
    Warning,
    Error
}
