using System.Collections.Concurrent;
using MineLix.Models;

namespace MineLix.Models.AutoEq;

/// <summary>
/// Parameters for one AutoEQ pink-noise capture.
/// </summary>
public sealed class AutoEqNoiseCaptureRequest
{
    public required AutoEqWizardStep Step { get; init; }

    /// <summary>
    /// SPL-average target in seconds.
    /// </summary>
    public double AverageSeconds { get; init; } = 15.0;

    /// <summary>Hard cap on wall-clock capture time.</summary>
    public double MaxWallClockSeconds { get; init; }
        = 30.0;

    /// <summary>
    /// Defaults to 0 when not set.
    /// </summary>
    public int MicInputChannel { get; init; }
    public string Smoothing { get; init; } = "1/6 oct";
    public AutoEqNoiseSourceKind NoiseSource { get; init; }
}
