/*
 * Drives the Auto EQ wizard part of the main view model: it turns live measurement frames into
 * status text and an RTA preview on the analysis chart, and exposes bindable pill, warning,
 * preview and readiness properties. Most getters read the cached `_autoEqWizardSnapshot`,
 * `_autoEqWizardSession.CurrentPlan` or `_autoEqReadinessDiagnostics` rather than computing live.
 * So after those fields change, the matching Notify method has to run before bindings see the new
 * values. The prerequisite builder instead reads live view-model state, and the readiness
 * recompute passes both that fresh result and the cached snapshot to the evaluator. The commands
 * set bypass flags on the session and then call `RefreshAutoEqWizardSession`.
 */
namespace MineLix.ViewModels;
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using MineLix.Models;
using MineLix.Models.AutoEq;
using MineLix.Services;
using MineLix.Services.Analysis.AutoEq;
using MineLix.Services.Audio;
using MineLix.Services.Ui;

public partial class MainViewModel
{
    /// <summary>
    /// Handles one live frame. It stores the mic level first, because the prerequisite builder
    /// reports `_autoEqWizardLiveMicLevel` while capturing. It then tries to plot the frame. The
    /// status line and step progress are updated whether or not plotting succeeded; the plot result
    /// only goes into the log.
    /// </summary>
    private void ApplyAutoEqWizardLiveMeasurementFrame(AutoEqLiveMeasurementFrame frame)
    {
        _autoEqWizardLiveMicLevel = frame.MicLevelDuringMeasurement;
        NotifyAutoEqWizardPrerequisiteUiChanged();

        var previewPlotted = TryPlotAutoEqWizardLivePreview(frame);
        ZenveTecDiag.Log(
            $"[AutoEQ] live_preview {AutoEqLevelTelemetryHelper.FormatLevelSourceTrace(frame.LevelSource, frame.RmsDbFs, frame.PeakDbFs)} " +
            $"plotted={previewPlotted} warming={frame.IsWarmingAverage}");

        UpdateAutoEqWizardCaptureLiveStatus();
        // The step is looked up by its numeric value as an index into the snapshot's step list.
        // For example, with two steps and a frame step of value 3, `ElementAtOrDefault` yields
        // null and the enum's own name is shown instead.
        var stepName = _autoEqWizardSnapshot.Steps.ElementAtOrDefault((int)frame.Step)?.DisplayName
            ?? frame.Step.ToString();
        DisplayPipelineStatus = $"Live Auto EQ Measurement — {stepName} · {AutoEqWizardCaptureStatusLine}";
        // The general status message mirrors the pipeline status, so both show the same live line.
        StatusMessage = DisplayPipelineStatus;
        NotifyAutoEqWizardCaptureUiChanged();
        RefreshAutoEqWizardStepProgressOnly();
    }

    /// <summary>
    /// Returns false and leaves the chart untouched when there is no plot, the arrays are too short
    /// or of unequal length, or the chart update is refused. Only a successful update changes the
    /// series source and styling.
    /// </summary>
    private bool TryPlotAutoEqWizardLivePreview(AutoEqLiveMeasurementFrame frame)
    {
        if (AnalysisPlot is null)
        {
            return false;
        }

        var freq = frame.FrequencyHz;
        var smoothed = frame.SmoothedMagnitudeDb;
        // Counting finite values also rejects frames whose arrays are long enough but mostly NaN
        // or infinity. For example, if the minimum is N and freq has N points but only N−1 finite
        // smoothed values, the frame is skipped.
        if (freq.Length < AutoEqLivePreviewMinPointCount ||
            smoothed.Length != freq.Length ||
            CountFiniteSpectrumPoints(smoothed) < AutoEqLivePreviewMinPointCount)
        {
            return false;
        }

        // The preview magnitudes are built first, then passed through `ApplyRtaChartPlotPoints`,
        // whose output arrays are what actually gets drawn.
        var previewMag = BuildAutoEqWizardLiveChartMagnitudes(freq, smoothed);
        ApplyRtaChartPlotPoints(freq, previewMag, out var plotFreq, out var plotMag);

        // Axis fitting is switched off for this update; the dB axis is set instead by
        // `ApplyRtaMagnitudeAxisForCurrentMode` further down.
        if (!TryUpdateMeasuredSpectrumOnChart(
                plotFreq,
                plotMag,
                adjustDbAxisToFit: false,
                MeasuredSeriesSourceKind.RtaMeasured))
        {
            return false;
        }

        // The series source is recorded only after the chart accepted the data, so a refused
        // update keeps the previous source.
        _measuredSeriesSource = MeasuredSeriesSourceKind.RtaMeasured;
        // Forces the magnitude series visible and the coherence series hidden for the live RTA
        // view.
        AnalysisPlotFactory.SetSweepDisplaySeriesVisibility(
            AnalysisPlot,
            showMagnitudeSeries: true,
            showCoherenceSeries: false,
            useLightInvalidation: true);
        RefreshRtaMeasuredChartStyle();
        ApplyRtaMagnitudeAxisForCurrentMode(force: true);
        // `updateData: true` makes OxyPlot re-read the series data, not just redraw.
        AnalysisPlot.InvalidatePlot(updateData: true);
        return true;
    }

