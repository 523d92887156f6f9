/*
 * Builds a 32768-point forward FFT of a sweep measurement's impulse response once, then derives
 * band-limited IRs from it for polarity analysis. TryCreate uses the gated IR, or the raw IR if
 * the gated one is too short. It keeps a truncated copy of that IR and records the spectrum, its
 * total one-sided energy and an impulse peak index. Each analysis method copies the cached
 * spectrum into the shared _work buffer, applies a band mask, inverse-transforms it and reads the
 * real part of the first n samples. Because _work and _irScratch are shared, calls on one instance
 * must not overlap.
 */
using System;
using MathNet.Numerics;
using MathNet.Numerics.IntegralTransforms;
using MineLix.Models;

namespace MineLix.Services.Analysis;

/// <summary>
/// Reuses one zero-padded IR spectrum for polarity FFT rungs.
/// </summary>
public sealed class SweepPolarityFftWorkspace
{
    /// <summary>
    /// IRs longer than this are truncated to their first 32768 samples, and shorter ones are
    /// zero-padded; at 48 kHz the bin spacing is 48000/32768 ≈ 1.465 Hz.
    /// </summary>
    public const int PolarityAnalysisFftSize = 32768;
    public const double SystemOnsetLowHz = 250d;
    /// <summary>
    /// The upper bound is clamped to 0.49 × sample rate in AnalyzeSystemOnset, so at 16 kHz it
    /// becomes 7840 Hz.
    /// </summary>
    public const double SystemOnsetHighHz = 8000d;

    /// <summary>
    /// Forward spectrum of the source IR; it is never written after construction, and every method
    /// masks a copy of it instead.
    /// </summary>
    private readonly Complex32[] _spectrum;
    private readonly Complex32[] _work;
    /// <summary>
    /// Receives the real part of each inverse FFT; only the first _irLength entries are meaningful,
    /// and the next analysis call overwrites them.
    /// </summary>
    private readonly double[] _irScratch;
    private readonly double[] _sourceIr;
    private readonly double _sampleRate;
    /// <summary>
    /// Already min(source length, 32768), so the later Math.Min calls with the FFT size return this
    /// value unchanged.
    /// </summary>
    private readonly int _irLength;
    private readonly int _impulsePeakSampleIndex;
    /// <summary>
    /// Sum of |X[k]|² over bins 0..N/2; used as the denominator for the band energy fractions.
    /// </summary>
    private readonly double _totalSpectrumEnergy;
    private readonly string _sourceIrLabel;

    private SweepPolarityFftWorkspace(
        Complex32[] spectrum,
        double[] sourceIr,
        string sourceIrLabel,
        double sampleRate,
        int irLength,
        int impulsePeakSampleIndex,
        double totalSpectrumEnergy)
    {
        _spectrum = spectrum;
        _sourceIr = sourceIr;
        _sourceIrLabel = sourceIrLabel;
        _work = new Complex32[PolarityAnalysisFftSize];
        _irScratch = new double[PolarityAnalysisFftSize];
        _sampleRate = sampleRate;
        _irLength = irLength;
        _impulsePeakSampleIndex = impulsePeakSampleIndex;
        _totalSpectrumEnergy = totalSpectrumEnergy;
    }

    public double SampleRate => _sampleRate;
    public int FftSize => PolarityAnalysisFftSize;
    public string SourceIrLabel => _sourceIrLabel;

    /// <summary>
    /// Returns a fresh array so callers can modify it without affecting the workspace.
    /// </summary>
    public double[] CopySourceIr()
    {
        var copy = new double[_irLength];
        System.Array.Copy(_sourceIr, copy, _irLength);
        return copy;
    }

