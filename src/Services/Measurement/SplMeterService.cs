/*
 * Meters broadband level from float audio. Multi-channel frames are averaged to mono, and each
 * sample optionally passes through an A- or C-weighting IIR filter. Each squared sample then
 * updates exponential Fast and Slow mean squares, a running Leq sum and a held peak. After every
 * block, FinishBlock converts these to dB and adds CalibrationOffsetDb. Configure must run before
 * processing, because blocks are ignored while the sample rate is unset. Reset clears the
 * accumulated levels but keeps the filter design and sample rate.
 */
namespace MineLix.Services.Measurement;

/// <summary>Broadband dBFS metering with optional A/C weighting and Slow/Fast time constants.</summary>
public sealed class SplMeterService
{
    /// <summary>
    /// Fast and Slow use time constants of 125 ms and 1 s for the exponential power averaging.
    /// </summary>
    private const double TauFastSeconds = 0.125;
    private const double TauSlowSeconds = 1.0;

    private DirectFormIirFilter? _weightingFilter;
    private double _sampleRate;
    private AcousticWeightingKind _weightingKind;
    private double _alphaFast;
    private double _alphaSlow;
    private double _meanSquareFast;
    private double _meanSquareSlow;
    private bool _meanSquarePrimed;
    private double _leqSumSquares;
    private long _leqSampleCount;
    private double _peakAbs;

    /// <summary>Added to every dBFS reading so readouts align with a reference meter.</summary>
    public double CalibrationOffsetDb { get; set; }

    /// <summary>Which smoothed power (Fast or Slow) is shown as the primary SPL readout.</summary>
    public SplTimeWeightingKind TimeWeighting { get; set; }

    public double InstantSplDb { get; private set; }
    public double FastSplDb { get; private set; }
    public double SlowSplDb { get; private set; }
    public double LeqSplDb { get; private set; }
    public double PeakSplDb { get; private set; }

    /// <summary>RMS of the last block (after weighting), linear scale.</summary>
    public double LastBlockRms { get; private set; }

    /// <summary>Peak absolute sample in the last block (weighted), linear.</summary>
    public double LastPeakAbsLinear { get; private set; }

    public bool HasSplCalibrationOffset => Math.Abs(CalibrationOffsetDb) > 1e-9;

    /// <summary>
    /// Shows Slow for any TimeWeighting value other than Fast.
    /// </summary>
    public double DisplaySplDb => TimeWeighting == SplTimeWeightingKind.Fast ? FastSplDb : SlowSplDb;

    public void Reset()
    {
        _weightingFilter?.Reset();
        _meanSquareFast = 0;
        _meanSquareSlow = 0;
        _meanSquarePrimed = false;
        _leqSumSquares = 0;
        _leqSampleCount = 0;
        _peakAbs = 0;
        InstantSplDb = double.NegativeInfinity;
        FastSplDb = double.NegativeInfinity;
        SlowSplDb = double.NegativeInfinity;
        LeqSplDb = double.NegativeInfinity;
        PeakSplDb = double.NegativeInfinity;
        LastBlockRms = 0;
        LastPeakAbsLinear = 0;
    }

    public void Configure(double sampleRate, AcousticWeightingKind weighting)
    {
        if (sampleRate <= 0)
            throw new ArgumentOutOfRangeException(nameof(sampleRate));
        // Skipping the rebuild when nothing changed keeps the existing filter state and averages
        // running.
        if (Math.Abs(sampleRate - _sampleRate) < 1e-6 && weighting == _weightingKind && _weightingFilter != null)
            return;

        _sampleRate = sampleRate;
        _weightingKind = weighting;
        _weightingFilter?.Reset();

        if (weighting == AcousticWeightingKind.A)
        {
            BilinearIirDesigner.DesignAcousticAWeighting(sampleRate, out var b, out var a);
            _weightingFilter = new DirectFormIirFilter(b, a);
        }
        else if (weighting == AcousticWeightingKind.C)
        {
            BilinearIirDesigner.DesignAcousticCWeighting(sampleRate, out var b, out var a);
            _weightingFilter = new DirectFormIirFilter(b, a);
        }
        else
        {
            _weightingFilter = null;
        }

        // The per-sample smoothing factor is exp(−1/(tau·fs)). For example, at 48000 Hz Fast gives
        // exp(−1/6000) ≈ 0.999833.
        _alphaFast = Math.Exp(-1.0 / (TauFastSeconds * sampleRate));
        _alphaSlow = Math.Exp(-1.0 / (TauSlowSeconds * sampleRate));
        // A new sample rate changes the smoothing constants, so the next sample re-seeds both
        // averages.
        _meanSquarePrimed = false;
    }

