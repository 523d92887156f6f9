/*
 * Builds an Auto EQ plan from far-field measurement snapshots and a target curve. It rejects the
 * request unless every gate flag passes, then averages the snapshots onto a log frequency grid and
 * interpolates the target onto that grid. It optionally smooths the average and turns
 * target-minus-measured into a sign-flipped solver error, in which small errors are zeroed and
 * deep narrow dips are capped. EqSolverService fits bands to that error. Those bands become
 * filters, and EqSimulationService predicts their summed effect for the after curve and headroom.
 * Warnings from every stage are collected into the plan's status, and the plan is fingerprinted
 * from session, target and filter values.
 */
using System.Security.Cryptography;
using System.Text;
using MineLix.Models;
using MineLix.Models.AutoEq;
using MineLix.Services.Audio;
using MineLix.Services.Ui;

namespace MineLix.Services.Analysis.AutoEq;

public sealed class AutoEqSolverService
{
    /// <summary>
    /// One solver and one simulator per service instance; BuildPlan uses the solver to fit bands
    /// and the simulator to predict the fitted filters' combined magnitude.
    /// </summary>
    private readonly EqSolverService _eqSolver = new();
    private readonly EqSimulationService _simulation = new();

    /// <summary>
    /// Returns a Failed plan if the gate fails or the snapshots cannot be averaged. Otherwise it
    /// returns Built, or BuiltWithWarnings when any warning was collected.
    /// </summary>
    public AutoEqPlan BuildPlan(
        AutoEqSessionSnapshotStore snapshots,
        AutoEqTargetCurve target,
        AutoEqSolverOptions options,
        AutoEqSolverGateInput gate)
    {
        if (!PassesGate(gate))
            return FailedPlan(gate, "Complete Auto EQ measurement steps and target first.");

        // Every array built below is indexed by this grid and has its length.
        var grid = AutoEqWeightedFarFieldBuilder.BuildLogGrid(options.MinFrequencyHz, options.MaxFrequencyHz, options.GridPointCount);
        if (!AutoEqWeightedFarFieldBuilder.TryBuildWeightedAverage(snapshots, grid, out var weightedBefore, out var measurementFp))
            return FailedPlan(gate, "Missing far-field measurement snapshots.");

        // Zip pairs each anchor frequency with its dB value; if the two lists differ in length,
        // the extra entries are dropped.
        var anchors = target.FrequencyHz.Zip(target.TargetDb, (f, db) => (f, db)).ToArray();
        var targetOnGrid = VocalTargetCurveBuilder.InterpolateAnchorsOntoGrid(grid, anchors);

        // A half-width at or below 1e-9 octaves means no smoothing. The copy keeps the plan's
        // before curve a separate array from the weighted average.
        var smoothHalfOct = OctaveSmoothingHelper.ResolveHalfWidthOct(options.Smoothing);
        var smoothed = smoothHalfOct > 1e-9
            ? MeasuredSpectrumDisplay.ApplyGaussianLogSmooth(grid, weightedBefore, smoothHalfOct)
            : (double[])weightedBefore.Clone();

        // Positive error means the measurement sits below target, e.g. target 80 dB and smoothed
        // 77 dB gives +3.
        var errorDb = new double[grid.Length];
        for (var i = 0; i < grid.Length; i++)
            errorDb[i] = targetOnGrid[i] - smoothed[i];

        var solverWarnings = new List<string>();
        // The smoothed curve is passed as the before curve, so dip depth and width are judged on
        // the smoothed response.
        var solverError = BuildSolverError(errorDb, smoothed, grid, options, solverWarnings);
        // AbsoluteMaxBands is at least 10. Both the Q floor/ceiling and the wide cap come from the
        // preferred Q range, while only the narrow-peak cap uses options.MaxQ. The high-frequency
        // limits are fixed here, not taken from options.
        var solverOptions = new EqSolverOptions
        {
            MaxBands = options.MaxFilters,
            AbsoluteMaxBands = Math.Max(options.MaxFilters, 10),
            MaxBoostDb = options.MaxBoostDb,
            MaxCutDb = options.MaxCutDb,
            MinQ = options.PreferredQMin,
            MaxQ = options.PreferredQMax,
            MaxQWideCap = options.PreferredQMax,
            MaxQNarrowPeakCap = options.MaxQ,
            MinPeakDb = options.MinErrorDb,
            GainApplication = options.CorrectionStrength,
            MergeIfWithinOctaves = options.MergeWithinOctaves,
            PreferCutPeaks = true,
            SampleRate = options.SampleRate,
            HasMicCalibration = gate.MicCalibrationReady,
            HfTrustStartHz = 10500,
            HfBoostMaxDb = 2.0,
            HfPresenceBoostCapDb = 2.0,
            MaxHfBoostBands = 2
        };

        var solvedBands = _eqSolver.Solve(grid, solverError, solverOptions).Bands;
        var filters = MapFilters(solvedBands, solverWarnings);
        // predicted is the EQ's own contribution per grid point, so adding it to the before curve
        // gives the expected after curve.
        var predicted = _simulation.SumPeqMagnitudeDb(grid, filters.Select(ToEqPeqBand).ToList(), options.SampleRate);
        var after = new double[grid.Length];
        for (var i = 0; i < grid.Length; i++)
            after[i] = smoothed[i] + predicted[i];

        // DefaultIfEmpty makes these 0 when there are no boosts or no cuts, instead of throwing on
        // an empty sequence.
        var maxBoost = filters.Where(f => f.GainDb > 0).Select(f => f.GainDb).DefaultIfEmpty(0d).Max();
        var maxCut = filters.Where(f => f.GainDb < 0).Select(f => f.GainDb).DefaultIfEmpty(0d).Min();
        var peakPredicted = predicted.Length > 0 ? predicted.Max() : 0d;
        // Only positive predicted gain needs headroom. With a 1.5 dB peak and a 1 dB margin the
        // result is 2.5 dB; an all-cut EQ needs just the margin.
        var requiredHeadroom = Math.Max(0d, peakPredicted) + options.SafetyHeadroomMarginDb;
        if (filters.Any(f => !string.IsNullOrWhiteSpace(f.SafetyWarning)))
            solverWarnings.Add("Some filters were limited by Auto EQ safety rules.");
        var status = solverWarnings.Count > 0 ? AutoEqSolverStatus.BuiltWithWarnings : AutoEqSolverStatus.Built;
        return new AutoEqPlan
        {
            CreatedAtUtc = DateTime.UtcNow,
            SessionFingerprint = gate.SessionFingerprint,
            TargetFingerprint = gate.TargetFingerprint ?? target.Fingerprint,
            MeasurementFingerprint = measurementFp,
            Filters = filters,
            MaxBoostDb = maxBoost,
            MaxCutDb = maxCut,
            RequiredHeadroomDb = requiredHeadroom,
            SolverStatus = status,
            WarningMessages = solverWarnings,
            PredictedFrequencyHz = grid,
            PredictedBeforeDb = smoothed,
            TargetDb = targetOnGrid,
            PredictedAfterDb = after,
            PlanFingerprint = ComputePlanFingerprint(gate.SessionFingerprint, gate.TargetFingerprint ?? target.Fingerprint, filters)
        };
    }

