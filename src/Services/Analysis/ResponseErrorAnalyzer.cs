/*
 * Builds an error map of a measured response against a target curve and finds significant peaks
 * and broad regions in it. Analyze interpolates the target onto the measured frequencies in
 * log-frequency, subtracts it, median-filters the error over five points, then takes a Gaussian
 * average in log-frequency reaching about a quarter octave each side. Peaks and broad regions are
 * both found on that smoothed curve with a 1.2 dB threshold. The three constructor settings
 * control how wide a region must be and which narrow peaks are dropped. ResponseErrorResult and
 * ErrorRegion carry the output.
 */
namespace MineLix.Services.Analysis;

/// <summary>
/// P-07 — Measured vs target error map + peaks and broad regions.
/// </summary>
public sealed class ResponseErrorAnalyzer
{
    /// <summary>
    /// Defaults: broad regions must span at least 0.32 octave, and peaks narrower than 0.14 octave
    /// are dropped unless they reach 7 dB.
    /// </summary>
    public ResponseErrorAnalyzer(
        double minRegionOctaves = 0.32,
        double narrowPeakOctaves = 0.14,
        double largePeakBypassDb = 7d)
    {
        MinRegionOctaves = minRegionOctaves;
        NarrowPeakOctaves = narrowPeakOctaves;
        LargePeakBypassDb = largePeakBypassDb;
    }

    public double MinRegionOctaves { get; }

    public double NarrowPeakOctaves { get; }

    public double LargePeakBypassDb { get; }

    public ResponseErrorResult Analyze(
        IReadOnlyList<double> measuredFreqHz,
        IReadOnlyList<double> measuredDb,
        IReadOnlyList<double> targetFreqHz,
        IReadOnlyList<double> targetDb)
    {
        if (measuredFreqHz.Count != measuredDb.Count)
            throw new ArgumentException("measured: số tần số phải khớp số điểm dB.");
        // Interpolation needs at least two target points. A mismatched measured list also throws,
        // while an empty measured response returns the shared Empty result.
        if (targetFreqHz.Count != targetDb.Count || targetFreqHz.Count < 2)
            throw new ArgumentException("target: cần ít nhất 2 điểm để nội suy.");

        var n = measuredFreqHz.Count;
        if (n == 0)
            return ResponseErrorResult.Empty;

        // 1) nội suy target lên grid measured (log-freq tuyến tính)
        var targetOnMeasured = InterpolateTargetOntoMeasured(measuredFreqHz, targetFreqHz, targetDb);

        // 2) error = measured − target
        var rawErr = new double[n];
        for (var i = 0; i < n; i++)
            rawErr[i] = measuredDb[i] - targetOnMeasured[i];

        // 3) median kill (loại outlier một điểm đơn lẻ)
        var medErr = MedianFilter(rawErr, radius: 2);

        // 4) log-weighted average
        var wideErr = MovingAverageLogWeighted(measuredFreqHz, medErr, halfWidthOctaves: 0.16666666666666666);

        // 5) phát hiện peak / region rộng
        var peaks     = FindWidePeaks(measuredFreqHz, wideErr);
        var regions   = FindBroadRegions(measuredFreqHz, wideErr);

        // ErrorDb holds the unfiltered error, while peaks and regions come from the smoothed
        // curve.
        return new ResponseErrorResult
        {
            FrequenciesHz            = ToArray(measuredFreqHz),
            ErrorDb                  = rawErr,
            WideSmoothedErrorDb      = wideErr,
            TargetDbOnMeasuredGrid   = targetOnMeasured,
            SignificantPeaks         = peaks,
            BroadRegions             = regions
        };
    }

    /// <summary>MSE path — error = measured − target trên cùng chiều dài (không interpolate).</summary>
    public static double[] ComputeErrorDb(IReadOnlyList<double> measuredDb, IReadOnlyList<double> targetDb)
    {
        // Pairs values by index only, so both lists must already share one frequency grid.
        if (measuredDb.Count != targetDb.Count)
            throw new ArgumentException("Độ dài measured và target phải bằng nhau.");
        var err = new double[measuredDb.Count];
        for (var i = 0; i < err.Length; i++)
            err[i] = measuredDb[i] - targetDb[i];
        return err;
    }

    /// <summary>
    /// An array input is cloned and any other list is copied element by element, so later changes
    /// to the input do not reach the result.
    /// </summary>
    private static double[] ToArray(IReadOnlyList<double> src) =>
        src is double[] arr ? (double[])arr.Clone() : ToArrayCopy(src);

    private static double[] ToArrayCopy(IReadOnlyList<double> src)
    {
        var arr = new double[src.Count];
        for (var i = 0; i < src.Count; i++) arr[i] = src[i];
        return arr;
    }

