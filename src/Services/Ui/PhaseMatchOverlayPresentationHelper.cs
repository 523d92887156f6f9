/*
 * Turns a SubAlignAnalysisResult into localized text for the phase match overlay, the clipboard,
 * the log and the workflow status bar. Delay wording goes through ResolveState, which passes the
 * result to AutoPhaseDelayRecommendationHelper; the flags on the returned state (PreviewApplied,
 * IsMatched, PreventDoubleApply and HeadlineDelayMs) choose which Loc.T key is used. Polarity,
 * band, phase and quality lines read fields of the result directly. Numbers formatted here use the
 * invariant culture and are passed into Loc.T templates, so only the surrounding wording depends
 * on language. No state is kept between calls, and each method resolves the delay state again.
 */
using System.Globalization;
using System.Text;
using MineLix.Models;

namespace MineLix.Services.Ui;

/// <summary>
/// Pure presentation formatting for the SUB ↔ Filter phase match overlay.
/// UI text stays delay/polarity-first.
/// </summary>
public static class PhaseMatchOverlayPresentationHelper
{
    /// <summary>
    /// Expression-bodied properties, so each read calls Loc.T again instead of holding a string.
    /// </summary>
    public static string BestOptionTitle => Loc.T("PhaseMatch_BestOption");
    public static string AlternativeOptionTitle => Loc.T("PhaseMatch_AlternativeOption");

    public static string HeaderDragTooltip => Loc.T("PhaseMatch_DragTooltip");

    /// <summary>
    /// The only place a result becomes delay state. The hero, status, clipboard and log methods all
    /// call it, so they agree on preview, match and delay values.
    /// </summary>
    public static Services.Ui.AutoPhaseDelayRecommendationHelper.DelayRecommendationState ResolveState(
        SubAlignAnalysisResult result) =>
        Services.Ui.AutoPhaseDelayRecommendationHelper.ResolveFromResult(result);

    /// <summary>
    /// Any value other than Medium or High, including Low, gets the low-confidence text.
    /// </summary>
    public static string FormatConfidenceBadge(SubAlignConfidence confidence) =>
        confidence switch
        {
            SubAlignConfidence.Medium => Loc.T("PhaseMatch_ConfidenceMedium"),
            SubAlignConfidence.High => Loc.T("PhaseMatch_ConfidenceHigh"),
            _ => Loc.T("PhaseMatch_ConfidenceLow"),
        };

    /// <summary>
    /// A preview that has already been applied takes priority, reporting matched or still active.
    /// Otherwise a headline delay at or below 0.02 ms counts as nothing to change: 0.015 ms gives
    /// the keep-current text, and 0.5 ms gives the delay line.
    /// </summary>
    public static string FormatHeroDelayLine1(SubAlignAnalysisResult result)
    {
        var delayState = ResolveState(result);
        if (delayState.PreviewApplied)
        {
            return delayState.IsMatched
                ? Loc.T("PhaseMatch_HeroMatched")
                : Loc.T("PhaseMatch_HeroPreviewActive");
        }

        if (delayState.HeadlineDelayMs <= 0.02)
            return Loc.T("PhaseMatch_HeroKeepCurrent");
        return Loc.T("PhaseMatch_HeroDelayLine1", Services.Ui.AutoPhaseDelayRecommendationHelper.FormatDelayMs(delayState.HeadlineDelayMs));
    }

    public static string FormatHeroDelayLine2(SubAlignAnalysisResult result)
    {
        var state = ResolveState(result);
        // The uppercase label is used only by the final recommendation text. The preview-tried
        // branch builds its own mixed-case label.
        var target = Services.Ui.AutoPhaseDelayRecommendationHelper.FormatTargetLabelUpper(state.TargetChannelToDelay);
        if (state.PreviewApplied)
        {
            if (state.IsMatched)
                return Loc.T("PhaseMatch_HeroPreviewTried",
                    Services.Ui.AutoPhaseDelayRecommendationHelper.FormatDelayMs(state.PreviewAppliedDelayMs),
                    Services.Ui.AutoPhaseDelayRecommendationHelper.FormatTargetLabel(state.TargetChannelToDelay));
            return Loc.T("PhaseMatch_HeroRemainingDelay",
                Services.Ui.AutoPhaseDelayRecommendationHelper.FormatDelayMs(state.RemainingDelayToAddMs));
        }

        if (state.HeadlineDelayMs <= 0.02)
            return string.Empty;
        return Loc.T("PhaseMatch_HeroDelayLine2", target);
    }

    /// <summary>
    /// Any value other than InvertSub is shown as normal polarity.
    /// </summary>
    public static string FormatPolarityStepLine(SubAlignAnalysisResult result)
    {
        return result.PolarityRecommendation == SubAlignPolarityRecommendation.InvertSub
            ? Loc.T("PhaseMatch_PolarityInvert")
            : Loc.T("PhaseMatch_PolarityNormal");
    }

