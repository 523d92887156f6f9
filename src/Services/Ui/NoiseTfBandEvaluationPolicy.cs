namespace MineLix.Services.Ui;

/// <summary>Band-limited coherence statistics handed from the sub signal-quality evaluation to the sub guide.</summary>
public static class NoiseTfBandEvaluationPolicy
{
    /// <summary>
    /// MeanCoherence is the band score compared against the guide thresholds (NaN when not
    /// valid); CoverageRatio is the share of the band's bins that carry signal.
    /// </summary>
    public readonly record struct BandStats(
        double MeanCoherence,
        int ActivePointCount,
        int InBandPointCount,
        double CoverageRatio,
        bool IsValid);
}