    /// <summary>
    /// Clears the live-preview throttle state. The dispatch flag is an int written with
    /// `Interlocked.Exchange`, so the reset is atomic. The last-applied time and the cached raw
    /// arrays are also dropped.
    /// </summary>
    private void ResetAutoEqWizardLivePreviewState()
    {
        Interlocked.Exchange(ref _autoEqLivePreviewDispatchScheduled, 0);
        _autoEqLivePreviewLastAppliedMs = 0;
        _autoEqLivePreviewRawFreq = null;
        _autoEqLivePreviewRawMag = null;
    }

    /// <summary>
    /// Each pill comes as a text/kind pair from the same snapshot field. The pair only changes when
    /// the snapshot is replaced and `NotifyAutoEqWizardPrerequisiteUiChanged` is raised.
    /// </summary>
    public string AutoEqWizardMicDevicePillText =>
        AutoEqWizardDisplayHelper.FormatMicDeviceLabel(_autoEqWizardSnapshot.MicDeviceStatus);

    public OperatorStatusKind AutoEqWizardMicDevicePillKind =>
        AutoEqWizardDisplayHelper.MapMicDeviceKind(_autoEqWizardSnapshot.MicDeviceStatus);

    public string AutoEqWizardMicLevelDuringMeasurementPillText =>
        AutoEqWizardDisplayHelper.FormatMicLevelDuringMeasurementLabel(
            _autoEqWizardSnapshot.MicLevelDuringMeasurement);

    public OperatorStatusKind AutoEqWizardMicLevelDuringMeasurementPillKind =>
        AutoEqWizardDisplayHelper.MapMicLevelDuringMeasurementKind(
            _autoEqWizardSnapshot.MicLevelDuringMeasurement);

    public string AutoEqWizardPinkNoiseSourcePillText =>
        AutoEqWizardDisplayHelper.FormatPinkNoiseSourceLabel(_autoEqWizardSnapshot.PinkNoiseSourceStatus);

    public OperatorStatusKind AutoEqWizardPinkNoiseSourcePillKind =>
        AutoEqWizardDisplayHelper.MapPinkNoiseSourceKind(_autoEqWizardSnapshot.PinkNoiseSourceStatus);

    public string AutoEqWizardPinkNoiseDetectedLine =>
        $"Pink Noise Detected: {AutoEqWizardDisplayHelper.FormatPinkNoiseDetectedLabel(_autoEqWizardSnapshot.PinkNoiseDetected)}";

    /// <summary>
    /// Shown only while capturing. This matches the prerequisite builder, which sets
    /// PinkNoiseDetected to null when idle.
    /// </summary>
    public bool ShowAutoEqWizardPinkNoiseDetectedLine => IsAutoEqWizardCapturing;

    public string AutoEqWizardMicCalibrationPillText =>
        AutoEqWizardDisplayHelper.FormatMicCalibrationLabel(_autoEqWizardSnapshot.MicCalibrationStatus);

    public OperatorStatusKind AutoEqWizardMicCalibrationPillKind =>
        AutoEqWizardDisplayHelper.MapMicCalibrationKind(_autoEqWizardSnapshot.MicCalibrationStatus);

    public string AutoEqWizardFirPillText =>
        AutoEqWizardDisplayHelper.FormatFirPrerequisiteLabel(_autoEqWizardSnapshot.FirStatus);

    public OperatorStatusKind AutoEqWizardFirPillKind =>
        AutoEqWizardDisplayHelper.MapFirPrerequisiteKind(_autoEqWizardSnapshot.FirStatus);

    /// <summary>
    /// The warning appears only for the AcceptedUncalibrated status. Its Show flag below follows
    /// from the line being non-null.
    /// </summary>
    public string? AutoEqWizardMicCalibrationWarningLine =>
        _autoEqWizardSnapshot.MicCalibrationStatus == AutoEqMicCalibrationStatus.AcceptedUncalibrated
            ? "Mic calibration bypassed — Candidate EQ only."
            : null;

