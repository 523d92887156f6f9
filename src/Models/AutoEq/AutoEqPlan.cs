using System;
using System.Collections.Generic;
using System.Linq;

namespace MineLix.Models.AutoEq;

/// <summary>
/// A point-in-time advisory plan for AutoEq filter synthesis.
/// </summary>
public sealed record AutoEqPlan
{
    public DateTime CreatedAtUtc { get; init; }

    /// <summary>
    /// Top-level session identity.
    /// </summary>
    public string SessionFingerprint { get; init; }

    /// <summary>
    /// Identity for the locked Target.
    /// </summary>
    public string TargetFingerprint { get; init; }

    /// <summary>
    /// Identity for locked Snapshot Before / After data.
    /// </summary>
    public string MeasurementFingerprint { get; init; }

    /// <summary>
    /// Defaults to an empty array rather than null, so a plan with no filters can be enumerated
    /// directly.
    /// </summary>
    public IReadOnlyList<AutoEqPeqFilter> Filters { get; init; } =
        Array.Empty<AutoEqPeqFilter>();

    /// <summary>
    /// Maximum boost in dB.
    /// </summary>
    public double MaxBoostDb { get; init; }

    /// <summary>
    /// Maximum cut (negative dB value) in dB.
    /// </summary>
    public double MaxCutDb { get; init; }

    public double RequiredHeadroomDb { get; init; }

    public AutoEqSolverStatus SolverStatus { get; init; }

    public IReadOnlyList<string> WarningMessages { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Frequency grid for the Db arrays below; each Db value pairs with the frequency at the same
    /// index. All four default to empty rather than null.
    /// </summary>
    public double[] PredictedFrequencyHz { get; init; } = Array.Empty<double>();

    public double[] PredictedBeforeDb { get; init; } = Array.Empty<double>();

    public double[] TargetDb { get; init; } = Array.Empty<double>();

    /// <summary>
    /// Predicted after = before + sum of PEQ responses.
    /// </summary>
    public double[] PredictedAfterDb { get; init; } = Array.Empty<double>();

    /// <summary>
    /// Stable plan fingerprint derived from the plan identity plus filter parameters.
    /// </summary>
    public string PlanFingerprint { get; init; }
}
