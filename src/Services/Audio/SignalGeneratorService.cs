/*
 * Synthesizes mono test signals (pink noise, logarithmic sine sweeps and phase-continuous sine
 * segments) and converts interleaved float buffers into playback bytes. Each generator fills a
 * mono float array and post-processes it in place with DC removal, RMS scaling, a peak ceiling or
 * peak normalization, and edge fades. ExpandMonoToInterleaved then copies every sample to all
 * channels. Random pink noise passes white samples through a stateful filter and throws away the
 * warmup output first. Periodic pink noise instead reads from a cycle held in a static cache that
 * every instance shares, and InvalidatePeriodicPinkCache clears it.
 */
using System.Runtime.InteropServices;
using NAudio.Wave;

namespace MineLix.Services.Audio;

/// <summary>
/// Synthesizes pink noise and logarithmic sine sweeps.
/// Output is interleaved 32-bit float.
/// </summary>
public sealed class SignalGeneratorService
{
    /// <summary>
    /// Default playback peak of the measurement sweep.
    /// </summary>
    public const float PrecisionSweepPeakLinear = 0.85f;

    private const int PinkWarmupFrames = 2048;
    /// <summary>
    /// Used only on the legacy path, before NormalizePeak rescales the buffer to a 0.9 peak anyway.
    /// </summary>
    private const float PinkOutputScale = 0.12f;
    /// <summary>
    /// Used whenever the options carry no seed, so unseeded calls continue one stream and give
    /// different bursts. A constructor seed makes the whole sequence of calls repeatable.
    /// </summary>
    private readonly Random _rng;

    public SignalGeneratorService(int? randomSeed = null) => _rng = randomSeed is { } s ? new Random(s) : new Random();

    /// <summary>
    /// Pink noise burst with <see cref="PinkNoiseGeneratorOptions.Default"/>.
    /// </summary>
    public float[] GeneratePinkNoise(int frameCount, int channels, int sampleRate)
        => GeneratePinkNoise(frameCount, channels, sampleRate, PinkNoiseGeneratorOptions.Default, out _);

    /// <summary>
    /// Áp dụng <see cref="PinkNoiseGeneratorOptions"/>: RMS, trần đỉnh, DC removal; seed cố định dùng <see cref="Random"/> riêng trong cuộc gọi.
    /// </summary>
    public float[] GeneratePinkNoise(int frameCount, int channels, int sampleRate, PinkNoiseGeneratorOptions options, out PinkNoiseMetrics metrics)
        => GeneratePinkNoise(frameCount, channels, sampleRate, options, PinkNoiseMode.RandomKellet, out metrics);

    /// <summary>
    /// Mode-aware overload. RandomKellet and legacy options use the warmup + filter path per call.
    /// Periodic mode uses a process-wide <see cref="PeriodicPinkNoiseBufferCache"/> keyed by options + rate.
    /// </summary>
    public float[] GeneratePinkNoise(int frameCount, int channels, int sampleRate, PinkNoiseGeneratorOptions options, PinkNoiseMode mode, out PinkNoiseMetrics metrics)
    {
        // Zero frames is allowed and gives an empty buffer. Channels and sample rate must be
        // positive.
        if (frameCount < 0) throw new ArgumentOutOfRangeException(nameof(frameCount));
        if (channels < 1) throw new ArgumentOutOfRangeException(nameof(channels));
        if (sampleRate < 1) throw new ArgumentOutOfRangeException(nameof(sampleRate));
        ArgumentNullException.ThrowIfNull(options);

        float[] mono;
        // Legacy peak normalization wins here: with UseLegacyPeakNormalize set, periodic mode
        // falls back to the filtered random path.
        if (mode == PinkNoiseMode.PseudorandomPeriodic && !options.UseLegacyPeakNormalize)
        {
            mono = GeneratePeriodicPinkMono(frameCount, sampleRate, options, out metrics);
        }
        else
        {
            mono = GeneratePinkMono(frameCount, sampleRate, options, out metrics);
        }

        // With one channel, the mono array itself is returned rather than a copy.
        return ExpandMonoToInterleaved(mono, channels);
    }

