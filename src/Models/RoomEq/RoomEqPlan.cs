using System;
using System.Collections.Generic;

namespace MineLix.Models.RoomEq;

/// <summary>Room EQ result: PEQ bands, the correction they make and the predicted response.</summary>
public sealed class RoomEqPlan
{
    /// <summary>The target on the measurement grid the plan was fitted to.</summary>
    public RoomEqTargetCurve? Target { get; init; }

    public IReadOnlyList<RoomEqPeqBand> Bands { get; init; } = Array.Empty<RoomEqPeqBand>();
    public double[] CorrectionDb { get; init; } = Array.Empty<double>();
    public double[] PredictedDb { get; init; } = Array.Empty<double>();
    public double RecommendedTrimDb { get; init; }
    public bool ExportReady { get; init; }
    public double MaxPositiveBoostDb { get; init; }
    public double MaxNegativeCutDb { get; init; }
    public double TargetLevelFitOffsetDb { get; init; }
    public string CorrectionSource { get; init; } = string.Empty;
    public bool TargetGridResampled { get; init; }
}
