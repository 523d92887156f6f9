/*
 * Stores one captured Noise TF result as init-only data: per-bin frequency, magnitude, phase and
 * coherence arrays, plus scalar delay, delay trust, signal levels, Welch frame count and sample
 * rate.
 */
using MineLix.Services.Analysis;

namespace MineLix.Models;

/// <summary>
/// Captured Noise TF magnitude snapshot for Diagnostic overlay (dBFS-like display scale).
/// </summary>
public sealed class NoiseTransferFunctionSnapshot
{
    public required double[] FrequenciesHz { get; init; }
    public required double[] MagnitudeDb { get; init; }
    /// <summary>
    /// Phase here is in radians, unlike the degree-based phase arrays in the other Noise TF models.
    /// </summary>
    public required double[] PhaseRadians { get; init; }
    public required double[] CoherenceGamma2 { get; init; }
    public double CoherenceMean { get; init; }
    public double DelayMs { get; init; }
    public NoiseTfDelayTrust DelayTrust { get; init; }
    public string DelayTrustReason { get; init; } = string.Empty;
    public double RefRmsDbfs { get; init; }
    public double MicRmsDbfs { get; init; }
    public int WelchFrameCount { get; init; }
    public int SampleRateHz { get; init; }
    public bool HasExternalRef { get; init; }
}
