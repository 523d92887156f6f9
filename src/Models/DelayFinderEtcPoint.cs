namespace MineLix.Models;

/// <summary>
/// One point on the compact Energy-Time Curve display.
/// Runtime-only; never persisted.
/// </summary>
public sealed record DelayFinderEtcPoint(double TimeMs, double LevelDb);
