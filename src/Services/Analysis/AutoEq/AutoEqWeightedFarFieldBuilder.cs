/*
 * Combines the Center, Left and Right wizard snapshots into one far-field magnitude curve on a
 * shared frequency grid. Each snapshot is interpolated onto the grid, then mixed 50/25/25. The
 * three snapshot fingerprints are joined so the result can be tied to the measurements it came
 * from. BuildLogGrid produces log-spaced grids for this.
 */
using MineLix.Models.AutoEq;
using MineLix.Services.Ui;

namespace MineLix.Services.Analysis.AutoEq;

/// <summary>Builds weighted far-field curve from Center / Left / Right snapshots.</summary>
public static class AutoEqWeightedFarFieldBuilder
{
    public const double CenterWeight = 0.50;
    public const double LeftWeight = 0.25;
    public const double RightWeight = 0.25;

    public static bool TryBuildWeightedAverage(
        AutoEqSessionSnapshotStore snapshots,
        IReadOnlyList<double> gridFrequencyHz,
        out double[] weightedAverageDb,
        out string? measurementFingerprint)
    {
        weightedAverageDb = Array.Empty<double>();
        measurementFingerprint = null;

        var center = snapshots.GetStepSnapshot(AutoEqWizardStep.Center);
        var left = snapshots.GetStepSnapshot(AutoEqWizardStep.Left);
        var right = snapshots.GetStepSnapshot(AutoEqWizardStep.Right);
        // If any of the three snapshots is absent, the build fails and leaves an empty array and a
        // null fingerprint.
        if (center == null || left == null || right == null)
            return false;

        var cDb = InterpolateSnapshot(center, gridFrequencyHz);
        var lDb = InterpolateSnapshot(left, gridFrequencyHz);
        var rDb = InterpolateSnapshot(right, gridFrequencyHz);

        weightedAverageDb = new double[gridFrequencyHz.Count];
        for (var i = 0; i < weightedAverageDb.Length; i++)
        {
            // The weights sum to 1. A 0 dB center with −4 dB on both sides gives 0.5·0 + 0.25·(−4)
            // + 0.25·(−4) = −2 dB.
            weightedAverageDb[i] =
                CenterWeight * cDb[i] + LeftWeight * lDb[i] + RightWeight * rDb[i];
        }

        measurementFingerprint = $"{center.Fingerprint}|{left.Fingerprint}|{right.Fingerprint}";
        return true;
    }

    public static double[] InterpolateSnapshot(
        AutoEqMeasurementSnapshot snapshot,
        IReadOnlyList<double> gridFrequencyHz)
    {
        // Smoothed data is used only when it is non-empty and has one value per frequency;
        // otherwise the raw magnitude is used.
        var source = snapshot.SmoothedMagnitudeDb.Length == snapshot.FrequencyHz.Length
                     && snapshot.SmoothedMagnitudeDb.Length > 0
            ? snapshot.SmoothedMagnitudeDb
            : snapshot.MagnitudeDb;

        var anchors = new (double, double)[snapshot.FrequencyHz.Length];
        for (var i = 0; i < anchors.Length; i++)
            anchors[i] = (snapshot.FrequencyHz[i], source[i]);

        return VocalTargetCurveBuilder.InterpolateAnchorsOntoGrid(gridFrequencyHz, anchors);
    }

    public static double[] BuildLogGrid(double minHz, double maxHz, int count)
    {
        var grid = new double[count];
        var logMin = Math.Log10(minHz);
        var logMax = Math.Log10(maxHz);
        for (var i = 0; i < count; i++)
        {
            // A single point sits at minHz; otherwise t runs from 0 to 1 in equal log steps.
            // Example: 20 Hz to 20 kHz with count 4 gives 20, 200, 2000 and 20000 Hz.
            var t = count == 1 ? 0.0 : i / (double)(count - 1);
            grid[i] = Math.Pow(10.0, logMin + (logMax - logMin) * t);
        }

        return grid;
    }
}
