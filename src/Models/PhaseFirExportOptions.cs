/*
 * Immutable, init-only settings for exporting a phase FIR filter, with defaults for every member
 * except Format.
 */
namespace MineLix.Models;

public sealed record PhaseFirExportOptions
{
    public PhaseFirExportMode Mode { get; init; } = PhaseFirExportMode.PhaseOnlySafe;
    /// <summary>
    /// With the default 48000 Hz rate, 1024 taps span about 21.3 ms.
    /// </summary>
    public int TapCount { get; init; } = 1024;
    public double SampleRateHz { get; init; } = 48000d;
    /// <summary>
    /// Polovičná šírka vyhladzovania v oktávach; predvolené 1/12 oktávy.
    /// </summary>
    public double SmoothingHalfWidthOct { get; init; } = 1d / 12d;
    public PhaseFirExportFormat Format { get; init; }
    public string OutputChannelLabel { get; init; } = "OUT1";
}
