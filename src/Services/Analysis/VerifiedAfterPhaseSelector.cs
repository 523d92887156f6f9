/*
 * Picks the best verified FIR pass and turns its after-FIR phase into a display trace referenced
 * to the locked before-baseline. SelectBestValidPass drops invalid and outlier passes and prefers
 * passes where latency was detected. Among those, it takes the lowest after-phase RMS, with pass
 * index as the tie-break. TryBuild looks up that pass's measurement by index, builds the residual
 * trace and returns Empty whenever a step yields nothing. BuildOwnBaselineDisplayPhase fits a
 * fresh baseline to the after data instead.
 */
using MineLix.Models;

namespace MineLix.Services.Analysis;

/// <summary>AFTER phase chỉ tính sau FIR — không coi là chuẩn đo cảm quan cuối.</summary>
public static class VerifiedAfterPhaseSelector
{
    /// <summary>
    /// TryBuild matches measurements to passes by PassIndex, so the chosen pass needs a matching
    /// entry.
    /// </summary>
    public sealed record PassMeasurement(int PassIndex, FirVerifyEvaluator.AfterMeasurementInput Measurement);

    public static FirVerifyPassResult? SelectBestValidPass(IReadOnlyList<FirVerifyPassResult> markedPasses)
    {
        var valid = markedPasses.Where(p => p.IsValidMeasurement && !p.IsOutlier).ToList();
        if (valid.Count == 0)
        {
            return null;
        }

        // A latency-detected pass wins even over a lower-RMS pass without latency. For example,
        // 12° with latency is chosen over 8° without.
        var basis = valid.Where(p => p.LatencyDetected).ToList();
        if (basis.Count > 0)
        {
            return basis.OrderBy(p => p.PhaseRmsAfterDeg).ThenBy(p => p.PassIndex).First();
        }

        return valid.OrderBy(p => p.PhaseRmsAfterDeg).ThenBy(p => p.PassIndex).First();
    }

    public static VerifiedAfterPhaseViewState TryBuild(
        FirVerifySnapshot before,
        IReadOnlyList<FirVerifyPassResult> markedPasses,
        IReadOnlyList<PassMeasurement> passMeasurements,
        double? predictedRmsDeg = null)
    {
        var best = SelectBestValidPass(markedPasses);
        if (best is null)
        {
            return VerifiedAfterPhaseViewState.Empty;
        }

        // If several measurements share the same index, the first one is used.
        var measurement = passMeasurements.FirstOrDefault(m => m.PassIndex == best.PassIndex)?.Measurement;
        if (measurement is null)
        {
            return VerifiedAfterPhaseViewState.Empty;
        }

        var displayPhase = BuildBeforeReferenceDisplayPhase(
            before,
            measurement.DisplayPhaseFrequenciesHz,
            measurement.DisplayPhaseDegrees);
        // An empty array means the after grid was empty or its phase count did not match.
        if (displayPhase.Length == 0)
        {
            return VerifiedAfterPhaseViewState.Empty;
        }

        return new VerifiedAfterPhaseViewState
        {
            HasVerifiedAfterPhase = true,
            FrequenciesHz = measurement.DisplayPhaseFrequenciesHz,
            PhaseDegrees = displayPhase,
            Label = $"Verified After (pass {best.PassIndex})",
            SnapshotId = Guid.NewGuid(),
            TimestampUtc = DateTime.UtcNow,
            PassIndex = best.PassIndex,
            BeforeRmsDeg = before.BeforeResidualRmsDeg,
            PredictedRmsDeg = predictedRmsDeg,
            VerifiedAfterRmsDeg = best.PhaseRmsAfterDeg,
            ImprovementPercent = best.PhaseImprovementPercent,
        };
    }

    /// <summary>Trace on-graph: cùng baseline FIR đã khóa (<see cref="PhaseZeroFirPhaseReference.BaselineFit"/>).</summary>
    public static double[] BuildBeforeReferenceDisplayPhase(
        FirVerifySnapshot before,
        IReadOnlyList<double> afterFrequenciesHz,
        IReadOnlyList<double> afterPhaseDegrees)
    {
        if (afterFrequenciesHz.Count == 0 || afterFrequenciesHz.Count != afterPhaseDegrees.Count)
        {
            return Array.Empty<double>();
        }

        var region = new PhaseRegionBounds(before.RegionLowHz, before.RegionHighHz);
        var baseline = FirVerifySnapshotBuilder.ResolveStoredBaseline(before);
        var result = new double[afterFrequenciesHz.Count];
        for (var i = 0; i < afterFrequenciesHz.Count; i++)
        {
            var f = afterFrequenciesHz[i];
            var phase = afterPhaseDegrees[i];
            // Points outside the before-region, points under an invalid region, and non-finite
            // phases become NaN. This keeps one value per frequency so the trace stays aligned
            // with FrequenciesHz.
            if (!region.IsValid || f < region.LowHz || f > region.HighHz || !double.IsFinite(phase))
            {
                result[i] = double.NaN;
                continue;
            }

            result[i] = PhaseZeroFirPhaseReference.ResidualDegAt(baseline, f, phase);
        }

        return result;
    }

    /// <summary>Chỉ dùng cho RMS scalar — không được gán vào verified after trace.</summary>
    public static double[] BuildOwnBaselineDisplayPhase(
        FirVerifySnapshot before,
        IReadOnlyList<double> afterFrequenciesHz,
        IReadOnlyList<double> afterPhaseDegrees)
    {
        var region = new PhaseRegionBounds(before.RegionLowHz, before.RegionHighHz);
        // The baseline is fitted to the after data inside the before-region, not taken from the
        // stored before-baseline.
        var afterBaseline = PhaseZeroFirPhaseReference.FitRegionBaseline(afterFrequenciesHz, afterPhaseDegrees, region);
        return FirVerifySnapshotBuilder.BuildPhaseResidualsUsingFixedBaseline(
            afterFrequenciesHz,
            afterPhaseDegrees,
            afterBaseline,
            region);
    }
}
