/*
 * Builds one periodic pink-noise cycle by placing 1/sqrt(f) magnitudes with random phases in a
 * conjugate-symmetric spectrum, then running an inverse FFT. The real result is made zero-mean and
 * optionally scaled to a target RMS and then to a peak ceiling. The fixed seed makes the buffer
 * repeatable for the same options. FillFromCycle plays the cycle out seamlessly by wrapping at its
 * end.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using MathNet.Numerics.IntegralTransforms;

namespace MineLix.Services.Audio;

/// <summary>Generates one periodic pink (1/f) cycle in the spectral domain via inverse FFT.</summary>
public static class PeriodicPinkNoiseBufferGenerator
{
    public const int Cycle512K = 524_288;
    public const int Cycle1024K = 1_048_576;
    public const int DefaultSeed = 42;

    public static int ResolveDefaultCycleLength(int sampleRateHz) =>
        sampleRateHz <= 48_000 ? Cycle512K : Cycle1024K;

    public static string FormatCycleLabel(int cycleSamples) =>
        cycleSamples switch
        {
            Cycle512K => "512K",
            Cycle1024K => "1024K",
            _ => $"{cycleSamples / 1024.0:0.#}K"
        };

    /// <summary>Mono float buffer, one full periodic cycle, zero-mean, RMS/peak normalized.</summary>
    public static float[] GenerateMonoCycle(int sampleRateHz, PinkNoiseGeneratorOptions options, out long generationElapsedMs)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (sampleRateHz < 1)
            throw new ArgumentOutOfRangeException(nameof(sampleRateHz));

        var sw = Stopwatch.StartNew();
        var bufferSize = options.CycleLengthSamples ?? ResolveDefaultCycleLength(sampleRateHz);
        // The bit test accepts only powers of two. For example, 65536 & 65535 is 0, while 96000
        // fails.
        if (bufferSize < 64 || (bufferSize & (bufferSize - 1)) != 0)
            throw new ArgumentOutOfRangeException(nameof(options), "Cycle length must be a power of two >= 64.");

        var seed = options.OptionalSeed ?? DefaultSeed;
        var bandLow = PinkNoiseGeneratorOptions.ResolveBandLimitLowHz(options);
        var bandHigh = PinkNoiseGeneratorOptions.ResolveBandLimitHighHz(options, sampleRateHz);
        var rng = new Random(seed);

        var spectrum = new Complex[bufferSize];
        var halfSize = bufferSize / 2;

        // A zero DC bin keeps the cycle centered on zero.
        spectrum[0] = Complex.Zero;

        for (var k = 1; k < halfSize; k++)
        {
            // Bin k sits at k times sampleRate divided by N. For example, at 48000 Hz with N =
            // 524288, bin 1 is about 0.0916 Hz.
            var freq = k * (double)sampleRateHz / bufferSize;
            if (freq < bandLow || freq > bandHigh)
                continue;

            // An amplitude of 1/sqrt(f) gives power proportional to 1/f, which is the pink slope.
            var magnitude = 1.0 / Math.Sqrt(freq);
            var phase = rng.NextDouble() * Math.PI * 2.0;
            var value = Complex.FromPolarCoordinates(magnitude, phase);
            spectrum[k] = value;
            // Writing the mirrored bin as the conjugate makes the inverse transform real-valued,
            // which is why only the real parts are kept below.
            spectrum[bufferSize - k] = Complex.Conjugate(value);
        }

        if (halfSize > 0)
        {
            var nyquistFreq = halfSize * (double)sampleRateHz / bufferSize;
            if (nyquistFreq >= bandLow && nyquistFreq <= bandHigh)
            {
                var nyquistMagnitude = 1.0 / Math.Sqrt(Math.Max(nyquistFreq, 1e-9));
                // The Nyquist bin has no mirror, so it is set real with zero phase to keep the
                // output real.
                spectrum[halfSize] = new Complex(nyquistMagnitude, 0.0);
            }
        }

        Fourier.Inverse(spectrum, FourierOptions.AsymmetricScaling);

        var data = new float[bufferSize];
        for (var i = 0; i < bufferSize; i++)
            data[i] = (float)spectrum[i].Real;

        // Removes any small residual mean left by float rounding.
        RemoveDcOffset(data);
        if (options.UseRmsNormalize)
            NormalizeRms(data, DbfsToLinear(options.TargetRmsDbfs));
        if (options.UsePeakCeiling)
            ApplyPeakCeiling(data, DbfsToLinear(options.PeakCeilingDbfs));

        sw.Stop();
        generationElapsedMs = sw.ElapsedMilliseconds;
        return data;
    }

    /// <summary>Fills a span by reading from a precomputed cycle, wrapping at <paramref name="cycle"/> boundaries.</summary>
    public static void FillFromCycle(ReadOnlySpan<float> cycle, int startOffset, Span<float> dest)
    {
        if (cycle.IsEmpty || dest.IsEmpty)
            return;

        // The double modulo wraps negative offsets. For example, -3 with a cycle of 8 gives 5.
        var offset = ((startOffset % cycle.Length) + cycle.Length) % cycle.Length;
        var written = 0;
        while (written < dest.Length)
        {
            var chunk = Math.Min(cycle.Length - offset, dest.Length - written);
            cycle.Slice(offset, chunk).CopyTo(dest.Slice(written, chunk));
            written += chunk;
            // After the first chunk, every later chunk starts at the beginning of the cycle. For
            // example, with a cycle of 8, offset 5 and a dest of 10, the chunks are 3 and then 7
            // samples.
            offset = 0;
        }
    }

    private static void RemoveDcOffset(float[] data)
    {
        if (data.Length == 0)
            return;

        double sum = 0;
        for (var i = 0; i < data.Length; i++)
            sum += data[i];

        // Summing in double before the final cast limits rounding error over buffers of up to a
        // million samples.
        var mean = (float)(sum / data.Length);
        for (var i = 0; i < data.Length; i++)
            data[i] -= mean;
    }

    private static void NormalizeRms(float[] data, double targetRmsLinear)
    {
        if (data.Length == 0 || targetRmsLinear <= 0)
            return;

        double sumSq = 0;
        for (var i = 0; i < data.Length; i++)
            sumSq += data[i] * data[i];

        var rms = Math.Sqrt(sumSq / data.Length);
        // A near-silent buffer is left unscaled rather than divided by almost zero.
        if (rms < 1e-12)
            return;

        var scale = targetRmsLinear / rms;
        for (var i = 0; i < data.Length; i++)
            data[i] = (float)(data[i] * scale);
    }

    private static void ApplyPeakCeiling(float[] data, double ceilingLinear)
    {
        if (data.Length == 0 || ceilingLinear <= 0)
            return;

        double peak = 0;
        for (var i = 0; i < data.Length; i++)
        {
            var abs = Math.Abs(data[i]);
            if (abs > peak)
                peak = abs;
        }

        // Buffers already at or below the ceiling are left unchanged.
        if (peak <= ceilingLinear || peak < 1e-12)
            return;

        var scale = ceilingLinear / peak;
        for (var i = 0; i < data.Length; i++)
            data[i] = (float)(data[i] * scale);
    }

    /// <summary>
    /// For example, -20 dBFS gives 0.1 and 0 dBFS gives 1.0.
    /// </summary>
    private static double DbfsToLinear(double dbfs) => Math.Pow(10.0, dbfs / 20.0);
}
