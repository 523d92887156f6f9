/*
 * Checks that a pair of frequency and dB lists forms a usable Auto EQ target and reports the first
 * rule broken as a message. The checks run in order: equal lengths, at least three points, then
 * per point finite values, positive frequency, dB within −30 to 15, and strictly rising frequency.
 * Coverage from at most 80 Hz up to at least 12 kHz is checked last. IsReady applies the same
 * checks to a whole curve and returns false for null.
 */
namespace MineLix.Services.Analysis.AutoEq;

/// <summary>Validates Auto EQ target geometry.</summary>
public static class AutoEqTargetCurveValidator
{
    public const int MinPointCount = 3;
    public const double MinTargetDb = -30.0;
    public const double MaxTargetDb = 15.0;
    public const double CoverageMinHz = 80.0;
    public const double CoverageMaxHz = 12000.0;

    public static bool TryValidate(IReadOnlyList<double> frequencyHz, IReadOnlyList<double> targetDb, out string? errorMessage)
    {
        errorMessage = null;
        if (frequencyHz.Count != targetDb.Count)
        {
            errorMessage = "Frequency and target arrays must match.";
            return false;
        }
        if (frequencyHz.Count < MinPointCount)
        {
            errorMessage = $"Need at least {MinPointCount} valid frequency points.";
            return false;
        }

        for (var i = 0; i < frequencyHz.Count; i++)
        {
            var f = frequencyHz[i];
            var db = targetDb[i];
            if (!double.IsFinite(f) || !double.IsFinite(db))
            {
                errorMessage = "Target contains NaN or Infinity.";
                return false;
            }

            if (f <= 0)
            {
                errorMessage = "All frequencies must be > 0 Hz.";
                return false;
            }

            if (db is < MinTargetDb or > MaxTargetDb)
            {
                errorMessage = $"Target must stay within {MinTargetDb:0} dB to {MaxTargetDb:0} dB.";
                return false;
            }

            // Strictly rising order rejects duplicate frequencies. It also makes the first and
            // last points the minimum and maximum used by the coverage check.
            if (i > 0 && f <= frequencyHz[i - 1])
            {
                errorMessage = "Frequencies must increase strictly.";
                return false;
            }
        }

        var min = frequencyHz[0];
        var max = frequencyHz[^1];
        // Example: points from 100 Hz to 16 kHz fail because 100 is above 80, while exactly 80 Hz
        // to 12 kHz passes.
        if (min > CoverageMinHz || max < CoverageMaxHz)
        {
            errorMessage =
                $"Target must cover at least {CoverageMinHz:0} Hz – {CoverageMaxHz / 1000:0} kHz for Auto EQ.";
            return false;
        }

        return true;
    }

    public static bool IsReady(Models.AutoEq.AutoEqTargetCurve? curve)
    {
        if (curve == null)
            return false;
        return TryValidate(curve.FrequencyHz, curve.TargetDb, out _);
    }
}