    /// <summary>
    /// All six readiness conditions must hold; any single false flag blocks the solve.
    /// </summary>
    internal static bool PassesGate(AutoEqSolverGateInput gate) =>
        gate.AutoEqReady
        && gate.HasAllValidSnapshots
        && gate.TargetReady
        && gate.MicCalibrationSatisfied
        && gate.FirVerifiedOrBypassed
        && !gate.HasUnacceptedSevereMismatch;

    /// <summary>
    /// Sets only timestamps, fingerprints, Failed status and the one message.
    /// </summary>
    private static AutoEqPlan FailedPlan(AutoEqSolverGateInput gate, string message) =>
        new()
        {
            CreatedAtUtc = DateTime.UtcNow,
            SessionFingerprint = gate.SessionFingerprint,
            TargetFingerprint = gate.TargetFingerprint,
            SolverStatus = AutoEqSolverStatus.Failed,
            WarningMessages = [message]
        };

    /// <summary>
    /// Flips the sign so a dip (measured below target) becomes negative. Points whose error
    /// magnitude is under MinErrorDb become 0. At a dip, if the depth below the average of up to
    /// four neighbours reaches the threshold and its width is under the narrow limit, the value is
    /// raised to -cap/strength. Example: cap 3, strength 0.5 gives a -6 limit, so -10 becomes -6.
    /// Strength is floored at 0.1, and the warning is added once.
    /// </summary>
    private static double[] BuildSolverError(
        double[] errorDb,
        double[] weightedBeforeDb,
        double[] grid,
        AutoEqSolverOptions options,
        List<string> warnings)
    {
        var solverError = new double[errorDb.Length];
        var deepDipCapped = false;

        for (int i = 0; i < errorDb.Length; i++)
        {
            var rawError = errorDb[i];

            if (Math.Abs(rawError) < options.MinErrorDb)
            {
                solverError[i] = 0.0;
                continue;
            }

            var solverErrorValue = -rawError;

            if (solverErrorValue < 0)
            {
                var localContext = LocalNeighborhoodAverage(weightedBeforeDb, i, radius: 2);
                var dipDepth = localContext - weightedBeforeDb[i];
                var bandwidthOct = EstimateDipBandwidthOctaves(weightedBeforeDb, grid, i);
                if (dipDepth >= options.DeepDipThresholdDb && bandwidthOct < options.NarrowDipBandwidthOctaves)
                {
                    var cappedBoost = Math.Min(options.DeepDipMaxBoostDb, options.MaxBoostDb);
                    solverErrorValue = Math.Max(solverErrorValue, -cappedBoost / Math.Max(options.CorrectionStrength, 0.1));
                    if (!deepDipCapped)
                    {
                        warnings.Add($"Deep narrow dips limited to +{options.DeepDipMaxBoostDb:0.#} dB boost.");
                        deepDipCapped = true;
                    }
                }
            }

            solverError[i] = solverErrorValue;
        }

        return solverError;
    }

