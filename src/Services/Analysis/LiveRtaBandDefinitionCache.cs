/*
 * Builds and caches fractional-octave band definitions for a live RTA, maps each band's edges onto
 * a range of FFT bins, and then turns per-bin dB spectra into per-band dB. TryEnsure must succeed
 * before IntegrateBandPowerDb produces real levels, because until then no bands are stored and it
 * writes nothing. TryEnsure rebuilds only when resolution, FFT size, sample rate or Nyquist
 * change. It stores the bin frequency axis alongside the bands so that integration can bound its
 * bin indices. Reset empties both arrays, which forces the next TryEnsure to rebuild.
 */
using MineLix.Models;

namespace MineLix.Services.Analysis;

/// <summary>
/// Caches fractional-octave band edges and FFT bin ↔ centre spans.
/// </summary>
public sealed class LiveRtaBandDefinitionCache
{
    /// <summary>
    /// Band edges are in Hz. BinStart and BinEnd are inclusive indices into the FFT axis, or both
    /// -1 when the axis held no finite positive frequency.
    /// </summary>
    public sealed record BandDefinition(
        double CenterHz,
        double LowHz,
        double HighHz,
        int BinStart,
        int BinEnd);

    /// <summary>
    /// Floor level written for a band with no usable bins, or for a band whose bins all fail to
    /// convert to finite positive power.
    /// </summary>
    private const double MinLevelDb = -84.0;

    private BandDefinition[] _bands = Array.Empty<BandDefinition>();
    private double[] _fftFreqHz = Array.Empty<double>();
    private int _fraction;
    private double _sampleRateHz;
    private int _fftSize;
    private double _nyquistHz;

    public IReadOnlyList<BandDefinition> Bands => _bands;
    public bool IsCached => _bands.Length > 0;

    /// <summary>
    /// Ensures cache matches the requested resolution and FFT layout.
    /// Returns false when bands cannot be built (e.g. empty FFT axis).
    /// </summary>
    public bool TryEnsure(
        IReadOnlyList<double> fftFreqHz,
        RtaDisplayResolution resolution,
        double sampleRateHz,
        int fftSize,
        double nyquistHz,
        out bool cacheHit)
    {
        cacheHit = false;
        if (fftFreqHz.Count == 0)
            return false;

        int fraction = RtaDisplayResolutionHelper.ToFraction(resolution);
        if (fraction <= 0)
            return false;

        // The bin frequency values themselves are not part of the key. Rates that differ by less
        // than 0.5 Hz count as equal.
        cacheHit = _bands.Length > 0
                   && fraction == _fraction
                   && fftSize == _fftSize
                   && Math.Abs(_sampleRateHz - sampleRateHz) < 0.5
                   && Math.Abs(_nyquistHz - nyquistHz) < 0.5;
        if (cacheHit)
            return true;

        // The grid tops out at 20 kHz or just below Nyquist, whichever is lower: Nyquist 24000
        // gives 20000, and Nyquist 8000 gives 7999.
        double maxHz = Math.Min(20000.0, nyquistHz > 1.0 ? nyquistHz - 1.0 : nyquistHz);
        // Half-band ratio: edges sit at centre / half and centre * half, so each band spans
        // 2^(1/fraction). For fraction 3, half is about 1.1225, and a 1000 Hz band runs from about
        // 891 to 1122 Hz.
        double half = Math.Pow(2.0, 0.5 / fraction);
        // BuildBandCenters takes the lowest band's lower edge, so the first centre lands on the
        // 31.5 Hz band and the grid runs through the 1 kHz band (nominally 1008 Hz) that the mic
        // calibration looks for.
        IReadOnlyList<double> centers = RtaFractionalOctaveBanding.BuildBandCenters(31.5 / half, maxHz, fraction);
        if (centers.Count == 0)
            return false;

        var built = new List<BandDefinition>(centers.Count);
        foreach (double center in centers)
        {
            double lo = center / half;
            double hi = center * half;
            // A band with no bin inside its edges is still added, using the nearest bin or -1, so
            // band indices stay aligned with the centre list.
            TryResolveBinSpan(fftFreqHz, lo, hi, center, out int binStart, out int binEnd);
            built.Add(new BandDefinition(center, lo, hi, binStart, binEnd));
        }

        _bands = built.ToArray();
        // A double[] argument is kept by reference rather than copied, so later writes to that
        // array by the caller change the stored axis.
        _fftFreqHz = fftFreqHz as double[] ?? fftFreqHz.ToArray();
        _fraction = fraction;
        _sampleRateHz = sampleRateHz;
        _fftSize = fftSize;
        _nyquistHz = nyquistHz;
        cacheHit = false;
        return _bands.Length > 0;
    }

