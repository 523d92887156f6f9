/*
 * Level and spectrum checks for mono pink-noise audio. RMS, peak and crest factor are given in
 * dBFS. Spectral slope is a least-squares line of FFT magnitude against log2 frequency, and
 * fractional-octave band profiles come from FftAnalyzer and RtaFractionalOctaveBanding. The
 * flatness metrics average band power over one or more windows through
 * TryComputeAveragedFractionalOctaveBands, then measure each band against the median band level.
 * ExtractMonoChannel takes the first channel of interleaved audio. The Try methods return false,
 * with NaN or empty outputs, when the input is too short or too few valid points remain.
 */
using MineLix.Models;

namespace MineLix.Services.Analysis;

public static class PinkNoiseValidationAnalyzer
{
    /// <summary>Frequency range used for slope estimation (Hz).</summary>
    public const double DefaultSlopeMinHz = 100.0;

    /// <summary>
    /// Upper end of the slope band, paired with DefaultSlopeMinHz.
    /// </summary>
    public const double DefaultSlopeMaxHz = 10000.0;

    /// <summary>
    /// Non-finite samples are skipped, and an empty or all-non-finite span gives −∞. A full-scale
    /// sine of amplitude 1.0 has RMS ≈ 0.707, which gives about −3.01 dBFS.
    /// </summary>
    public static double ComputeRmsDbfs(ReadOnlySpan<float> mono)
    {
        if (mono.IsEmpty)
            return double.NegativeInfinity;

        double sumSq = 0;
        var n = 0;
        for (var i = 0; i < mono.Length; i++)
        {
            var v = mono[i];
            if (!float.IsFinite(v))
                continue;
            sumSq += v * v;
            n++;
        }

        if (n == 0)
            return double.NegativeInfinity;

        var linear = Math.Sqrt(sumSq / n);
        return LinearToDbfs(linear);
    }

    /// <summary>
    /// NaN samples never beat the running peak, so they are ignored. An empty or all-zero span
    /// leaves peak at 0 and returns −∞.
    /// </summary>
    public static double ComputePeakDbfs(ReadOnlySpan<float> mono)
    {
        double peak = 0;
        for (var i = 0; i < mono.Length; i++)
        {
            var a = Math.Abs(mono[i]);
            if (a > peak)
                peak = a;
        }

        return LinearToDbfs(peak);
    }

    /// <summary>
    /// Crest is peak minus RMS in dB; for example, −1 dBFS peak and −13 dBFS RMS give 12 dB.
    /// Silence makes both values −∞, which gives NaN.
    /// </summary>
    public static double ComputeCrestDb(ReadOnlySpan<float> mono)
    {
        var rms = ComputeRmsDbfs(mono);
        var peak = ComputePeakDbfs(mono);
        if (!double.IsFinite(rms) || !double.IsFinite(peak))
            return double.NaN;

        return peak - rms;
    }

    /// <summary>
    ///     Average log-frequency slope (dB/octave) across broadband energy in the band.
    ///     Pink noise sits near −3 dB/oct on this axis; white noise is closer to 0.
    /// </summary>
    public static bool TryEstimateSpectralSlopeDbPerOctave(
        ReadOnlySpan<float> mono,
        int sampleRateHz,
        out double slopeDbPerOctave,
        int fftSize = 16384,
        double minHz = DefaultSlopeMinHz,
        double maxHz = DefaultSlopeMaxHz)
    {
        slopeDbPerOctave = double.NaN;
        // The span must hold at least one full FFT window.
        if (mono.Length < fftSize || sampleRateHz < 1)
            return false;

        // One centred window is analysed. For example, 20000 samples with fftSize 16384 start at
        // 1808.
        var start = Math.Max(0, (mono.Length - fftSize) / 2);
        var window = mono.Slice(start, fftSize);
        var analyzer = new FftAnalyzer(sampleRateHz, fftSize);
        var spectrum = analyzer.AnalyzeInterleaved(window, 1, FftSmoothingMode.None);
        var freq = spectrum.FrequenciesHz;
        var mag = spectrum.MagnitudeDb;

        var xLog = new List<double>();
        var yDb = new List<double>();
        for (var i = 0; i < freq.Length; i++)
        {
            var f = freq[i];
            var db = mag[i];
            if (!double.IsFinite(f) || f < minHz || f > maxHz || !double.IsFinite(db))
                continue;

            // Using log2 frequency makes the fitted slope come out in dB per octave.
            xLog.Add(Math.Log(f, 2));
            yDb.Add(db);
        }

        // At least eight in-band bins with finite values are needed before the fit counts.
        if (xLog.Count < 8)
            return false;

        // Only the slope is used; the intercept is discarded.
        if (!TryLinearRegression(xLog, yDb, out var slope, out _))
            return false;

        slopeDbPerOctave = slope;
        return double.IsFinite(slopeDbPerOctave);
    }

