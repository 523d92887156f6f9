/*
 * Holds one periodic pink-noise buffer, keyed by sample rate and the fully resolved generator
 * options. Lookups and stores happen under a lock, but generation runs outside it. Two threads
 * that miss at once may both generate, and the second check keeps whichever buffer was stored
 * first. Callers all receive the same array instance.
 */
using System;

namespace MineLix.Services.Audio;

/// <summary>Caches one generated periodic pink-noise cycle per DSP parameter set.</summary>
public sealed class PeriodicPinkNoiseBufferCache
{
    private readonly object _gate = new();
    private PeriodicPinkCacheKey _cachedKey;
    private float[]? _cachedBuffer;
    /// <summary>
    /// Holds the time of the last logged cache hit, used to limit hit logging to at most one line
    /// per 5000 ms.
    /// </summary>
    private long _lastHitLogTickMs;

    public float[] GetOrCreate(int sampleRateHz, PinkNoiseGeneratorOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        var key = BuildKey(sampleRateHz, options);
        lock (_gate)
        {
            if (_cachedBuffer != null && key.Equals(_cachedKey))
            {
                LogCacheHitThrottled(key);
                return _cachedBuffer;
            }
        }

        var buffer = PeriodicPinkNoiseBufferGenerator.GenerateMonoCycle(sampleRateHz, options, out var elapsedMs);

        lock (_gate)
        {
            if (_cachedBuffer != null && key.Equals(_cachedKey))
            {
                LogCacheHitThrottled(key);
                return _cachedBuffer;
            }

            _cachedKey = key;
            _cachedBuffer = buffer;
            ZenveTecDiag.Log($"[PinkNoise] periodic cache=miss generatedMs={elapsedMs}");
            return _cachedBuffer;
        }
    }

    private void LogCacheHitThrottled(PeriodicPinkCacheKey key)
    {
        var now = Environment.TickCount64;
        if (now - _lastHitLogTickMs < 5000)
            return;

        _lastHitLogTickMs = now;
        ZenveTecDiag.Log($"[PinkNoise] periodic cache=hit cycleSamples={key.CycleLengthSamples} seed={key.Seed}");
    }

    public void Invalidate()
    {
        // Only the buffer is cleared. The stale key cannot match afterwards, because every lookup
        // also requires a non-null buffer.
        lock (_gate)
            _cachedBuffer = null;
    }

    internal static PeriodicPinkCacheKey BuildKey(int sampleRateHz, PinkNoiseGeneratorOptions options)
    {
        // Defaults are resolved before building the key, so options that leave a value unset and
        // options that set it to the default share one entry. For example, at 48000 Hz a null
        // cycle length and an explicit 524288 produce equal keys.
        var cycle = options.CycleLengthSamples ?? PeriodicPinkNoiseBufferGenerator.ResolveDefaultCycleLength(sampleRateHz);
        return new PeriodicPinkCacheKey(
            sampleRateHz,
            cycle,
            options.TargetRmsDbfs,
            options.PeakCeilingDbfs,
            options.OptionalSeed ?? PeriodicPinkNoiseBufferGenerator.DefaultSeed,
            PinkNoiseGeneratorOptions.ResolveBandLimitLowHz(options),
            PinkNoiseGeneratorOptions.ResolveBandLimitHighHz(options, sampleRateHz),
            options.UseRmsNormalize,
            options.UsePeakCeiling,
            options.UseLegacyPeakNormalize);
    }

    /// <summary>
    /// The record struct compares all fields by value, so changing any one of them causes a miss
    /// and a regeneration.
    /// </summary>
    internal readonly record struct PeriodicPinkCacheKey(
        int SampleRateHz,
        int CycleLengthSamples,
        double TargetRmsDbfs,
        double PeakCeilingDbfs,
        int Seed,
        double BandLimitLowHz,
        double BandLimitHighHz,
        bool UseRmsNormalize,
        bool UsePeakCeiling,
        bool UseLegacyPeakNormalize);
}
