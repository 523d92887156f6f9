/*
 * Turns one frame of interleaved float samples into a magnitude spectrum in dB. AnalyzeInterleaved
 * averages the channels to mono, applies a precomputed Hann window, runs an unscaled MathNet FFT
 * in place, and converts bins 1 to N/2-1 to amplitude-normalised dB. Optional fractional-octave
 * smoothing then regroups those bins into log-spaced bands by summing power. The window, its sum,
 * and the mono and spectrum buffers are built once in the constructor and reused on every call, so
 * calls on one instance must not overlap.
 */
using MathNet.Numerics;
using MathNet.Numerics.IntegralTransforms;

namespace MineLix.Services.Analysis;

/// <summary>
/// FFT ngắn (4096 mặc định): downmix về mono, Hann, tách theo dải tần, xuất biểu đồ dB (phục vụ EQ / spectrum UI).
/// </summary>
public sealed class FftAnalyzer
{
    private readonly int _fftSize;
    private readonly double _sampleRate;
    private readonly float[] _hann;
    /// <summary>
    /// Sum of the window weights. Scaling magnitudes by 2 / sum makes a full-scale sine centred on
    /// a bin read about 0 dB.
    /// </summary>
    private readonly double _hannSum;
    private readonly Complex32[] _spectrum;
    private readonly float[] _mono;

    public FftAnalyzer(double sampleRate, int fftSize = 4096)
    {
        if (sampleRate <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(sampleRate));
        }

        // A power of two has exactly one set bit, so n & (n - 1) is zero: 4096 passes and 3000
        // does not.
        if (fftSize < 64 || (fftSize & (fftSize - 1)) != 0)
        {
            throw new ArgumentException("fftSize phải là lũy thừa của 2 và ≥ 64.", nameof(fftSize));
        }

        _sampleRate = sampleRate;
        _fftSize = fftSize;
        _hann = new float[_fftSize];
        for (var n = 0; n < _fftSize; n++)
        {
            // Symmetric Hann window; dividing by N - 1 makes both end samples zero.
            _hann[n] = (float)(0.5 * (1.0 - Math.Cos(2.0 * Math.PI * n / (_fftSize - 1))));
        }

