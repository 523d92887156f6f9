/*
 * Exposes the phase-match result overlay to bindings. Position, visibility and the details toggle
 * come straight from backing fields. Every text line, badge and detail row is formatted on each
 * read from the current sub-alignment analysis result by a presentation helper. When no result
 * exists, the text properties yield empty strings and the rows an empty list, so the overlay
 * renders blank rather than failing.
 */
using MineLix.Models;
using MineLix.Services.Ui;

namespace MineLix.ViewModels;

public partial class MainViewModel
{
    public bool IsPhaseMatchResultOverlayVisible => _isPhaseMatchResultOverlayVisible;

    public double PhaseMatchOverlayLeft => _phaseMatchOverlayLeft;

    public double PhaseMatchOverlayTop => _phaseMatchOverlayTop;

    public bool IsPhaseMatchOverlayDetailsVisible => _isPhaseMatchOverlayDetailsVisible;

    /// <summary>
    /// The toggle label is localized and flips with the details visibility field.
    /// </summary>
    public string PhaseMatchOverlayDetailsToggleText =>
        _isPhaseMatchOverlayDetailsVisible
            ? Loc.T("PhaseMatch_HideDetails")
            : Loc.T("PhaseMatch_ShowDetails");

    /// <summary>
    /// Null when there is no analysis result, which lets bindings tell no result apart from any
    /// confidence value.
    /// </summary>
    public SubAlignConfidence? PhaseMatchOverlayConfidence => _subAlignAnalysisResult?.Confidence;

    public string PhaseMatchOverlayConfidenceBadge =>
        _subAlignAnalysisResult is { } result
            ? PhaseMatchOverlayPresentationHelper.FormatConfidenceBadge(result.Confidence)
            : string.Empty;

    public string PhaseMatchOverlayHeroDelayLine =>
        _subAlignAnalysisResult is { } result
            ? PhaseMatchOverlayPresentationHelper.FormatHeroDelayLine(result)
            : string.Empty;

    public string PhaseMatchOverlayHeroDelayLine1 =>
        _subAlignAnalysisResult is { } result
            ? PhaseMatchOverlayPresentationHelper.FormatHeroDelayLine1(result)
            : string.Empty;

    public string PhaseMatchOverlayHeroDelayLine2 =>
        _subAlignAnalysisResult is { } result
            ? PhaseMatchOverlayPresentationHelper.FormatHeroDelayLine2(result)
            : string.Empty;

    public IReadOnlyList<PhaseMatchOverlayPresentationHelper.DetailRow> PhaseMatchOverlayDetailRows =>
        _subAlignAnalysisResult is { } result
            ? PhaseMatchOverlayPresentationHelper.BuildDetailRows(result)
            : [];

    public string PhaseMatchOverlayExpectedCompactLine =>
        _subAlignAnalysisResult is { } result
            ? PhaseMatchOverlayPresentationHelper.FormatExpectedCompactLine(result)
            : string.Empty;

    public string PhaseMatchOverlayImprovementLine =>
        _subAlignAnalysisResult is { } result
            ? PhaseMatchOverlayPresentationHelper.FormatImprovementLine(result)
            : string.Empty;

    public string PhaseMatchOverlayPolarityStepLine =>
        _subAlignAnalysisResult is { } result
            ? PhaseMatchOverlayPresentationHelper.FormatPolarityStepLine(result)
            : string.Empty;

    /// <summary>
    /// False when there is no analysis result.
    /// </summary>
    public bool ShowPhaseMatchOverlayPolarityAccent =>
        _subAlignAnalysisResult is { } result
        && PhaseMatchOverlayPresentationHelper.RequiresPolarityAccent(result);

    public string PhaseMatchOverlayAlternativeLine =>
        _subAlignAnalysisResult is { } result
            ? PhaseMatchOverlayPresentationHelper.FormatAlternativeBodyLine(result)
            : string.Empty;

    /// <summary>
    /// Derived from the formatted line, so whitespace-only output from the helper also hides the
    /// line.
    /// </summary>
    public bool ShowPhaseMatchOverlayAlternativeLine =>
        !string.IsNullOrWhiteSpace(PhaseMatchOverlayAlternativeLine);

    public string PhaseMatchOverlayBandLine =>
        _subAlignAnalysisResult is { } result
            ? PhaseMatchOverlayPresentationHelper.FormatBandLine(result)
            : string.Empty;
}