    // Piecewise-linear trên log10(freq) cho từng điểm measured
    private static double[] InterpolateTargetOntoMeasured(
        IReadOnlyList<double> measuredFreqHz,
        IReadOnlyList<double> targetFreqHz,
        IReadOnlyList<double> targetDb)
    {
        var n  = measuredFreqHz.Count;
        var out_ = new double[n];
        var tF = targetFreqHz;
        var tD = targetDb;
        var m  = tF.Count;

        for (var i = 0; i < n; i++)
        {
            var f = measuredFreqHz[i];
            // Outside the target range the nearest end value is held rather than extrapolated.
            if (f <= tF[0])   { out_[i] = tD[0]; continue; }
            if (f >= tF[m-1]) { out_[i] = tD[m-1]; continue; }

            // Linear search for the segment with tF[j] < f ≤ tF[j+1]; target frequencies are taken
            // in ascending order.
            var j = 0;
            while (j < m - 1 && tF[j+1] < f) j++;
            var f0 = tF[j]; var f1 = tF[j+1];
            // Example: target points 100 Hz at 0 dB and 1000 Hz at 10 dB give t = 0.5 and 5 dB at
            // 316.2 Hz.
            var t  = (Math.Log10(f) - Math.Log10(f0)) / (Math.Log10(f1) - Math.Log10(f0));
            out_[i] = tD[j] + t * (tD[j+1] - tD[j]);
        }
        return out_;
    }

    // Median kill với cửa sổ [−radius, +radius]
    private static double[] MedianFilter(IReadOnlyList<double> src, int radius)
    {
        var n    = src.Count;
        var out_ = new double[n];
        var buf  = new double[radius * 2 + 1];
        for (var i = 0; i < n; i++)
        {
            // Near the ends the window is cut short. At index 0 with radius 2 only three values
            // are sorted and the middle one is taken; with four values the upper middle one is
            // taken.
            var cnt = 0;
            for (var k = -radius; k <= radius; k++)
            {
                var idx = i + k;
                if (idx >= 0 && idx < n) buf[cnt++] = src[idx];
            }
            Array.Sort(buf, 0, cnt);
            out_[i] = buf[cnt / 2];
        }
        return out_;
    }

    // Gaussian-weighted average theo log(freq) (wide path cho response error)
    private static double[] MovingAverageLogWeighted(
        IReadOnlyList<double> freqHz,
        IReadOnlyList<double> values,
        double halfWidthOctaves)
    {
        var n    = freqHz.Count;
        var out_ = new double[n];
        // With a half-width of 1/6 octave, sigma is about 0.058 in natural-log units. Points more
        // than 3 sigma away, about 0.25 octave, are skipped.
        var sigma = halfWidthOctaves * Math.Log(2) / 2.0;  // stddev trong log-space

        for (var i = 0; i < n; i++)
        {
            var logFi = Math.Log(freqHz[i]);
            double wSum = 0, vSum = 0;
            for (var j = 0; j < n; j++)
            {
                var dLog = Math.Abs(Math.Log(freqHz[j]) - logFi);
                if (dLog > sigma * 3) continue;
                var w = Math.Exp(-(dLog * dLog) / (2 * (sigma * sigma + 1e-12)));
                wSum += w; vSum += values[j] * w;
            }
            out_[i] = wSum > 1e-12 ? vSum / wSum : values[i];
        }
        return out_;
    }

    // Peak: local maximum của wide-smoothed error vượt ngưỡng
    private IReadOnlyList<ErrorRegion> FindWidePeaks(
        IReadOnlyList<double> freqHz,
        IReadOnlyList<double> wideError)
    {
        var n = freqHz.Count;
        if (n < 3) return Array.Empty<ErrorRegion>();

        var regions = new List<ErrorRegion>();
        for (var i = 1; i < n - 1; i++)
        {
            var v = wideError[i];
            // A point counts as a local maximum when its magnitude is at least that of both
            // neighbours, so equal values on a plateau each produce a peak. The first and last
            // points are never tested.
            if (Math.Abs(v) < Math.Abs(wideError[i-1]) ||
                Math.Abs(v) < Math.Abs(wideError[i+1])) continue;
            if (Math.Abs(v) < 1.2) continue;

            // Độ rộng tại nửa giá trị đỉnh
            var fwhm = EstimateFwhmOctaves(freqHz, wideError, i);
            // Example with defaults: a 3 dB peak 0.1 octave wide is dropped, while an 8 dB peak of
            // the same width is kept.
            if (fwhm < NarrowPeakOctaves && Math.Abs(v) < LargePeakBypassDb) continue;

            var f = freqHz[i];
            // A peak is stored as a single frequency; its width appears only in BandwidthOctaves,
            // floored at 1e-6.
            regions.Add(new ErrorRegion
            {
                FrequencyStartHz = f,
                FrequencyEndHz   = f,
                PeakFrequencyHz  = f,
                MaxAbsErrorDb    = Math.Abs(v),
                SignedMaxErrorDb = v,
                BandwidthOctaves = Math.Max(fwhm, 1e-6),
                Kind             = ErrorRegionKind.Peak
            });
        }
        return regions;
    }

