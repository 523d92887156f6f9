/*
 * Turns measurement, routing and delay-finder state into the text, status kind and visibility
 * values that the operator and technician screens bind to. The refresh methods read view-model
 * state, pass it to static helper builders, copy the results into properties, and then raise
 * PropertyChanged in one batch. Inside RefreshOperatorCleanUi the order matters: the pills, chart
 * header and FIR card are filled before the default inspector tab is chosen and before the
 * notifications go out. The delay-finder getters decide whether a measured delay may be inserted
 * through the trusted path or the technician force-lab path. Many of them rebuild the force-lab
 * gate on every read instead of caching it.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Threading;
using MineLix.Models;
using MineLix.Services;
using MineLix.Services.Analysis;
using MineLix.Services.Ui;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;


namespace MineLix.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
{
    /// <summary>
    /// These Show flags are computed from the current mode on each read, so they have no backing
    /// field; NotifyOperatorCleanUiChanged raises their change notifications.
    /// </summary>
    public bool ShowOperatorChartWorkflowHeader => IsOperatorMode;

    public bool ShowOperatorChartTechnicalControls => IsTechnicianMode;

    public bool ShowOperatorMainActionsPanel => IsTechnicianMode;

    public bool ShowOperatorRtaTechnicianSelectors => IsTechnicianMode;

    /// <summary>
    /// The private setter raises no notification, so RefreshOperatorChartWorkflowHeader assigns it
    /// and NotifyOperatorCleanUiChanged announces it later.
    /// </summary>
    public bool ShowOperatorChartFineWeakPill { get; private set; }

    /// <summary>
    /// Holds Neutral until the first FIR card refresh copies in the card's kind; like the pill
    /// above, its change is raised only in the batch notification.
    /// </summary>
    public OperatorStatusKind OperatorInspectorFinePhaseKind { get; private set; } = OperatorStatusKind.Neutral;

    internal void RefreshOperatorCleanUi()
    {
        // Outside operator mode nothing is refreshed, so these operator values keep whatever they
        // held when the mode last changed.
        if (!IsOperatorMode)
            return;
        // System pills go first; the chart header and FIR card read separate fields, but
        // notification waits until every group has been written.
        RefreshOperatorSystemStatusPills();
        RefreshOperatorLevelPills();
        RefreshOperatorChartWorkflowHeader();
        RefreshOperatorInspectorFirCard();
        NotifyPrecisionSweepLevelUi();
        // The default tab is recomputed from whether the auto-FIR preview is active and whether
        // suggested EQ bands exist, so each refresh replaces any tab the operator picked.
        OperatorInspectorTabIndex = OperatorInspectorDisplayHelper.ResolveDefaultTabIndex(
            AutoFirPreviewActive,
            HasSuggestedEqBands);
        // Notification comes last, so bindings see the pill, header and card values of one
        // consistent refresh and not a half-updated mix.
        NotifyOperatorCleanUiChanged();
    }

    private void RefreshOperatorSystemStatusPills()
    {
        var devicePill = OperatorStatusPillHelper.BuildDevicePill(OperatorDeviceStatusKind, OperatorDeviceStatusValue);
        OperatorSystemDevicePillText = devicePill.Text;
        OperatorSystemDevicePillKind = devicePill.Kind;

        // The mic pill comes from the live band, idle state and the last quality snapshot, before
        // the I/O Config probe result is considered.
        var micPill = OperatorStatusPillHelper.BuildMicPill(MicLiveBand, IsLiveMeterIdleAfterSweep, _lastMeasurementQualitySnapshot);
        // When the input monitor is off, a committed routing snapshot exists and the mic probe
        // passed, a Neutral or Warning pill becomes Ready with the I/O Config label; any other
        // kind, such as an error, is kept.
        if (!_inputMonitorActive && _committedIoRoutingSnapshot != null && _micProbeOk
            && micPill.Kind is OperatorStatusKind.Neutral or OperatorStatusKind.Warning)
            micPill = new OperatorStatusPillHelper.Pill("OK (I/O Config)", OperatorStatusKind.Ready);
        OperatorSystemMicPillText = micPill.Text;
        OperatorSystemMicPillKind = micPill.Kind;

        var refPill = OperatorStatusPillHelper.BuildRefPill(
            RefMeterIsInternal, RefLiveBand, IsLiveMeterIdleAfterSweep,
            OperatorRoutingStatusKind, _lastMeasurementQualitySnapshot);
        // This is the same probe override as for the mic, but it applies only to an external
        // reference; an internal reference keeps the builder's result.
        if (!_inputMonitorActive && _committedIoRoutingSnapshot != null && _refProbeOk && !RefMeterIsInternal
            && refPill.Kind is OperatorStatusKind.Neutral or OperatorStatusKind.Warning)
            refPill = new OperatorStatusPillHelper.Pill("External OK", OperatorStatusKind.Ready);
        OperatorSystemRefPillText = refPill.Text;
        OperatorSystemRefPillKind = refPill.Kind;

        // With no preview safety result, the builder gets a null delay trust status and has only
        // the status line to go on.
        var delayPill = OperatorStatusPillHelper.BuildDelayPill(OperatorDelayStatusLine, _autoFirPreviewSafety?.DelayTrustStatus);
        OperatorSystemDelayPillText = delayPill.Text;
        OperatorSystemDelayPillKind = delayPill.Kind;

        // Magnitude safety falls back to Safe when there is no preview safety; the last argument
        // is true only while the preview is active and a phase-zero FIR plan is cached.
        var exportPill = OperatorStatusPillHelper.BuildExportFirPill(
            _autoFirPreviewSafety?.ExportStatus,
            _autoFirPreviewSafety?.MagnitudeSafetyStatus ?? AutoFirMagnitudeSafetyStatus.Safe,
            AutoFirPreviewActive && _cachedPhaseZeroFirPlan != null);
        OperatorSystemExportFirPillText = exportPill.Text;
        OperatorSystemExportFirPillKind = exportPill.Kind;
    }

    private void RefreshOperatorLevelPills()
    {
        // The same builders as the system pills are used here but without the I/O Config probe
        // overrides, so a level pill can show Warning while the matching system pill shows Ready.
        var refLevel = OperatorStatusPillHelper.BuildRefPill(
            RefMeterIsInternal, RefLiveBand, IsLiveMeterIdleAfterSweep,
            OperatorRoutingStatusKind, _lastMeasurementQualitySnapshot);
        OperatorRefLevelPillText = "● " + refLevel.Text;
        OperatorRefLevelPillKind = refLevel.Kind;

        var micLevel = OperatorStatusPillHelper.BuildMicPill(MicLiveBand, IsLiveMeterIdleAfterSweep, _lastMeasurementQualitySnapshot);
        OperatorMicLevelPillText = "● " + micLevel.Text;
        OperatorMicLevelPillKind = micLevel.Kind;
    }

    private void RefreshOperatorChartWorkflowHeader()
    {
        // For the delay argument, the locked delay is used when trust was measured and the value
        // is finite; otherwise the last sweep's total delay, or NaN with no sweep. Example: trust
        // NotMeasured and a sweep total of 12.5 ms passes 12.5.
        var header = OperatorWorkflowChartHeaderHelper.Build(new OperatorWorkflowChartHeaderHelper.Input(
            IsMeasuring,
            OperatorWorkflowSteps,
            IsFinePhaseActive,
            IsFinePhaseWeak,
            _phaseRegionBounds != null && _phaseRegionBounds.IsValid,
            LastSweepValid,
            FinePhaseDelayGateHelper.IsDelayLockedForFinePhase(_operatorMeasuredDelayLockTrust),
            _operatorMeasuredDelayLockTrust,
            _lastSweepMeasurementResult?.AlignmentCorrelation ?? 0.0,
            _operatorMeasuredDelayLockTrust != MeasuredDelayLockTrust.NotMeasured
                && double.IsFinite(_operatorLockedDelayMs)
                ? _operatorLockedDelayMs
                : _lastSweepMeasurementResult?.TotalMeasuredDelayMs ?? double.NaN,
            AutoFirPreviewActive,
            _autoFirPreviewSafety,
            _autoFirPreviewSafety?.FirEffectReport,
            OperatorDelayStatusLine,
            _operatorDelayInsertSource,
            IsMeasuring ? SelectedSignalType : null,
            IsMeasuring ? _operatorMeasurementMode : OperatorMeasurementMode.Fast));

        OperatorChartWorkflowStatusLine = header.WorkflowStatusLine;
        OperatorChartDelayTrustPillText = header.DelayTrustPillText;
        OperatorChartDelayTrustPillKind = header.DelayTrustPillKind;
        // In the clean operator layout both header pills stay hidden whatever the header builder
        // asks for.
        ShowOperatorChartDelayTrustPill = !UseCleanOperatorUi && header.ShowDelayTrustPill;
        OperatorChartFineWeakPillText = header.FineWeakPillText;
        ShowOperatorChartFineWeakPill = !UseCleanOperatorUi && header.ShowFineWeakPill;
        // Runs after the header fields are written, so the clean chart status can build on the new
        // header values.
        RefreshOperatorCleanChartStatus();
    }

    private void RefreshOperatorInspectorFirCard()
    {
        // Fine-phase view state is passed only while fine phase is active; otherwise the card
        // builder gets null.
        var fin = IsFinePhaseActive ? FinePhaseViewState : null;
        var card = OperatorInspectorDisplayHelper.BuildFirCard(
            fin,
            _phaseRegionBounds,
            _autoFirPreviewSafety,
            _autoFirMagnitudeBadge,
            AutoFirPreviewActive,
            _operatorMeasuredDelayLockTrust,
            ResolveInspectorDspLabDelayTrusted(),
            _lastSweepMeasurementResult?.AlignmentCorrelation);

        OperatorInspectorFinePhaseText = card.FinePhaseText;
        OperatorInspectorFinePhaseKind = card.FinePhaseKind;
        OperatorInspectorFinePhaseTooltip = card.FinePhaseTooltip;
        OperatorInspectorRegionText = card.RegionText;
        OperatorInspectorFirEffectText = card.FirEffectText;
        OperatorInspectorFirMagText = card.FirMagText;
        OperatorInspectorExportText = card.ExportText;
        OperatorInspectorDelayTrustText = card.DelayTrustText;
        OperatorInspectorFirEffectKind = card.FirEffectKind;
        OperatorInspectorExportKind = card.ExportKind;
    }

    /// <summary>
    /// Raises change events for every value the refresh methods assign, because at least some of
    /// those properties have private setters that do not notify. Any new property written in a
    /// refresh method needs a line here, or its binding will show a stale value.
    /// </summary>
    private void NotifyOperatorCleanUiChanged()
    {
        OnPropertyChanged(nameof(ShowOperatorCleanLayout));
        OnPropertyChanged(nameof(ShowOperatorSystemStatusSummaryCard));
        OnPropertyChanged(nameof(ShowOperatorTechnicianSystemStatusCard));
        OnPropertyChanged(nameof(ShowOperatorChartWorkflowHeader));
        OnPropertyChanged(nameof(ShowOperatorChartTechnicalControls));
        OnPropertyChanged(nameof(ShowOperatorMainActionsPanel));
        OnPropertyChanged(nameof(OperatorSystemDevicePillText));
        OnPropertyChanged(nameof(OperatorSystemDevicePillKind));
        OnPropertyChanged(nameof(OperatorSystemRefPillText));
        OnPropertyChanged(nameof(OperatorSystemRefPillKind));
        OnPropertyChanged(nameof(OperatorSystemMicPillText));
        OnPropertyChanged(nameof(OperatorSystemMicPillKind));
        OnPropertyChanged(nameof(OperatorSystemDelayPillText));
        OnPropertyChanged(nameof(OperatorSystemDelayPillKind));
        OnPropertyChanged(nameof(OperatorSystemExportFirPillText));
        OnPropertyChanged(nameof(OperatorSystemExportFirPillKind));
        OnPropertyChanged(nameof(OperatorRefLevelPillText));
        OnPropertyChanged(nameof(OperatorRefLevelPillKind));
        OnPropertyChanged(nameof(OperatorMicLevelPillText));
        OnPropertyChanged(nameof(OperatorMicLevelPillKind));
        OnPropertyChanged(nameof(OperatorChartWorkflowStatusLine));
        OnPropertyChanged(nameof(OperatorChartDelayTrustPillText));
        OnPropertyChanged(nameof(OperatorChartDelayTrustPillKind));
        OnPropertyChanged(nameof(ShowOperatorChartDelayTrustPill));
        OnPropertyChanged(nameof(OperatorChartFineWeakPillText));
        OnPropertyChanged(nameof(ShowOperatorChartFineWeakPill));
        OnPropertyChanged(nameof(OperatorInspectorFinePhaseText));
        OnPropertyChanged(nameof(OperatorInspectorFinePhaseKind));
        OnPropertyChanged(nameof(OperatorInspectorFinePhaseTooltip));
        OnPropertyChanged(nameof(OperatorInspectorRegionText));
        OnPropertyChanged(nameof(OperatorInspectorFirEffectText));
        OnPropertyChanged(nameof(OperatorInspectorFirEffectKind));
        OnPropertyChanged(nameof(OperatorInspectorFirMagText));
        OnPropertyChanged(nameof(OperatorInspectorExportText));
        OnPropertyChanged(nameof(OperatorInspectorDelayTrustText));
        OnPropertyChanged(nameof(OperatorInspectorExportKind));
        NotifyOperatorExcitationSignalUi();
        RefreshOperatorAutoPanelUi();
        NotifyCleanOperatorUiChanged();
    }

    /// <summary>
    /// Any compact status text other than a case-insensitive "OK", including an empty one, makes
    /// the fix button visible.
    /// </summary>
    public bool ShowOperatorFixIoButton =>
        OperatorNeedsIoSetup
        || !string.Equals(OperatorCompactIoStatusLine, "OK", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The detailed selectors open whenever the fix button shows or any WASAPI or ASIO channel
    /// warning or error, or the missing-driver message, is active.
    /// </summary>
    public bool ShowOperatorDetailedIoSelectors =>
        ShowOperatorFixIoButton
        || ShowOperatorWasapiChannelWarning
        || ShowOperatorWasapiChannelError
        || ShowAsioChannelMapValidationError
        || ShowAsioChannelMapValidationWarning
        || ShowNoAsioDriverMessage;

    /// <summary>
    /// The toolkit's source generator turns this into OperatorRefreshDevicesCommand; it always asks
    /// for a forced device refresh.
    /// </summary>
    [RelayCommand]
    private void OperatorRefreshDevices() => RequestRefreshAudioDevicesForced();

public bool ShowOperatorCompactSetupPanel => IsOperatorMode;
public bool ShowTechnicianFullSetupPanel => IsTechnicianMode;
public bool ShowOperatorWasapiRoutingLines => IsStandardWasapiMeasurementSetup;
public bool ShowOperatorWasapiRefRoutingLine => IsStandardWasapiMeasurementSetup && OperatorWasapiUsesExternalRef;

/// <summary>
/// Fills one set of display lines for the active setup type and sets the other set to "—", so stale
/// values from a previous setup cannot show. The status and quick-summary lines come afterwards
/// because they read the lines set here.
/// </summary>
internal void RefreshOperatorCompactIoDisplay()
{
    // The second argument is true only for a standard WASAPI setup that uses the internal playback
    // reference.
    OperatorCompactRoutingPreset = OperatorCompactIoDisplayHelper.FormatRoutingPreset(
        IsSmaartAsioMeasurementSetup,
        !OperatorWasapiUsesExternalRef && IsStandardWasapiMeasurementSetup,
        IoConfigChannelRoutingHelper.UsesStereoLrExternalRef(this));
    if (IsStandardWasapiMeasurementSetup)
    {
        OperatorCompactAudioDeviceDisplay = "—";
        OperatorCompactWasapiOutputDeviceLine = SelectedOutput?.DisplayName ?? "—";
        OperatorCompactWasapiMicDeviceLine = SelectedMic?.DisplayName ?? "—";
        OperatorCompactWasapiRefSourceLine = OperatorWasapiUsesExternalRef
            ? "External REF input"
            : "Internal playback";
        OperatorCompactWasapiRefChannelLine = OperatorWasapiUsesExternalRef
            ? OperatorCompactIoDisplayHelper.FormatChannelLabel(WasapiRefChannelLabels, WasapiRefInputChannelIndex)
            : "—";
        OperatorCompactWasapiMicChannelLine = OperatorCompactIoDisplayHelper.FormatChannelLabel(
            WasapiMicChannelLabels, SweepMicInputChannelIndex);
        OperatorCompactWasapiOutputChannelLine = OperatorCompactIoDisplayHelper.FormatChannelLabel(
            WasapiOutputChannelLabels, WasapiOutputChannelIndex);
        OperatorCompactRefInputLine = "—";
        OperatorCompactMicInputLine = "—";
        OperatorCompactExcitationOutLine = "—";
        OperatorCompactRefOutLine = "—";
    }
    else
    {
        OperatorCompactAudioDeviceDisplay = OperatorCompactIoDisplayHelper.FormatAudioDeviceDisplay(
            IsSmaartAsioMeasurementSetup,
            SelectedAsioDriverName,
            SelectedOutput?.DisplayName);
        OperatorCompactWasapiOutputDeviceLine = "—";
        OperatorCompactWasapiMicDeviceLine = "—";
        OperatorCompactWasapiRefSourceLine = "—";
        OperatorCompactWasapiRefChannelLine = "—";
        OperatorCompactWasapiMicChannelLine = "—";
        OperatorCompactWasapiOutputChannelLine = "—";
        OperatorCompactRefInputLine = OperatorCompactIoDisplayHelper.FormatChannelLabel(
            AsioInputChannelLabels, ResolveAppliedRefInputChannelIndex());
        OperatorCompactMicInputLine = OperatorCompactIoDisplayHelper.FormatChannelLabel(
            AsioInputChannelLabels, ResolveAppliedMicInputChannelIndex());
        OperatorCompactExcitationOutLine = OperatorCompactIoDisplayHelper.FormatChannelLabel(
            AsioOutputChannelLabels, ResolveAppliedExcitationOutputChannelIndex());
        OperatorCompactRefOutLine = OperatorCompactIoDisplayHelper.FormatChannelLabel(
            AsioOutputChannelLabels, ResolveAppliedRefSendOutputChannelIndex());
    }

    // && binds tighter than ||, so a channel warning counts only for the setup type that is
    // active: ASIO map errors under the ASIO setup, WASAPI channel issues under standard WASAPI.
    bool hasRouteWarning = IsSmaartAsioMeasurementSetup && (ShowAsioChannelMapValidationError || ShowAsioChannelMapValidationWarning)
        || IsStandardWasapiMeasurementSetup && (ShowOperatorWasapiChannelWarning || ShowOperatorWasapiChannelError);
    // A route warning forces the routing kind to Warning; otherwise the existing routing status
    // kind is passed through unchanged.
    var routingKind = hasRouteWarning ? OperatorStatusKind.Warning : OperatorRoutingStatusKind;
    OperatorCompactIoStatusLine = OperatorCompactIoDisplayHelper.FormatCompactIoStatus(
        OperatorNeedsIoSetup,
        OperatorDeviceStatusKind,
        routingKind,
        OperatorLevelsStatusKind,
        ShowSafeShellExternalRefWarning,
        HeaderIoHealth);
    // Must follow the branch above, because the summary concatenates the device and channel lines
    // that were just set.
    OperatorCompactIoQuickSummaryLine = BuildOperatorCompactIoQuickSummaryLine();
    OnPropertyChanged(nameof(OperatorCompactIoQuickSummaryLine));

    OnPropertyChanged(nameof(ShowOperatorFixIoButton));
    OnPropertyChanged(nameof(ShowOperatorDetailedIoSelectors));
    OnPropertyChanged(nameof(OperatorCompactAudioDeviceDisplay));
    OnPropertyChanged(nameof(OperatorCompactRoutingPreset));
    OnPropertyChanged(nameof(OperatorCompactWasapiOutputDeviceLine));
    OnPropertyChanged(nameof(OperatorCompactWasapiMicDeviceLine));
    OnPropertyChanged(nameof(OperatorCompactWasapiRefSourceLine));
    OnPropertyChanged(nameof(OperatorCompactWasapiRefChannelLine));
    OnPropertyChanged(nameof(OperatorCompactWasapiMicChannelLine));
    OnPropertyChanged(nameof(OperatorCompactWasapiOutputChannelLine));
    OnPropertyChanged(nameof(ShowOperatorWasapiRoutingLines));
    OnPropertyChanged(nameof(ShowOperatorWasapiRefRoutingLine));
    OnPropertyChanged(nameof(OperatorCompactRefInputLine));
    OnPropertyChanged(nameof(OperatorCompactMicInputLine));
    OnPropertyChanged(nameof(OperatorCompactExcitationOutLine));
    OnPropertyChanged(nameof(OperatorCompactRefOutLine));
    OnPropertyChanged(nameof(OperatorCompactIoStatusLine));
}

private string BuildOperatorCompactIoQuickSummaryLine()
{
    // The WASAPI summary names the output device and its channels. Example with an internal
    // reference: "<device> · OUT <ch> · MIC <ch> · REF internal".
    if (IsStandardWasapiMeasurementSetup)
    {
        string refPart = OperatorWasapiUsesExternalRef
            ? "REF " + OperatorCompactWasapiRefChannelLine
            : "REF internal";
        return $"{OperatorCompactWasapiOutputDeviceLine} · OUT {OperatorCompactWasapiOutputChannelLine} · MIC {OperatorCompactWasapiMicChannelLine} · {refPart}";
    }

    // The non-WASAPI summary uses the audio-device display and the resolved ASIO input and output
    // channel labels.
    return $"{OperatorCompactAudioDeviceDisplay} · OUT {OperatorCompactExcitationOutLine} · MIC {OperatorCompactMicInputLine} · REF {OperatorCompactRefInputLine}";
}

public string OperatorCompactIoHelpLine =>
    "Chọn I/O → I-O Config (Apply + CHECK) → đo.";
    /// <summary>
    /// Exposes the delay-finder state object itself, not a copy, so the bindings read the same
    /// instance the gates below use.
    /// </summary>
    public DelayFinderState DelayFinder => _delayFinderState;

    public OxyPlot.PlotModel DelayFinderEtcPlot
    {
        get => _delayFinderEtcPlot;
        // SetProperty raises PropertyChanged only when the new plot instance differs from the
        // current one.
        private set => SetProperty(ref _delayFinderEtcPlot, value);
    }

    /// <summary>Operator workflow: macro-delay locked enough for FIR / sample-align UI.</summary>
    internal bool IsOperatorDelayInsertedForWorkflowUi() =>
        (_operatorMeasuredDelayLockTrust != MeasuredDelayLockTrust.NotMeasured
         && double.IsFinite(_operatorLockedDelayMs))
        || _delayFinderState.IsDelayInserted;

    /// <summary>
    /// Pending means the finder has a measurement but no finite locked delay with measured trust
    /// and no inserted delay; several diagnostic and override lines depend on it.
    /// </summary>
    private bool IsOperatorDelayPendingInsertForUi() =>
        _delayFinderState.HasMeasurement && !IsOperatorDelayInsertedForWorkflowUi();

/// <summary>
/// Opening the finder needs a valid live (not offline) sweep with a result, and no measurement or
/// phase-tool work in progress.
/// </summary>
public bool CanOpenDelayFinder =>
    !IsOfflineMeasurementSession
    && LastSweepValid
    && _lastSweepMeasurementResult != null
    && !IsMeasuring
    && !IsPhaseToolsBusy;

    public bool CanOperatorFindDelay => CanOpenDelayFinder;

public bool CanInsertTrustedDelay
{
    get
    {
        // In technician mode a trusted insert is refused unless the delay override is allowed; in
        // operator mode this check passes.
        if (!IsOperatorMode && !IsTechnicianDelayOverrideAllowed)
            return false;
        // The finder state's own insert check runs before the fine-phase gate, so the gate input
        // is built only when the state allows an insert.
        if (!_delayFinderState.CanInsert)
            return false;
        return FinePhaseDelayGateHelper.CanInsertDelay(BuildFinePhaseDelayGateInput());
    }
}

/// <summary>
/// Region bounds are passed only when valid, so the gate sees null instead of bounds marked
/// invalid.
/// </summary>
private TechnicianForceLabInsertHelper.GateInput BuildForceLabGateInput() =>
    new TechnicianForceLabInsertHelper.GateInput(
        IsTechnicianDelayOverrideAllowed,
        _lastSweepMeasurementResult,
        _delayFinderState,
        HasLastSweepCaptureSnapshot,
        ResolveFinalAnalysisModeForDisplay(),
        IsMeasuring,
        IsPhaseToolsBusy,
        IsOperatorDelayInsertedForWorkflowUi(),
        _phaseRegionBounds is { IsValid: true } ? _phaseRegionBounds : null);

/// <summary>
/// No result is cached: every property that calls this rebuilds the input and re-runs the gate, so
/// each binding read reflects the current state.
/// </summary>
private TechnicianForceLabInsertHelper.GateResult EvaluateForceLabGate() =>
    TechnicianForceLabInsertHelper.EvaluateGate(BuildForceLabGateInput());

public bool CanTechnicianForceLabInsert => EvaluateForceLabGate().CanForceLabInsert;

public bool ShowForceLabInsertButton => EvaluateForceLabGate().ShowForceLabInsertButton;

    public bool ShowTechnicianForceLabInsertButton => ShowForceLabInsertButton;

    public IRelayCommand ForceLabInsertCommand => ForceTechnicianLabDelayInsertCommand;

    public string ForceLabInsertButtonText => TechnicianForceLabInsertButtonText;

    public string ForceLabInsertBlockedTooltip => EvaluateForceLabGate().BlockedTooltip;

    /// <summary>
    /// The hidden-reason line shows only while an insert is pending, when neither the force button
    /// nor the enable-override button is shown, and when the gate gives a non-blank reason.
    /// </summary>
    public bool ShowForceLabInsertHiddenReason =>
        IsOperatorDelayPendingInsertForUi()
        && !ShowForceLabInsertButton
        && !ShowEnableDelayFinderLabOverrideButton
        && !string.IsNullOrWhiteSpace(ForceLabInsertHiddenReasonLine);

    /// <summary>
    /// The property pattern is false when the decision is null; even with a decision that allows
    /// force, the DSP electronic loopback analysis mode blocks lab insert.
    /// </summary>
    public bool IsLabInsertAvailableForDelayFinder =>
        (ResolveAcousticDelayInsertDecision() is { CanTechnicianForceLabInsert: true }
         && !DspElectronicLoopbackDiagnosticHelper.IsDspElectronicLoopbackContext(
             ResolveFinalAnalysisModeForDisplay()));

    /// <summary>
    /// This offers the override switch only in the open finder, with a pending insert, while the
    /// override is off, when lab insert would be available, and when the force button is not
    /// already shown.
    /// </summary>
    public bool ShowEnableDelayFinderLabOverrideButton =>
        IsOperatorDelayFinderOpen
        && IsOperatorDelayPendingInsertForUi()
        && !IsTechnicianDelayOverrideAllowed
        && IsLabInsertAvailableForDelayFinder
        && !ShowForceLabInsertButton;

    public string EnableLabOverrideButtonText => "Enable Lab Override";

    /// <summary>
    /// The mode indicator appears only in the open finder once it holds a measurement.
    /// </summary>
    public bool ShowDelayFinderModeIndicator =>
        IsOperatorDelayFinderOpen
        && _delayFinderState.HasMeasurement;

    public string DelayFinderModeValue =>
        IsTechnicianDelayOverrideAllowed
            ? "Technician Override"
            : "Operator Safe";

    /// <summary>
    /// This status line appears only while an insert is pending with a measurement and the
    /// technician override is allowed.
    /// </summary>
    public bool ShowDelayFinderOverrideStatusLine =>
        IsOperatorDelayPendingInsertForUi()
        && IsTechnicianDelayOverrideAllowed
        && _delayFinderState.HasMeasurement;

    public string DelayFinderOverrideStatusLine =>
        EvaluateForceLabGate().AcousticDecision?.CanTechnicianForceLabInsert == true
            ? "Force Lab Insert available — Official FIR remains locked."
            : "Force Lab Insert available — Official FIR remains locked.";

    /// <summary>
    /// The diagnostic line is limited to the override being allowed, a pending insert and an
    /// untrusted candidate, so it explains why only the lab path remains.
    /// </summary>
    public bool ShowTechnicianForceLabDiagnosticLine =>
        IsTechnicianDelayOverrideAllowed
        && IsOperatorDelayPendingInsertForUi()
        && !_delayFinderState.IsDelayCandidateTrusted;

    public string TechnicianForceLabAvailabilityDiagnosticLine =>
        EvaluateForceLabGate().AvailabilityDiagnosticLine;

    public string ForceLabInsertHiddenReasonLine =>
        EvaluateForceLabGate().HiddenReasonLine;

    /// <summary>
    /// This note shows when a measured insert is pending, the override is off and lab insert is
    /// unavailable, which is the case where the enable-override button also stays hidden.
    /// </summary>
    public bool ShowDelayFinderTechnicianOverrideNotEnabledLine =>
        IsOperatorDelayPendingInsertForUi()
        && !IsTechnicianDelayOverrideAllowed
        && _delayFinderState.HasMeasurement
        && !IsLabInsertAvailableForDelayFinder;

    public string DelayFinderTechnicianOverrideNotEnabledLine =>
        "Technician override not enabled.";

    /// <summary>
    /// Technician mode or the finder's advanced panel opens the debug line, but only inside the
    /// open finder once it has a measurement.
    /// </summary>
    public bool ShowDelayFinderTechnicianDebugLine =>
        IsOperatorDelayFinderOpen
        && _delayFinderState.HasMeasurement
        && (IsTechnicianMode || IsDelayFinderAdvancedOpen);

    /// <summary>
    /// It produces one flag per line, separated by \n, and the last two entries re-run the
    /// force-lab gate on every read.
    /// </summary>
    public string DelayFinderTechnicianDebugLine =>
        $"IsTechnicianMode: {FormatDelayFinderDebugBool(IsTechnicianMode)}\n" +
        $"IsTechnicianToolsActive: {FormatDelayFinderDebugBool(IsTechnicianToolsActive)}\n" +
        $"IsAdvancedSetupOpen: {FormatDelayFinderDebugBool(IsAdvancedSetupOpen)}\n" +
        $"IsDelayFinderAdvancedOpen: {FormatDelayFinderDebugBool(IsDelayFinderAdvancedOpen)}\n" +
        $"IsTechnicianDelayOverrideAllowed: {FormatDelayFinderDebugBool(IsTechnicianDelayOverrideAllowed)}\n" +
        $"CanTechnicianForceLabInsert: {FormatDelayFinderDebugBool(CanTechnicianForceLabInsert)}\n" +
        $"ShowForceLabInsertButton: {FormatDelayFinderDebugBool(ShowForceLabInsertButton)}";

    /// <summary>
    /// Gives lowercase text, where bool.ToString would give "True" or "False".
    /// </summary>
    private static string FormatDelayFinderDebugBool(bool value) => value ? "true" : "false";

    /// <summary>
    /// Acoustic diagnostics are suppressed in the DSP electronic loopback analysis mode and need a
    /// pending insert with a measurement.
    /// </summary>
    public bool ShowDelayFinderAcousticDiagnosticLines =>
        IsOperatorDelayPendingInsertForUi()
        && _delayFinderState.HasMeasurement
        && !DspElectronicLoopbackDiagnosticHelper.IsDspElectronicLoopbackContext(
            ResolveFinalAnalysisModeForDisplay());

    /// <summary>
    /// This prefers the decision carried by the force-lab gate; when that is null, it evaluates the
    /// acoustic gate directly from a freshly built input.
    /// </summary>
    public string DelayFinderTrustedInsertDiagnosticLine =>
        EvaluateForceLabGate().AcousticDecision?.TrustedInsertLine
        ?? AcousticDelayInsertGate.Evaluate(BuildAcousticDelayGateInput()).TrustedInsertLine;

    public bool ShowDelayFinderLabInsertDiagnosticLine =>
        ShowDelayFinderAcousticDiagnosticLines && IsTechnicianDelayOverrideAllowed;

    public string DelayFinderLabInsertDiagnosticLine =>
        EvaluateForceLabGate().AcousticDecision?.LabInsertLine
        ?? AcousticDelayInsertGate.Evaluate(BuildAcousticDelayGateInput()).LabInsertLine;

    public string DelayFinderOfficialFirDiagnosticLine =>
        EvaluateForceLabGate().AcousticDecision?.OfficialFirLine
        ?? AcousticDelayInsertGate.Evaluate(BuildAcousticDelayGateInput()).OfficialFirLine;

    /// <summary>
    /// Finder state is included only once it holds a measurement and region bounds only when valid,
    /// so the gate gets null in place of empty or invalid data.
    /// </summary>
    private AcousticDelayInsertGate.EvaluateInput BuildAcousticDelayGateInput() =>
        new(
            _lastSweepMeasurementResult,
            HasLastSweepCaptureSnapshot,
            _phaseRegionBounds is { IsValid: true } ? _phaseRegionBounds : null,
            ResolveFinalAnalysisModeForDisplay(),
            _delayFinderState.HasMeasurement ? _delayFinderState : null);

    /// <summary>
    /// Operator-only wrapper, so the operator button stays disabled in technician mode even when a
    /// technician override would allow a trusted insert.
    /// </summary>
    public bool CanOperatorInsertDelay => IsOperatorMode && CanInsertTrustedDelay;

    /// <summary>
    /// After an insert the button shows the current delay setting; before it, the measured delay,
    /// along with the correlation and trust flags.
    /// </summary>
    public string OperatorInsertDelayButtonText =>
        FinePhaseDelayGateHelper.FormatInsertDelayButtonText(
            _delayFinderState.IsDelayInserted
                ? _delayFinderState.CurrentDelaySettingMs
                : _delayFinderState.MeasuredDelayMs,
            _delayFinderState.Correlation,
            _delayFinderState.IsDelayCandidateTrusted,
            _delayFinderState.IsDelayInserted);

    /// <summary>
    /// The force-lab label always shows the measured delay, even after a delay has been inserted.
    /// </summary>
    public string TechnicianForceLabInsertButtonText =>
        TechnicianForceLabInsertHelper.FormatForceLabInsertButtonText(
            _delayFinderState.MeasuredDelayMs);

    /// <summary>
    /// Passes the acoustic insert decision to the helper, which turns it into the notice text shown
    /// for an untrusted delay candidate.
    /// </summary>
    public string UntrustedDelayCandidateNoticeText =>
        TechnicianForceLabInsertHelper.FormatUntrustedNoticeText(ResolveAcousticDelayInsertDecision());
}