    private float[] GeneratePeriodicPinkMono(int frameCount, int sampleRate, PinkNoiseGeneratorOptions options, out PinkNoiseMetrics metrics)
    {
        // The cycle array is shared through the static cache across calls and instances.
        float[] cycle = PeriodicPinkCache.GetOrCreate(sampleRate, options);
        int cycleSamples = cycle.Length;
        var mono = new float[frameCount];
        PeriodicPinkNoiseBufferGenerator.FillFromCycle(cycle, options.PeriodicStartOffset, mono);
        // Metrics are measured over the whole cached cycle, not over the frameCount samples
        // actually returned.
        metrics = BuildMetrics(cycle, options, usedLegacy: false, PinkNoiseMode.PseudorandomPeriodic, cycleSamples: cycleSamples);
        return mono;
    }

    private float[] GeneratePinkMono(int frameCount, int sampleRate, PinkNoiseGeneratorOptions options, out PinkNoiseMetrics metrics)
    {
        // A negative warmup count is treated as zero.
        int warmup = Math.Max(0, options.WarmupFrames);
        var state = new PinkNoiseState();
        // A seed in the options creates a Random that lives only for this call and leaves _rng
        // untouched, so equal seeds reproduce identical output.
        Random rng = options.OptionalSeed is { } seed ? new Random(seed) : _rng;

        // Uniform white noise in [-1, 1).
        float NextWhite() => (float)(rng.NextDouble() * 2.0 - 1.0);

        // Discarding these outputs lets the filter state move away from its all-zero start before
        // any samples are kept.
        for (int i = 0; i < warmup; i++)
            _ = NextPink(ref state, NextWhite());

        var mono = new float[frameCount];
        for (int i = 0; i < frameCount; i++)
            mono[i] = NextPink(ref state, NextWhite());

        // The legacy path skips DC removal, RMS scaling and the ceiling. Its metrics still report
        // the option targets even though they were not applied.
        if (options.UseLegacyPeakNormalize)
        {
            for (int i = 0; i < mono.Length; i++)
                mono[i] *= PinkOutputScale;

            NormalizePeak(mono, 0.9f);
            metrics = BuildMetrics(mono, options, usedLegacy: true, PinkNoiseMode.RandomKellet, 0);
            return mono;
        }

        // DC is removed first, so the RMS measured next reflects only the AC part of the signal.
        RemoveDcOffset(mono);

        if (options.UseRmsNormalize)
            NormalizeRms(mono, DbfsToLinear(options.TargetRmsDbfs));

        // The ceiling runs after RMS scaling and can pull RMS below its target. For example, with
        // a 0.1 RMS target and a -6 dBFS ceiling (about 0.501), a peak of 0.6 is scaled by 0.835,
        // which lowers RMS by about 1.6 dB.
        if (options.UsePeakCeiling)
            ApplyPeakCeiling(mono, DbfsToLinear(options.PeakCeilingDbfs));

        metrics = BuildMetrics(mono, options, usedLegacy: false, PinkNoiseMode.RandomKellet, 0);
        return mono;
    }

    /// <summary>Clears the periodic pink noise buffer cache.</summary>
    internal static void InvalidatePeriodicPinkCache() => PeriodicPinkCache.Invalidate();

    /// <summary>
    /// Crest factor is peak minus RMS in dB, for example -3 minus -15 gives 12 dB. It is NaN when
    /// either level is minus infinity, as happens for empty or silent buffers.
    /// </summary>
    private static PinkNoiseMetrics BuildMetrics(
        float[] mono,
        PinkNoiseGeneratorOptions options,
        bool usedLegacy,
        PinkNoiseMode mode,
        int cycleSamples)
    {
        double rms = ComputeRmsDbfs(mono);
        double peak = ComputePeakDbfs(mono);
        double crest = double.IsFinite(rms) && double.IsFinite(peak) ? peak - rms : double.NaN;
        return new PinkNoiseMetrics(
            rms,
            peak,
            crest,
            usedLegacy,
            options.TargetRmsDbfs,
            options.PeakCeilingDbfs,
            mode,
            cycleSamples);
    }

