/*
 * Builds the read-only warning text shown under a sweep result. The banner combines a
 * delay-correlation warning with a treble warning for the Fast64k quality, and two smoothing lines
 * are picked by exact string match. Build depends only on its Input, and the Result flags turn on
 * only for non-blank text.
 */
using MineLix.Models;
using MineLix.Services.Measurement;

namespace MineLix.Services.Ui;

/// <summary>Read-only sweep HF/delay warning copy.</summary>
public static class SweepTrebleWarningDisplayHelper
{
    public const string DelayCorrelationWeakWarning =
        "Sweep TF preview — delay/correlation chưa tin cậy; treble/phase có thể sai. Khuyến nghị đo lại bằng 512k và kiểm tra REF routing.";

    public const string Fast64kLightWarning =
        "Fast 64k chỉ dùng test nhanh. Muốn chốt treble 6–16 kHz hoặc phase/FIR, hãy dùng Stable 512k.";

    public const string Fast64kStrongTrebleWarning =
        "Treble 6–16 kHz chưa tin cậy — thử Stable 512k.";

    public const string ChartSmoothedThirdOctLabel = "Sweep chart smoothed 1/3 Oct";

    public const string SmoothingCompareHint =
        "So với Smaart/export: chọn Smoothing Off hoặc bật Raw overlay.";

    public static Result Build(Input input)
    {
        if (!input.ShowForSweepResult)
            return Result.Empty;

        var warnings = new List<string>();
        var delayTier = DelayTrustPolicy.ClassifyCorrelation(input.AlignmentCorrelation);
        // Delay counts as weak if the correlation is NaN or infinite, if its magnitude is below
        // 0.75, or if the policy tier is Weak or Unreliable; for example, -0.8 passes the
        // magnitude test but is still weak when classified Weak.
        var weakDelay = !double.IsFinite(input.AlignmentCorrelation)
            || Math.Abs(input.AlignmentCorrelation) < 0.75
            || (delayTier == DelayTrustTier.Weak || delayTier == DelayTrustTier.Unreliable);
        if (weakDelay)
            warnings.Add(DelayCorrelationWeakWarning);

        if (input.MeasureSweepQuality == SweepQuality.Fast64k)
        {
            // NaN coherence never counts as low, but the strong warning is still chosen when
            // HfReliabilitySuspected is set; exactly one Fast64k message is added.
            var lowCoherence = double.IsFinite(input.HfMagnitudeCoherenceMean) && input.HfMagnitudeCoherenceMean < 0.35;
            warnings.Add(
                lowCoherence || input.HfReliabilitySuspected
                    ? Fast64kStrongTrebleWarning
                    : Fast64kLightWarning);
        }

        // Messages join in insertion order, delay before treble, so both together read "delay ·
        // treble".
        var banner = warnings.Count > 0 ? string.Join(" · ", warnings) : string.Empty;
        // Ordinal comparison is case-sensitive: "1/3 Oct" yields no status line.
        var smoothingLine = string.Equals(input.SweepDisplaySmoothing, "1/3 oct", StringComparison.Ordinal)
            ? ChartSmoothedThirdOctLabel
            : string.Empty;
        // Any value other than exactly "Off", including null or empty, shows the compare hint.
        var compareHint = !string.Equals(input.SweepDisplaySmoothing, "Off", StringComparison.Ordinal)
            ? SmoothingCompareHint
            : string.Empty;

        return new Result(banner, smoothingLine, compareHint);
    }

    public sealed record Input(
        bool ShowForSweepResult,
        double AlignmentCorrelation,
        SweepQuality MeasureSweepQuality,
        double HfMagnitudeCoherenceMean,
        bool HfReliabilitySuspected,
        string SweepDisplaySmoothing);

    public sealed record Result(
        string TrebleWarningBanner,
        string ChartSmoothingStatusLine,
        string SmoothingCompareHintLine)
    {
        public static readonly Result Empty = new(string.Empty, string.Empty, string.Empty);

        /// <summary>
        /// Visibility flags derive from the text, so an empty result hides every line.
        /// </summary>
        public bool ShowTrebleWarningBanner => !string.IsNullOrWhiteSpace(TrebleWarningBanner);
        public bool ShowChartSmoothingStatusLine => !string.IsNullOrWhiteSpace(ChartSmoothingStatusLine);
        public bool ShowSmoothingCompareHint => !string.IsNullOrWhiteSpace(SmoothingCompareHintLine);
    }
}
