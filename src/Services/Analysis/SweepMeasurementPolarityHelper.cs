using MineLix.Models;

namespace MineLix.Services.Analysis;

/// <summary>
/// DALVEVO-STRICT display entry point — delegates to <see cref="DalvevoStrictPolarityPolicy"/>.
/// </summary>
public static class SweepMeasurementPolarityHelper
{
    /// <summary>
    /// Shown when the policy cannot settle a sign.
    /// </summary>
    public const string UnknownLabel = "Polarity: Unknown";

    public static bool IsPolarityKnown(SweepMeasurementResult result)
        => DalvevoStrictPolarityPolicy.IsKnown(result);

    /// <summary>True when Lab / Insert may treat polarity as a usable flip decision.</summary>
    public static bool IsPolarityKnownForLabInsert(SweepMeasurementResult result)
        => EvaluateForLabInsert(result).IsKnown;

    /// <summary>
    /// Uses the correlation stored on the result. The overload below lets a caller pass a different
    /// alignment correlation without changing the result.
    /// </summary>
    public static MeasuredPolarityReport Evaluate(SweepMeasurementResult result)
        => DalvevoStrictPolarityPolicy.Evaluate(result, result.AlignmentCorrelation);

    public static MeasuredPolarityReport Evaluate(
        SweepMeasurementResult result,
        double alignmentCorrelation)
        => DalvevoStrictPolarityPolicy.Evaluate(result, alignmentCorrelation);

    /// <summary>
    /// Lab / Insert goes through a different evaluator than the DALVEVO-STRICT path, so this can
    /// disagree with IsPolarityKnown for the same result.
    /// </summary>
    public static MeasuredPolarityReport EvaluateForLabInsert(SweepMeasurementResult result)
        => MeasuredPolarityEvaluator.EvaluateForLabInsert(result, result.AlignmentCorrelation);

    public static MeasuredPolarityReport EvaluateForAcousticTf(SweepMeasurementResult result)
        => SweepPolarityEvaluator.EvaluateForAcousticTf(result, result.AlignmentCorrelation);

    public static MeasuredPolarityReport EvaluateForAcousticTf(
        SweepMeasurementResult result,
        double alignmentCorrelation)
        => SweepPolarityEvaluator.EvaluateForAcousticTf(result, alignmentCorrelation);

    public static string FormatPolarityLine(SweepMeasurementResult result)
        => Evaluate(result).DisplayLine;

    public static string FormatPolarityLine(SweepMeasurementResult result, double alignmentCorrelation)
        => Evaluate(result, alignmentCorrelation).DisplayLine;
}