    /// <summary>
    /// Subtracts the mean, which is summed in double precision so long buffers do not lose
    /// accuracy.
    /// </summary>
    private static void RemoveDcOffset(float[] data)
    {
        if (data.Length == 0) return;
        double sum = 0;
        for (int i = 0; i < data.Length; i++)
            sum += data[i];
        float offset = (float)(sum / data.Length);
        for (int i = 0; i < data.Length; i++)
            data[i] -= offset;
    }

    /// <summary>
    /// Scales the buffer so its RMS equals the target; for example, an RMS of 0.05 with a target of
    /// 0.1 doubles every sample. Near-silent buffers are left alone instead of getting a huge gain.
    /// </summary>
    private static void NormalizeRms(float[] data, double targetRmsLinear)
    {
        if (data.Length == 0 || targetRmsLinear <= 0) return;

        double sumSq = 0;
        for (int i = 0; i < data.Length; i++)
            sumSq += data[i] * (double)data[i];

        double rms = Math.Sqrt(sumSq / data.Length);
        if (rms < 1e-12) return;

        double scale = targetRmsLinear / rms;
        for (int i = 0; i < data.Length; i++)
            data[i] = (float)(data[i] * scale);
    }

    /// <summary>
    /// Only attenuates: a peak already at or under the ceiling is left unchanged. A peak of 0.8
    /// under a 0.5 ceiling scales everything by 0.625.
    /// </summary>
    private static void ApplyPeakCeiling(float[] data, double ceilingLinear)
    {
        if (data.Length == 0 || ceilingLinear <= 0) return;

        double maxAbs = 0;
        for (int i = 0; i < data.Length; i++)
        {
            float a = Math.Abs(data[i]);
            if (a > maxAbs) maxAbs = a;
        }

        if (maxAbs <= ceilingLinear || maxAbs < 1e-12)
            return;

        double scale = ceilingLinear / maxAbs;
        for (int i = 0; i < data.Length; i++)
            data[i] = (float)(data[i] * scale);
    }

    /// <summary>
    /// Level is relative to a full scale of 1.0. Empty or silent input gives minus infinity, and
    /// the negated comparison also catches NaN.
    /// </summary>
    private static double ComputeRmsDbfs(ReadOnlySpan<float> mono)
    {
        if (mono.IsEmpty) return double.NegativeInfinity;
        double sumSq = 0;
        for (int i = 0; i < mono.Length; i++)
            sumSq += mono[i] * (double)mono[i];

        double rms = Math.Sqrt(sumSq / mono.Length);
        if (!(rms > 1e-20)) return double.NegativeInfinity;
        return 20 * Math.Log10(rms);
    }

    /// <summary>
    /// A peak of 0.5 gives about -6.02 dBFS.
    /// </summary>
    private static double ComputePeakDbfs(ReadOnlySpan<float> mono)
    {
        double peak = 0;
        for (int i = 0; i < mono.Length; i++)
        {
            float a = Math.Abs(mono[i]);
            if (a > peak) peak = a;
        }

        if (!(peak > 1e-20)) return double.NegativeInfinity;
        return 20 * Math.Log10(peak);
    }

    /// <summary>
    /// For example, -20 dBFS gives 0.1.
    /// </summary>
    private static double DbfsToLinear(double dbfs) => Math.Pow(10, dbfs / 20.0);

    // ── Log sweep ─────

    /// <summary>
    /// Synthesizes a logarithmic sine sweep lasting <paramref name="durationSeconds"/>, interleaved, with 12 ms fades
    /// and a peak of <see cref="PrecisionSweepPeakLinear"/>.
    /// </summary>
    public float[] GenerateLogSweep(
        double startFreqHz,
        double endFreqHz,
        double durationSeconds,
        int sampleRate,
        int channels)
        => GenerateLogSweep(
            startFreqHz,
            endFreqHz,
            durationSeconds,
            sampleRate,
            channels,
            fadeInMs: 12.0,
            fadeOutMs: 12.0,
            peakLinear: null,
            exactSampleCount: null);

