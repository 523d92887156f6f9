/*
 * Builds vocal or custom target magnitude curves in dB, either on a log-spaced preview grid or on
 * a measured frequency grid. Both public builders go through SampleOntoFrequencies, which chooses
 * by profile. Two profiles sample TargetCurveService presets, Flat and unknown profiles give all
 * zeros, and VocalWarm and CustomPoints interpolate anchors linearly in log frequency. Custom
 * anchors are filtered and sorted first, and too few of them fall back to a flat line.
 */
using MineLix.Models;

namespace MineLix.Services.Analysis;

/// <summary>Build vocal/custom targets on log-sampled preview grid and on measured grid.</summary>
public static class VocalTargetCurveBuilder
{
    /// <summary>
    /// The anchors are in ascending frequency, as InterpolateAnchorsOntoGrid requires, with 0 dB at
    /// 1 kHz.
    /// </summary>
    private static readonly (double Hz, double Db)[] VocalWarmAnchors =
    {
        (20, -2.0), (100, -1.0), (250, 1.2), (500, 0.8), (1000, 0.0), (3000, -0.5), (10000, -1.5), (20000, -2.0),
    };

    public static TargetSpectrumResult BuildLogSpacedPreview(
        VocalTargetProfile profile,
        IReadOnlyList<(double FrequencyHz, double TargetDb)>? customAnchors,
        TargetCurveService targetCurveService,
        double fMinHz = 16d,
        double fMaxHz = 20_000d,
        int pointCount = 180)
    {
        // The Flat preset is used only to obtain its log-spaced frequency grid; its magnitudes are
        // discarded.
        var baseTarget = targetCurveService.BuildLogSpaced(TargetCurvePreset.Flat, fMinHz, fMaxHz, pointCount);
        var target = SampleOntoFrequencies(baseTarget.FrequenciesHz, profile, customAnchors, targetCurveService);
        return new TargetSpectrumResult
        {
            FrequenciesHz = baseTarget.FrequenciesHz,
            MagnitudeDb = target,
        };
    }

    public static TargetSpectrumResult BuildOnMeasuredGrid(
        IReadOnlyList<double> measuredFreqHz,
        VocalTargetProfile profile,
        IReadOnlyList<(double FrequencyHz, double TargetDb)>? customAnchors,
        TargetCurveService targetCurveService)
    {
        var n = measuredFreqHz.Count;
        // A double[] input is reused as the returned grid, while the magnitudes are copied into a
        // separate array.
        var freq = measuredFreqHz as double[] ?? measuredFreqHz.ToArray();
        var output = new double[n];
        var sampled = SampleOntoFrequencies(freq, profile, customAnchors, targetCurveService);
        Array.Copy(sampled, output, n);

        return new TargetSpectrumResult
        {
            FrequenciesHz = freq,
            MagnitudeDb = output,
        };
    }

    private static double[] SampleOntoFrequencies(
        double[] frequenciesHz,
        VocalTargetProfile profile,
        IReadOnlyList<(double FrequencyHz, double TargetDb)>? customAnchors,
        TargetCurveService targetCurveService)
    {
        return profile switch
        {
            VocalTargetProfile.VocalClear => targetCurveService.SampleDb(TargetCurvePreset.Vocal, frequenciesHz),
            VocalTargetProfile.GalbevelSignatureVocal => targetCurveService.SampleDb(TargetCurvePreset.Galbevel, frequenciesHz),
            VocalTargetProfile.Flat => new double[frequenciesHz.Length],
            VocalTargetProfile.VocalWarm => InterpolateAnchorsOntoGrid(frequenciesHz, VocalWarmAnchors),
            VocalTargetProfile.CustomPoints => InterpolateAnchorsOntoGrid(
                frequenciesHz,
                NormalizeCustomAnchors(customAnchors)),
            _ => new double[frequenciesHz.Length],
        };
    }

    private static (double FrequencyHz, double TargetDb)[] NormalizeCustomAnchors(
        IReadOnlyList<(double FrequencyHz, double TargetDb)>? customAnchors)
    {
        // A null or empty list becomes a flat 0 dB line from 20 Hz to 20 kHz.
        if (customAnchors is null || customAnchors.Count == 0)
        {
            return [(20, 0.0), (20_000, 0.0)];
        }

        // Non-positive or non-finite entries are dropped. OrderBy is stable, so anchors with equal
        // frequency keep their input order.
        var sorted = customAnchors
            .Where(p => p.FrequencyHz > 0 && double.IsFinite(p.FrequencyHz) && double.IsFinite(p.TargetDb))
            .Select(p => (p.FrequencyHz, p.TargetDb))
            .OrderBy(p => p.FrequencyHz)
            .ToList();

        // A single valid anchor becomes a flat line at its level across 20 Hz to 20 kHz. With none
        // left, the line is 0 dB.
        if (sorted.Count < 2)
        {
            var fallback = sorted.Count == 1 ? sorted[0] : (1000d, 0d);
            return [(20d, fallback.Item2), (20_000d, fallback.Item2)];
        }

        return sorted.ToArray();
    }

    public static double[] InterpolateAnchorsOntoGrid(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<(double FrequencyHz, double TargetDb)> sortedAnchors)
    {
        // The caller must pass anchors in ascending frequency; this method does not sort them.
        var anchors = sortedAnchors as (double FrequencyHz, double TargetDb)[] ?? sortedAnchors.ToArray();
        if (anchors.Length < 2)
        {
            throw new ArgumentException("Cần ít nhất 2 điểm anchor.", nameof(sortedAnchors));
        }

        var grid = frequenciesHz.Count;
        var output = new double[grid];
        for (var i = 0; i < grid; i++)
        {
            var freq = frequenciesHz[i];
            // A non-finite or non-positive grid frequency gets the first anchor's level.
            if (!double.IsFinite(freq) || freq <= 0)
            {
                output[i] = anchors[0].TargetDb;
                continue;
            }

            // Frequencies outside the anchor span are held flat at the nearest end level.
            if (freq <= anchors[0].FrequencyHz)
            {
                output[i] = anchors[0].TargetDb;
                continue;
            }

            if (freq >= anchors[^1].FrequencyHz)
            {
                output[i] = anchors[^1].TargetDb;
                continue;
            }

            // This scan finds the first anchor at or above freq. Because freq lies strictly inside
            // the span, upper stays in range and lower is strictly below freq, so the denominator
            // below is never zero.
            var upper = 1;
            while (upper < anchors.Length && anchors[upper].FrequencyHz < freq)
            {
                upper++;
            }

            var lower = anchors[upper - 1];
            var high = anchors[upper];
            var logF = Math.Log10(freq);
            var logLow = Math.Log10(lower.FrequencyHz);
            var logHigh = Math.Log10(high.FrequencyHz);
            // For example, VocalWarm at about 158.1 Hz lies between (100, -1.0) and (250, 1.2).
            // That gives t = log10(1.581)/log10(2.5) ≈ 0.5, so the output is -1.0 + 0.5 × 2.2 =
            // 0.1 dB.
            var t = (logF - logLow) / (logHigh - logLow);
            output[i] = lower.TargetDb + t * (high.TargetDb - lower.TargetDb);
        }

        return output;
    }
}