    /// <summary>
    /// Returns null when the result is null, its sample rate is non-finite or below 1000 Hz, or
    /// neither IR has more than 4 samples.
    /// </summary>
    public static SweepPolarityFftWorkspace? TryCreate(SweepMeasurementResult? result)
    {
        if (result is null || !double.IsFinite(result.SampleRate) || result.SampleRate < 1000d)
        {
            return null;
        }

        // Reported through SourceIrLabel; it switches to "raw IR" only when the gated IR is
        // missing or has 4 or fewer samples.
        var sourceIrLabel = "gated IR";
        var ir = result.GatedImpulseResponse;
        double[] sourceIr;
        if (ir is { Length: > 4 })
        {
            sourceIr = ir;
        }
        else
        {
            ir = result.ImpulseResponse;
            if (ir is not { Length: > 4 })
            {
                return null;
            }

            sourceIr = ir;
            sourceIrLabel = "raw IR";
        }

        var spectrum = new Complex32[PolarityAnalysisFftSize];
        var n = Math.Min(sourceIr.Length, PolarityAnalysisFftSize);
        var sourceIrCopy = new double[n];
        for (var i = 0; i < n; i++)
        {
            sourceIrCopy[i] = sourceIr[i];
            // Samples are narrowed to float with a zero imaginary part; entries from n up to 32767
            // stay zero as padding.
            spectrum[i] = new Complex32((float)sourceIr[i], 0f);
        }

        // Math.NET's forward and inverse transforms with default options undo each other, so an
        // all-pass mask would give back the input samples.
        Fourier.Forward(spectrum);

        var bins = PolarityAnalysisFftSize / 2;
        var totalEnergy = 0d;
        // Covers DC through Nyquist inclusive (16385 bins); for a real input the
        // negative-frequency half mirrors these bins and is left out.
        for (var k = 0; k <= bins; k++)
        {
            totalEnergy += spectrum[k].MagnitudeSquared;
        }

        var peakIndex = result.ImpulsePeakSampleIndex;
        // The uint cast rejects negative and too-large indices in one test; for example, -1
        // becomes 4294967295.
        if ((uint)peakIndex >= (uint)n)
        {
            // Fallback takes the earliest sample with the largest absolute value; an all-zero IR
            // leaves index 0.
            peakIndex = 0;
            var peakAbs = 0d;
            for (var i = 0; i < n; i++)
            {
                var abs = Math.Abs(sourceIr[i]);
                if (abs > peakAbs)
                {
                    peakAbs = abs;
                    peakIndex = i;
                }
            }
        }

        return new SweepPolarityFftWorkspace(
            spectrum,
            sourceIrCopy,
            sourceIrLabel,
            result.SampleRate,
            n,
            peakIndex,
            totalEnergy);
    }

    public SweepPolarityDirectIrPreview BuildBroadbandPreview()
    {
        // An empty or missing window yields SweepPolarityDirectIrPreview.Empty instead of a
        // preview.
        var broadband = AnalyzeSystemOnset(out var window);
        if (window is null || window.Length == 0)
        {
            return SweepPolarityDirectIrPreview.Empty;
        }

        return SweepPolarityDirectIrPreview.FromWindow(
            window,
            broadband.SignedPeak,
            broadband.PeakDominance,
            broadband.CenterHz,
            broadband.PeakIndexInWindow,
            65);
    }

    /// <summary>
    /// Primary display/gain candidate on the system-onset band (250 Hz–8 kHz).
    /// </summary>
    public SweepDirectIrPolarityAnalyzer.Candidate AnalyzeSystemOnset(out double[]? previewWindow)
        => AnalyzeSystemOnset(out previewWindow, out _);

    public SweepDirectIrPolarityAnalyzer.Candidate AnalyzeSystemOnset(
        out double[]? previewWindow,
        out double[]? bandLimitedIrFull)
    {
        previewWindow = null;
        bandLimitedIrFull = null;
        const double lowHz = SystemOnsetLowHz;
        // The branch below fires only when 0.49 × sample rate is 250 Hz or less.
        var highHz = Math.Min(SystemOnsetHighHz, _sampleRate * 0.49);
        if (lowHz >= highHz)
        {
            // Uses a fixed 1000 Hz as the centre because the band is empty and has no meaningful
            // geometric mean.
            return SweepDirectIrPolarityAnalyzer.InvalidCandidatePublic(1000d, lowHz, highHz, true, 0d, 0d);
        }

        // Masking a copy keeps _spectrum intact for the next rung.
        Array.Copy(_spectrum, _work, PolarityAnalysisFftSize);
        // The mask receives only the sample rate, so lowHz and highHz here reach the analyzer as
        // band metadata only.
        SweepPolarityBandMask.ApplySystemOnsetPolarityMask(_work, _sampleRate);
        Fourier.Inverse(_work);

        var n = Math.Min(_irLength, PolarityAnalysisFftSize);
        for (var i = 0; i < n; i++)
        {
            // Imaginary parts are discarded, and samples past n are ignored, including the
            // circular wrap-around that filtering adds to the padded tail.
            _irScratch[i] = _work[i].Real;
        }

        // This is a separate copy, so it survives later calls that overwrite _irScratch.
        bandLimitedIrFull = new double[n];
        System.Array.Copy(_irScratch, bandLimitedIrFull, n);

        return SweepDirectIrPolarityAnalyzer.AnalyzePreparedIr(
            _irScratch,
            n,
            _sampleRate,
            _impulsePeakSampleIndex,
            lowHz,
            highHz,
            Math.Sqrt(lowHz * highHz),
            isPrimary: true,
            out previewWindow);
    }