    /// <summary>
    /// Averages up to radius points on each side, excluding the point itself; near the edges fewer
    /// neighbours count. A one-element array returns its own value.
    /// </summary>
    private static double LocalNeighborhoodAverage(double[] values, int index, int radius)
    {
        var total = 0.0;
        var count = 0;
        for (var j = Math.Max(0, index - radius); j <= Math.Min(values.Length - 1, index + radius); j++)
        {
            if (j == index) continue;
            total += values[j];
            count++;
        }

        return count <= 0 ? values[index] : total / count;
    }

    /// <summary>
    /// Walks outward from the dip until a value reaches 3 dB above the dip, or until the array
    /// ends, and returns the width in octaves. Example: stops at 1000 Hz and 1414 Hz give about 0.5
    /// octave. A zero or near-zero edge frequency yields 1.0.
    /// </summary>
    private static double EstimateDipBandwidthOctaves(double[] values, double[] grid, int dipIdx)
    {
        var count = values.Length;
        var shelfLevel = values[dipIdx] + 3.0;
        var leftIdx = dipIdx;
        while (leftIdx > 0 && values[leftIdx] < shelfLevel)
            leftIdx--;

        var rightIdx = dipIdx;
        while (rightIdx < count - 1 && values[rightIdx] < shelfLevel)
            rightIdx++;

        var fLeftHz = grid[Math.Clamp(leftIdx, 0, count - 1)];
        var fRightHz = grid[Math.Clamp(rightIdx, 0, count - 1)];
        if (fLeftHz < 1e-6 || fRightHz < 1e-6)
            return 1.0;

        return Math.Abs(Math.Log2(fRightHz / fLeftHz));
    }

