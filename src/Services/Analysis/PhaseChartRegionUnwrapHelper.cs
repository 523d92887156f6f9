/*
 * Finds and repairs wrap jumps in chart phase, in degrees, looking only at samples whose frequency
 * lies inside a region. DetectUnwrapJumpInRegion flags any step between neighbouring in-region
 * samples that is larger than JumpThresholdDeg. TryRepairRegionCenteredUnwrap copies the series,
 * picks the in-region sample closest to the region's geometric centre, and unwraps outward from it
 * in both directions. It then reuses the detector to report whether the repair worked. Samples
 * outside the region are never changed.
 */
namespace MineLix.Services.Analysis;

using MineLix.Models;

/// <summary>
/// Region-centered Low-wrap repair for MainChart chart-series only (not export / FIR target input).
/// </summary>
public static class PhaseChartRegionUnwrapHelper
{
    /// <summary>
    /// A step above 120° between neighbouring in-region samples counts as a jump. For example, 170°
    /// followed by -170° is a 340° step.
    /// </summary>
    public const double JumpThresholdDeg = 120d;

    public static bool DetectUnwrapJumpInRegion(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> phaseDegrees,
        PhaseRegionBounds region)
    {
        if (!TryCollectRegionSeries(frequenciesHz, phaseDegrees, region, out var regionPhase))
            return false;

        for (var i = 1; i < regionPhase.Count; i++)
        {
            if (Math.Abs(regionPhase[i] - regionPhase[i - 1]) > JumpThresholdDeg)
                return true;
        }

        return false;
    }

    public static bool TryRepairRegionCenteredUnwrap(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> phaseDegrees,
        PhaseRegionBounds region,
        out double[] repairedPhaseDegrees)
    {
        // The output is assigned a copy before any check, so on a false return the caller still
        // gets the unmodified series, and the input is left untouched.
        repairedPhaseDegrees = phaseDegrees is double[] existing
            ? (double[])existing.Clone()
            : phaseDegrees.ToArray();

        if (!TryCollectRegionIndices(frequenciesHz, region, out var regionIndices) || regionIndices.Count < 2)
            return false;

        // The centre is the geometric mean of the region edges; for a 200–2000 Hz region it is
        // about 632 Hz. The in-region sample nearest that frequency becomes the anchor and keeps
        // its value.
        var geometricCenterHz = Math.Sqrt(region.LowHz * region.HighHz);
        var centerIndex = regionIndices[0];
        var bestDistance = Math.Abs(frequenciesHz[regionIndices[0]] - geometricCenterHz);
        for (var i = 1; i < regionIndices.Count; i++)
        {
            var distance = Math.Abs(frequenciesHz[regionIndices[i]] - geometricCenterHz);
            if (distance < bestDistance)
            {
                bestDistance = distance;
                centerIndex = regionIndices[i];
            }
        }

        // Each pass reads only the anchor and the samples it has just adjusted, so running the
        // forward pass before the backward one does not change the result.
        UnwrapFromAnchor(repairedPhaseDegrees, centerIndex, regionIndices, forward: true);
        UnwrapFromAnchor(repairedPhaseDegrees, centerIndex, regionIndices, forward: false);

        // Success means no step above 120° remains. A real step between 120° and 180° survives
        // unwrapping and still gives false.
        return !DetectUnwrapJumpInRegion(frequenciesHz, repairedPhaseDegrees, region);
    }

    private static void UnwrapFromAnchor(
        double[] phaseDegrees,
        int anchorIndex,
        IReadOnlyList<int> regionIndices,
        bool forward)
    {
        var anchorPosition = 0;
        // The anchor must be one of regionIndices; the caller ensures this by picking it from that
        // list.
        while (regionIndices[anchorPosition] != anchorIndex)
            anchorPosition++;

        if (forward)
        {
            for (var i = anchorPosition + 1; i < regionIndices.Count; i++)
            {
                var previousIndex = regionIndices[i - 1];
                var currentIndex = regionIndices[i];
                phaseDegrees[currentIndex] =
                    UnwrapNext(phaseDegrees[previousIndex], phaseDegrees[currentIndex]);
            }

            return;
        }

        for (var i = anchorPosition - 1; i >= 0; i--)
        {
            var nextIndex = regionIndices[i + 1];
            var currentIndex = regionIndices[i];
            phaseDegrees[currentIndex] =
                UnwrapPrevious(phaseDegrees[nextIndex], phaseDegrees[currentIndex]);
        }
    }

    private static double UnwrapNext(double previousDeg, double currentDeg)
    {
        // Shifts the value by whole turns until it is within ±180° of the previous sample.
        // Example: previous 170 and current -170 give 190.
        while (currentDeg - previousDeg > 180d)
            currentDeg -= 360d;
        while (currentDeg - previousDeg < -180d)
            currentDeg += 360d;
        return currentDeg;
    }

    private static double UnwrapPrevious(double nextDeg, double currentDeg)
    {
        // Works like UnwrapNext, but against the following sample. Example: next -170 and current
        // 170 give -190.
        while (nextDeg - currentDeg > 180d)
            currentDeg += 360d;
        while (nextDeg - currentDeg < -180d)
            currentDeg -= 360d;
        return currentDeg;
    }

    private static bool TryCollectRegionSeries(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> phaseDegrees,
        PhaseRegionBounds region,
        out List<double> regionPhase)
    {
        regionPhase = new List<double>();
        if (!TryCollectRegionIndices(frequenciesHz, region, out var indices))
            return false;

        foreach (var index in indices)
            regionPhase.Add(phaseDegrees[index]);

        return regionPhase.Count >= 2;
    }

    private static bool TryCollectRegionIndices(
        IReadOnlyList<double> frequenciesHz,
        PhaseRegionBounds region,
        out List<int> indices)
    {
        indices = new List<int>();
        for (var i = 0; i < frequenciesHz.Count; i++)
        {
            var frequencyHz = frequenciesHz[i];
            // Both bounds are inclusive, and NaN frequencies fail both comparisons so they are
            // left out. Fewer than two matches leaves no neighbours to compare.
            if (frequencyHz >= region.LowHz && frequencyHz <= region.HighHz)
                indices.Add(i);
        }

        return indices.Count >= 2;
    }
}