    public bool ShowAutoEqWizardMicCalibrationWarning =>
        !string.IsNullOrWhiteSpace(AutoEqWizardMicCalibrationWarningLine);

    public string? AutoEqWizardFirBypassWarningLine =>
        _autoEqWizardSnapshot.FirStatus == AutoEqFirPrerequisiteStatus.BypassedForAutoEq
            ? "FIR verification bypassed — Candidate EQ only."
            : null;

    public bool ShowAutoEqWizardFirBypassWarning =>
        !string.IsNullOrWhiteSpace(AutoEqWizardFirBypassWarningLine);

    /// <summary>
    /// Shows the snapshot's block reason only when official Auto EQ is not eligible. If that reason
    /// is null or blank, the Show flag stays false.
    /// </summary>
    public string? AutoEqWizardOfficialEqLine =>
        !_autoEqWizardSnapshot.IsOfficialAutoEqEligible
            ? _autoEqWizardSnapshot.OfficialAutoEqBlockReason
            : null;

    public bool ShowAutoEqWizardOfficialEqLine =>
        !string.IsNullOrWhiteSpace(AutoEqWizardOfficialEqLine);

    /// <summary>
    /// Falls back to the helper's button label when the snapshot has no footer label of its own.
    /// </summary>
    public string AutoEqWizardPrerequisiteFooterLine =>
        _autoEqWizardSnapshot.PrerequisiteFooterLabel
        ?? AutoEqWizardDisplayHelper.BuildAutoEqButtonLabel(_autoEqWizardSnapshot);

    /// <summary>
    /// The pink-noise action is offered for as long as the snapshot reports the source as not
    /// ready.
    /// </summary>
    public bool ShowAutoEqWizardPinkNoiseAction =>
        !_autoEqWizardSnapshot.PinkNoiseSourceReady;

    /// <summary>
    /// Unlike the Show property below, this also requires a ready mic device. Without a mic, the
    /// button can be visible but disabled. Once the bypass is accepted, both become false.
    /// </summary>
    public bool CanAutoEqWizardAcceptUncalibratedMic =>
        !_autoEqWizardSnapshot.MicCalibrationReady &&
        !_autoEqWizardSession.MicCalibrationBypassAccepted &&
        _autoEqWizardSnapshot.MicDeviceReady;

    /// <summary>
    /// Enable and show conditions are identical for the FIR bypass: both hold only while the FIR
    /// status is Missing.
    /// </summary>
    public bool CanAutoEqWizardBypassFirForAutoEq =>
        _autoEqWizardSnapshot.FirStatus == AutoEqFirPrerequisiteStatus.Missing;

    public bool ShowAutoEqWizardAcceptUncalibratedMic =>
        !_autoEqWizardSnapshot.MicCalibrationReady &&
        !_autoEqWizardSession.MicCalibrationBypassAccepted;

    public bool ShowAutoEqWizardBypassFirForAutoEq =>
        _autoEqWizardSnapshot.FirStatus == AutoEqFirPrerequisiteStatus.Missing;

    /// <summary>
    /// Ready means a pink-noise type exists in the signal list and both a mic and an output are
    /// selected. It does not require pink noise to be the currently selected signal type.
    /// </summary>
    private bool ResolveAutoEqWizardPinkNoiseSourceReady()
    {
        return SignalTypes.Any(IsPinkNoiseSignalType) &&
               SelectedMic is not null &&
               SelectedOutput is not null;
    }

    /// <summary>
    /// Verified only when a verify state exists and reports `IsVerified`. A null state counts as
    /// not verified.
    /// </summary>
    private bool ResolveAutoEqWizardFirVerified()
    {
        return _firOfficialVerifyState?.IsVerified == true;
    }

