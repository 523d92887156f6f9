using MineLix.Models;
using MineLix.Services.Analysis;

namespace MineLix.Services.Ui;

/// <summary>
/// Shared polarity resolution for FIR gate vs Auto FIR / TF evidence.
/// </summary>
public static class MeasurementPolarityGateHelper
{
    public const string BlockedPolarityStateMismatch =
        "Auto FIR blocked because FIR gate has no polarity state, but measurement overlay shows polarity. Please re-sync measurement state or re-run measurement.";

    /// <summary>
    /// Use cached overlay report when signed IR still gave Unknown (e.g. strong |r| but overlay already resolved).
    /// </summary>
    public static MeasuredPolarityReport ResolveForFirGate(
        SweepMeasurementResult result,
        bool isAcousticTf,
        double alignmentCorrelation,
        MeasuredPolarityReport? cachedReport = null)
    {
        // A cached overlay report is reused only when it already resolved polarity. An Unknown
        // cache is ignored and polarity is re-evaluated from the result.
        if (cachedReport is { IsKnown: true })
        {
            return cachedReport;
        }

        // A NaN or infinite caller correlation falls back to the correlation stored on the result.
        double correlation = double.IsFinite(alignmentCorrelation)
            ? alignmentCorrelation
            : result.AlignmentCorrelation;

        // Acoustic TF measurements use their own evaluator; other setups use the general one.
        return isAcousticTf
            ? MeasuredPolarityEvaluator.EvaluateForAcousticTf(result, correlation)
            : MeasuredPolarityEvaluator.Evaluate(result, correlation);
    }

    public static bool IsKnownForFirGate(
        SweepMeasurementResult? result,
        bool isAcousticTf,
        double alignmentCorrelation,
        MeasuredPolarityReport? cachedReport = null)
    {
        // Without a result, polarity is reported as not known, and no evaluation or cache lookup
        // happens.
        if (result is null)
        {
            return false;
        }

        return ResolveForFirGate(result, isAcousticTf, alignmentCorrelation, cachedReport).IsKnown;
    }

    public static MeasuredPolarityKind ResolveKindForFirGate(
        SweepMeasurementResult? result,
        bool isAcousticTf,
        double alignmentCorrelation,
        MeasuredPolarityReport? cachedReport = null)
    {
        if (result is null)
        {
            return MeasuredPolarityKind.Unknown;
        }

        return ResolveForFirGate(result, isAcousticTf, alignmentCorrelation, cachedReport).Kind;
    }

    /// <summary>
    /// Map overlay vs gate disagreement to a concrete Lab block reason for operators.
    /// </summary>
    public static string? ResolveLabPolarityBlockReason(bool polarityKnownForGate, bool overlayPolarityKnown)
    {
        // Null means no block; a string is shown to the operator as the block reason.
        if (polarityKnownForGate)
        {
            return null;
        }

        // If neither the gate nor the overlay knows polarity, the block is a plain "unknown". If
        // only the overlay knows it, the states disagree and a re-sync is needed.
        if (!overlayPolarityKnown)
        {
            return "Auto Lab FIR blocked: polarity unknown.";
        }

        return BlockedPolarityStateMismatch;
    }
}