    /// <summary>
    /// Synthesizes a logarithmic sine sweep whose amplitude rises with frequency, applies raised-cosine edge fades
    /// and normalizes to <paramref name="peakLinear"/> (default <see cref="PrecisionSweepPeakLinear"/>).
    /// </summary>
    /// <param name="exactSampleCount">
    /// When ≥ 2, the exact output length (per channel) in samples. Otherwise the length is
    /// <c>round(durationSeconds * sampleRate)</c> with a minimum of 2.
    /// </param>
    public float[] GenerateLogSweep(
        double startFreqHz,
        double endFreqHz,
        double durationSeconds,
        int sampleRate,
        int channels,
        double fadeInMs,
        double fadeOutMs,
        float? peakLinear,
        int? exactSampleCount)
    {
        if (startFreqHz <= 0 || endFreqHz <= 0) throw new ArgumentOutOfRangeException("Tần số phải dương.");
        if (durationSeconds <= 0) throw new ArgumentOutOfRangeException(nameof(durationSeconds));
        if (sampleRate < 1) throw new ArgumentOutOfRangeException(nameof(sampleRate));
        if (channels < 1) throw new ArgumentOutOfRangeException(nameof(channels));

        // An exact count of at least 2 overrides the duration. Otherwise 1.5 s at 48000 Hz rounds
        // to 72000 frames.
        int frames = exactSampleCount is { } exact && exact >= 2
            ? exact
            : (int)Math.Round(durationSeconds * sampleRate, MidpointRounding.AwayFromZero);
        if (frames < 2) frames = 2;
        // The sweep rate is fitted to the frame count actually used, not to the requested
        // duration.
        double effectiveDurationSeconds = frames / (double)sampleRate;

        var mono = new float[frames];
        double twoPi = 2 * Math.PI;

        // Exponential sweep; amplitude rises as (f / startFreq)^0.44, with the ratio clamped to [1, 5000].
        if (Math.Abs(endFreqHz - startFreqHz) < 1e-9)
        {
            double omega = twoPi * startFreqHz / sampleRate;
            double phase = 0;
            for (int i = 0; i < frames; i++)
            {
                mono[i] = (float)Math.Sin(phase);
                phase += omega;
            }
        }
        else
        {
            // For 20 Hz to 20000 Hz over 10 s, L = ln(1000) / 10 ≈ 0.691 per second.
            double L = Math.Log(endFreqHz / startFreqHz) / effectiveDurationSeconds;
            double invL = 1.0 / L;
            for (int i = 0; i < frames; i++)
            {
                double t = i / (double)sampleRate;
                double instFreq = startFreqHz * Math.Exp(L * t);
                // The phase is the integral of 2π·f0·e^(Lt), so the phase advance matches instFreq
                // at each sample. For a 20 Hz start, the amplitude at 1000 Hz is 50^0.44 ≈ 5.6.
                // Downward sweeps keep an amplitude of 1 because the ratio is clamped at 1.
                double phase = twoPi * startFreqHz * invL * (Math.Exp(L * t) - 1.0);
                double amp = Math.Pow(Math.Clamp(instFreq / startFreqHz, 1.0, 5000.0), 0.44);
                mono[i] = (float)(amp * Math.Sin(phase));
            }
        }

        // Fades run before normalization, so the peak target is measured on the faded signal.
        ApplyEdgeFade(mono, sampleRate, fadeInMs, fadeOutMs);
        NormalizePeak(mono, peakLinear ?? PrecisionSweepPeakLinear);
        return ExpandMonoToInterleaved(mono, channels);
    }

    /// <summary>
    /// Fills <paramref name="monoDest"/> with a sine at <paramref name="peakLevel"/>, advancing <paramref name="phaseRadians"/> (wrapped to [0, 2π)).
    /// </summary>
    public static void FillSineMonoSegment(
        double frequencyHz,
        int sampleRate,
        ref double phaseRadians,
        float peakLevel,
        Span<float> monoDest)
    {
        // Invalid input leaves both the destination and the phase unchanged.
        if (frequencyHz <= 0 || sampleRate < 1 || monoDest.IsEmpty)
            return;

        peakLevel = Math.Clamp(peakLevel, 1e-6f, 1f);
        double omega = 2 * Math.PI * frequencyHz / sampleRate;
        for (int i = 0; i < monoDest.Length; i++)
        {
            monoDest[i] = (float)(peakLevel * Math.Sin(phaseRadians));
            // The phase is carried out through the ref parameter, so consecutive segments join
            // without a jump. The while loops keep it in [0, 2π) even when omega exceeds 2π.
            phaseRadians += omega;
            const double twoPi = 2 * Math.PI;
            while (phaseRadians >= twoPi)
                phaseRadians -= twoPi;
            while (phaseRadians < 0)
                phaseRadians += twoPi;
        }
    }