    /// <summary>
    /// Built from live view-model state rather than the cached snapshot. Capture-only fields fall
    /// back when idle: the mic level becomes Idle and PinkNoiseDetected becomes null.
    /// </summary>
    private AutoEqWizardPrerequisites BuildAutoEqWizardPrerequisitesCore()
    {
        var capturing = IsAutoEqWizardCapturing;
        var micDeviceStatus = AutoEqWizardPrerequisiteHelper.MapMicDeviceStatus(
            SelectedMic is not null);
        var micLevelDuringMeasurement = capturing
            ? _autoEqWizardLiveMicLevel
            : AutoEqMicLevelDuringMeasurementStatus.Idle;
        var pinkNoiseSourceReady = ResolveAutoEqWizardPinkNoiseSourceReady();
        var micCalibrationReady = IsMicCalibrationLoaded;
        var micCalibrationBypassAccepted = _autoEqWizardSession.MicCalibrationBypassAccepted;
        var firVerified = ResolveAutoEqWizardFirVerified();
        var firBypassAccepted = _autoEqWizardSession.FirBypassAcceptedForAutoEq;
        var signalPreflight = _autoEqWizardSession.SignalPreflightResult;
        // A running preflight overrides any stored result and reports Testing. With no stored
        // result, the status is NotTested and pass is false.
        var signalPreflightStatus = _isAutoEqSignalPreflightBusy
            ? AutoEqSignalPreflightStatus.Testing
            : signalPreflight?.Status ?? AutoEqSignalPreflightStatus.NotTested;
        var signalPreflightPass = signalPreflight?.Pass ?? false;
        // The device guard is evaluated from the preflight audio settings, but only its Ready flag
        // is carried into the result.
        var preflightDeviceGuard = AutoEqPreflightAudioDeviceGuard.CheckReady(
            BuildAutoEqPreflightAudioDeviceSettings());
        // The fingerprint inputs receive the same local calibration and FIR values used for the
        // status fields. This keeps the fingerprint and the displayed status from diverging within
        // one build.
        return new AutoEqWizardPrerequisites
        {
            TargetCurveReady = _autoEqTargetCurveManager.IsTargetReady,
            PinkNoiseSourceReady = pinkNoiseSourceReady,
            PinkNoiseSourceStatus = AutoEqWizardPrerequisiteHelper.ResolvePinkNoiseSourceStatus(
                pinkNoiseSourceReady),
            PinkNoiseDetected = capturing
                ? _autoEqNoiseMeasurementService.PinkNoiseDetectedDuringCapture
                : null,
            MicDeviceReady = AutoEqWizardPrerequisiteHelper.IsMicDeviceReady(micDeviceStatus),
            MicDeviceStatus = micDeviceStatus,
            MicLevelDuringMeasurement = micLevelDuringMeasurement,
            MicCalibrationReady = micCalibrationReady,
            MicCalibrationBypassAccepted = micCalibrationBypassAccepted,
            MicCalibrationStatus = AutoEqWizardPrerequisiteHelper.ResolveMicCalibrationStatus(
                micCalibrationReady,
                micCalibrationBypassAccepted),
            FirVerified = firVerified,
            FirBypassAcceptedForAutoEq = firBypassAccepted,
            FirStatus = AutoEqWizardPrerequisiteHelper.ResolveFirStatus(firVerified, firBypassAccepted),
            SessionFingerprintInputs = BuildAutoEqSessionFingerprintInputs(
                micCalibrationReady,
                micCalibrationBypassAccepted,
                firVerified,
                firBypassAccepted),
            WizardCaptureActive = capturing,
            SignalPreflightStatus = signalPreflightStatus,
            SignalPreflightPass = signalPreflightPass,
            SignalPreflightMicStatus = signalPreflight?.MicStatus ?? AutoEqSignalChannelStatus.NotTested,
            SignalPreflightRefStatus = signalPreflight?.RefStatus ?? AutoEqSignalChannelStatus.NotTested,
            SignalPreflightResult = signalPreflight,
            SignalPreflightAudioDeviceReady = preflightDeviceGuard.Ready
        };
    }

    /// <summary>
    /// Builds the inputs that identify the conditions a session was measured under. Mic calibration
    /// maps as follows: loaded with a non-blank path gives the path; loaded with a blank path gives
    /// null; not loaded but bypassed gives the fixed `BYPASS_UNCALIBRATED` marker; neither gives
    /// null. The FIR fingerprint is taken only when verified. Smoothing and averaging use the
    /// wizard defaults, not the current UI settings.
    /// </summary>
    private AutoEqSessionFingerprintInputs BuildAutoEqSessionFingerprintInputs(
        bool micCalibrationReady,
        bool micCalibrationBypassAccepted,
        bool firVerified,
        bool firBypassAccepted)
    {
        return new AutoEqSessionFingerprintInputs
        {
            TargetCurveFingerprint = _autoEqTargetCurveManager.BuildTargetFingerprint(),
            MicCalibrationFingerprint = micCalibrationReady
                ? (string.IsNullOrWhiteSpace(_micCalibrationPath) ? null : _micCalibrationPath)
                : (micCalibrationBypassAccepted ? "BYPASS_UNCALIBRATED" : null),
            MicCalibrationBypassed = micCalibrationBypassAccepted,
            FirVerifyFingerprint = firVerified ? _firOfficialVerifyState?.VerifiedMeasurementFingerprint : null,
            FirBypassed = firBypassAccepted,
            Smoothing = AutoEqWizardDefaultSmoothing,
            AverageSeconds = AutoEqWizardDefaultAverageSeconds
        };
    }