    public SweepDirectIrPolarityAnalyzer.Candidate AnalyzeTaperedBand(
        double fadeInStartHz,
        double fadeInEndHz,
        double unityLowHz,
        double unityHighHz,
        double fadeOutStartHz,
        double fadeOutEndHz,
        bool isPrimary,
        out double[]? previewWindow)
    {
        // Only the unity range is validated; the fade edges go to the mask unchecked.
        previewWindow = null;
        if (unityLowHz >= unityHighHz)
        {
            return SweepDirectIrPolarityAnalyzer.InvalidCandidatePublic(
                Math.Sqrt(unityLowHz * unityHighHz),
                unityLowHz,
                unityHighHz,
                isPrimary,
                bandEnergy: 0d,
                bandSnr: 0d);
        }

        Array.Copy(_spectrum, _work, PolarityAnalysisFftSize);
        SweepPolarityBandMask.ApplyCosineTaper(
            _work,
            _sampleRate,
            fadeInStartHz,
            fadeInEndHz,
            unityLowHz,
            unityHighHz,
            fadeOutStartHz,
            fadeOutEndHz);
        Fourier.Inverse(_work);

        var n = Math.Min(_irLength, PolarityAnalysisFftSize);
        for (var i = 0; i < n; i++)
        {
            _irScratch[i] = _work[i].Real;
        }

        // Geometric mean of the unity edges; for example, 500 to 2000 Hz gives 1000 Hz.
        var centerHz = Math.Sqrt(unityLowHz * unityHighHz);
        return SweepDirectIrPolarityAnalyzer.AnalyzePreparedIr(
            _irScratch,
            n,
            _sampleRate,
            _impulsePeakSampleIndex,
            unityLowHz,
            unityHighHz,
            centerHz,
            isPrimary,
            out previewWindow);
    }

    /// <summary>
    /// Hard-edge band-limited IR copy for re-analysis.
    /// </summary>
    internal double[] BuildBandLimitedIrHardMask(double lowHz, double highHz)
    {
        // Returns a new array and leaves _irScratch alone, but still overwrites _work; lowHz and
        // highHz are not validated here.
        Array.Copy(_spectrum, _work, PolarityAnalysisFftSize);
        SweepPolarityBandMask.ApplyHardRectangular(_work, _sampleRate, lowHz, highHz);
        Fourier.Inverse(_work);
        var n = Math.Min(_irLength, PolarityAnalysisFftSize);
        var outWindow = new double[n];
        for (var i = 0; i < n; i++)
        {
            outWindow[i] = _work[i].Real;
        }

        return outWindow;
    }

    internal double[] BuildBandLimitedIrTaperedMask(
        double fadeInStartHz,
        double fadeInEndHz,
        double unityLowHz,
        double unityHighHz,
        double fadeOutStartHz,
        double fadeOutEndHz)
    {
        // Same as the hard-mask variant but with a cosine-tapered mask, so the band edges ring
        // less in time.
        Array.Copy(_spectrum, _work, PolarityAnalysisFftSize);
        SweepPolarityBandMask.ApplyCosineTaper(
            _work,
            _sampleRate,
            fadeInStartHz,
            fadeInEndHz,
            unityLowHz,
            unityHighHz,
            fadeOutStartHz,
            fadeOutEndHz);
        Fourier.Inverse(_work);
        var n = Math.Min(_irLength, PolarityAnalysisFftSize);
        var outWindow = new double[n];
        for (var i = 0; i < n; i++)
        {
            outWindow[i] = _work[i].Real;
        }

        return outWindow;
    }