    /// <summary>
    ///     1/n-octave energy profile of the centre FFT window.
    /// </summary>
    public static bool TryComputeFractionalOctaveBands(
        ReadOnlySpan<float> mono,
        int sampleRateHz,
        int octaveFraction,
        out double[] bandCenterHz,
        out double[] bandDb,
        int fftSize = 16384,
        double minHz = 20.0,
        double maxHz = 16000.0)
    {
        bandCenterHz = Array.Empty<double>();
        bandDb = Array.Empty<double>();
        // This path uses a single centred window, with no averaging across time.
        if (mono.Length < fftSize || sampleRateHz < 1 || octaveFraction < 1)
            return false;

        var start = Math.Max(0, (mono.Length - fftSize) / 2);
        var window = mono.Slice(start, fftSize);
        var analyzer = new FftAnalyzer(sampleRateHz, fftSize);
        var spectrum = analyzer.AnalyzeInterleaved(window, 1, FftSmoothingMode.None);

        // EnergySum mode has the banding combine bin energy within each 1/n-octave band.
        return RtaFractionalOctaveBanding.TryBand(
            spectrum.FrequenciesHz,
            spectrum.MagnitudeDb,
            new RtaFractionalOctaveBanding.Options(octaveFraction, minHz, maxHz, RtaBandPowerMode.EnergySum),
            out bandCenterHz,
            out bandDb);
    }

    /// <summary>
    ///     1/n-oct 各頻帶相對中位數的 max−min 跨度（dB），可多時間窗平均。
    /// </summary>
    public static bool TryComputeBandFlatnessSpreadDb(
        ReadOnlySpan<float> mono,
        int sampleRateHz,
        int octaveFraction,
        out double spreadDb,
        int fftSize = 16384,
        double minHz = 20.0,
        double maxHz = 16000.0,
        int windowCount = 1)
    {
        // Spread equals the highest band minus the lowest, because subtracting the median cancels
        // out. For example, bands −1, 0, 2, 5 have median 1, deviations −2…4 and spread 6 dB. By
        // default only one window is used.
        spreadDb = double.NaN;
        if (!TryComputeAveragedFractionalOctaveBands(mono, sampleRateHz, octaveFraction,
                out _, out var db, fftSize, minHz, maxHz, windowCount) ||
            db.Length < 4)
            return false;

        // Bands left NaN by averaging are dropped, and at least four finite bands must remain.
        var finite = db.Where(double.IsFinite).ToList();
        if (finite.Count < 4)
            return false;

        finite.Sort();
        var mid = finite.Count / 2;
        // For an even count the median is the mean of the two middle values.
        var median = finite.Count % 2 == 1 ? finite[mid] : (finite[mid - 1] + finite[mid]) * 0.5;

        var min = double.PositiveInfinity;
        var max = double.NegativeInfinity;
        foreach (var v in finite)
        {
            var d = v - median;
            if (d < min) min = d;
            if (d > max) max = d;
        }

        spreadDb = max - min;
        return double.IsFinite(spreadDb);
    }

    /// <summary>
    ///     多時間窗平均 1/n-oct 頻帶功率後，回傳各帶相對中位數的最大絕對 dB 偏差。
    /// </summary>
    public static bool TryComputeMaxBandDeviationFromMedianDb(
        ReadOnlySpan<float> mono,
        int sampleRateHz,
        int octaveFraction,
        out double maxAbsDeviationDb,
        int fftSize = 16384,
        double minHz = 20.0,
        double maxHz = 16000.0,
        int windowCount = 8)
    {
        // Returns the largest |band − median|; the bands −1, 0, 2, 5 give 4 dB. By default eight
        // windows are averaged.
        maxAbsDeviationDb = double.NaN;
        if (!TryComputeAveragedFractionalOctaveBands(mono, sampleRateHz, octaveFraction,
                out _, out var db, fftSize, minHz, maxHz, windowCount) ||
            db.Length < 4)
            return false;

        var finite = db.Where(double.IsFinite).ToList();
        if (finite.Count < 4)
            return false;

        finite.Sort();
        var mid = finite.Count / 2;
        var median = finite.Count % 2 == 1
            ? finite[mid]
            : (finite[mid - 1] + finite[mid]) * 0.5;

        maxAbsDeviationDb = 0.0;
        foreach (var v in finite)
            maxAbsDeviationDb = Math.Max(maxAbsDeviationDb, Math.Abs(v - median));

        return double.IsFinite(maxAbsDeviationDb);
    }