    /// <summary>Integrates dB-per-bin spectrum into band dB using cached bin spans.</summary>
    public int IntegrateBandPowerDb(ReadOnlySpan<double> fftDb, Span<double> bandDbOut)
    {
        // Writes at most as many bands as the output span holds and returns that count; slots past
        // it are left untouched.
        int bandCount = Math.Min(_bands.Length, bandDbOut.Length);
        // Bin indices are bounded by whichever is shorter, the spectrum or the cached axis.
        int fftLen = Math.Min(fftDb.Length, _fftFreqHz.Length);

        for (int i = 0; i < bandCount; i++)
        {
            BandDefinition band = _bands[i];
            if (fftLen == 0 || band.BinStart < 0 || band.BinEnd < 0)
            {
                bandDbOut[i] = MinLevelDb;
                continue;
            }

            // Clamping keeps spans built for a longer axis inside a shorter spectrum; a span lying
            // wholly past the end collapses onto the last bin.
            int start = Math.Clamp(band.BinStart, 0, fftLen - 1);
            int end = Math.Clamp(band.BinEnd, start, fftLen - 1);
            double powerSum = 0;
            int count = 0;
            for (int bin = start; bin <= end; bin++)
            {
                double db = fftDb[bin];
                if (!double.IsFinite(db))
                    continue;
                // Power is summed, not dB: two bins at -20 dB give 0.01 + 0.01 = 0.02, which is
                // about -17.0 dB. Because bins are summed rather than averaged, a band with more
                // bins reads higher for the same per-bin level.
                double linear = Math.Pow(10.0, db / 10.0);
                if (!double.IsFinite(linear) || linear <= 0)
                    continue;
                powerSum += linear;
                count++;
            }

            bandDbOut[i] = count > 0 && powerSum > 0 && double.IsFinite(powerSum)
                ? 10.0 * Math.Log10(powerSum)
                : MinLevelDb;
        }

        return bandCount;
    }

    /// <summary>
    /// Returns a new array on each call, in band order.
    /// </summary>
    public double[] CopyCenterHz()
    {
        var centers = new double[_bands.Length];
        for (int i = 0; i < _bands.Length; i++)
            centers[i] = _bands[i].CenterHz;
        return centers;
    }

    /// <summary>
    /// The fraction, rate and size fields are left as they were; the empty band array alone makes
    /// the next TryEnsure miss.
    /// </summary>
    public void Reset()
    {
        _bands = Array.Empty<BandDefinition>();
        _fftFreqHz = Array.Empty<double>();
    }

    private static void TryResolveBinSpan(
        IReadOnlyList<double> fftFreqHz,
        double lowHz,
        double highHz,
        double centerHz,
        out int binStart,
        out int binEnd)
    {
        binStart = -1;
        binEnd = -1;
        // The tolerance, at least 1e-6 Hz, lets a bin lying exactly on a band edge count despite
        // rounding in the edge calculation.
        double tol = Math.Max(1e-6, centerHz * 1e-9);

        for (int bin = 0; bin < fftFreqHz.Count; bin++)
        {
            double freq = fftFreqHz[bin];
            if (!double.IsFinite(freq) || freq <= 0)
                continue;
            if (freq < lowHz - tol)
                continue;
            // The early break relies on the axis being in ascending frequency order.
            if (freq > highHz + tol)
                break;
            if (binStart < 0)
                binStart = bin;
            binEnd = bin;
        }

        if (binStart >= 0)
            return;

        // No bin fell inside the band, as happens for narrow low bands on a coarse FFT, so the
        // single bin closest in log frequency is used instead. With bins 46.875 Hz apart, the 31.5
        // Hz band holds none, and bin 1 (46.875 Hz) is picked because bin 0 at 0 Hz is skipped. On
        // a tie the lower bin is kept.
        int nearest = -1;
        double nearestDist = double.MaxValue;
        double logCenter = Math.Log(centerHz);
        for (int bin = 0; bin < fftFreqHz.Count; bin++)
        {
            double freq = fftFreqHz[bin];
            if (!double.IsFinite(freq) || freq <= 0)
                continue;
            double dist = Math.Abs(Math.Log(freq) - logCenter);
            if (dist < nearestDist)
            {
                nearestDist = dist;
                nearest = bin;
            }
        }

        // An axis with no finite positive frequency leaves both indices at -1, which integration
        // turns into the floor level.
        if (nearest < 0)
            return;
        binStart = nearest;
        binEnd = nearest;
    }
}
