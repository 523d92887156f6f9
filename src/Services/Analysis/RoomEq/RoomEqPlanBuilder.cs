/*
 * Builds a parametric EQ plan that moves a room-average measurement toward a target curve. Build
 * aligns the target to the measurement's frequency grid and smooths the measurement. It can shift
 * the target by a median level offset, then limits the per-bin correction. The negated correction
 * goes to the EQ solver, whose bands are summed back into a correction curve to predict the
 * corrected response. The plan also records peak boost and cut, a suggested trim and an
 * export-ready flag. Fewer than five bins, or arrays of unequal length, yield an empty plan that
 * is not export-ready.
 */
using MineLix.Models.RoomEq;

namespace MineLix.Services.Analysis.RoomEq;

/// <summary>Builds a Room EQ plan as the correction to shape the room-average to the target curve.</summary>
public sealed class RoomEqPlanBuilder
{
    private readonly EqSolverService _solver = new();
    private readonly EqSimulationService _simulation = new();

    public RoomEqPlan Build(
        RoomEqMeasurement measurement,
        RoomEqTargetCurve target,
        RoomEqPlanOptions? options = null)
    {
        options ??= new RoomEqPlanOptions();
        var freq = measurement.FrequenciesHz;
        var measured = measurement.MeasuredDb;
        if (freq.Length < 5 || freq.Length != measured.Length)
            return EmptyPlan(target);

        var alignedTarget = RoomEqTargetGridHelper.AlignToMeasurementGrid(target, freq);
        var resampled = !RoomEqTargetGridHelper.GridsMatch(target.FrequenciesHz, freq);

        // The measurement's own smoothed curve is used only when it has one value per bin, and it
        // is cloned so later steps work on their own copy. Otherwise a Gaussian log smooth is
        // computed from the raw data.
        var smoothed = measurement.SmoothedDb.Length == freq.Length
            ? (double[])measurement.SmoothedDb.Clone()
            : MeasuredSpectrumDisplay.ApplyGaussianLogSmooth(freq, measured, options.SmoothHalfWidthOctaves);
        var shapeTarget = alignedTarget.TargetDb;
        var offset = 0.0;
        string source;
        double[] effectiveTarget;
        if (options.LevelFitMode == RoomEqTargetLevelFitMode.Absolute)
        {
            effectiveTarget = (double[])shapeTarget.Clone();
            source = "AbsoluteRoomAverage";
        }
        else
        {
            // In shape-relative mode a failed fit leaves offset at 0 and uses the unshifted
            // target. An example is fewer than three usable bins in the correction range. The
            // source label is the same whether or not the fit succeeds.
            if (RoomEqTargetLevelFitHelper.TryComputeMedianOffset(
                    freq, smoothed, shapeTarget, options.CorrectionRangeMinHz, options.CorrectionRangeMaxHz,
                    out offset, out _, out _))
            {
                effectiveTarget = RoomEqTargetLevelFitHelper.ApplyOffset(shapeTarget, offset);
                source = "ShapeRelativeRoomAverage";
            }
            else
            {
                effectiveTarget = (double[])shapeTarget.Clone();
                source = "ShapeRelativeRoomAverage";
            }
        }

        var error = RoomEqCorrectionLimiter.BuildCorrectionDb(freq, smoothed, effectiveTarget, options);
        var residual = new double[error.Length];
        for (var i = 0; i < error.Length; i++)
            residual[i] = -error[i];

        // AbsoluteMaxBands is never below 12: MaxBands 8 gives 12, and MaxBands 16 gives 16.
        var solver = _solver.Solve(freq, residual, new EqSolverOptions
        {
            MaxBands = options.MaxBands,
            AbsoluteMaxBands = Math.Max(options.MaxBands, 12),
            MaxBoostDb = options.MaxBoostDb,
            MaxCutDb = options.MaxCutDb,
            SampleRate = options.SampleRate,
            HasMicCalibration = options.HasMicCalibration,
            PreferCutPeaks = true,
        });

        var bands = solver.Bands.Select(b => new RoomEqPeqBand
        {
            Enabled = true,
            Type = RoomEqPeqBandType.Peq,
            FrequencyHz = b.FrequencyHz,
            Q = b.Q,
            GainDb = b.GainDb,
        }).ToList();

        var correctionDb = _simulation.SumPeqMagnitudeDb(freq, solver.Bands, options.SampleRate);
        var predicted = new double[measured.Length];
        // The prediction adds the simulated correction to the raw measured curve, not to the
        // smoothed one.
        for (var i = 0; i < measured.Length; i++)
            predicted[i] = measured[i] + correctionDb[i];

        // Both start at 0, so they report 0 when the correction never boosts or never cuts.
        var maxPos = 0.0;
        var maxNeg = 0.0;
        foreach (var db in correctionDb)
        {
            if (db > maxPos) maxPos = db;
            if (db < maxNeg) maxNeg = db;
        }

        // Trim leaves one dB of headroom above the largest boost, rounded up to a whole dB and
        // negated. A 4.3 dB peak boost gives -Math.Ceiling(5.3) = -6, and with no boost the trim
        // is -1.
        var trim = -Math.Ceiling(maxPos + 1.0);
        // Readiness tests the limited error, not the solver's result, against the boost and cut
        // limits with the 0.25 argument; it also requires a trusted measurement and at least one
        // band.
        var exportReady = measurement.IsTrustedForEq
            && bands.Count > 0
            && !RoomEqCorrectionLimiter.IsExcessive(error, options.MaxBoostDb, options.MaxCutDb, 0.25);

        return new RoomEqPlan
        {
            Target = alignedTarget,
            Bands = bands,
            CorrectionDb = correctionDb,
            PredictedDb = predicted,
            RecommendedTrimDb = trim,
            ExportReady = exportReady,
            MaxPositiveBoostDb = maxPos,
            MaxNegativeCutDb = maxNeg,
            TargetLevelFitOffsetDb = offset,
            CorrectionSource = source,
            TargetGridResampled = resampled,
        };
    }

    private static RoomEqPlan EmptyPlan(RoomEqTargetCurve target)
    {
        return new RoomEqPlan
        {
            Target = target,
            ExportReady = false,
        };
    }
}