    public void ProcessInterleaved(float[] interleaved, int channels) =>
        ProcessInterleaved(interleaved.AsSpan(), channels);

    public void ProcessInterleaved(ReadOnlySpan<float> interleaved, int channels)
    {
        // A buffer shorter than one frame, or a channel count below one, is ignored.
        if (channels < 1 || interleaved.Length < channels)
            return;

        if (_sampleRate <= 0)
            return;

        var frames = interleaved.Length / channels;
        if (frames == 0)
            return;

        double blockSumSq = 0;
        for (var i = 0; i < frames; i++)
        {
            double sum = 0;
            var baseIdx = i * channels;
            for (var c = 0; c < channels; c++)
                sum += interleaved[baseIdx + c];
            // Channels are averaged rather than summed, so identical channels meter at the same
            // level as one channel.
            sum /= channels;

            var y = _weightingFilter == null ? sum : _weightingFilter.Process(sum);
            var ysq = y * y;
            blockSumSq += ysq;

            // The first sample seeds both averages directly, so readings start at signal level
            // instead of ramping up from zero.
            if (!_meanSquarePrimed)
            {
                _meanSquareFast = ysq;
                _meanSquareSlow = ysq;
                _meanSquarePrimed = true;
            }
            else
            {
                _meanSquareFast = _alphaFast * _meanSquareFast + (1.0 - _alphaFast) * ysq;
                _meanSquareSlow = _alphaSlow * _meanSquareSlow + (1.0 - _alphaSlow) * ysq;
            }

            // Leq and peak accumulate across blocks until Reset, unlike the per-block instant
            // level.
            _leqSumSquares += ysq;
            _leqSampleCount++;

            var aw = Math.Abs(y);
            if (aw > _peakAbs)
                _peakAbs = aw;
        }

        FinishBlock(blockSumSq, frames);
    }

    /// <summary>Mono float buffer; same metering as multi-channel path.</summary>
    public void ProcessMono(ReadOnlySpan<float> mono)
    {
        if (_sampleRate <= 0 || mono.Length == 0)
            return;

        var frames = mono.Length;
        double blockSumSq = 0;
        for (var i = 0; i < frames; i++)
        {
            var sum = mono[i];
            var y = _weightingFilter == null ? sum : _weightingFilter.Process(sum);
            var ysq = y * y;
            blockSumSq += ysq;

            if (!_meanSquarePrimed)
            {
                _meanSquareFast = ysq;
                _meanSquareSlow = ysq;
                _meanSquarePrimed = true;
            }
            else
            {
                _meanSquareFast = _alphaFast * _meanSquareFast + (1.0 - _alphaFast) * ysq;
                _meanSquareSlow = _alphaSlow * _meanSquareSlow + (1.0 - _alphaSlow) * ysq;
            }

            _leqSumSquares += ysq;
            _leqSampleCount++;

            var aw = Math.Abs(y);
            if (aw > _peakAbs)
                _peakAbs = aw;
        }

        FinishBlock(blockSumSq, frames);
    }

    private void FinishBlock(double blockSumSq, int frames)
    {
        // Callers only reach this method with frames > 0, so the division is defined.
        var blockMeanSq = blockSumSq / frames;
        LastBlockRms = Math.Sqrt(blockMeanSq + 1e-30);
        // The epsilon floors digital silence at about −200 dB plus the offset instead of negative
        // infinity.
        InstantSplDb = 10 * Math.Log10(blockMeanSq + 1e-20) + CalibrationOffsetDb;
        FastSplDb = 10 * Math.Log10(Math.Max(_meanSquareFast, 1e-20)) + CalibrationOffsetDb;
        SlowSplDb = 10 * Math.Log10(Math.Max(_meanSquareSlow, 1e-20)) + CalibrationOffsetDb;
        var leq = _leqSampleCount > 0 ? _leqSumSquares / _leqSampleCount : 0;
        LeqSplDb = 10 * Math.Log10(leq + 1e-20) + CalibrationOffsetDb;
        // Peak is an amplitude, so it uses 20·log10, whereas the mean-square values use 10·log10.
        PeakSplDb = 20 * Math.Log10(Math.Max(_peakAbs, 1e-20)) + CalibrationOffsetDb;
        LastPeakAbsLinear = _peakAbs;
    }
}