    public SweepDirectIrPolarityAnalyzer.Candidate AnalyzeOctave(
        double centerHz,
        bool isPrimary,
        out double[]? previewWindow)
    {
        previewWindow = null;
        // The octave edges come from the catalog before centerHz is validated, so the check below
        // also covers NaN or non-positive centres.
        var lowHz = SweepPolarityTargetCatalog.OctaveLowHz(centerHz);
        var highHz = SweepPolarityTargetCatalog.OctaveHighHz(centerHz);
        var nyquist = _sampleRate * 0.5;
        // Keeps the top edge just below Nyquist so the band never includes the Nyquist bin at its
        // upper limit.
        highHz = Math.Min(highHz, nyquist * 0.999);
        if (!double.IsFinite(centerHz) || centerHz <= 0d || lowHz >= highHz)
        {
            return SweepDirectIrPolarityAnalyzer.InvalidCandidatePublic(centerHz, lowHz, highHz, isPrimary, bandEnergy: 0d, bandSnr: 0d);
        }

        // Energy gating uses the unmasked spectrum, before any inverse FFT, so rejected bands cost
        // no transform.
        var bandEnergy = MeasureBandEnergy(_spectrum, _sampleRate, lowHz, highHz);
        // Despite its name, this is the band's share of total spectrum energy, not a noise ratio.
        var bandSnr = _totalSpectrumEnergy > 1.0e-45d ? bandEnergy / _totalSpectrumEnergy : 0d;
        var bandFraction = Math.Max(1.0e-6d, (highHz - lowHz) / Math.Max(1.0d, nyquist));
        // The threshold grows with bandwidth: at 48 kHz a 1000 Hz band has fraction 0.0417 and a
        // minimum of 0.005, while a 50 Hz band hits the 3.5e-4 floor.
        var minSnr = Math.Max(3.5e-4d, bandFraction * 0.12d);
        if (bandSnr < minSnr)
        {
            return SweepDirectIrPolarityAnalyzer.InvalidCandidatePublic(
                centerHz,
                lowHz,
                highHz,
                isPrimary,
                bandEnergy,
                bandSnr);
        }

        Array.Copy(_spectrum, _work, PolarityAnalysisFftSize);
        SweepPolarityBandMask.ApplyHardRectangular(_work, _sampleRate, lowHz, highHz);
        Fourier.Inverse(_work);

        var n = Math.Min(_irLength, PolarityAnalysisFftSize);
        for (var i = 0; i < n; i++)
        {
            _irScratch[i] = _work[i].Real;
        }

        var candidate = SweepDirectIrPolarityAnalyzer.AnalyzePreparedIr(
            _irScratch,
            n,
            _sampleRate,
            _impulsePeakSampleIndex,
            lowHz,
            highHz,
            centerHz,
            isPrimary,
            out previewWindow);
        // Invalid analyzer results are returned as they are, keeping the analyzer's own energy
        // fields.
        if (!candidate.IsValid)
        {
            return candidate;
        }

        // Rebuilds the candidate so that BandEnergy and BandSnr carry the values measured here;
        // every other field is copied through.
        return new SweepDirectIrPolarityAnalyzer.Candidate
        {
            CenterHz = candidate.CenterHz,
            LowHz = candidate.LowHz,
            HighHz = candidate.HighHz,
            SignedPeak = candidate.SignedPeak,
            Polarity = candidate.Polarity,
            PeakDominance = candidate.PeakDominance,
            BandEnergy = bandEnergy,
            BandSnr = bandSnr,
            CandidateConfidence = candidate.CandidateConfidence,
            IsValid = true,
            IsPrimary = candidate.IsPrimary,
            PeakSampleIndex = candidate.PeakSampleIndex,
            PeakIndexInWindow = candidate.PeakIndexInWindow,
            PeakNearEdge = candidate.PeakNearEdge,
            OnsetDetail = candidate.OnsetDetail
        };
    }

    /// <summary>
    /// Counts bins whose frequency k·fs/N lies in the band, inclusive at both ends; at 48 kHz, bin
    /// 683 sits at ≈1000.5 Hz.
    /// </summary>
    private static double MeasureBandEnergy(Complex32[] spectrum, double sampleRate, double lowHz, double highHz)
    {
        var n = spectrum.Length;
        var half = n / 2;
        var energy = 0d;
        for (var k = 0; k <= half; k++)
        {
            var freq = (double)k * sampleRate / n;
            if (freq < lowHz || freq > highHz)
            {
                continue;
            }

            energy += spectrum[k].MagnitudeSquared;
        }

        return energy;
    }

    public double MeasureTaperedBandEnergyFraction(
        double fadeInStartHz,
        double fadeInEndHz,
        double unityLowHz,
        double unityHighHz,
        double fadeOutStartHz,
        double fadeOutEndHz)
    {
        // A near-silent spectrum returns 0 rather than dividing by almost nothing.
        if (_totalSpectrumEnergy <= 1.0e-45d)
        {
            return 0d;
        }

        var n = _spectrum.Length;
        var half = n / 2;
        var weightedEnergy = 0d;
        for (var k = 0; k <= half; k++)
        {
            var freq = (double)k * _sampleRate / n;
            var weight = SweepPolarityBandMask.WeightAt(
                freq,
                fadeInStartHz,
                fadeInEndHz,
                unityLowHz,
                unityHighHz,
                fadeOutStartHz,
                fadeOutEndHz);
            // Bins with zero or negative weight contribute nothing and are skipped.
            if (weight <= 0d)
            {
                continue;
            }

            // The weight is squared because the mask scales amplitude, and energy goes with
            // amplitude squared.
            weightedEnergy += _spectrum[k].MagnitudeSquared * weight * weight;
        }

        return weightedEnergy / _totalSpectrumEnergy;
    }
}