        _hannSum = _hann.Sum(static x => (double)x);
        _spectrum = new Complex32[_fftSize];
        _mono = new float[_fftSize];
    }

    public double SampleRate => _sampleRate;

    public int FftSize => _fftSize;

    /// <summary>Lấy một khung đầy đủ (interleaved), downmix → Hann → FFT → (tuỳ chọn) smoothing fractional octave.</summary>
    public FftSpectrumResult AnalyzeInterleaved(
        ReadOnlySpan<float> interleaved,
        int channels,
        FftSmoothingMode smoothing = FftSmoothingMode.None)
    {
        if (channels < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(channels));
        }

        // Only the first fftSize frames are used, and any extra samples are ignored.
        if (interleaved.Length < _fftSize * channels)
        {
            throw new ArgumentException("Không đủ mẫu cho FFT.", nameof(interleaved));
        }

        Downmix(interleaved, channels, _mono);

        for (var i = 0; i < _fftSize; i++)
        {
            _mono[i] *= _hann[i];
        }

        for (var i = 0; i < _fftSize; i++)
        {
            _spectrum[i] = new Complex32(_mono[i], 0f);
        }

        Fourier.Forward(_spectrum, FourierOptions.NoScaling);

        var half = _fftSize / 2;

        // Bin 0 (DC) is skipped and the loop stops before N/2, so the Nyquist bin is excluded too.
        // At 48 kHz with 4096 points, this gives 2047 bins starting at 11.72 Hz, in 11.72 Hz
        // steps.
        const int load = 1;
        var binCount = Math.Max(0, half - load);
        var binFreq = new double[binCount];
        var binDb = new double[binCount];

        var amp = (float)(2.0 / (_hannSum + 1e-12));
        for (var k = load; k < half; k++)
        {
            binFreq[k - load] = k * _sampleRate / _fftSize;
            var mag = _spectrum[k].Magnitude * amp;
            // The 1e-15 offset keeps Log10 finite for a bin that is exactly zero, which then
            // bottoms out near -300 dB.
            binDb[k - load] = 20.0 * Math.Log10(mag + 1e-15);
        }

        return smoothing switch
        {
            FftSmoothingMode.OneSixthOctave => SmoothFractionalOctave(binFreq, binDb, 20.0, 20_000.0, 1.0 / 6.0),
            FftSmoothingMode.OneThirdOctave => SmoothFractionalOctave(binFreq, binDb, 20.0, 20_000.0, 1.0 / 3.0),
            _ => new FftSpectrumResult
            {
                FrequenciesHz = binFreq,
                MagnitudeDb = binDb
            }
        };
    }

    /// <summary>Trả phổ phẳng ở mức <paramref name="dbFloor"/> trên các bin FFT.</summary>
    public FftSpectrumResult CreateNoiseFloorSpectrum(double dbFloor = -120.0)
    {
        // Same bin count and frequencies as the unsmoothed output of AnalyzeInterleaved, so the
        // two can be swapped on one chart.
        var half = _fftSize / 2;
        const int load = 1;
        var binCount = Math.Max(0, half - load);
        var freq = new double[binCount];
        var db = new double[binCount];
        for (var k = load; k < half; k++)
        {
            freq[k - load] = k * _sampleRate / _fftSize;
            db[k - load] = dbFloor;
        }

        return new FftSpectrumResult
        {
            FrequenciesHz = freq,
            MagnitudeDb = db
        };
    }

    private static void Downmix(ReadOnlySpan<float> interleaved, int channels, Span<float> monoOut)
    {
        for (var f = 0; f < monoOut.Length; f++)
        {
            double sum = 0;
            var v = f * channels;
            for (var c = 0; c < channels; c++)
            {
                sum += interleaved[v + c];
            }

            monoOut[f] = (float)(sum / channels);
        }
    }

    private static FftSpectrumResult SmoothFractionalOctave(
        double[] binFreq,
        double[] binDb,
        double fMin,
        double fMax,
        double stepOct)
    {
        var centers = BuildFractionalOctaveCenters(fMin, fMax, stepOct);
        var n = centers.Count;
        var powers = new double[n];

        // Every bin goes to its nearest centre, including bins below the first centre or above the
        // last, which fold into the edge bands. The linear powers of bins in one band are summed,
        // not averaged.
        for (var k = 0; k < binFreq.Length; k++)
        {
            var f = binFreq[k];
            if (f < 1e-6)
            {
                continue;
            }

            var p = Math.Pow(10.0, binDb[k] / 10.0);
            var band = NearestFractionalOctaveBand(f, centers);
            powers[band] += p;
        }

        var outF = new double[n];
        var outDb = new double[n];
        for (var i = 0; i < n; i++)
        {
            outF[i] = centers[i];
            // Bands that received no bin end near -200 dB because of the 1e-20 offset.
            outDb[i] = 10.0 * Math.Log10(powers[i] + 1e-20);
        }

        return new FftSpectrumResult
        {
            FrequenciesHz = outF,
            MagnitudeDb = outDb
        };
    }

    private static List<double> BuildFractionalOctaveCenters(double fMin, double fMax, double stepOct)
    {
        var list = new List<double>();
        var f = fMin;
        var ratio = Math.Pow(2.0, stepOct);
        // The 0.1 % slack lets a centre that lands on fMax survive rounding. For 1/3 octave from
        // 20 Hz this yields 30 centres, the last at about 16.25 kHz, because the next one (20.48
        // kHz) exceeds the limit.
        while (f <= fMax * 1.001)
        {
            list.Add(f);
            f *= ratio;
        }

        return list;
    }

    private static int NearestFractionalOctaveBand(double f, List<double> centers)
    {
        var logF = Math.Log10(f);
        var best = 0;
        var bestErr = double.MaxValue;
        for (var i = 0; i < centers.Count; i++)
        {
            // Linear scan compared in log frequency; ties keep the lower index.
            var err = Math.Abs(Math.Log10(centers[i]) - logF);
            if (err < bestErr)
            {
                bestErr = err;
                best = i;
            }
        }

        return best;
    }
}

/// <summary>
/// Two parallel arrays: MagnitudeDb[i] is the level at FrequenciesHz[i].
/// </summary>
public sealed class FftSpectrumResult
{
    public required double[] FrequenciesHz { get; init; }

    public required double[] MagnitudeDb { get; init; }
}
