/*
 * Turns measured passes into averaged spectra for analysis and display. BuildTripleAveraged
 * averages the mic-calibrated passes, and separately the raw passes, on a 400-point log grid from
 * 20 Hz to 20 kHz. It keeps the calibrated average as the canonical curve and derives a
 * stabilized, smoothed copy for display only, plus sample-rate warnings. ClipSpectrumToMaxHz trims
 * any spectrum to an upper frequency.
 */
using MineLix.Services.Analysis;

namespace MineLix.Services.Locked;

/// <summary>
/// Shared Galbevel Locked measure analysis: canonical-domain averaging, display smoothing, raw overlay.
/// </summary>
public static class GalbevelLockedSpectrumPipeline
{
    public sealed class AveragedSpectra
    {
        public required double[] CanonicalFrequenciesHz { get; init; }
        public required double[] CanonicalMagnitudeDb { get; init; }
        public required double[] DisplayMagnitudeDb { get; init; }
        public required double[] RawAveragedFrequenciesHz { get; init; }
        public required double[] RawAveragedMagnitudeDb { get; init; }
        public double NyquistHz { get; init; }
        public double ValidFrequencyMaxHz { get; init; }
        public bool LowSampleRateWarning { get; init; }
        /// <summary>Nyquist at or below 8 kHz — can distort HF/sweep analysis vs a full sweep band.</summary>
        public bool NyquistBelow8kHzWarning { get; init; }
    }

    /// <summary>Half-width in octaves of the display-only Gaussian smoothing.</summary>
    public const double DisplaySmoothHalfWidthOctaves = 1d / 12d;

    public static AveragedSpectra BuildTripleAveraged(
        IReadOnlyList<(double[] FrequenciesHz, double[] MagnitudeDb)> passesAfterMicCal,
        IReadOnlyList<(double[] FrequenciesHz, double[] MagnitudeDb)> rawPasses,
        int measureCaptureSampleRateHz)
    {
        // Only the calibrated pass list is checked; the raw list is passed on as given.
        if (passesAfterMicCal.Count < 1)
        {
            throw new ArgumentException("Cần ít nhất một pass.", nameof(passesAfterMicCal));
        }

        // A rate of 16 kHz gives an 8 kHz Nyquist and raises both warnings. A rate of zero or
        // below raises only the Nyquist warning, because lowSr requires a positive rate.
        var nyquist = measureCaptureSampleRateHz * 0.5d;
        var lowSr = measureCaptureSampleRateHz > 0 && measureCaptureSampleRateHz < 44100;
        var nyquistBelow8k = nyquist <= 8000d;

        var (freq, dbCal) = SpectrumAverageService.AverageLinearDbOnLogGrid(
            passesAfterMicCal,
            400,
            20d,
            20000d,
            measureCaptureSampleRateHz,
            true);

        // The copy keeps the canonical values unsmoothed, since the stabilizing step is given the
        // array it works on.
        var displaySub = (double[])dbCal.Clone();
        MeasuredSpectrumDisplay.StabilizeBelowExcitationHzForDisplay(freq, displaySub, 20d);
        var displayDb = MeasuredSpectrumDisplay.ApplyGaussianLogSmooth(freq, displaySub, DisplaySmoothHalfWidthOctaves);

        var (rawF, rawDb) = SpectrumAverageService.AverageLinearDbOnLogGrid(
            rawPasses,
            400,
            20d,
            20000d,
            measureCaptureSampleRateHz,
            true);

        // Nyquist is capped at 20 kHz, and an unusable Nyquist of 1 Hz or less falls back to 20
        // kHz, e.g. a 32 kHz rate gives 16 kHz.
        var validMax = Math.Min(20000d, nyquist > 1d ? nyquist : 20000d);

        return new AveragedSpectra
        {
            CanonicalFrequenciesHz = freq,
            CanonicalMagnitudeDb = dbCal,
            DisplayMagnitudeDb = displayDb,
            RawAveragedFrequenciesHz = rawF,
            RawAveragedMagnitudeDb = rawDb,
            NyquistHz = nyquist,
            ValidFrequencyMaxHz = validMax,
            LowSampleRateWarning = lowSr,
            NyquistBelow8kHzWarning = nyquistBelow8k
        };
    }

    /// <summary>Strip frequencies above <paramref name="maxHzInclusive"/>.</summary>
    public static (double[] Freq, double[] Db) ClipSpectrumToMaxHz(
        IReadOnlyList<double> freq,
        IReadOnlyList<double> db,
        double maxHzInclusive)
    {
        // Lists of different or zero length give empty arrays rather than a partial result.
        if (freq.Count != db.Count || freq.Count == 0)
        {
            return (Array.Empty<double>(), Array.Empty<double>());
        }

        var outF = new List<double>(freq.Count);
        var outDb = new List<double>(freq.Count);
        for (var i = 0; i < freq.Count; i++)
        {
            // A 0.01% tolerance keeps points that round just past the limit, e.g. a 16 kHz limit
            // keeps up to 16,001.6 Hz.
            if (freq[i] <= maxHzInclusive * 1.0001d)
            {
                outF.Add(freq[i]);
                outDb.Add(db[i]);
            }
        }

        return (outF.ToArray(), outDb.ToArray());
    }
}
