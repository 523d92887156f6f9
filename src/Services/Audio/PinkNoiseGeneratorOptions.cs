using System;

namespace MineLix.Services.Audio
{
    /// <summary>
    /// Generator level policy for measurement / sweep pink noise (RMS vs headroom).
    /// Defaults favor a stable pre-measurement level without chasing instantaneous crest factor.
    /// </summary>
    public sealed class PinkNoiseGeneratorOptions
    {
        /// <summary>
        /// These constants repeat the property initializers below; change both together, or Default
        /// will disagree with the constants.
        /// </summary>
        public const double DefaultTargetRmsDbfs = -18.0;
        public const double DefaultPeakCeilingDbfs = -3.0;
        public const int DefaultWarmupFrames = 2048;

        /// <summary>Target mix RMS in dBFS after normalization (≈ -18 dBFS by default).</summary>
        public double TargetRmsDbfs { get; init; } = -18.0;

        /// <summary>Maximum per‑sample ceiling expressed in dBFS after RMS gain (≈ -3 dBFS by default).</summary>
        public double PeakCeilingDbfs { get; init; } = -3.0;

        /// <summary>Warm-up frames for filter stabilization before the tail is used.</summary>
        public int WarmupFrames { get; init; } = 2048;

        /// <summary>
        /// When <see langword="true"/> (default), applies a shared gain so the mono mix RMS matches
        /// <see cref="TargetRmsDbfs"/> while keeping the peak under <see cref="PeakCeilingDbfs"/>.
        /// </summary>
        public bool UseRmsNormalize { get; init; } = true;

        /// <summary>
        /// When <see langword="true"/>, applies limiting if the pre-ceiling mix would exceed
        /// <see cref="PeakCeilingDbfs"/> (headroom for mic/HFB preamp).
        /// </summary>
        public bool UsePeakCeiling { get; init; } = true;

        /// <summary>
        /// When <see langword="true"/> together with <see cref="UseRmsNormalize"/> = false and
        /// <see cref="UsePeakCeiling"/> = false: legacy full-scale peak normalize (opt-in / tests only).
        /// </summary>
        public bool UseLegacyPeakNormalize { get; init; }

        /// <summary>Optional deterministic seed for tests; each channel uses seed + index.</summary>
        public int? OptionalSeed { get; init; }

        /// <summary>Low cutoff in Hz; null or non-positive picks the 20 Hz default.</summary>
        public double? BandLimitLowHz { get; init; }

        /// <summary>Upper cutoff in Hz (low-pass). Null picks nyquist-aware default.</summary>
        public double? BandLimitHighHz { get; init; }

        /// <summary>Optional cycle length in samples for periodic noise.</summary>
        public int? CycleLengthSamples { get; init; }

        /// <summary>Start offset within the periodic cycle.</summary>
        public int PeriodicStartOffset { get; init; }

        /// <summary>
        /// One shared instance; the init-only properties keep callers from changing it after
        /// construction.
        /// </summary>
        public static PinkNoiseGeneratorOptions Default { get; } = new();

        /// <summary>Backward-compatible mode for tests and regression isolation.</summary>
        public static PinkNoiseGeneratorOptions LegacyPeakNormalizeMode { get; } = new()
        {
            UseRmsNormalize = false,
            UsePeakCeiling = false,
            UseLegacyPeakNormalize = true,
        };

        public static double ResolveBandLimitLowHz(PinkNoiseGeneratorOptions options)
        {
            // The "is > 0" pattern is false for null, zero and negative values, so all three fall
            // back to 20 Hz.
            if (options.BandLimitLowHz is > 0)
                return options.BandLimitLowHz.Value;

            return 20.0;
        }

        /// <summary>HF corner near 22 kHz, clamped against Nyquist when sample rates are low.</summary>
        public static double ResolveBandLimitHighHz(PinkNoiseGeneratorOptions options, int sampleRateHz)
        {
            var nyquist = sampleRateHz * 0.5;
            // Example: at 48000 Hz, 24000 × 0.95 = 22800, so 22000 wins; at 44100 Hz, 22050 × 0.95
            // = 20947.5 wins.
            var defaultHigh = Math.Min(22000.0, nyquist * 0.95);
            // An explicit cutoff is capped at 99% of Nyquist, e.g. 23760 Hz at 48 kHz; zero or
            // negative uses the default.
            if (options.BandLimitHighHz is > 0)
                return Math.Min(options.BandLimitHighHz.Value, nyquist * 0.99);

            return defaultHigh;
        }
    }
}
