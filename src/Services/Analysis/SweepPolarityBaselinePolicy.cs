using MineLix.Models;

namespace MineLix.Services.Analysis;

/// <summary>
/// Applies an optional global polarity baseline calibration (setup/inline assumption) on top
/// of the internal DALVEVO-STRICT relative algorithm. Default +1 = unchanged behavior.
/// </summary>
public static class SweepPolarityBaselinePolicy
{
    /// <summary>
    /// Process-wide state: every caller of this class sees the same baseline.
    /// </summary>
    private static int _baselineSign = 1;

    /// <summary>
    /// Global baseline for polarity. Default 1 (unchanged behavior); any negative value is stored as -1.
    /// </summary>
    public static int PolarityBaselineSign
    {
        get => _baselineSign;
        // Any value of 0 or above, including 0, is stored as +1.
        set => _baselineSign = value < 0 ? -1 : 1;
    }

    /// <summary>True after an explicit absolute calibration.</summary>
    public static bool HasAbsoluteCalibration { get; set; }

    public static void ResetToDefault()
    {
        // Goes through the setter so the ±1 normalisation still applies.
        PolarityBaselineSign = 1;
        HasAbsoluteCalibration = false;
    }

    /// <summary>Absolute calibration — displayed direction matches the physical chain when <c>sign</c> is -1.</summary>
    public static void SetAbsoluteCalibration(int sign)
    {
        PolarityBaselineSign = sign;
        HasAbsoluteCalibration = true;
    }

    public static string FormatCalibrationStatusVi() =>
        HasAbsoluteCalibration ? "Cực tính tuyệt đối — chuỗi đo đã hiệu chuẩn" : "Cực tính tương đối theo chuỗi đo";

    public static string FormatCalibrationStatusEn() =>
        HasAbsoluteCalibration ? "Absolute polarity — measurement chain calibrated" : "Relative polarity for this measurement chain";

    /// <summary>sign &lt; 0 flips measured signed peaks; all others unchanged.</summary>
    public static double ApplyToSignedPeak(double rawSignedPeak)
    {
        if (!double.IsFinite(rawSignedPeak))
        {
            // NaN and infinities pass through unchanged.
            return rawSignedPeak;
        }

        return rawSignedPeak * PolarityBaselineSign;
    }

    /// <summary>Positive↔Negative flip when baseline sign &lt; 0; Unknown/Mixed unchanged.</summary>
    public static MeasuredPolarityKind ApplyToKind(MeasuredPolarityKind kind)
    {
        if (PolarityBaselineSign >= 0)
        {
            return kind;
        }

        return kind switch
        {
            MeasuredPolarityKind.Positive => MeasuredPolarityKind.Negative,
            MeasuredPolarityKind.Negative => MeasuredPolarityKind.Positive,
            _ => kind,
        };
    }

    public static SweepPolarityResult Apply(SweepPolarityResult result)
    {
        // With a positive baseline, the same instance is returned, not a copy.
        if (PolarityBaselineSign >= 0)
        {
            return result;
        }

        // Flipping the sign turns the normal candidate into the inverted one, so the two scores
        // swap places. Best score, margin and confidence do not depend on sign and are copied
        // unchanged.
        return new SweepPolarityResult
        {
            DetectedPolarity = ApplyToKind(result.DetectedPolarity),
            NormalScore = result.InvertedScore,
            InvertedScore = result.NormalScore,
            BestScore = result.BestScore,
            ScoreMargin = result.ScoreMargin,
            DecisionConfidence = result.DecisionConfidence,
            IsDecisionValid = result.IsDecisionValid,
            DecisionReason = result.DecisionReason,
            ConfidenceTier = result.ConfidenceTier,
            CanAutoApply = result.CanAutoApply,
            SelectedTargetMode = result.SelectedTargetMode,
            ResolvedTargetMode = result.ResolvedTargetMode,
            CrossoverStatus = result.CrossoverStatus,
            PrimarySignedPeak = ApplyToSignedPeak(result.PrimarySignedPeak),
            PrimaryDirectIrPreview = result.PrimaryDirectIrPreview,
            Telemetry = result.Telemetry,
            PolaritySource = result.PolaritySource,
        };
    }
}