    /// <summary>
    /// Walks outward from the peak until the magnitude drops to half or less, or the array ends,
    /// and returns log2 of the ratio of those two frequencies; for example, 1000 Hz and 1200 Hz
    /// give about 0.26 octave. Returns 0 for a near-zero peak or when the frequencies are
    /// non-positive or not increasing.
    /// </summary>
    private static double EstimateFwhmOctaves(
        IReadOnlyList<double> freqHz, IReadOnlyList<double> y, int peakIdx)
    {
        var peak    = Math.Abs(y[peakIdx]);
        if (peak < 1e-6) return 0;
        var halfMax = peak * 0.5;

        var lo = peakIdx;
        while (lo > 0 && Math.Abs(y[lo]) > halfMax) lo--;
        var hi = peakIdx;
        while (hi < y.Count - 1 && Math.Abs(y[hi]) > halfMax) hi++;

        var f0 = freqHz[Math.Clamp(lo, 0, freqHz.Count - 1)];
        var f1 = freqHz[Math.Clamp(hi, 0, freqHz.Count - 1)];
        if (f0 <= 0 || f1 <= f0) return 0;
        return Math.Log2(f1 / f0);
    }

    // Broad region: runs của điểm có |wideError| ≥ threshold, chiều rộng ≥ MinRegionOctaves
    private IReadOnlyList<ErrorRegion> FindBroadRegions(
        IReadOnlyList<double> freqHz,
        IReadOnlyList<double> wideError)
    {
        var n   = freqHz.Count;
        var inR = new bool[n];
        for (var i = 0; i < n; i++)
            inR[i] = Math.Abs(wideError[i]) >= 1.2;

        var regions = new List<ErrorRegion>();
        var i2 = 0;
        while (i2 < n)
        {
            // Each run is a stretch of consecutive points with smoothed magnitude at least 1.2 dB;
            // end is one past the run.
            if (!inR[i2]) { i2++; continue; }
            var start = i2;
            while (i2 < n && inR[i2]) i2++;
            var end = i2;

            var f0 = freqHz[start];
            var f1 = freqHz[end - 1];
            var oct = Math.Log2(f1 / f0);
            // i2 already sits past the run, so skipping a short run cannot loop. For example, a
            // run from 1000 Hz to 1200 Hz, about 0.26 octave, is dropped under the 0.32 default.
            if (oct < MinRegionOctaves) continue;

            // Tìm dB lớn nhất trong region
            var maxAbs = 0.0;
            var maxSigned = 0.0;
            var peakF = f0;
            for (var k = start; k < end; k++)
            {
                // Strict greater-than keeps the first point of a tie as the peak frequency.
                if (Math.Abs(wideError[k]) > maxAbs) { maxAbs = Math.Abs(wideError[k]); maxSigned = wideError[k]; peakF = freqHz[k]; }
            }

            regions.Add(new ErrorRegion
            {
                FrequencyStartHz = f0,
                FrequencyEndHz   = f1,
                PeakFrequencyHz  = peakF,
                MaxAbsErrorDb    = maxAbs,
                SignedMaxErrorDb = maxSigned,
                BandwidthOctaves = oct,
                Kind             = ErrorRegionKind.Broad
            });
        }
        return regions;
    }
}

/// <summary>Kết quả phân tích error map (response-type residual).</summary>
public sealed class ResponseErrorResult
{
    /// <summary>
    /// These arrays are index-aligned with the measured frequency grid.
    /// </summary>
    public double[]  FrequenciesHz          { get; init; } = Array.Empty<double>();
    public double[]  ErrorDb                { get; init; } = Array.Empty<double>();
    public double[]  WideSmoothedErrorDb    { get; init; } = Array.Empty<double>();
    public double[]  TargetDbOnMeasuredGrid { get; init; } = Array.Empty<double>();
    public IReadOnlyList<ErrorRegion> SignificantPeaks { get; init; } = Array.Empty<ErrorRegion>();
    public IReadOnlyList<ErrorRegion> BroadRegions     { get; init; } = Array.Empty<ErrorRegion>();

    /// <summary>
    /// Shared instance that Analyze returns for an empty measured response.
    /// </summary>
    public static ResponseErrorResult Empty { get; } = new()
    {
        FrequenciesHz          = Array.Empty<double>(),
        ErrorDb                = Array.Empty<double>(),
        WideSmoothedErrorDb    = Array.Empty<double>(),
        TargetDbOnMeasuredGrid = Array.Empty<double>(),
        SignificantPeaks       = Array.Empty<ErrorRegion>(),
        BroadRegions           = Array.Empty<ErrorRegion>()
    };
}

/// <summary>Vùng error đơn lẻ (peak hoặc broad region).</summary>
public sealed class ErrorRegion
{
    public double          FrequencyStartHz  { get; init; }
    public double          FrequencyEndHz    { get; init; }
    public double          PeakFrequencyHz   { get; init; }
    public double          MaxAbsErrorDb     { get; init; }
    public double          SignedMaxErrorDb  { get; init; }
    /// <summary>
    /// For broad regions this is the run's span. For peaks it is the half-maximum width, and start
    /// and end frequencies coincide.
    /// </summary>
    public double          BandwidthOctaves  { get; init; }
    public ErrorRegionKind Kind              { get; init; }
}