    private static bool TryComputeAveragedFractionalOctaveBands(
        ReadOnlySpan<float> mono,
        int sampleRateHz,
        int octaveFraction,
        out double[] bandCenterHz,
        out double[] bandDb,
        int fftSize,
        double minHz,
        double maxHz,
        int windowCount)
    {
        bandCenterHz = Array.Empty<double>();
        bandDb = Array.Empty<double>();
        if (mono.Length < fftSize || sampleRateHz < 1 || octaveFraction < 1 || windowCount < 1)
            return false;

        // Windows are spread across the span but placed at least fftSize apart. For example,
        // 100000 samples, fftSize 16384 and 8 windows give hop 16384. Starts past length − fftSize
        // clamp to 83616, so that last window is analysed more than once.
        var n = Math.Max(1, windowCount);
        var hop = n == 1
            ? 0
            : Math.Max(fftSize, (mono.Length - fftSize) / Math.Max(1, n - 1));

        double[]? sumPower = null;
        int[]? counts = null;
        for (var k = 0; k < n; k++)
        {
            var start = n == 1
                ? Math.Max(0, (mono.Length - fftSize) / 2)
                : Math.Min(k * hop, mono.Length - fftSize);
            if (start < 0)
                break;

            var window = mono.Slice(start, fftSize);
            var analyzer = new FftAnalyzer(sampleRateHz, fftSize);
            var spectrum = analyzer.AnalyzeInterleaved(window, 1, FftSmoothingMode.None);

            // Band values are summed linearly and later converted with 10·log10, so they are
            // treated as power, not dB.
            if (!RtaFractionalOctaveBanding.TryBand(
                    spectrum.FrequenciesHz,
                    spectrum.MagnitudeDb,
                    new RtaFractionalOctaveBanding.Options(octaveFraction, minHz, maxHz, RtaBandPowerMode.EnergySum),
                    out var centers,
                    out var power,
                    out _))
                continue;

            // The first window that bands successfully fixes the centre frequencies and array
            // sizes. Later windows with a different band count are skipped.
            if (sumPower is null)
            {
                bandCenterHz = centers;
                sumPower = new double[power.Length];
                counts = new int[power.Length];
            }
            else if (centers.Length != sumPower.Length)
            {
                continue;
            }

            for (var b = 0; b < power.Length; b++)
            {
                // Non-finite or non-positive power is left out of that band's sum and count, so it
                // does not drag the mean down.
                if (!double.IsFinite(power[b]) || power[b] <= 0.0)
                    continue;
                sumPower[b] += power[b];
                counts![b]++;
            }
        }

        if (sumPower is null || counts is null)
            return false;

        var avgDb = new double[sumPower.Length];
        var valid = 0;
        for (var b = 0; b < sumPower.Length; b++)
        {
            // Bands that received no valid window stay NaN; the callers drop them.
            if (counts[b] <= 0)
            {
                avgDb[b] = double.NaN;
                continue;
            }

            var mean = sumPower[b] / counts[b];
            avgDb[b] = 10.0 * Math.Log10(mean);
            if (double.IsFinite(avgDb[b]))
                valid++;
        }

        // Fewer than four finite averaged bands counts as failure, matching the callers' minimum.
        if (valid < 4)
            return false;

        bandDb = avgDb;
        return true;
    }

    public static float[] ExtractMonoChannel(ReadOnlySpan<float> interleaved, int channels)
    {
        if (channels < 1)
            throw new ArgumentOutOfRangeException(nameof(channels));

        // A trailing partial frame is dropped; for example, 10 samples with 3 channels give 3
        // frames taken from indices 0, 3 and 6.
        var frames = interleaved.Length / channels;
        var mono = new float[frames];
        for (var f = 0; f < frames; f++)
            mono[f] = interleaved[f * channels];

        return mono;
    }

    private static double LinearToDbfs(double linear)
    {
        // Written as !(x > 1e-20) so that NaN, zero and negative input all return −∞ instead of
        // reaching Log10.
        if (!(linear > 1e-20))
            return double.NegativeInfinity;

        return 20.0 * Math.Log10(linear);
    }

    /// <summary>
    /// Ordinary least squares. It fails when x and y lengths differ, when there are fewer than two
    /// points, or when every x is (nearly) equal so the denominator vanishes.
    /// </summary>
    private static bool TryLinearRegression(IReadOnlyList<double> x, IReadOnlyList<double> y,
        out double slope, out double intercept)
    {
        slope = 0;
        intercept = 0;
        if (x.Count != y.Count || x.Count < 2)
            return false;

        var n = x.Count;
        double sx = 0;
        double sy = 0;
        double sxx = 0;
        double sxy = 0;
        for (var i = 0; i < n; i++)
        {
            sx += x[i];
            sy += y[i];
            sxx += x[i] * x[i];
            sxy += x[i] * y[i];
        }

        var denom = n * sxx - sx * sx;
        if (Math.Abs(denom) < 1e-18)
            return false;

        slope = (n * sxy - sx * sy) / denom;
        intercept = (sy - slope * sx) / n;
        return true;
    }
}
