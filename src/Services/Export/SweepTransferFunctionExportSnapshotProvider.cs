/*
 * Builds a frozen transfer-function export snapshot, either from a finished sweep result or from a
 * stored measurement snapshot. Both paths copy the input arrays, fill defaults for missing
 * metadata, and finish with the snapshot's own TryValidate. Any failure returns false with an
 * error message and a null snapshot. Phase aligns to the magnitude frequency grid by a plain copy
 * when the grids match, or by nearest-frequency lookup otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MineLix.Models;
using MineLix.Services.Measurement;

namespace MineLix.Services.Export;

/// <summary>
/// Builds a Transfer Function export snapshot from a completed Sweep measurement.
/// </summary>
public static class SweepTransferFunctionExportSnapshotProvider
{
    private const double RadToDeg = 180.0 / System.Math.PI;

    /// <summary>
    /// A supplied display phase curve is preferred over the result's raw phase, and quality only
    /// sets the start of the export band.
    /// </summary>
    public static bool TryCreate(
        SweepMeasurementResult? result,
        string traceName,
        string dataSourceDescription,
        string sessionId,
        string smoothingLabel,
        IReadOnlyList<double>? frozenDisplayPhaseFreqHz,
        IReadOnlyList<double>? frozenDisplayPhaseDegrees,
        out TransferFunctionExportSnapshot? snapshot,
        out string? errorMessage,
        SweepQuality quality = SweepQuality.Stable512k)
    {
        snapshot = null;
        errorMessage = null;
        if (result is null)
        {
            errorMessage = "Chưa có kết quả Sweep TF để xuất.";
            return false;
        }

        var freq = result.FrequenciesHz;
        var mag = result.AbsoluteMagnitudeDb;
        // Magnitude must be non-empty and exactly as long as the frequency grid before phase is
        // built.
        if (freq.Length == 0 || mag.Length != freq.Length)
        {
            errorMessage = "Sweep magnitude arrays are empty or mismatched.";
            return false;
        }

        var phase = BuildPhaseDegrees(result, frozenDisplayPhaseFreqHz, frozenDisplayPhaseDegrees);
        if (phase.Length != freq.Length)
        {
            errorMessage = "Sweep phase array length mismatch.";
            return false;
        }

        // Example: no deconvolution FFT size and 3000 bins give max(4096, 6000) = 6000.
        var fftSize = result.DeconvolutionFftSize > 0 ? result.DeconvolutionFftSize : System.Math.Max(4096, freq.Length * 2);
        var sweepStartHz = SweepPostAnalysisQualityEvaluator.ResolveSweepStartHz(quality);

        // For sweeps, polarity is fixed to not inverted, coherence is absent, and the capture time
        // is the moment of export.
        snapshot = new TransferFunctionExportSnapshot
        {
            SourceKind = TransferFunctionSourceKind.Sweep,
            DataSourceDescription = dataSourceDescription,
            TraceName = traceName,
            SessionId = sessionId,
            CapturedUtc = DateTimeOffset.UtcNow,
            SampleRateHz = (int)System.Math.Round(result.SampleRate),
            FftSize = fftSize,
            SmoothingLabel = string.IsNullOrWhiteSpace(smoothingLabel) ? "Off" : smoothingLabel,
            EffectiveDelayMs = result.TotalMeasuredDelayMs,
            IsPolarityInverted = false,
            FrequenciesHz = Clone(freq),
            MagnitudesDb = Clone(mag),
            PhasesDegrees = phase,
            CoherenceValues = null,
            HasTrueCoherence = false,
            IsFrozen = true,
            ExportBandStartHz = sweepStartHz,
            ExportBandEndHz = 20000d,
        };

        if (!snapshot.TryValidate(out errorMessage))
        {
            snapshot = null;
            return false;
        }

        return true;
    }

    public static bool TryCreateFromMeasurementSnapshot(
        MeasurementSnapshot? stripSnapshot,
        string displayName,
        string smoothingLabel,
        int sampleRateHz,
        out TransferFunctionExportSnapshot? snapshot,
        out string? errorMessage)
    {
        snapshot = null;
        errorMessage = null;
        if (stripSnapshot is null)
        {
            errorMessage = "Snapshot không hợp lệ.";
            return false;
        }

        var mag = stripSnapshot.MagnitudeDb;
        var magF = stripSnapshot.MagnitudeFrequenciesHz;
        if (magF.Length == 0 || mag.Length != magF.Length)
        {
            errorMessage = "Snapshot TF thiếu magnitude.";
            return false;
        }

        var phaseF = stripSnapshot.PhaseFrequenciesHz;
        var phaseD = stripSnapshot.PhaseDegrees;
        if (phaseF is null || phaseD is null || phaseF.Length == 0 || phaseD.Length != phaseF.Length)
        {
            errorMessage = "Snapshot TF thiếu phase — không xuất Transfer Function.";
            return false;
        }

        // The source counts as Noise TF when the snapshot has a noise session id or its mode text
        // contains "Noise TF" in any case; otherwise it is Sweep.
        var source = stripSnapshot.NoiseTfSessionId.HasValue ||
                     stripSnapshot.MeasurementMode.Contains("Noise TF", StringComparison.OrdinalIgnoreCase)
            ? TransferFunctionSourceKind.NoiseTf
            : TransferFunctionSourceKind.Sweep;

        // Phase must land on the magnitude grid, so it is copied as-is only when both grids match
        // within tolerance, and otherwise picked bin by bin from the nearest phase frequency.
        var phaseAligned = phaseF.Length == magF.Length && FrequenciesMatch(phaseF, magF)
            ? Clone(phaseD)
            : ResampleNearest(phaseF, phaseD, magF);

        double[]? coherence = null;
        var hasCoherence = false;
        var isNoiseCapture = source == TransferFunctionSourceKind.NoiseTf;
        // Coherence is exported only for Noise TF captures, and only when its length matches the
        // magnitude grid. Otherwise it is absent and HasTrueCoherence stays false.
        if (isNoiseCapture)
        {
            var gamma2 = stripSnapshot.CoherenceGamma2;
            if (gamma2 is { Length: > 0 } g2 && g2.Length == magF.Length)
            {
                coherence = Clone(g2);
                hasCoherence = true;
            }
        }

        var name = string.IsNullOrWhiteSpace(displayName) ? stripSnapshot.Name : displayName.Trim();
        // The session id is the noise session id in invariant culture, or else the snapshot id as
        // 32 hex digits. The timestamp is relabelled as UTC without conversion. The sample rate
        // defaults to 48000 when not positive. FFT size is max(1024, 2×bins), so 700 bins give
        // 1400. Polarity counts as inverted when the polarity line contains either of two marker
        // words, ignoring case.
        snapshot = new TransferFunctionExportSnapshot
        {
            SourceKind = source,
            DataSourceDescription = $"Snapshot {name} — {(source == TransferFunctionSourceKind.NoiseTf ? "Noise TF" : "Sweep")}",
            TraceName = name,
            SessionId = stripSnapshot.NoiseTfSessionId?.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        ?? stripSnapshot.Id.ToString("N"),
            CapturedUtc = new DateTimeOffset(DateTime.SpecifyKind(stripSnapshot.TimestampUtc, DateTimeKind.Utc)),
            SampleRateHz = sampleRateHz > 0 ? sampleRateHz : 48000,
            FftSize = System.Math.Max(1024, magF.Length * 2),
            SmoothingLabel = string.IsNullOrWhiteSpace(smoothingLabel) ? "Off" : smoothingLabel,
            EffectiveDelayMs = stripSnapshot.NoiseTfEffectiveDelayMsAtCapture ?? stripSnapshot.DelayMs,
            IsPolarityInverted = stripSnapshot.PolarityLine.Contains("Invert", StringComparison.OrdinalIgnoreCase) ||
                                 stripSnapshot.PolarityLine.Contains("âm", StringComparison.OrdinalIgnoreCase),
            FrequenciesHz = Clone(magF),
            MagnitudesDb = Clone(mag),
            PhasesDegrees = phaseAligned,
            CoherenceValues = coherence,
            HasTrueCoherence = hasCoherence,
            IsFrozen = true,
            ExportBandStartHz = MineLix.Services.Analysis.PhaseExportFrequencyGrid.DefaultPhaseExportStartHz,
            ExportBandEndHz = MineLix.Services.Analysis.PhaseExportFrequencyGrid.DefaultPhaseExportLimitHz,
        };

        if (!snapshot.TryValidate(out errorMessage))
        {
            snapshot = null;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Display phase is used only when both lists are non-empty and of equal length. Otherwise the
    /// result's radian phase is converted to degrees bin by bin.
    /// </summary>
    private static double[] BuildPhaseDegrees(
        SweepMeasurementResult result,
        IReadOnlyList<double>? displayFreq,
        IReadOnlyList<double>? displayPhaseDeg)
    {
        var bins = result.FrequenciesHz.Length;
        if (displayFreq is { Count: > 0 } && displayPhaseDeg is { Count: > 0 } && displayFreq.Count == displayPhaseDeg.Count)
        {
            if (displayFreq.Count == bins && FrequenciesMatch(displayFreq, result.FrequenciesHz))
            {
                return CloneList(displayPhaseDeg);
            }

            return ResampleNearest(displayFreq, displayPhaseDeg, result.FrequenciesHz);
        }

        var rawPhase = new double[bins];
        for (var i = 0; i < bins; i++)
        {
            rawPhase[i] = result.PhaseRadians[i] * RadToDeg;
        }

        return rawPhase;
    }

    /// <summary>
    /// Tolerance is relative, 1e-6 of |a[i]| but never below 1e-6 Hz. At 1000 Hz that allows a
    /// 0.001 Hz difference.
    /// </summary>
    private static bool FrequenciesMatch(IReadOnlyList<double> a, IReadOnlyList<double> b)
    {
        if (a.Count != b.Count)
        {
            return false;
        }

        for (var i = 0; i < a.Count; i++)
        {
            if (System.Math.Abs(a[i] - b[i]) > 1e-6 * System.Math.Max(1, System.Math.Abs(a[i])))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// A brute-force search over all source bins for each target. On equal distances the strict
    /// comparison keeps the lower source index, and output length always equals the target grid.
    /// </summary>
    private static double[] ResampleNearest(IReadOnlyList<double> srcFreq, IReadOnlyList<double> srcValues, IReadOnlyList<double> targetFreq)
    {
        var output = new double[targetFreq.Count];
        for (var i = 0; i < targetFreq.Count; i++)
        {
            var targetHz = targetFreq[i];
            var bestIndex = 0;
            var bestDist = double.PositiveInfinity;
            for (var j = 0; j < srcFreq.Count; j++)
            {
                var dist = System.Math.Abs(srcFreq[j] - targetHz);
                if (dist < bestDist)
                {
                    bestDist = dist;
                    bestIndex = j;
                }
            }

            output[i] = srcValues[bestIndex];
        }

        return output;
    }

    /// <summary>
    /// A fresh array, so later changes to the caller's data do not reach the frozen snapshot.
    /// </summary>
    private static double[] Clone(double[] source)
    {
        var copy = new double[source.Length];
        Array.Copy(source, copy, source.Length);
        return copy;
    }

    /// <summary>
    /// Same copy for read-only lists, whose elements are read one by one.
    /// </summary>
    private static double[] CloneList(IReadOnlyList<double> source)
    {
        var copy = new double[source.Count];
        for (var i = 0; i < source.Count; i++)
        {
            copy[i] = source[i];
        }

        return copy;
    }
}
