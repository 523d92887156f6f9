/*
 * Turns one FFT frame into banded display levels. It gets band definitions from the cache, sums
 * bin power into the bands, smooths the band levels across frames, and then applies peak and max
 * hold. Averaging runs before the holds, so the holds follow the smoothed levels rather than the
 * raw ones. The band cache, smoother and hold state keep their state between calls; Reset clears
 * all of it, while ResetMaxHold clears only the max hold.
 */
using System.Collections.Generic;
using System.Linq;
using MineLix.Models;

namespace MineLix.Services.Analysis;

/// <summary>
/// FFT frame → banded chart data. Band definitions and integration caches reused across frames.
/// </summary>
public sealed class LiveRtaSpectrumRenderProcessor
{
    private readonly LiveRtaBandDefinitionCache _bandCache = new();
    private readonly LiveRtaSpectrumBandHoldState _holdState = new();
    private readonly RtaSpectrumDisplaySmoother _averager = new();
    /// <summary>
    /// Reused buffer for the integrated band levels, reallocated only when the band count changes.
    /// </summary>
    private double[] _integratedBandDb = [];

    public LiveRtaBandDefinitionCache BandCache => _bandCache;

    internal LiveRtaSpectrumBandHoldState HoldState => _holdState;

    public void Reset()
    {
        _bandCache.Reset();
        _holdState.ResetAll();
        _averager.Reset();
        _integratedBandDb = [];
    }

    public void ResetMaxHold() => _holdState.ResetMaxHold();

    public bool TryProcessFftFrame(
        IReadOnlyList<double> fftFreqHz,
        IReadOnlyList<double> fftDb,
        RtaDisplayResolution bandResolution,
        double sampleRateHz,
        int fftSize,
        double nyquistHz,
        int averageDepth,
        bool peakHoldEnabled,
        bool maxHoldEnabled,
        out double[] centerHz,
        out double[] displayDb,
        out bool bandCacheHit,
        out double averageAlpha)
    {
        // All out values are set before any early return, and averageAlpha is filled in even when
        // the call fails.
        centerHz = [];
        displayDb = [];
        bandCacheHit = false;
        averageAlpha = LiveRtaSpectrumViewHelper.MapAverageDepthToAlpha(averageDepth);

        if (fftFreqHz.Count == 0 || fftFreqHz.Count != fftDb.Count)
        {
            return false;
        }

        if (!_bandCache.TryEnsure(fftFreqHz, bandResolution, sampleRateHz, fftSize, nyquistHz, out bandCacheHit))
        {
            return false;
        }

        var bands = _bandCache.Bands.Count;
        if (bands == 0)
        {
            return false;
        }

        if (_integratedBandDb.Length != bands)
        {
            _integratedBandDb = new double[bands];
        }

        // An array input is used as it is, and any other list is copied into an array first.
        _bandCache.IntegrateBandPowerDb(fftDb as double[] ?? fftDb.ToArray(), _integratedBandDb);
        centerHz = _bandCache.CopyCenterHz();

        // A depth of 1 or less selects no averaging; larger depths select exponential averaging
        // with the alpha taken from the same depth.
        var averagingKind = LiveRtaSpectrumViewHelper.MapAverageDepthToKind(averageDepth);
        _averager.Configure(averagingKind, averageAlpha);
        var averaged = _averager.SmoothDb(centerHz, _integratedBandDb, 0);
        displayDb = _holdState.Apply(centerHz, averaged, peakHoldEnabled, maxHoldEnabled);

        // Reports success only when the hold state returned data, which it does not do when the
        // band and level counts disagree.
        return displayDb.Length > 0;
    }
}
