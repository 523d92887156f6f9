/*
 * Builds the reference PCM for sweep playback from a quality profile: settings come from the
 * requested quality, or from the profile whose sample count is nearest the requested duration, and
 * then a faded log sweep of exactly that many samples is generated, either in mono or with each
 * sample copied to every channel.
 */
using MineLix.Models;
using MineLix.Services.Audio;
using MineLix.Services.Ui;

namespace MineLix.Services.Measurement;

/// <summary>
/// Single source of truth for sweep playback PCM.
/// </summary>
public static class SweepPlaybackReferenceGenerator
{
    public const double DefaultStartHz = 20.0;
    public const double DefaultEndHz = 20000.0;

    public static SweepQualitySettings ResolveSettings(SweepQuality? quality, double sweepDurationSeconds, int sampleRate)
    {
        if (quality.HasValue)
        {
            return SweepQualityProfile.Get(quality.Value);
        }

        // Example: 1.5 s at 48000 Hz gives 72000 target samples; the profile with the smallest
        // absolute difference wins, and on a tie the earlier one in AllSettings is kept because
        // the comparison is strict.
        var targetSamples = (int)Math.Round(sweepDurationSeconds * sampleRate, MidpointRounding.AwayFromZero);
        // Returned if AllSettings yields nothing.
        var best = SweepQuality.Fast64k;
        var bestDelta = int.MaxValue;
        foreach (var s in SweepQualityProfile.AllSettings)
        {
            var delta = Math.Abs(s.SweepSamples - targetSamples);
            if (delta < bestDelta)
            {
                bestDelta = delta;
                best = s.Quality;
            }
        }

        return SweepQualityProfile.Get(best);
    }

    public static float[] GenerateMonoReference(
        SignalGeneratorService generator,
        SweepQualitySettings settings,
        int sampleRate,
        double? startHz = null,
        double? endHz = null)
    {
        var durationSamples = settings.SweepSamples;
        var durationSeconds = durationSamples / (double)sampleRate;
        // Converts dBFS to a linear peak, so -6 dBFS gives 10^(-0.3), about 0.501.
        var amplitude = (float)Math.Pow(10.0, settings.OutputLevelDbfs / 20.0);
        // Only positive overrides are used; null, zero or negative values fall back to the
        // policy's range.
        var start = startHz is > 0 ? startHz.Value : SweepFrequencyRangePolicy.ResolveAnalysisStartHz(settings.Quality);
        var end = endHz is > 0 ? endHz.Value : SweepFrequencyRangePolicy.ResolveDisplayEndHz(sampleRate);

        if (end <= start)
            throw new ArgumentOutOfRangeException(nameof(endHz), "Sweep end Hz must be > start Hz.");

        return generator.GenerateLogSweep(
            startFreqHz: start,
            endFreqHz: end,
            durationSeconds: durationSeconds,
            sampleRate: sampleRate,
            channels: 1,
            fadeInMs: settings.FadeInMs,
            fadeOutMs: settings.FadeOutMs,
            peakLinear: amplitude,
            exactSampleCount: durationSamples);
    }

    public static float[] GenerateInterleavedReference(
        SignalGeneratorService generator,
        SweepQualitySettings settings,
        int sampleRate,
        int channels,
        double? startHz = null,
        double? endHz = null)
    {
        var mono = GenerateMonoReference(generator, settings, sampleRate, startHz, endHz);
        if (channels <= 1)
            return mono;

        // Each mono sample is repeated across all channels in frame order, so two channels give
        // s0,s0,s1,s1.
        var interleaved = new float[mono.Length * channels];
        var o = 0;
        for (var i = 0; i < mono.Length; i++)
        {
            var s = mono[i];
            for (var c = 0; c < channels; c++)
                interleaved[o++] = s;
        }

        return interleaved;
    }

    /// <summary>
    /// Returns 0 instead of dividing when the sample rate is zero or negative.
    /// </summary>
    public static double DurationSeconds(SweepQualitySettings settings, int sampleRate)
        => sampleRate <= 0 ? 0 : settings.SweepSamples / (double)sampleRate;
}
