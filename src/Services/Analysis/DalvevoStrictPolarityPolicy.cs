using MineLix.Models;
using static MineLix.Services.Analysis.MeasuredPolarityEvaluator;

namespace MineLix.Services.Analysis;

/// <summary>
/// Phase 1.5.32 — DALVEVO single-bias final mode: lock only when system_inverted is Known.
/// Unknown must block lock/export (no false-negative "normal" fallback).
/// </summary>
public static class DalvevoStrictPolarityPolicy
{
    /// <summary>v1.0 locked threshold for measured split-band polarity confidence.</summary>
    public const double Threshold = 0.75;

    public static MeasuredPolarityReport Evaluate(SweepMeasurementResult result, double alignmentCorrelation = double.NaN)
        => MeasuredPolarityEvaluator.Evaluate(result, alignmentCorrelation);

    /// <summary>
    /// Evaluates with the default NaN alignment correlation, so no correlation is supplied to the
    /// evaluator.
    /// </summary>
    public static bool IsKnown(SweepMeasurementResult result)
    {
        var report = Evaluate(result);
        return report.IsKnown;
    }
}