    /// <summary>
    /// Gated by `CanAutoEqWizardAcceptUncalibratedMic`. After the flag is set and the session
    /// refreshed, that condition turns false. The command is re-queried in
    /// `NotifyAutoEqWizardPrerequisiteUiChanged`.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAutoEqWizardAcceptUncalibratedMic))]
    private void AutoEqWizardAcceptUncalibratedMic()
    {
        _autoEqWizardSession.MicCalibrationBypassAccepted = true;
        RefreshAutoEqWizardSession();
        PushToast("Mic calibration bypassed — Candidate EQ only.");
    }

    /// <summary>
    /// Delegates entirely to the general calibration-file browser.
    /// </summary>
    [RelayCommand]
    private void AutoEqWizardCalibrateMic()
    {
        BrowseCalibrationFile();
    }

    /// <summary>
    /// Only available while the FIR status is Missing. It sets the session flag, refreshes the
    /// session, and tells the user the result is candidate-only.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAutoEqWizardBypassFirForAutoEq))]
    private void AutoEqWizardBypassFirForAutoEq()
    {
        _autoEqWizardSession.FirBypassAcceptedForAutoEq = true;
        RefreshAutoEqWizardSession();
        PushToast("FIR verification bypassed — Candidate EQ only.");
    }

    /// <summary>
    /// Selects the first pink-noise entry in the signal list. `FirstOrDefault` yields null when
    /// there is none, which the blank check turns into a toast. Selecting does not start playback.
    /// </summary>
    [RelayCommand]
    private void AutoEqWizardSelectPinkNoiseSignal()
    {
        var pinkNoiseType = SignalTypes.FirstOrDefault(IsPinkNoiseSignalType);
        if (string.IsNullOrWhiteSpace(pinkNoiseType))
        {
            PushToast("Pink noise signal type is not available.");
            return;
        }

        SelectedSignalType = pinkNoiseType;
        RefreshAutoEqWizardSession();
        PushToast("Pink noise source selected — press Measure to start playback.");
    }