    /// <summary>Multiplies mono by the 0.5–0.5cos ramp at the start/end of the <paramref name="totalDurationSamples"/> tone (global index).</summary>
    public static void ApplyToneRampEnvelope(
        Span<float> mono,
        long globalSampleIndex,
        int sampleRate,
        long totalDurationSamples,
        double rampMs)
    {
        // The fade length is at least one frame. Using global indices lets chunked calls produce
        // the same ramp as one whole buffer.
        int fadeFrames = Math.Max(1, (int)(rampMs * 0.001 * sampleRate));
        if (mono.IsEmpty || totalDurationSamples <= 0)
            return;

        for (int i = 0; i < mono.Length; i++)
        {
            long gi = globalSampleIndex + i;
            float env = 1.0f;
            if (gi < fadeFrames)
                env = (float)(0.5 - 0.5 * Math.Cos(Math.PI * (gi + 1) / fadeFrames));
            else if (gi >= totalDurationSamples - fadeFrames)
            {
                long tail = totalDurationSamples - 1 - gi;
                env = (float)(0.5 - 0.5 * Math.Cos(Math.PI * (tail + 1) / fadeFrames));
            }

            mono[i] *= env;
        }
    }

    /// <summary>Copies the <paramref name="interleaved"/> samples into IEEE 32-bit float bytes.</summary>
    public static byte[] InterleavedFloatToIeeeBytes(ReadOnlySpan<float> interleaved)
    {
        // Every byte is overwritten by CopyTo, so the array can be allocated uninitialized. Floats
        // are written in the machine's native byte order.
        var bytes = GC.AllocateUninitializedArray<byte>(interleaved.Length * 4);
        interleaved.CopyTo(MemoryMarshal.Cast<byte, float>(bytes.AsSpan()));
        return bytes;
    }

    /// <summary>
    /// Playback format for the output mix: float32 (direct copy) or PCM16 little-endian (round + clamp).
    /// <paramref name="interleaved"/> contains synthesis values in [-1, 1].
    /// </summary>
    public static byte[] InterleavedFloatToPlaybackBytes(
        ReadOnlySpan<float> interleaved,
        WaveFormat format,
        out string conversionNote)
    {
        // A channel count below 1 is treated as 1. The buffer must contain whole frames.
        int channelCount = Math.Max(1, format.Channels);
        if (interleaved.Length % channelCount != 0)
            throw new ArgumentException("Số mẫu không chia hết cho số kênh.", nameof(interleaved));

        if (WaveFormatHelpers.IsFloat32WaveFormat(format))
        {
            conversionNote = "buffer IEEE float 32-bit interleaved (không đổi kiểu)";
            return InterleavedFloatToIeeeBytes(interleaved);
        }

        if (WaveFormatHelpers.IsPcm16WaveFormat(format))
        {
            conversionNote = "đã convert float → PCM 16-bit little-endian interleaved";
            return InterleavedFloatToPcm16LittleEndianBytes(interleaved);
        }

        // The out value must be assigned before throwing for any format other than float32 or
        // PCM16.
        conversionNote = string.Empty;
        throw new NotSupportedException(
            "Mix output không hỗ trợ cho phát nội bộ: "
            + WaveFormatHelpers.DescribeBrief(format)
            + ". Đã hỗ trợ: IEEE float 32-bit hoặc PCM 16-bit.");
    }

    public static byte[] InterleavedFloatToPlaybackBytes(ReadOnlySpan<float> interleaved, WaveFormat format)
        => InterleavedFloatToPlaybackBytes(interleaved, format, out _);

