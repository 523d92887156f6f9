/*
 * Drives the phase-match result overlay for the view, reading from the current sub-align analysis
 * result. The text properties are built from that result by the presentation helper, or are empty
 * when there is no result. Visibility, the details toggle and the position are held in private
 * fields that commands and internal methods change, and each change raises property-change
 * notifications so bound controls read them again. NotifyPhaseMatchOverlayChanged raises every
 * overlay property together, so a new bound property must be added there or it will not refresh
 * when the result changes. Opening the overlay and user actions on it write diagnostic log lines.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Net.Http;
using System.Windows.Threading;
using MineLix.Services.SubAlign;
using MineLix.Services.Ui;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using Win32Dialog = Microsoft.Win32.SaveFileDialog;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Clipboard = System.Windows.Clipboard;
using Application = System.Windows.Application;
using MineLix.Models;
using MineLix.Services;
using MineLix.Services.Audio;

namespace MineLix.ViewModels;

public partial class MainViewModel
{
    /// <summary>
    /// Each line property is rebuilt from _subAlignAnalysisResult on every read and holds no cache,
    /// so the view only updates after NotifyPhaseMatchOverlayChanged raises its name.
    /// </summary>
    public string PhaseMatchOverlayMatchFrequencyLine =>
        _subAlignAnalysisResult is { } r
            ? PhaseMatchOverlayPresentationHelper.FormatMatchFrequencyLine(r)
            : string.Empty;

    public string PhaseMatchOverlayFullPhaseLine =>
        _subAlignAnalysisResult is { } r
            ? PhaseMatchOverlayPresentationHelper.FormatFullPhaseLine(r)
            : string.Empty;

    public string PhaseMatchOverlaySubPhaseLine =>
        _subAlignAnalysisResult is { } r
            ? PhaseMatchOverlayPresentationHelper.FormatSubPhaseLine(r)
            : string.Empty;

    public string PhaseMatchOverlayPhaseDifferenceLine =>
        _subAlignAnalysisResult is { } r
            ? PhaseMatchOverlayPresentationHelper.FormatPhaseDifferenceLine(r)
            : string.Empty;

    public string PhaseMatchOverlayValidBinsLine =>
        _subAlignAnalysisResult is { } r
            ? PhaseMatchOverlayPresentationHelper.FormatValidBinsLine(r)
            : string.Empty;

    public string PhaseMatchOverlayCoherenceMedianLine =>
        _subAlignAnalysisResult is { } r
            ? PhaseMatchOverlayPresentationHelper.FormatCoherenceMedianLine(r)
            : string.Empty;

    public string PhaseMatchOverlayPhaseSpreadLine =>
        _subAlignAnalysisResult is { } r
            ? PhaseMatchOverlayPresentationHelper.FormatPhaseSpreadLine(r)
            : string.Empty;

    /// <summary>
    /// False whenever there is no result, so the warning cannot show on an empty overlay.
    /// </summary>
    public bool ShowPhaseMatchOverlayLowConfidenceWarning =>
        _subAlignAnalysisResult is { } r
        && PhaseMatchOverlayPresentationHelper.ShowLowConfidenceWarning(r);

    /// <summary>
    /// Does not depend on the result; the helper builds this text with no argument.
    /// </summary>
    public string PhaseMatchOverlayLowConfidenceWarningLine =>
        PhaseMatchOverlayPresentationHelper.FormatLowConfidenceWarning();

    [RelayCommand]
    private void ClosePhaseMatchResultOverlay()
    {
        // Returning early means a second close neither logs another "close" action nor raises
        // notifications.
        if (!_isPhaseMatchResultOverlayVisible)
            return;

        _isPhaseMatchResultOverlayVisible = false;
        LogAutoPhaseOverlayAction("close");
        NotifyPhaseMatchOverlayChanged();
    }

    [RelayCommand]
    private void CopyPhaseMatchDspValues()
    {
        // Copying is skipped silently when there is no result or its status is InsufficientData.
        // This is the same condition under which ShowPhaseMatchResultOverlay refuses to open.
        if (_subAlignAnalysisResult is not { } result ||
            result.Status == SubAlignMatchStatus.InsufficientData)
            return;

        // Clipboard.SetText can throw, for example when another process holds the clipboard. The
        // catch turns that into a log entry and a failure toast instead of an unhandled exception.
        try
        {
            Clipboard.SetText(PhaseMatchOverlayPresentationHelper.FormatClipboardText(result));
            LogAutoPhaseOverlayAction("copy_dsp", result);
            PushToast(Loc.T(L10nKeys.PhaseMatch_Toast_Copied));
        }
        catch (Exception ex)
        {
            ZenveTecDiag.LogException(ex, "[PhaseMatchOverlay] copyToClipboard");
            PushToast(Loc.T(L10nKeys.PhaseMatch_Toast_CopyFailed));
        }
    }

    [RelayCommand]
    private void TogglePhaseMatchOverlayDetails()
    {
        // Only the details flag changes here, so only the two details-related properties are
        // raised, not the full overlay set.
        _isPhaseMatchOverlayDetailsVisible = !_isPhaseMatchOverlayDetailsVisible;
        OnPropertyChanged(nameof(IsPhaseMatchOverlayDetailsVisible));
        OnPropertyChanged(nameof(PhaseMatchOverlayDetailsToggleText));
    }

    /// <summary>
    /// Stores whatever coordinates the view passes in. Nothing here clamps or checks them.
    /// </summary>
    internal void SetPhaseMatchOverlayPosition(double left, double top)
    {
        _phaseMatchOverlayLeft = left;
        _phaseMatchOverlayTop = top;
        OnPropertyChanged(nameof(PhaseMatchOverlayLeft));
        OnPropertyChanged(nameof(PhaseMatchOverlayTop));
    }

    internal void ResetPhaseMatchOverlayCenter()
    {
        // NaN stands for "no saved position", here and in ResetPhaseMatchOverlayLayoutForClear.
        // Anything bound to Left and Top then receives NaN rather than a coordinate.
        _phaseMatchOverlayLeft = double.NaN;
        _phaseMatchOverlayTop = double.NaN;
        OnPropertyChanged(nameof(PhaseMatchOverlayLeft));
        OnPropertyChanged(nameof(PhaseMatchOverlayTop));
        LogPhaseMatchOverlay("resetCenter");
    }

    internal void ShowPhaseMatchResultOverlay()
    {
        // Opens only for a non-null result whose status is not InsufficientData. Any other state
        // hides the overlay, so a panel from an earlier result does not stay up.
        if (_subAlignAnalysisResult is not { Status: not SubAlignMatchStatus.InsufficientData } result)
        {
            HidePhaseMatchResultOverlay();
            return;
        }

        // Raises the full notification set, so every text line shows the new result at the same
        // moment the overlay becomes visible.
        _isPhaseMatchResultOverlayVisible = true;
        LogAutoPhaseOverlayOpen(result);
        NotifyPhaseMatchOverlayChanged();
    }

    internal void HidePhaseMatchResultOverlay()
    {
        // The capture and failure paths call this often. The early return makes a call while
        // already hidden raise nothing.
        if (!_isPhaseMatchResultOverlayVisible)
            return;

        _isPhaseMatchResultOverlayVisible = false;
        NotifyPhaseMatchOverlayChanged();
    }

    internal void ResetPhaseMatchOverlayLayoutForClear()
    {
        // Unlike HidePhaseMatchResultOverlay, this runs unconditionally and also collapses the
        // details and clears the position, so the next opening starts from defaults.
        _isPhaseMatchResultOverlayVisible = false;
        _isPhaseMatchOverlayDetailsVisible = false;
        _phaseMatchOverlayLeft = double.NaN;
        _phaseMatchOverlayTop = double.NaN;
        NotifyPhaseMatchOverlayChanged();
    }

    private void NotifyPhaseMatchOverlayChanged()
    {
        OnPropertyChanged(nameof(IsPhaseMatchResultOverlayVisible));
        OnPropertyChanged(nameof(PhaseMatchOverlayLeft));
        OnPropertyChanged(nameof(PhaseMatchOverlayTop));
        OnPropertyChanged(nameof(IsPhaseMatchOverlayDetailsVisible));
        OnPropertyChanged(nameof(PhaseMatchOverlayDetailsToggleText));
        OnPropertyChanged(nameof(PhaseMatchOverlayConfidence));
        OnPropertyChanged(nameof(PhaseMatchOverlayConfidenceBadge));
        OnPropertyChanged(nameof(PhaseMatchOverlayHeroDelayLine));
        OnPropertyChanged(nameof(PhaseMatchOverlayHeroDelayLine1));
        OnPropertyChanged(nameof(PhaseMatchOverlayHeroDelayLine2));
        OnPropertyChanged(nameof(PhaseMatchOverlayDetailRows));
        OnPropertyChanged(nameof(PhaseMatchOverlayExpectedCompactLine));
        OnPropertyChanged(nameof(PhaseMatchOverlayImprovementLine));
        OnPropertyChanged(nameof(PhaseMatchOverlayPolarityStepLine));
        OnPropertyChanged(nameof(ShowPhaseMatchOverlayPolarityAccent));
        OnPropertyChanged(nameof(PhaseMatchOverlayAlternativeLine));
        OnPropertyChanged(nameof(ShowPhaseMatchOverlayAlternativeLine));
        OnPropertyChanged(nameof(PhaseMatchOverlayBandLine));
        OnPropertyChanged(nameof(PhaseMatchOverlayMatchFrequencyLine));
        OnPropertyChanged(nameof(PhaseMatchOverlayFullPhaseLine));
        OnPropertyChanged(nameof(PhaseMatchOverlaySubPhaseLine));
        OnPropertyChanged(nameof(PhaseMatchOverlayPhaseDifferenceLine));
        OnPropertyChanged(nameof(PhaseMatchOverlayValidBinsLine));
        OnPropertyChanged(nameof(PhaseMatchOverlayCoherenceMedianLine));
        OnPropertyChanged(nameof(PhaseMatchOverlayPhaseSpreadLine));
        OnPropertyChanged(nameof(ShowPhaseMatchOverlayLowConfidenceWarning));
        OnPropertyChanged(nameof(PhaseMatchOverlayLowConfidenceWarningLine));
    }

    /// <summary>
    /// Logs the resolved delay recommendation, then the confidence and SumGainDb with an explicit
    /// sign and one decimal: for example 2.345 gives "+2.3", -0.5 gives "-0.5" and 0 gives "0.0".
    /// </summary>
    private static void LogAutoPhaseOverlayOpen(SubAlignAnalysisResult result)
    {
        AutoPhaseDelayRecommendationHelper.LogRecommendationState(
            AutoPhaseDelayRecommendationHelper.ResolveFromResult(result));

        ZenveTecDiag.Log(
            $"[AUTO-PHASE-OVERLAY] open confidence={result.Confidence} improvementDb={result.SumGainDb:+0.0;-0.0;0.0}");
    }

    /// <summary>
    /// The action is always logged. The recommendation state is logged only when a result is
    /// passed, as the copy action does and close does not.
    /// </summary>
    internal static void LogAutoPhaseOverlayAction(string action, SubAlignAnalysisResult? result = null)
    {
        ZenveTecDiag.Log($"[AUTO-PHASE-OVERLAY] action={action}");

        if (result is not null)
        {
            AutoPhaseDelayRecommendationHelper.LogRecommendationState(
                AutoPhaseDelayRecommendationHelper.ResolveFromResult(result));
        }
    }

    private static void LogPhaseMatchOverlay(string message) =>
        ZenveTecDiag.Log($"[PhaseMatchOverlay] {message}");
}
