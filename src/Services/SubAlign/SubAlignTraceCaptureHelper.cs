/*
 * Turns a sweep measurement into a SubAlignTrace snapshot and copies traces for analysis.
 * CanCapture gates Capture by requiring a non-empty frequency axis with magnitude, phase and
 * coherence arrays of the same length. Capture then copies those arrays, counts the bins where all
 * four values are finite, stamps a new id and UTC time, and infers polarity from the caller's
 * text. CloneForAnalysis copies every array field, so an analysis that edits its copy leaves the
 * stored trace unchanged.
 */
using System;
using System.Linq;
using MineLix.Models;

namespace MineLix.Services.SubAlign;

/// <summary>
/// Immutable copy of a sweep result for SubAlign Lab — does not replace <see cref="SweepMeasurementResult"/> as the main app truth.
/// </summary>
public static class SubAlignTraceCaptureHelper
{
    /// <summary>Returns a deep clone for analysis pipelines (FULL/SUB must remain independent).</summary>
    public static SubAlignTrace CloneForAnalysis(SubAlignTrace trace)
        => new()
        {
            Id = trace.Id,
            CapturedUtc = trace.CapturedUtc,
            Label = trace.Label,
            MeasurementMode = trace.MeasurementMode,
            FrequenciesHz = (double[])trace.FrequenciesHz.Clone(),
            MagnitudeDb = (double[])trace.MagnitudeDb.Clone(),
            PhaseRadians = (double[])trace.PhaseRadians.Clone(),
            CoherenceGamma2 = (double[])trace.CoherenceGamma2.Clone(),
            DelayMs = trace.DelayMs,
            AlignmentCorrelation = trace.AlignmentCorrelation,
            PolarityLine = trace.PolarityLine,
            PolarityInverted = trace.PolarityInverted,
            ValidBinCount = trace.ValidBinCount,
            QualityKind = trace.QualityKind
        };

    public static bool CanCapture(SweepMeasurementResult? result)
    {
        // A null result, or a null or empty frequency array, gives false, so Capture returns null
        // for them.
        if (result?.FrequenciesHz == null || result.FrequenciesHz.Length == 0)
        {
            return false;
        }

        // Equal lengths are what let CountValidBins index all four arrays with one loop counter.
        if (result.MagnitudeDb.Length != result.FrequenciesHz.Length ||
            result.PhaseRadians.Length != result.FrequenciesHz.Length ||
            result.MagnitudeCoherenceGamma2.Length != result.FrequenciesHz.Length)
        {
            return false;
        }

        return true;
    }

    public static SubAlignTrace? Capture(
        SweepMeasurementResult result,
        string label,
        string measurementMode,
        string polarityLine,
        LastMeasurementQualityKind qualityKind = LastMeasurementQualityKind.Pass)
    {
        if (!CanCapture(result))
        {
            return null;
        }

        // ValidBinCount can be lower than the array length, because the arrays are copied whole,
        // non-finite bins included.
        var validBins = CountValidBins(result!);
        return new SubAlignTrace
        {
            Id = Guid.NewGuid(),
            CapturedUtc = DateTime.UtcNow,
            Label = label,
            MeasurementMode = measurementMode,
            FrequenciesHz = (double[])result!.FrequenciesHz.Clone(),
            MagnitudeDb = (double[])result.MagnitudeDb.Clone(),
            PhaseRadians = (double[])result.PhaseRadians.Clone(),
            CoherenceGamma2 = (double[])result.MagnitudeCoherenceGamma2.Clone(),
            DelayMs = result.TotalMeasuredDelayMs,
            AlignmentCorrelation = result.AlignmentCorrelation,
            PolarityLine = polarityLine,
            PolarityInverted = InferPolarityInverted(polarityLine),
            ValidBinCount = validBins,
            QualityKind = qualityKind
        };
    }

    private static int CountValidBins(SweepMeasurementResult result)
    {
        var n = result.FrequenciesHz.Length;
        var count = 0;
        // A bin counts only when frequency, magnitude, phase and coherence are all finite. A
        // single NaN in any of them excludes that bin.
        for (var i = 0; i < n; i++)
        {
            if (double.IsFinite(result.FrequenciesHz[i]) &&
                double.IsFinite(result.MagnitudeDb[i]) &&
                double.IsFinite(result.PhaseRadians[i]) &&
                double.IsFinite(result.MagnitudeCoherenceGamma2[i]))
            {
                count++;
            }
        }

        return count;
    }

    internal static bool InferPolarityInverted(string? polarityLine)
    {
        if (string.IsNullOrWhiteSpace(polarityLine))
        {
            return false;
        }

        // Matching is a case-insensitive substring search. "Inverted" or "Sub reversed 180" give
        // true, while "Normal" or blank text give false.
        var u = polarityLine.ToUpperInvariant();
        return u.Contains("INVERT", StringComparison.Ordinal) ||
               u.Contains("180", StringComparison.Ordinal) ||
               u.Contains("REVERSE", StringComparison.Ordinal);
    }
}
