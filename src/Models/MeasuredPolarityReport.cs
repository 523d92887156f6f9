namespace MineLix.Models;

/// <summary>
/// Fail-closed polarity read from the sweep IR main lobe vs TF phase, mapped to DALVEVO.
/// </summary>
public sealed class MeasuredPolarityReport
{
    /// <summary>Reference-to-mic polarity from sweep impulse (signed convention).</summary>
    public const string ConventionIrMainLobeRefToMic = "IR_MAIN_LOBE_SIGN_REF_TO_MIC";

    public const string ConventionCorrSignWithPhaseFallback =
        "CORR_SIGN_AT_DELAY_PLUS_IR_LOBE_WITH_MID_BAND_PHASE_FALLBACK";

    /// <summary>Headphone play chain: TF already in DALVEVO normal calibration polarity.</summary>
    public const string DalvevoRecommendationNormal = "DALVEVO_Normal";

    /// <summary>Headphone play chain: invert EQ when writing TF calibration FIR.</summary>
    public const string DalvevoRecommendationInvert = "DALVEVO_Invert";

    /// <summary>
    /// Default recommendation for any report that does not set one explicitly.
    /// </summary>
    public const string DalvevoRecommendationUnknown = "DALVEVO_Unknown_ManualCheck";

    public const string UnknownDisplayLine = "Polarity: Unknown";

    public MeasuredPolarityKind Kind { get; init; }
    public double Confidence { get; init; }
    public string ConfidenceLabel { get; init; } = "Low";
    public string Convention { get; init; } = ConventionIrMainLobeRefToMic;
    /// <summary>
    /// Only Normal or Inverted count as known; Mixed and Unknown do not.
    /// </summary>
    public bool IsKnown => Kind is MeasuredPolarityKind.Normal or MeasuredPolarityKind.Inverted;
    public bool IsMixed => Kind == MeasuredPolarityKind.Mixed;
    public string DalvevoPolarityRecommendation { get; init; } = DalvevoRecommendationUnknown;
    public bool InvertFirTapsForDalvevo { get; init; }
    public string DisplayLine { get; init; } = UnknownDisplayLine;
    public string ShortLabel { get; init; } = "Unknown";

    public double NormalPolarityScore { get; init; }
    public double InvertedPolarityScore { get; init; }
    public double PolarityBestScore { get; init; }
    public double PolarityScoreMargin { get; init; }
    /// <summary>
    /// Default thresholds: deciding needs 0.5, auto-applying needs the higher 0.65, so a report can
    /// pick a polarity without being allowed to apply it.
    /// </summary>
    public double PolarityDecisionThreshold { get; init; } = 0.5;
    public double PolarityAutoApplyThreshold { get; init; } = 0.65;
    public bool CanAutoApplyPolarity { get; init; }
    public SweepPolarityConfidenceTier ConfidenceTier { get; init; }
    public string PolarityDecisionReason { get; init; } = string.Empty;

    /// <summary>
    /// Fail-closed default: Kind is Unknown, so IsKnown is false, InvertFirTapsForDalvevo and
    /// CanAutoApplyPolarity stay false and every score is zero. A null reason is recorded as
    /// "unknown".
    /// </summary>
    public static MeasuredPolarityReport Unknown(string? reason = null)
    {
        return new MeasuredPolarityReport
        {
            Kind = MeasuredPolarityKind.Unknown,
            Confidence = 0,
            ConfidenceLabel = "Low",
            DisplayLine = UnknownDisplayLine,
            ShortLabel = "Unknown",
            DalvevoPolarityRecommendation = DalvevoRecommendationUnknown,
            PolarityDecisionReason = reason ?? "unknown"
        };
    }
}
