using CommunityToolkit.Mvvm.ComponentModel;
using MineLix.Models;

namespace MineLix.ViewModels;

public partial class MainViewModel : ObservableObject
{
    // Noise TF diagnostics: multi-segment averaged coherence, raw TF views,
    // global/band delay estimation, manual delay insert/fine/reset, and result export.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OperatorNoiseTfPlayIsActive))]
    [NotifyPropertyChangedFor(nameof(NoiseTfQuickGuideStatusText))]
    [NotifyPropertyChangedFor(nameof(NoiseTfQuickGuideHintText))]
    [NotifyPropertyChangedFor(nameof(NoiseTfQuickGuideDotBrush))]
    [NotifyPropertyChangedFor(nameof(NoiseTfQuickGuideKind))]
    private bool _isNoiseTfRunning;

    /// <summary>
    /// Assigning the generated NoiseTfDelayState property is the only trigger that refreshes every
    /// delay, trust, lock, chart-label, quick-guide and Can* property listed here. Any new computed
    /// property that reads the delay state must be added to this list, or its binding keeps showing
    /// the old value. The generated setter raises these notifications only when the new value
    /// differs from the current one.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NoiseTfCandidateDelayText))]
    [NotifyPropertyChangedFor(nameof(NoiseTfCandidateTrustLabel))]
    [NotifyPropertyChangedFor(nameof(NoiseTfCurrentHealthText))]
    [NotifyPropertyChangedFor(nameof(NoiseTfStatusText))]
    [NotifyPropertyChangedFor(nameof(NoiseTfPanelStatusLine))]
    [NotifyPropertyChangedFor(nameof(NoiseTfDelayMs))]
    [NotifyPropertyChangedFor(nameof(NoiseTfDelayTrust))]
    [NotifyPropertyChangedFor(nameof(NoiseTfDelayTrustLabel))]
    [NotifyPropertyChangedFor(nameof(NoiseTfDelayDisplayText))]
    [NotifyPropertyChangedFor(nameof(NoiseTfFoundDelayText))]
    [NotifyPropertyChangedFor(nameof(NoiseTfAppliedDelayText))]
    [NotifyPropertyChangedFor(nameof(NoiseTfInsertedDelayText))]
    [NotifyPropertyChangedFor(nameof(NoiseTfFineCorrectionText))]
    [NotifyPropertyChangedFor(nameof(NoiseTfFineStatusText))]
    [NotifyPropertyChangedFor(nameof(NoiseTfFineCorrectionExactText))]
    [NotifyPropertyChangedFor(nameof(NoiseTfLargeFineWarningText))]
    [NotifyPropertyChangedFor(nameof(ShowNoiseTfLargeFineWarning))]
    [NotifyPropertyChangedFor(nameof(NoiseTfExactDelayDetailsTooltip))]
    [NotifyPropertyChangedFor(nameof(NoiseTfEffectiveDelayText))]
    [NotifyPropertyChangedFor(nameof(NoiseTfEffectiveDelayDiagnosticText))]
    [NotifyPropertyChangedFor(nameof(NoiseTfCandidateDelayExactText))]
    [NotifyPropertyChangedFor(nameof(NoiseTfFoundDelayExactText))]
    [NotifyPropertyChangedFor(nameof(NoiseTfInsertedDelayExactText))]
    [NotifyPropertyChangedFor(nameof(NoiseTfCurrentEstimateDelayExactText))]
    [NotifyPropertyChangedFor(nameof(NoiseTfPhaseChartLabel))]
    [NotifyPropertyChangedFor(nameof(NoiseTfLockedSignText))]
    [NotifyPropertyChangedFor(nameof(NoiseTfLockStatusText))]
    [NotifyPropertyChangedFor(nameof(NoiseTfDelayLockStatusLine))]
    [NotifyPropertyChangedFor(nameof(ShowNoiseTfCandidateTrustRow))]
    [NotifyPropertyChangedFor(nameof(AnalysisTopChartTitle))]
    [NotifyPropertyChangedFor(nameof(CanFindNoiseTfDelay))]
    [NotifyPropertyChangedFor(nameof(CanInsertNoiseTfDelay))]
    [NotifyPropertyChangedFor(nameof(CanFineNoiseTfDelay))]
    [NotifyPropertyChangedFor(nameof(CanNudgeNoiseTfFine))]
    [NotifyPropertyChangedFor(nameof(CanToggleNoiseTfRawView))]
    [NotifyPropertyChangedFor(nameof(CanResetNoiseTfInsertedDelay))]
    [NotifyPropertyChangedFor(nameof(CanResetNoiseTfDelay))]
    [NotifyPropertyChangedFor(nameof(NoiseTfQuickGuideStatusText))]
    [NotifyPropertyChangedFor(nameof(NoiseTfQuickGuideHintText))]
    [NotifyPropertyChangedFor(nameof(NoiseTfQuickGuideDotBrush))]
    [NotifyPropertyChangedFor(nameof(NoiseTfQuickGuideKind))]
    [NotifyPropertyChangedFor(nameof(NoiseTfBasicDelayText))]
    [NotifyPropertyChangedFor(nameof(NoiseTfBasicDistanceText))]
    [NotifyPropertyChangedFor(nameof(NoiseTfBasicConfidenceText))]
    [NotifyPropertyChangedFor(nameof(NoiseTfBasicConfidenceBrush))]
    [NotifyPropertyChangedFor(nameof(NoiseTfBasicResultNote))]
    [NotifyPropertyChangedFor(nameof(NoiseTfCandidateConfidenceText))]
    private NoiseTfDelayState _noiseTfDelayState;

