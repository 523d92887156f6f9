/*
 * Measures how strong one frequency is in a sample block and how steady the levels stay, giving
 * the preflight its tone-detected, wrong-tone and stability values. MeasureTonePowerDbFs, a
 * Goertzel filter, underlies everything. Analyze probes the target and two neighbors, and
 * stability takes the better of an RMS-history score and a per-window tone-power score.
 */
using MineLix.Services.Audio;

namespace MineLix.Services.Analysis.AutoEq;

/// <summary>
/// DSP helpers for preflight tone detection and stability (diagnostics only for BandPower).
/// </summary>
public static class AutoEqSignalPreflightToneAnalyzer
{
    public const double MinStabilityScore = 70.0;
    public const double MinToneDetectDbFs = -55.0;
    public const double WrongToneDominanceDb = 6.0;

    /// <summary>Goertzel-style tone power estimate in dBFS-like scale (input in [-1,1]).</summary>
    public static double MeasureTonePowerDbFs(ReadOnlySpan<float> samples, int sampleRate, double frequencyHz)
    {
        if (samples.IsEmpty || sampleRate < 1 || frequencyHz <= 0)
            return double.NegativeInfinity;

        var n = samples.Length;
        // The frequency snaps to the nearest bin of an n-point DFT: 4800 samples at 48 kHz give k
        // = 100, exactly 1000 Hz.
        var k = (int)(0.5 + (n * frequencyHz / sampleRate));
        var omega = 2.0 * Math.PI * k / n;
        var coeff = 2.0 * Math.Cos(omega);
        double q1 = 0;
        double q2 = 0;
        for (var i = 0; i < n; i++)
        {
            var q0 = samples[i] + (coeff * q1) - q2;
            q2 = q1;
            q1 = q0;
        }

        // The result is scaled to the component's RMS, so a full-scale sine on the bin reads about
        // -3 dB. The 1e-15 floor turns silence into -300 dB, leaving -infinity only for invalid
        // input.
        var magnitude = Math.Sqrt(2.0 * Math.Max(q1 * q1 + q2 * q2 - (coeff * q1 * q2), 0.0)) / n;
        return 20.0 * Math.Log10(Math.Max(magnitude, 1e-15));
    }

    public static (bool ToneDetected, bool WrongTone, double StabilityScore) Analyze(
        ReadOnlySpan<float> samples,
        int sampleRate,
        double targetHz,
        IReadOnlyList<double> rmsSamplesDbFs)
    {
        if (samples.IsEmpty)
            return (false, false, 0);

        var targetPower = MeasureTonePowerDbFs(samples, sampleRate, targetHz);
        var otherPower = MeasureTonePowerDbFs(samples, sampleRate, targetHz * 0.8);
        var otherPower2 = MeasureTonePowerDbFs(samples, sampleRate, targetHz * 1.25);

        var toneDetected = double.IsFinite(targetPower) && targetPower >= MinToneDetectDbFs;
        // The neighbors are 0.8× and 1.25× the target. With a tone detected, wrong tone needs a
        // weak target under -52 dBFS and both neighbors within 3 dB of it, which indicates a flat
        // spectrum rather than a peak.
        var wrongTone = toneDetected &&
                        double.IsFinite(otherPower) &&
                        double.IsFinite(otherPower2) &&
                        Math.Max(otherPower, otherPower2) >= targetPower - WrongToneDominanceDb &&
                        Math.Abs(otherPower - targetPower) < 3.0 &&
                        Math.Abs(otherPower2 - targetPower) < 3.0 &&
                        targetPower < -52.0;

        // Without a target tone, the lower neighbor alone at -55 dBFS or more flags wrong tone.
        if (!toneDetected && double.IsFinite(otherPower) && otherPower >= MinToneDetectDbFs)
            wrongTone = true;

        var stability = ResolveStabilityScore(samples, sampleRate, targetHz, rmsSamplesDbFs);
        return (toneDetected, wrongTone, stability);
    }

    /// <summary>
    /// The population standard deviation divided by 4 dB sets the penalty: a deviation of 1.2 dB
    /// gives 100 × (1 − 0.3) = 70.0, the minimum passing score, and 4 dB or more gives 0. Fewer
    /// than three finite values give 0.
    /// </summary>
    public static double ComputeStabilityScore(IReadOnlyList<double> rmsSamplesDbFs)
    {
        if (rmsSamplesDbFs.Count < 3)
            return 0;

        var finite = rmsSamplesDbFs.Where(double.IsFinite).ToArray();
        if (finite.Length < 3)
            return 0;

        var mean = finite.Average();
        var stdev = Math.Sqrt(finite.Select(v => (v - mean) * (v - mean)).Average());
        // Treat total RMS drift as primary instability signal in preflight context.
        var normalized = Math.Clamp(stdev / 4.0, 0, 1);
        return Math.Round(100.0 * (1.0 - normalized), 1);
    }

    public static double ComputeWaveformStabilityScore(ReadOnlySpan<float> samples, int sampleRate, double targetHz)
    {
        if (samples.IsEmpty || sampleRate < 1)
            return 0;

        // Example: 5 s at 48 kHz (240000 samples) gives 24000-sample windows, ten in all. Fewer
        // than three windows yield 0, and at most ten powers are scored.
        var windowSamples = Math.Max(sampleRate / 20, samples.Length / 10);
        if (windowSamples < sampleRate / 50 || samples.Length < windowSamples * 3)
            return 0;

        var powers = new List<double>(10);
        for (var offset = 0; offset + windowSamples <= samples.Length; offset += windowSamples)
        {
            var power = MeasureTonePowerDbFs(samples.Slice(offset, windowSamples), sampleRate, targetHz);
            if (double.IsFinite(power))
                powers.Add(power);
            if (powers.Count >= 10)
                break;
        }

        return ComputeStabilityScore(powers);
    }

    public static double ResolveStabilityScore(
        ReadOnlySpan<float> samples,
        int sampleRate,
        double targetHz,
        IReadOnlyList<double> rmsSamplesDbFs)
    {
        var rmsStability = ComputeStabilityScore(SelectStabilityWindow(rmsSamplesDbFs));
        if (samples.IsEmpty)
            return rmsStability;

        var waveformStability = ComputeWaveformStabilityScore(samples, sampleRate, targetHz);
        // The higher score wins, so steadiness in either the RMS history or the tone power is
        // enough to pass.
        return Math.Max(rmsStability, waveformStability);
    }

    /// <summary>
    /// Example: 20 readings leave the last 5, while 18 or fewer are returned whole.
    /// </summary>
    public static IReadOnlyList<double> SelectStabilityWindow(IReadOnlyList<double> rmsSamplesDbFs, int skipInitial = 15)
    {
        // Skip startup/settling transient in the first ~1.5s before UI lock.
        if (rmsSamplesDbFs.Count <= skipInitial + 3)
            return rmsSamplesDbFs;

        return rmsSamplesDbFs.Skip(skipInitial).ToArray();
    }
}