    /// <summary>
    /// Same outward walk and octave width as EstimateDipBandwidthOctaves, taken around peakIdx.
    /// </summary>
    private static double EstimateLocalBandwidthOctaves(double[] values, double[] grid, int peakIdx)
    {
        var count = values.Length;
        var shelfLevel = values[peakIdx] + 3.0;
        var leftIdx = peakIdx;
        while (leftIdx > 0 && values[leftIdx] < shelfLevel) leftIdx--;
        var rightIdx = peakIdx;
        while (rightIdx < count - 1 && values[rightIdx] < shelfLevel) rightIdx++;
        var fLeftHz = grid[Math.Clamp(leftIdx, 0, count - 1)];
        var fRightHz = grid[Math.Clamp(rightIdx, 0, count - 1)];
        if (fLeftHz < 1e-6 || fRightHz < 1e-6)
            return 1.0;

        return Math.Abs(Math.Log2(fRightHz / fLeftHz));
    }

    /// <summary>
    /// Filter indexes are 1-based. Negative gain is labelled a peak reduction and zero or positive
    /// gain a dip fill. Any gain of magnitude 2.8 dB or more carries a safety warning that
    /// BuildPlan turns into a plan warning.
    /// </summary>
    private static IReadOnlyList<AutoEqPeqFilter> MapFilters(IReadOnlyList<EqPeqBand> bands, List<string> warnings)
    {
        var filters = new List<AutoEqPeqFilter>(bands.Count);
        for (var i = 0; i < bands.Count; i++)
        {
            var band = bands[i];
            var peak = band.GainDb < 0;
            string? warning = null;
            if (Math.Abs(band.GainDb) >= 2.8)
                warning = "Near Auto EQ boost/cut limit.";
            filters.Add(new AutoEqPeqFilter
            {
                Index = i + 1,
                Enabled = true,
                Type = AutoEqPeqFilterType.Peq,
                FrequencyHz = band.FrequencyHz,
                Q = band.Q,
                GainDb = band.GainDb,
                Reason = peak ? "Broad peak reduction" : "Safe broad dip fill",
                SourceBand = peak ? "Peak" : "Dip",
                SafetyWarning = warning
            });
        }

        return filters;
    }

    /// <summary>
    /// The filter type name is upper-cased, e.g. Peq becomes "PEQ".
    /// </summary>
    private static EqPeqBand ToEqPeqBand(AutoEqPeqFilter filter) =>
        new(filter.FrequencyHz, filter.GainDb, filter.Q,
            filter.Type.ToString().ToUpperInvariant());

    /// <summary>
    /// Hashes session, target, and each filter's frequency, gain and Q in list order. Null
    /// fingerprints become "none". Round-trip invariant formatting makes equal values give equal
    /// text in any culture. The first 8 bytes of the SHA-256 hash become 16 upper-case hex
    /// characters. Enabled, type and reason do not affect the result.
    /// </summary>
    internal static string ComputePlanFingerprint(
        string? sessionFingerprint,
        string? targetFingerprint,
        IReadOnlyList<AutoEqPeqFilter> filters)
    {
        var sb = new StringBuilder(256);
        sb.Append("session=").Append(sessionFingerprint ?? "none").Append('|');
        sb.Append("target=").Append(targetFingerprint ?? "none").Append('|');
        foreach (var filter in filters)
        {
            sb.Append(filter.FrequencyHz.ToString("R", System.Globalization.CultureInfo.InvariantCulture)).Append(':');
            sb.Append(filter.GainDb.ToString("R", System.Globalization.CultureInfo.InvariantCulture)).Append(':');
            sb.Append(filter.Q.ToString("R", System.Globalization.CultureInfo.InvariantCulture)).Append(';');
        }

        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()));
        return Convert.ToHexString(bytes.AsSpan(0, 8));
    }
}
