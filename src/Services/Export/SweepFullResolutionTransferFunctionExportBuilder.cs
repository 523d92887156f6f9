/*
 * Builds an exportable transfer-function snapshot from a sweep measurement at its native bin
 * resolution, without resampling. When frozen complex real/imag data matches the frequency array,
 * magnitude and phase come from it. Otherwise the stored magnitude and phase radians are used. In
 * delay-compensated mode the measured delay is added back as linear phase, the result is wrapped,
 * and zero delay metadata is reported. The snapshot succeeds only if its own TryValidate passes.
 * The file also rebuilds impulse responses by inverse FFT, from either frozen complex bins or
 * exported magnitude/phase, and provides correlation and peak helpers for comparing them.
 */
using System;
using System.Linq;
using MathNet.Numerics;
using MathNet.Numerics.IntegralTransforms;
using MineLix.Models;

namespace MineLix.Services.Export;

/// <summary>
/// Builds <see cref="TransferFunctionExportSnapshot"/> from true sweep TF output without grid resampling.
/// </summary>
public static class SweepFullResolutionTransferFunctionExportBuilder
{
    private const double RadToDeg = 180.0 / Math.PI;

    public static bool TryCreate(
        SweepMeasurementResult result,
        string traceName,
        string? dataSourceDescription,
        string? sessionId,
        out TransferFunctionExportSnapshot? snapshot,
        out string? errorMessage,
        SmaartFullResolutionPhaseMode phaseMode = SmaartFullResolutionPhaseMode.RawPhaseWithDelayMetadata)
    {
        snapshot = null;
        errorMessage = null;
        if (result is null)
        {
            errorMessage = "Chưa có kết quả Sweep TF để xuất Full Resolution.";
            return false;
        }

        var freq = result.FrequenciesHz;
        double[] magDb;
        double[] phaseDeg;

        // The complex path requires real and imaginary arrays that are non-empty and exactly as
        // long as the frequency array.
        var hasComplex = result.FrozenTransferReal is { Length: > 0 } &&
                         result.FrozenTransferImag is { Length: > 0 } &&
                         result.FrozenTransferReal.Length == result.FrozenTransferImag!.Length &&
                         result.FrozenTransferReal.Length == result.FrequenciesHz.Length;

        if (hasComplex)
        {
            magDb = new double[freq.Length];
            phaseDeg = new double[freq.Length];
            for (var i = 0; i < freq.Length; i++)
            {
                var re = result.FrozenTransferReal![i];
                var im = result.FrozenTransferImag![i];
                var mag = Math.Sqrt((re * re) + (im * im));
                // Clamping to 1e-12 keeps the log finite, so zero magnitude becomes -240 dB.
                magDb[i] = 20.0 * Math.Log10(Math.Max(mag, 1e-12));
                var phase = Math.Atan2(im, re);
                if (phaseMode == SmaartFullResolutionPhaseMode.DelayCompensatedPhaseZeroTraceDelay)
                {
                    // A pure delay τ contributes phase -2πfτ, so adding 2πfτ cancels it. For
                    // example, 1 kHz with 2 ms adds 4π rad (720°), which WrapDeg then folds away.
                    phase += 2.0 * Math.PI * freq[i] * (result.TotalMeasuredDelayMs / 1000.0);
                    phaseDeg[i] = WrapDeg(phase * RadToDeg);
                }
                else
                {
                    // Atan2 already returns (-π, π], so raw phase needs no wrapping.
                    phaseDeg[i] = phase * RadToDeg;
                }
            }
        }
        else
        {
            // Phase radians are indexed by the frequency count, so they must be at least that
            // long. Only the magnitude length is checked below.
            magDb = result.AbsoluteMagnitudeDb;
            var phaseRad = result.PhaseRadians;
            phaseDeg = new double[freq.Length];
            if (phaseMode == SmaartFullResolutionPhaseMode.DelayCompensatedPhaseZeroTraceDelay)
            {
                var totalDelayMs = result.TotalMeasuredDelayMs;
                for (var i = 0; i < freq.Length; i++)
                {
                    var compensated = phaseRad[i] + 2.0 * Math.PI * freq[i] * (totalDelayMs / 1000.0);
                    phaseDeg[i] = WrapDeg(compensated * RadToDeg);
                }
            }
            else
            {
                for (var i = 0; i < freq.Length; i++)
                {
                    phaseDeg[i] = phaseRad[i] * RadToDeg;
                }
            }
        }

        if (freq.Length == 0 || magDb.Length != freq.Length)
        {
            errorMessage = "Sweep Full Resolution arrays empty or mismatched.";
            return false;
        }

        // Without a recorded FFT size, twice the bin count is used, with a minimum of 1024. For
        // example, 513 bins gives 1026. Bin spacing is sampleRate / fftSize, e.g. 48000 / 65536 ≈
        // 0.732 Hz.
        var fftSize = result.DeconvolutionFftSize > 0
            ? result.DeconvolutionFftSize
            : Math.Max(freq.Length * 2, 1024);
        var sampleRateRaw = result.SampleRate > 0 ? result.SampleRate : 48_000d;
        var binSpacingHz = fftSize > 0 ? sampleRateRaw / fftSize : 0d;
        // In compensated mode the delay is already folded into the phase, so reporting it again
        // would apply it twice.
        var exportedDelayMs = phaseMode == SmaartFullResolutionPhaseMode.DelayCompensatedPhaseZeroTraceDelay
            ? 0d
            : result.TotalMeasuredDelayMs;
        // An empty id is replaced with a fresh one, so the audit always carries a non-empty
        // snapshot id.
        var sourceComplexSnapshotId = result.SourceComplexSnapshotId == Guid.Empty
            ? Guid.NewGuid()
            : result.SourceComplexSnapshotId;

        var fullResolutionAudit = new SmaartFullResolutionExportAudit
        {
            SourceComplexSnapshotId = sourceComplexSnapshotId,
            FftSize = fftSize,
            SampleRateHz = (int)Math.Round(sampleRateRaw),
            BinSpacingHz = binSpacingHz,
            ExportedBinCount = freq.Length,
            PhaseMode = phaseMode,
            DelayMetadataMs = exportedDelayMs,
            IsDisplayResampled = false,
            IsSmoothed = false
        };

        snapshot = new TransferFunctionExportSnapshot
        {
            SourceKind = TransferFunctionSourceKind.Sweep,
            DataSourceDescription = dataSourceDescription,
            TraceName = traceName,
            SessionId = sessionId,
            CapturedUtc = DateTimeOffset.UtcNow,
            SampleRateHz = (int)Math.Round(sampleRateRaw),
            FftSize = fftSize,
            SmoothingLabel = "Off",
            EffectiveDelayMs = exportedDelayMs,
            IsPolarityInverted = false,
            FrequenciesHz = Clone(freq),
            MagnitudesDb = Clone(magDb),
            PhasesDegrees = phaseDeg,
            CoherenceValues = null,
            HasTrueCoherence = false,
            IsFrozen = true,
            ExportBandStartHz = null,
            ExportBandEndHz = null,
            FullResolutionAudit = fullResolutionAudit
        };

        // On failure the snapshot is cleared and errorMessage keeps the text set by TryValidate.
        if (!snapshot.TryValidate(out errorMessage))
        {
            snapshot = null;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Live Full Resolution IR: rebuild from frozen complex TF only (never mutate Sweep UI magnitude/gate).
    /// </summary>
    public static double[] ReconstructGatedIrFromFrozenComplex(SweepMeasurementResult result)
    {
        var re = result.FrozenTransferReal;
        var im = result.FrozenTransferImag;
        if (re is not { Length: > 0 } || im is not { Length: > 0 } || re.Length != im.Length)
        {
            // The fallback uses MagnitudeDb, not AbsoluteMagnitudeDb. Its FFT size defaults to
            // twice the bin count without the 1024 minimum.
            return ReconstructIrFromExportedTf(
                result.FrequenciesHz,
                result.MagnitudeDb,
                result.PhaseRadians.Select(r => r * RadToDeg).ToArray(),
                result.DeconvolutionFftSize > 0 ? result.DeconvolutionFftSize : result.FrequenciesHz.Length * 2,
                result.SampleRate);
        }

        var fftSize = result.DeconvolutionFftSize > 0 ? result.DeconvolutionFftSize : Math.Max(re.Length * 2, 1024);
        var spectrum = new Complex32[fftSize];
        var n2 = fftSize / 2;
        for (var i = 0; i < re.Length && i < n2; i++)
        {
            // Frozen element i goes to bin i+1, so DC and Nyquist stay zero and elements that
            // would reach bin n2 or beyond are dropped.
            var bin = i + 1;
            if (bin >= n2)
            {
                break;
            }

            spectrum[bin] = new Complex32((float)re[i], (float)im[i]);
            // Mirroring each bin as its conjugate makes the spectrum Hermitian, so the inverse
            // transform is real and only the real part is kept.
            spectrum[fftSize - bin] = Complex32.Conjugate(spectrum[bin]);
        }

        Fourier.Inverse(spectrum);
        var ir = new double[fftSize];
        for (var i = 0; i < fftSize; i++)
        {
            ir[i] = spectrum[i].Real;
        }

        return ir;
    }

    public static double[] ReconstructIrFromExportedTf(
        double[] frequenciesHz,
        double[] magnitudesDb,
        double[] phasesDegrees,
        int fftSize,
        double sampleRateHz)
    {
        if (frequenciesHz.Length == 0 || fftSize < 8 || !(sampleRateHz > 0))
        {
            return Array.Empty<double>();
        }

        var spectrum = new Complex32[fftSize];
        var n2 = fftSize / 2;
        for (var i = 0; i < frequenciesHz.Length; i++)
        {
            var fHz = frequenciesHz[i];
            if (fHz < 0 || !double.IsFinite(magnitudesDb[i]) || !double.IsFinite(phasesDegrees[i]))
            {
                continue;
            }

            // Each frequency maps to its nearest bin. For example, 1000 Hz with N=65536 at 48 kHz
            // gives 1365.33, which rounds to 1365. Later points landing on the same bin overwrite
            // earlier ones, and bins with no source stay zero.
            var bin = (int)Math.Round(fHz * fftSize / sampleRateHz);
            // The unsigned cast rejects negative bins and bins past Nyquist in one comparison.
            if ((uint)bin > (uint)n2)
            {
                continue;
            }

            var linear = Math.Pow(10.0, magnitudesDb[i] / 20.0);
            var phaseRad = phasesDegrees[i] * Math.PI / 180.0;
            var cplx = new Complex32(
                (float)(linear * Math.Cos(phaseRad)),
                (float)(linear * Math.Sin(phaseRad)));
            spectrum[bin] = cplx;
            // DC and Nyquist are their own mirrors, so only interior bins get a conjugate partner.
            if (bin > 0 && bin < n2)
            {
                spectrum[fftSize - bin] = Complex32.Conjugate(cplx);
            }
        }

        Fourier.Inverse(spectrum);
        var ir = new double[fftSize];
        for (var i = 0; i < fftSize; i++)
        {
            ir[i] = spectrum[i].Real;
        }

        return ir;
    }

    public static double NormalizedCorrelation(double[] a, double[] b, int length)
    {
        // Computes cosine similarity over the first n samples, skipping non-finite pairs. The
        // result lies in [-1, 1], and b = 2a gives 1. Fewer than 4 samples, or zero energy, gives
        // 0.
        var n = Math.Min(length, Math.Min(a.Length, b.Length));
        if (n < 4)
        {
            return 0d;
        }

        double dot = 0d, na = 0d, nb = 0d;
        for (var i = 0; i < n; i++)
        {
            var x = a[i];
            var y = b[i];
            if (!double.IsFinite(x) || !double.IsFinite(y))
            {
                continue;
            }

            dot += x * y;
            na += x * x;
            nb += y * y;
        }

        var norm = Math.Sqrt(na * nb);
        return norm > 1e-45 ? dot / norm : 0d;
    }

    public static int IndexOfAbsPeak(double[] ir, int length)
    {
        var n = Math.Min(length, ir.Length);
        // Ties keep the earliest index, and an empty or all-zero input returns 0.
        var peakIdx = 0;
        var peakVal = 0d;
        for (var i = 0; i < n; i++)
        {
            var v = Math.Abs(ir[i]);
            if (v > peakVal)
            {
                peakVal = v;
                peakIdx = i;
            }
        }

        return peakIdx;
    }

    private static double WrapDeg(double deg)
    {
        // Folds into [-180, 180]. For example, 900 becomes 180 and -540 becomes -180.
        while (deg > 180.0)
        {
            deg -= 360.0;
        }

        while (deg < -180.0)
        {
            deg += 360.0;
        }

        return deg;
    }

    private static double[] Clone(double[] source)
    {
        var copy = new double[source.Length];
        Array.Copy(source, copy, source.Length);
        return copy;
    }
}