    private static byte[] InterleavedFloatToPcm16LittleEndianBytes(ReadOnlySpan<float> interleaved)
    {
        var bytes = GC.AllocateUninitializedArray<byte>(interleaved.Length * 2);
        for (int i = 0; i < interleaved.Length; i++)
        {
            // Values are clamped and then scaled by 32767, so -1 maps to -32767 and -32768 is
            // never produced. Math.Round rounds midpoints to even, so 0.5 becomes 16383.5 and then
            // 16384.
            float clamped = Math.Clamp(interleaved[i], -1f, 1f);
            float scaled = clamped * 32767f;
            short s = (short)Math.Round((double)scaled);
            int o = i * 2;
            // Low byte first, then high byte: little-endian.
            bytes[o] = (byte)(s & 0xFF);
            bytes[o + 1] = (byte)(s >> 8 & 0xFF);
        }

        return bytes;
    }

    private float RandomBipolar() => (float)(_rng.NextDouble() * 2.0 - 1.0);

    /// <summary>
    /// Seven filter accumulators. A fresh zeroed state is created for each call.
    /// </summary>
    private struct PinkNoiseState
    {
        public float B0, B1, B2, B3, B4, B5, B6;
    }

    /// <summary>
    /// Static, so every instance shares the same periodic cycles.
    /// </summary>
    private static readonly PeriodicPinkNoiseBufferCache PeriodicPinkCache = new();

    /// <summary>
    /// Sums six one-pole filtered copies of the white input, the previous call's B6 term and a
    /// direct white term. B6 is updated after the sum, so it contributes one sample later. Output
    /// is not bounded to [-1, 1], which is why callers rescale afterwards.
    /// </summary>
    private static float NextPink(ref PinkNoiseState s, float white)
    {
        s.B0 = 0.99886f * s.B0 + white * 0.0555179f;
        s.B1 = 0.99332f * s.B1 + white * 0.0750759f;
        s.B2 = 0.969f * s.B2 + white * 0.153852f;
        s.B3 = 0.8665f * s.B3 + white * 0.3104856f;
        s.B4 = 0.55f * s.B4 + white * 0.5329522f;
        s.B5 = -0.7616f * s.B5 - white * 0.016898f;
        float p = s.B0 + s.B1 + s.B2 + s.B3 + s.B4 + s.B5 + s.B6 + white * 0.5362f;
        s.B6 = white * 0.115926f;
        return p;
    }

    /// <summary>
    /// Scales up or down so the largest absolute sample equals the target. Near-silent data is left
    /// untouched.
    /// </summary>
    private static void NormalizePeak(float[] data, float targetPeak)
    {
        float maxAbs = 0;
        foreach (float s in data)
        {
            float a = Math.Abs(s);
            if (a > maxAbs) maxAbs = a;
        }

        if (maxAbs < 1e-12f) return;
        float scale = targetPeak / maxAbs;
        for (int i = 0; i < data.Length; i++)
            data[i] *= scale;
    }

    private static void ApplyEdgeFade(float[] data, int sampleRate, double fadeInMs, double fadeOutMs)
    {
        ApplySingleEdgeFade(data, sampleRate, fadeInMs, fromStart: true);
        ApplySingleEdgeFade(data, sampleRate, fadeOutMs, fromStart: false);
    }

    private static void ApplySingleEdgeFade(float[] data, int sampleRate, double fadeMs, bool fromStart)
    {
        // The fade length is truncated, and the fade is skipped entirely if the buffer is shorter
        // than twice that length. For example, 12 ms at 48000 Hz is 576 frames, which needs at
        // least 1152 samples.
        int n = (int)(fadeMs * 0.001 * sampleRate);
        if (n < 1 || data.Length < n * 2) return;

        for (int i = 0; i < n; i++)
        {
            float env = (float)(0.5 - 0.5 * Math.Cos(Math.PI * (i + 1) / n));
            if (fromStart)
                data[i] *= env;
            else
                data[data.Length - (i + 1)] *= env;
        }
    }

    private static float[] ExpandMonoToInterleaved(float[] mono, int channels)
    {
        // Returns the input array itself for one channel. Otherwise each frame holds the same
        // value in every channel.
        if (channels == 1) return mono;
        var o = new float[mono.Length * channels];
        int i = 0;
        for (int s = 0; s < mono.Length; s++)
        {
            float v = mono[s];
            for (int ch = 0; ch < channels; ch++)
                o[i++] = v;
        }

        return o;
    }
}