    /// <summary>
    /// Raises change notifications for every snapshot-derived prerequisite property and re-queries
    /// both bypass commands. A new property that reads the snapshot must be added here, or its
    /// binding will keep a stale value.
    /// </summary>
    private void NotifyAutoEqWizardPrerequisiteUiChanged()
    {
        OnPropertyChanged(nameof(AutoEqWizardMicDevicePillText));
        OnPropertyChanged(nameof(AutoEqWizardMicDevicePillKind));
        OnPropertyChanged(nameof(AutoEqWizardMicLevelDuringMeasurementPillText));
        OnPropertyChanged(nameof(AutoEqWizardMicLevelDuringMeasurementPillKind));
        OnPropertyChanged(nameof(AutoEqWizardPinkNoiseSourcePillText));
        OnPropertyChanged(nameof(AutoEqWizardPinkNoiseSourcePillKind));
        OnPropertyChanged(nameof(AutoEqWizardPinkNoiseDetectedLine));
        OnPropertyChanged(nameof(ShowAutoEqWizardPinkNoiseDetectedLine));
        OnPropertyChanged(nameof(AutoEqWizardMicCalibrationPillText));
        OnPropertyChanged(nameof(AutoEqWizardMicCalibrationPillKind));
        OnPropertyChanged(nameof(AutoEqWizardFirPillText));
        OnPropertyChanged(nameof(AutoEqWizardFirPillKind));
        OnPropertyChanged(nameof(AutoEqWizardMicCalibrationWarningLine));
        OnPropertyChanged(nameof(ShowAutoEqWizardMicCalibrationWarning));
        OnPropertyChanged(nameof(AutoEqWizardFirBypassWarningLine));
        OnPropertyChanged(nameof(ShowAutoEqWizardFirBypassWarning));
        OnPropertyChanged(nameof(AutoEqWizardOfficialEqLine));
        OnPropertyChanged(nameof(ShowAutoEqWizardOfficialEqLine));
        OnPropertyChanged(nameof(AutoEqWizardPrerequisiteFooterLine));
        OnPropertyChanged(nameof(ShowAutoEqWizardPinkNoiseAction));
        OnPropertyChanged(nameof(CanAutoEqWizardAcceptUncalibratedMic));
        OnPropertyChanged(nameof(CanAutoEqWizardBypassFirForAutoEq));
        OnPropertyChanged(nameof(ShowAutoEqWizardAcceptUncalibratedMic));
        OnPropertyChanged(nameof(ShowAutoEqWizardBypassFirForAutoEq));
        AutoEqWizardAcceptUncalibratedMicCommand.NotifyCanExecuteChanged();
        AutoEqWizardBypassFirForAutoEqCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The preview section flag is constant true; visibility inside it is decided by the state
    /// flags below.
    /// </summary>
    public OxyPlot.PlotModel? AutoEqWizardPreviewPlot => _autoEqWizardPreviewPlot;
    public bool ShowAutoEqPreviewSection => true;

    /// <summary>
    /// Empty, Outdated and Failed each come from the same resolver over the current plan and the
    /// invalidated flag, so at most one of them is true at a time.
    /// </summary>
    public bool ShowAutoEqPreviewEmpty =>
        AutoEqPreviewStateHelper.Resolve(_autoEqWizardSession.CurrentPlan, _autoEqWizardSession.AutoEqPlanInvalidated) ==
        AutoEqPreviewDisplayState.NoPlan;

    public string AutoEqPreviewEmptyLine => "Build Auto EQ Plan first.";

    public bool ShowAutoEqPreviewOutdatedWarning =>
        AutoEqPreviewStateHelper.Resolve(_autoEqWizardSession.CurrentPlan, _autoEqWizardSession.AutoEqPlanInvalidated) ==
        AutoEqPreviewDisplayState.Outdated;

    public string AutoEqPreviewOutdatedLine => "Auto EQ plan is outdated. Rebuild plan before export.";

    public bool ShowAutoEqPreviewFailed =>
        AutoEqPreviewStateHelper.Resolve(_autoEqWizardSession.CurrentPlan, _autoEqWizardSession.AutoEqPlanInvalidated) ==
        AutoEqPreviewDisplayState.Failed;

    public string AutoEqPreviewFailedLine =>
        AutoEqPreviewStateHelper.ResolveFailedReason(_autoEqWizardSession.CurrentPlan);

    /// <summary>
    /// The chart shows whenever a plan exists and the state is not NoPlan. That means the Outdated
    /// and Failed states still show it alongside their warnings.
    /// </summary>
    public bool ShowAutoEqPreviewChart =>
        _autoEqWizardSession.CurrentPlan is not null &&
        AutoEqPreviewStateHelper.Resolve(_autoEqWizardSession.CurrentPlan, _autoEqWizardSession.AutoEqPlanInvalidated) !=
        AutoEqPreviewDisplayState.NoPlan;

    /// <summary>
    /// Metrics are computed over the fixed 80–12000 Hz band. The predicted-gain line computes them
    /// again with the same literals, so a band change must be made in both. The delta format shows
    /// sign explicitly: 1.234 gives "+1.23", −0.5 gives "-0.50", and 0 gives "0.00".
    /// </summary>
    public string AutoEqPreviewQualityLine
    {
        get
        {
            var plan = _autoEqWizardSession.CurrentPlan;
            if (plan is null || !AutoEqPreviewQualityHelper.HasAlignedCurves(plan))
            {
                return "Quality: —";
            }

            var metrics = AutoEqPreviewQualityHelper.Compute(
                plan,
                80.0,
                12000.0);
            return $"Before MAE {metrics.BeforeMedianAbsErrorDb:0.00} dB · After {metrics.AfterMedianAbsErrorDb:0.00} dB · " +
                   $"Δ {metrics.ImprovementDb:+0.00;-0.00;0.00} dB";
        }
    }

    public string AutoEqPreviewPredictedGainLine
    {
        get
        {
            var plan = _autoEqWizardSession.CurrentPlan;
            if (plan is null || !AutoEqPreviewQualityHelper.HasAlignedCurves(plan))
            {
                return "Predicted boost/cut: —";
            }

            var metrics = AutoEqPreviewQualityHelper.Compute(
                plan,
                80.0,
                12000.0);
            // Boost and cut are shown to one decimal, for example 4.26 and −6.04 appear as "4.3 /
            // -6.0 dB".
            return $"Predicted boost/cut: {metrics.MaxPredictedBoostDb:0.0} / {metrics.MaxPredictedCutDb:0.0} dB";
        }
    }

    public string AutoEqPreviewWarningCountLine
    {
        get
        {
            var plan = _autoEqWizardSession.CurrentPlan;
            // Counts the plan's stored warning messages; this is independent of the safety
            // warnings below.
            return plan is null ? "Warnings: —" : $"Warnings: {plan.WarningMessages.Count}";
        }
    }

    public string? AutoEqPreviewSafetyWarningsLine
    {
        get
        {
            var plan = _autoEqWizardSession.CurrentPlan;
            if (plan is null)
            {
                return null;
            }

            // The helper is called with null as its second argument. An empty list maps to null so
            // the Show flag hides the line; otherwise the warnings are joined with " · ".
            var warnings = AutoEqPreviewQualityHelper.BuildSafetyWarnings(plan, null);
            return warnings.Count == 0 ? null : string.Join(" · ", warnings);
        }
    }

    public bool ShowAutoEqPreviewSafetyWarnings => !string.IsNullOrWhiteSpace(AutoEqPreviewSafetyWarningsLine);

    /// <summary>
    /// Every preview property is re-raised together, since they all derive from the same plan and
    /// invalidated flag.
    /// </summary>
    private void NotifyAutoEqPreviewUiChanged()
    {
        OnPropertyChanged(nameof(AutoEqWizardPreviewPlot));
        OnPropertyChanged(nameof(ShowAutoEqPreviewSection));
        OnPropertyChanged(nameof(ShowAutoEqPreviewEmpty));
        OnPropertyChanged(nameof(AutoEqPreviewEmptyLine));
        OnPropertyChanged(nameof(ShowAutoEqPreviewOutdatedWarning));
        OnPropertyChanged(nameof(AutoEqPreviewOutdatedLine));
        OnPropertyChanged(nameof(ShowAutoEqPreviewFailed));
        OnPropertyChanged(nameof(AutoEqPreviewFailedLine));
        OnPropertyChanged(nameof(ShowAutoEqPreviewChart));
        OnPropertyChanged(nameof(AutoEqPreviewQualityLine));
        OnPropertyChanged(nameof(AutoEqPreviewPredictedGainLine));
        OnPropertyChanged(nameof(AutoEqPreviewWarningCountLine));
        OnPropertyChanged(nameof(AutoEqPreviewSafetyWarningsLine));
        OnPropertyChanged(nameof(ShowAutoEqPreviewSafetyWarnings));
    }

    /// <summary>
    /// Clears the plot when there is no plan, the curves are not aligned, or the state resolves to
    /// NoPlan. In that branch only preview bindings are notified. Otherwise it builds the plot from
    /// the before/target/after toggles and the selected filter's frequency and Q (both null with no
    /// selection), then also notifies the export UI.
    /// </summary>
    internal void RebuildAutoEqPreviewPlot()
    {
        var plan = _autoEqWizardSession.CurrentPlan;
        if (plan is null ||
            !AutoEqPreviewQualityHelper.HasAlignedCurves(plan) ||
            AutoEqPreviewStateHelper.Resolve(plan, _autoEqWizardSession.AutoEqPlanInvalidated) ==
            AutoEqPreviewDisplayState.NoPlan)
        {
            _autoEqWizardPreviewPlot = null;
            NotifyAutoEqPreviewUiChanged();
            return;
        }

        _autoEqWizardPreviewPlot = AutoEqPreviewPlotHelper.Build(
            plan,
            AutoEqPreviewShowBefore,
            AutoEqPreviewShowTarget,
            AutoEqPreviewShowAfter,
            AutoEqPreviewSelectedFilter?.FrequencyHz,
            AutoEqPreviewSelectedFilter?.Q);
        NotifyAutoEqPreviewUiChanged();
        NotifyAutoEqExportUiChanged();
    }

    /// <summary>
    /// These lines read the cached diagnostics, so they update only after
    /// `RecomputeAutoEqReadinessDiagnostics` runs and `NotifyAutoEqWizardReadinessUiChanged` is
    /// raised.
    /// </summary>
    public string AutoEqWizardReadinessStatusLine => _autoEqReadinessDiagnostics.TopLevelStatusLabel;

    public string AutoEqWizardNextRequiredActionLine => _autoEqReadinessDiagnostics.NextRequiredAction;

    public bool ShowAutoEqWizardNextRequiredActionLine =>
        !string.IsNullOrWhiteSpace(AutoEqWizardNextRequiredActionLine);

    public string AutoEqWizardReadinessLogText =>
        string.Join(Environment.NewLine, _autoEqReadinessDiagnostics.LogLines);

    /// <summary>
    /// Starting diagnostics: Blocked, with a target-curve action and empty arrays, so the log text
    /// is an empty string.
    /// </summary>
    private static AutoEqReadinessDiagnosticsResult BuildEmptyAutoEqReadinessDiagnostics()
    {
        return new AutoEqReadinessDiagnosticsResult
        {
            TopLevelStatus = AutoEqReadinessTopLevelStatus.Blocked,
            TopLevelStatusLabel = AutoEqReadinessDiagnostics.FormatTopLevelStatusLabel(
                AutoEqReadinessTopLevelStatus.Blocked),
            NextRequiredAction = "Load, draw, or use default target curve first.",
            Entries = Array.Empty<AutoEqReadinessDiagnosticEntry>(),
            LogLines = Array.Empty<string>()
        };
    }

    /// <summary>
    /// The reference counts as internal only when selection index 0 is chosen outside the Smaart
    /// ASIO setup. Preflight counts as attempted while it is running or once any result is stored
    /// in the snapshot.
    /// </summary>
    private AutoEqOperatorLevelDisplayContext BuildAutoEqOperatorLevelDisplayContext(bool isReferenceChannel)
    {
        return new AutoEqOperatorLevelDisplayContext
        {
            IsPreflightBusy = _isAutoEqSignalPreflightBusy,
            RefIsInternal = SweepReferenceSelectionIndex == 0 && !IsSmaartAsioMeasurementSetup,
            IsReferenceChannel = isReferenceChannel,
            PreflightAttempted = _isAutoEqSignalPreflightBusy || _autoEqWizardSnapshot.SignalPreflightResult is not null
        };
    }

    /// <summary>
    /// Step 1's CanMeasure is read only when the step list is non-empty, so an empty snapshot
    /// yields false instead of an index error. Hardware preflight is marked required unless the
    /// Smaart ASIO setup is active.
    /// </summary>
    private void RecomputeAutoEqReadinessDiagnostics()
    {
        var step1CanMeasure = _autoEqWizardSnapshot.Steps.Count > 0 &&
                              _autoEqWizardSnapshot.Steps[0].CanMeasure;
        _autoEqReadinessDiagnostics = AutoEqReadinessDiagnostics.Evaluate(new AutoEqReadinessDiagnosticsInput
        {
            Prerequisites = BuildAutoEqWizardPrerequisitesCore(),
            Snapshot = _autoEqWizardSnapshot,
            RefIsInternal = SweepReferenceSelectionIndex == 0,
            HardwarePreflightRequired = !IsSmaartAsioMeasurementSetup,
            IsPreflightBusy = _isAutoEqSignalPreflightBusy,
            IsOfficialEligible = _autoEqWizardSnapshot.IsOfficialAutoEqEligible,
            Step1CanMeasure = step1CanMeasure
        });
    }

    /// <summary>
    /// Besides the readiness lines, this also refreshes the operator auto panel, which presumably
    /// reads the same diagnostics.
    /// </summary>
    private void NotifyAutoEqWizardReadinessUiChanged()
    {
        OnPropertyChanged(nameof(AutoEqWizardReadinessStatusLine));
        OnPropertyChanged(nameof(AutoEqWizardNextRequiredActionLine));
        OnPropertyChanged(nameof(ShowAutoEqWizardNextRequiredActionLine));
        OnPropertyChanged(nameof(AutoEqWizardReadinessLogText));
        RefreshOperatorAutoPanelUi();
    }

    public bool IsAutoEqSignalPreflightBusy => _isAutoEqSignalPreflightBusy;

    /// <summary>
    /// The equality check skips redundant notifications. A real change raises both this property
    /// and the panel alias, which reads the same field.
    /// </summary>
    public bool ShowAutoEqPreflightWiringHint
    {
        get => _showAutoEqPreflightWiringHint;
        set
        {
            if (_showAutoEqPreflightWiringHint == value)
            {
                return;
            }

            _showAutoEqPreflightWiringHint = value;
            OnPropertyChanged(nameof(ShowAutoEqPreflightWiringHint));
            OnPropertyChanged(nameof(ShowAutoEqPreflightWiringHintPanel));
        }
    }

    public bool ShowAutoEqPreflightWiringHintPanel => _showAutoEqPreflightWiringHint;

    /// <summary>
    /// Static wiring checklist, one bullet per line, separated by newline characters.
    /// </summary>
    public string AutoEqPreflightWiringHintText =>
        "• OUT tone → speaker / processor input\n" +
        "• REF input must receive the same 1 kHz tone\n" +
        "• MIC input must hear tone from the speaker\n" +
        "• If REF Low: check loopback / ref gain / ref channel\n" +
        "• If MIC Low: check mic gain / phantom / mic channel";

    /// <summary>
    /// Fixed label for the preflight mic meter.
    /// </summary>
    public string AutoEqPreflightMicMeterLabel => "MIC LEVEL";
}