    /// <summary>Combined hero line.</summary>
    public static string FormatHeroDelayLine(SubAlignAnalysisResult result)
    {
        var line1 = FormatHeroDelayLine1(result);
        var line2 = FormatHeroDelayLine2(result);
        // A blank second line is dropped so the combined text has no trailing space, for example
        // when the headline delay is 0.01 ms.
        return string.IsNullOrWhiteSpace(line2) ? line1 : $"{line1} {line2}";
    }

    /// <summary>
    /// Uses the same test as FormatPolarityStepLine, so the accent always matches the invert
    /// wording.
    /// </summary>
    public static bool RequiresPolarityAccent(SubAlignAnalysisResult result) =>
        result.PolarityRecommendation == SubAlignPolarityRecommendation.InvertSub;

    public static string FormatAlternativeBodyLine(SubAlignAnalysisResult result)
    {
        // The cutoff here is 0.05 ms, not the 0.02 ms used for the headline, so a 0.04 ms
        // alternative is hidden. The value is formatted with two decimals here instead of through
        // FormatDelayMs.
        if (result.AlternativeDelayMs < 0.05)
            return string.Empty;
        var target = Services.Ui.AutoPhaseDelayRecommendationHelper.FormatTargetLabel(result.AlternativeDelayTarget);
        return result.AlternativePolarity == SubAlignPolarityRecommendation.InvertSub
            ? Loc.T("PhaseMatch_AltInvertThenDelay", result.AlternativeDelayMs.ToString("0.00", CultureInfo.InvariantCulture), target)
            : Loc.T("PhaseMatch_AltNormalThenDelay", result.AlternativeDelayMs.ToString("0.00", CultureInfo.InvariantCulture), target);
    }

    /// <summary>
    /// The three-section format forces a sign: 2.34 gives "+2.3", -1.0 gives "-1.0" and 0 gives
    /// "0.0".
    /// </summary>
    public static string FormatImprovementLine(SubAlignAnalysisResult result) =>
        Loc.T("PhaseMatch_Improvement", result.SumGainDb.ToString("+0.0;-0.0;0.0", CultureInfo.InvariantCulture));

    public static string FormatExpectedCompactLine(SubAlignAnalysisResult result) =>
        Loc.T("PhaseMatch_ExpectedCompact", result.CurrentSumDb.ToString("0.0", CultureInfo.InvariantCulture), result.PredictedSumDb.ToString("0.0", CultureInfo.InvariantCulture));

    public static string FormatBandLine(SubAlignAnalysisResult result) =>
        Loc.T("PhaseMatch_Band", result.BandLowHz.ToString("0", CultureInfo.InvariantCulture), result.BandHighHz.ToString("0", CultureInfo.InvariantCulture));

    public static string FormatMatchFrequencyLine(SubAlignAnalysisResult result)
    {
        // NaN or infinity means there is no match frequency, so a dedicated empty text is shown
        // instead of "NaN".
        if (!double.IsFinite(result.MatchFrequencyHz))
            return Loc.T("PhaseMatch_MatchFrequencyEmpty");
        return Loc.T("PhaseMatch_MatchFrequency", result.MatchFrequencyHz.ToString("0", CultureInfo.InvariantCulture));
    }

    public static string FormatFullPhaseLine(SubAlignAnalysisResult result)
    {
        if (!double.IsFinite(result.FullPhaseDeg))
            return Loc.T("PhaseMatch_PhaseFullEmpty");
        // Signed whole degrees: 37.6 gives "+38" and -12.2 gives "-12".
        return Loc.T("PhaseMatch_PhaseFull", result.FullPhaseDeg.ToString("+0;-0;0", CultureInfo.InvariantCulture));
    }

    public static string FormatSubPhaseLine(SubAlignAnalysisResult result)
    {
        if (!double.IsFinite(result.SubPhaseDeg))
            return Loc.T("PhaseMatch_PhaseSubEmpty");
        return Loc.T("PhaseMatch_PhaseSub", result.SubPhaseDeg.ToString("+0;-0;0", CultureInfo.InvariantCulture));
    }