    /// <summary>
    /// The quick-guide and basic-result properties are also listed under the running flag and the
    /// delay state, so a change in any of the three fields refreshes them. Coherence-driven
    /// properties such as the overlay, quality, percent and trust-label texts must stay listed here
    /// to follow each new mean.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NoiseTfCoherenceOverlayStatusText))]
    [NotifyPropertyChangedFor(nameof(NoiseTfCoherenceOverlayStatusBrush))]
    [NotifyPropertyChangedFor(nameof(NoiseTfCoherenceOverlayDiagnosticText))]
    [NotifyPropertyChangedFor(nameof(NoiseTfCoherenceOverlayTooltip))]
    [NotifyPropertyChangedFor(nameof(NoiseTfCoherenceReliabilityText))]
    [NotifyPropertyChangedFor(nameof(NoiseTfCoherenceQualityText))]
    [NotifyPropertyChangedFor(nameof(NoiseTfCoherencePercentText))]
    [NotifyPropertyChangedFor(nameof(NoiseTfCoherenceQualityBrush))]
    [NotifyPropertyChangedFor(nameof(NoiseTfSignalQualityStatusLine))]
    [NotifyPropertyChangedFor(nameof(NoiseTfCandidateTrustLabel))]
    [NotifyPropertyChangedFor(nameof(ShowNoiseTfCandidateTrustRow))]
    [NotifyPropertyChangedFor(nameof(NoiseTfQuickGuideStatusText))]
    [NotifyPropertyChangedFor(nameof(NoiseTfQuickGuideHintText))]
    [NotifyPropertyChangedFor(nameof(NoiseTfQuickGuideDotBrush))]
    [NotifyPropertyChangedFor(nameof(NoiseTfQuickGuideKind))]
    [NotifyPropertyChangedFor(nameof(NoiseTfBasicDelayText))]
    [NotifyPropertyChangedFor(nameof(NoiseTfBasicDistanceText))]
    [NotifyPropertyChangedFor(nameof(NoiseTfBasicConfidenceText))]
    [NotifyPropertyChangedFor(nameof(NoiseTfBasicConfidenceBrush))]
    [NotifyPropertyChangedFor(nameof(NoiseTfBasicResultNote))]
    private double _noiseTfCoherenceMean;

    // Confidence-gated Noise TF coherence blanking: 0 = off.
    // Values above 0 only blank magnitude for high-distance / low-averaged-coherence bins.
    [ObservableProperty] private double _noiseTfCoherenceBlankingThreshold;

    /// <summary>
    /// This field has no dependent notifications, so a change raises PropertyChanged only for its
    /// own property. Computed text that reads it will not refresh through this change alone.
    /// </summary>
    [ObservableProperty] private bool _noiseTfBlankMagnitudeByCoherence = false;
}