    public static string FormatPhaseDifferenceLine(SubAlignAnalysisResult result)
    {
        if (!double.IsFinite(result.PhaseDifferenceDeg))
            return Loc.T("PhaseMatch_PhaseDifferenceEmpty");
        // Only the magnitude is shown: -120.4 gives "120".
        return Loc.T("PhaseMatch_PhaseDifference", Math.Abs(result.PhaseDifferenceDeg).ToString("0", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// BinsUsed is passed unformatted, so how it is rendered depends on Loc.T.
    /// </summary>
    public static string FormatValidBinsLine(SubAlignAnalysisResult result) =>
        Loc.T("PhaseMatch_ValidBins", result.BinsUsed);

    /// <summary>
    /// "0.##" trims trailing zeros: 0.8 gives "0.8" and 0.876 gives "0.88".
    /// </summary>
    public static string FormatCoherenceMedianLine(SubAlignAnalysisResult result) =>
        Loc.T("PhaseMatch_CoherenceMedian", result.SubBandCoherenceMean.ToString("0.##", CultureInfo.InvariantCulture));

    public static string FormatPhaseSpreadLine(SubAlignAnalysisResult result) =>
        Loc.T("PhaseMatch_PhaseSpread", result.PhaseDifferenceSpreadDeg.ToString("0.#", CultureInfo.InvariantCulture));

    public static string FormatLowConfidenceWarning()
        => Loc.T("PhaseMatch_LowConfidenceWarning");

    /// <summary>
    /// Only Low shows the warning that FormatLowConfidenceWarning supplies. Medium and High do not.
    /// </summary>
    public static bool ShowLowConfidenceWarning(SubAlignAnalysisResult result) =>
        result.Confidence == SubAlignConfidence.Low;

    /// <summary>Clipboard: steps + minimal diagnostics (delay/polarity first).</summary>
    public static string FormatClipboardText(SubAlignAnalysisResult result)
    {
        // Builds step 1 (polarity), step 2 (delay), then band, confidence and gain lines. For step
        // 2, the preview check runs first: when a preview is applied and double apply is
        // prevented, the final CopyDspDelayMs is given even if the state is matched. Only after
        // that do matched or tiny delays fall back to keep.
        var delayState = ResolveState(result);
        var builder = new StringBuilder();
        builder.AppendLine(Loc.T("PhaseMatch_ClipboardTitle"));
        builder.AppendLine(result.PolarityRecommendation == SubAlignPolarityRecommendation.InvertSub
            ? Loc.T("PhaseMatch_ClipboardStep1Invert")
            : Loc.T("PhaseMatch_ClipboardStep1Normal"));
        var target = Services.Ui.AutoPhaseDelayRecommendationHelper.FormatTargetLabel(delayState.TargetChannelToDelay);
        if (delayState.PreviewApplied && delayState.PreventDoubleApply)
        {
            builder.AppendLine(Loc.T("PhaseMatch_ClipboardStep2SetFinal",
                Services.Ui.AutoPhaseDelayRecommendationHelper.FormatDelayMs(delayState.CopyDspDelayMs),
                target));
        }
        else if (delayState.IsMatched || delayState.HeadlineDelayMs <= 0.02)
        {
            builder.AppendLine(Loc.T("PhaseMatch_ClipboardStep2Keep"));
        }
        else
        {
            builder.AppendLine(Loc.T("PhaseMatch_ClipboardStep2",
                Services.Ui.AutoPhaseDelayRecommendationHelper.FormatDelayMs(delayState.CopyDspDelayMs),
                target));
        }

        // Reuses the overlay band text with a period added, so both stay worded the same.
        builder.AppendLine(FormatBandLine(result) + ".");
        builder.AppendLine(Loc.T("PhaseMatch_ClipboardConfidence", FormatConfidenceShort(result.Confidence)));
        builder.AppendLine(Loc.T("PhaseMatch_ClipboardImprovement", result.SumGainDb.ToString("+0.0;-0.0;0.0", CultureInfo.InvariantCulture)));
        // AppendLine leaves a trailing newline, and TrimEnd removes it so pasted text ends on the
        // last line.
        return builder.ToString().TrimEnd();
    }

    /// <summary>Compact Show Log line — delay/polarity first.</summary>
    public static string FormatShowLogRecommendation(SubAlignAnalysisResult result)
    {
        // Log text: the polarity words are fixed English, and confidence is written as the enum
        // name. Only IsMatched selects keep here; there is no 0.02 ms threshold, so a tiny
        // unmatched delay is still logged as a copy.
        var delayState = ResolveState(result);
        var polarity = result.PolarityRecommendation == SubAlignPolarityRecommendation.InvertSub
            ? "invert SUB"
            : "normal polarity";
        var target = Services.Ui.AutoPhaseDelayRecommendationHelper.FormatTargetLabel(delayState.TargetChannelToDelay);
        if (delayState.IsMatched)
            return FormattableString.Invariant($"{polarity}, keep current delay, confidence={result.Confidence}");

        return FormattableString.Invariant(
            $"{polarity}, copy {delayState.CopyDspDelayMs:0.00} ms to {target}, remaining={delayState.RemainingDelayToAddMs:0.00} ms, confidence={result.Confidence}");
    }

    /// <summary>Workflow status bar after a successful analyze.</summary>
    public static string FormatWorkflowStatusLine(SubAlignAnalysisResult result)
    {
        // The order of checks matters: preview state is checked first, then the 0.02 ms keep
        // threshold, then polarity chooses between plain and invert recommendation keys.
        var delayState = ResolveState(result);
        var target = Services.Ui.AutoPhaseDelayRecommendationHelper.FormatTargetLabel(delayState.TargetChannelToDelay);
        if (delayState.PreviewApplied)
        {
            if (delayState.IsMatched)
            {
                return Loc.T("PhaseMatch_Status_PreviewMatched",
                    Services.Ui.AutoPhaseDelayRecommendationHelper.FormatDelayMs(delayState.PreviewAppliedDelayMs),
                    target);
            }

            return Loc.T("PhaseMatch_Status_PreviewRemaining",
                Services.Ui.AutoPhaseDelayRecommendationHelper.FormatDelayMs(delayState.PreviewAppliedDelayMs),
                target,
                Services.Ui.AutoPhaseDelayRecommendationHelper.FormatDelayMs(delayState.RemainingDelayToAddMs));
        }

        if (delayState.HeadlineDelayMs <= 0.02)
            return Loc.T("PhaseMatch_Status_KeepCurrent");
        if (result.PolarityRecommendation != SubAlignPolarityRecommendation.InvertSub)
        {
            return Loc.T("PhaseMatch_Status_Recommended",
                Services.Ui.AutoPhaseDelayRecommendationHelper.FormatDelayMs(delayState.HeadlineDelayMs),
                target);
        }

        return Loc.T("PhaseMatch_Status_RecommendedInvert",
            Services.Ui.AutoPhaseDelayRecommendationHelper.FormatDelayMs(delayState.HeadlineDelayMs),
            target);
    }

    /// <summary>
    /// One label/value pair for the overlay's details table.
    /// </summary>
    public sealed record DetailRow(string Label, string Value);

    /// <summary>
    /// Returns eight rows in fixed order. They use the same number formats as the Format*Line
    /// methods, but show "—" for non-finite values and append units (Hz, °) directly instead of
    /// going through templates.
    /// </summary>
    public static IReadOnlyList<DetailRow> BuildDetailRows(SubAlignAnalysisResult result)
    {
        return new[]
        {
            new DetailRow(Loc.T("PhaseMatch_DetailLabel_Band"), $"{result.BandLowHz.ToString("0", CultureInfo.InvariantCulture)}–{result.BandHighHz.ToString("0", CultureInfo.InvariantCulture)} Hz"),
            new DetailRow(Loc.T("PhaseMatch_DetailLabel_MatchFrequency"), double.IsFinite(result.MatchFrequencyHz)
                ? result.MatchFrequencyHz.ToString("0", CultureInfo.InvariantCulture) + " Hz"
                : "—"),
            new DetailRow(Loc.T("PhaseMatch_DetailLabel_PhaseFull"), double.IsFinite(result.FullPhaseDeg)
                ? result.FullPhaseDeg.ToString("+0;-0;0", CultureInfo.InvariantCulture) + "°"
                : "—"),
            new DetailRow(Loc.T("PhaseMatch_DetailLabel_PhaseSub"), double.IsFinite(result.SubPhaseDeg)
                ? result.SubPhaseDeg.ToString("+0;-0;0", CultureInfo.InvariantCulture) + "°"
                : "—"),
            new DetailRow(Loc.T("PhaseMatch_DetailLabel_PhaseDifference"), double.IsFinite(result.PhaseDifferenceDeg)
                ? Math.Abs(result.PhaseDifferenceDeg).ToString("0", CultureInfo.InvariantCulture) + "°"
                : "—"),
            new DetailRow(Loc.T("PhaseMatch_DetailLabel_ValidBins"), result.BinsUsed.ToString(CultureInfo.InvariantCulture)),
            new DetailRow(Loc.T("PhaseMatch_DetailLabel_CoherenceMedian"), result.SubBandCoherenceMean.ToString("0.##", CultureInfo.InvariantCulture)),
            new DetailRow(Loc.T("PhaseMatch_DetailLabel_PhaseSpread"), result.PhaseDifferenceSpreadDeg.ToString("0.#", CultureInfo.InvariantCulture) + "°"),
        };
    }

    /// <summary>
    /// Short confidence wording, used only by FormatClipboardText. Unknown values fall to Low, as
    /// in FormatConfidenceBadge.
    /// </summary>
    private static string FormatConfidenceShort(SubAlignConfidence confidence) =>
        confidence switch
        {
            SubAlignConfidence.Medium => Loc.T("PhaseMatch_ConfidenceMediumShort"),
            SubAlignConfidence.High => Loc.T("PhaseMatch_ConfidenceHighShort"),
            _ => Loc.T("PhaseMatch_ConfidenceLowShort"),
        };
}
