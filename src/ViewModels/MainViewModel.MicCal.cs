/*
 * Runs the microphone SPL calibration session. Opening the window starts a session that registers
 * the mic as a capture consumer. Each live sample then goes through ProcessMicCal94LiveSample,
 * where it is sanitized, fed to a stability tracker, analyzed against either a 94 dB calibrator or
 * a user-entered external meter reading, and pushed to the indicator properties. When a frame can
 * be saved and no measurement is running, the stable average RMS becomes an offset, which is
 * checked, stored, applied to the SPL meter, and the session and window are closed. Session flags,
 * the tracker and the last frame are shared across these methods, and all indicator changes are
 * announced in one batch through NotifyMicCalIndicatorPropertiesChanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using MineLix.Models;
using MineLix.Models.Audio;
using MineLix.Services.Analysis;
using MineLix.Services.Audio;
using MineLix.Services.Diagnostics;
using MineLix.Services.Measurement;
using MineLix.Services.Ui;
using MineLix.Views.SafeShell;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace MineLix.ViewModels;

/// <summary>
/// MIC CAL session, SPL persist, and LIVE RTA indicators.
/// </summary>
public partial class MainViewModel
{
    public string LiveRtaMicCalDialogTitle => Loc.T("MicCal_DialogTitle");

    /// <summary>
    /// The instruction text follows the current mode; as a computed property, it reaches the view
    /// only when NotifyMicCalIndicatorPropertiesChanged raises it.
    /// </summary>
    public string LiveRtaMicCalInstruction =>
        MicCalMode == MicCalMode.ExternalSplMeter
            ? Loc.T("MicCal_InstructionExternal")
            : Loc.T("MicCal_Instruction");

    public string MicCalModeCalibrator94Label => Loc.T("MicCal_ModeCalibrator94");
    public string MicCalModeExternalSplLabel => Loc.T("MicCal_ModeExternalSpl");
    public string MicCalExternalReferenceLabel => Loc.T("MicCal_ExternalReferenceLabel");
    public string MicCalExternalReferenceHint => Loc.T("MicCal_ExternalReferenceHint");
    public string MicCalWeightingWarning => Loc.T("MicCal_WeightingWarning");

    /// <summary>
    /// Meter fill fractions are set from the frame's RMS and peak, and reset to 0 when no frame is
    /// shown; the private setters raise nothing themselves, so the batch notify call must follow
    /// any change.
    /// </summary>
    public double MicCalMeterNormalized { get; private set; }
    public double MicCalPeakMeterNormalized { get; private set; }

    public double MicCalValidZoneLeft => MicCal94DisplayHelper.ValidZoneLeftNormalized;
    public double MicCalValidZoneWidth => MicCal94DisplayHelper.ValidZoneWidthNormalized;
    public string MicCalValidRangeHint =>
        MicCalMode == MicCalMode.ExternalSplMeter
            ? Loc.T("MicCal_ExternalValidRangeHint")
            : Loc.T("MicCal_ValidRangeHint");

    /// <summary>
    /// Lamp states for the level, tone, stability and calibration indicators; like the meters, they
    /// change only in the refresh methods and are announced by the batch notify.
    /// </summary>
    public MicCal94DisplayHelper.LampKind MicCalLevelLampKind { get; private set; }
    public MicCal94DisplayHelper.LampKind MicCalToneLampKind { get; private set; }
    public MicCal94DisplayHelper.LampKind MicCalStabilityLampKind { get; private set; }
    public MicCal94DisplayHelper.LampKind MicCalCalLampKind { get; private set; }

    public bool IsMicCal94SessionActive => _micCal94SessionActive;

    /// <summary>
    /// One half of a radio-button pair: setting true switches MicCalMode, while setting false is
    /// ignored, so the mode changes only through the button that becomes checked.
    /// </summary>
    public bool IsMicCalCalibrator94Mode
    {
        get => MicCalMode == MicCalMode.Calibrator94;
        set
        {
            if (value && MicCalMode != MicCalMode.Calibrator94)
                MicCalMode = MicCalMode.Calibrator94;
        }
    }

    public bool IsMicCalExternalSplMode
    {
        get => MicCalMode == MicCalMode.ExternalSplMeter;
        set
        {
            if (value && MicCalMode != MicCalMode.ExternalSplMeter)
                MicCalMode = MicCalMode.ExternalSplMeter;
        }
    }

    /// <summary>
    /// The tone check applies only to the 94 dB calibrator; in external-meter mode the tone
    /// indicator reads "not required" and its lamp stays off.
    /// </summary>
    public bool IsMicCalToneCheckVisible => MicCalMode == MicCalMode.Calibrator94;

    internal MicSplCalibrationSettings MicSplCalibration => _micSplCalibration;

    /// <summary>
    /// The command's guards run in order: a mic must be selected, MIC_CAL routing must validate,
    /// and an already visible window is reused; only then does a new session start.
    /// </summary>
    [RelayCommand]
    private async Task OpenMicCal94Async()
    {
        DiagnosticLog.MicCalButton("clicked=true");
        if (SelectedMic is null)
        {
            PushToast(Loc.T("MicCal_Toast_SelectMic"));
            return;
        }

        // If routing for MIC_CAL fails validation, the command ends here without opening a window.
        if (!TryValidateMainFeatureRouting("MIC_CAL", out var micCalRoutingError))
            return;

        // While the IO 1 kHz check is running, a successful attach to its capture session ends the
        // command when the input monitor is not active, so no calibration window opens in that
        // case.
        if (_isIo1kHzCheckRunning && TryAttachMainViewToExistingCaptureSession("MIC_CAL") &&
            !_inputMonitorActive)
            return;

        // A second click brings the open window forward instead of starting a second session.
        if (_micCal94Window is { IsVisible: true })
        {
            _micCal94Window.Activate();
            return;
        }

        // The session starts before the window exists, so the window's first bindings already see
        // the active session and its reset indicators.
        StartMicCal94Session();

        _micCal94Window = new MicCal94Window
        {
            DataContext = this,
            Owner = System.Windows.Application.Current?.MainWindow
        };
        // Closing without a save stops the session with saved:false, which removes the capture
        // consumer; after a save the active flag is already false, so the handler only clears the
        // field.
        _micCal94Window.Closed += (_, _) =>
        {
            if (_micCal94SessionActive)
                StopMicCal94Session(saved: false);
            _micCal94Window = null;
        };

        _micCal94Window.Show();

        // The input monitor is started last, only if it is not already running;
        // ConfigureAwait(true) keeps the continuation on the UI thread.
        if (!_inputMonitorActive)
            await TryStartInputMonitorAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Loads a stored calibration into a Clone held by this view model. If it counts as calibrated,
    /// its offset goes to SplOffsetDb and the SPL meter and the workflow flag is set; otherwise all
    /// three are zeroed or cleared. The idle panel and live SPL display are then refreshed.
    /// </summary>
    internal void ApplyMicSplCalibrationFromSettings(MicSplCalibrationSettings settings)
    {
        _micSplCalibration = settings.Clone();
        if (MicSplCalibrationSettingsHelper.IsCalibrated(_micSplCalibration))
        {
            SplOffsetDb = _micSplCalibration.OffsetDb;
            SplWorkflowCalibrated = true;
            _splMeter.CalibrationOffsetDb = _micSplCalibration.OffsetDb;
        }
        else
        {
            SplOffsetDb = 0;
            SplWorkflowCalibrated = false;
            _splMeter.CalibrationOffsetDb = 0;
        }

        RefreshMicCalPanelIndicators(sessionActive: false);
        RefreshLiveSplMonitorDisplay();
    }

    /// <summary>
    /// Per-sample handler for the live mic stream; samples arriving while no session is active are
    /// ignored.
    /// </summary>
    internal void ProcessMicCal94LiveSample(
        IReadOnlyList<double> freqHz,
        IReadOnlyList<double> bandDbfs,
        double rmsDbfs,
        double peakDbfs)
    {
        if (!_micCal94SessionActive)
            return;

        // Values are sanitized before tracking and analysis, so the tracker, the analyzer and the
        // logs all see the same display-safe numbers.
        rmsDbfs = LiveSplDisplayHelper.SanitizeDbfsForDisplay(rmsDbfs);
        peakDbfs = LiveSplDisplayHelper.SanitizeDbfsForDisplay(peakDbfs);

        // Time is measured in seconds from the session start; the tracker is Reset when the
        // session starts, so only this session's samples count toward stability.
        var nowSec = (DateTime.UtcNow - _micCal94SessionStartUtc).TotalSeconds;
        _micCal94StabilityTracker.AddSample(nowSec, rmsDbfs);
        var stable = _micCal94StabilityTracker.IsStable();

        var frame = AnalyzeMicCalFrame(bandDbfs, freqHz, rmsDbfs, peakDbfs, stable);
        _lastMicCal94Frame = frame;

        DiagnosticLog.MicCal(
            $"mode={MicCalMode} rmsDbfs={rmsDbfs:0.1} peakDbfs={peakDbfs:0.1} detectedHz={frame.DetectedHz:0} " +
            $"levelState={frame.Level} toneValid={frame.ToneValid} stable={frame.Stable} refSpl={ResolveMicCalReferenceSplDb():0.1}");
        DiagnosticLog.MicCalDiag(
            $"live micPeakDbfs={peakDbfs:0.1} micRmsDbfs={rmsDbfs:0.1} stable={stable}");

        // At or below -59.5 dBFS RMS the result line gets a fixed no-signal message; the refresh
        // that follows overwrites it when the frame can save or when the invalid reason changes.
        if (rmsDbfs <= -59.5)
        {
            LiveRtaMicCalResultLine = "MIC CAL không nhận MIC — kiểm tra LiveMicInputMonitor.";
        }

        RefreshMicCalSessionIndicators(frame);

        // A save is tried at most once per commit: never during a measurement, never for a frame
        // that cannot save, and never after a save was already committed.
        if (IsMeasuring || !frame.CanSave || _micCal94SaveCommitted)
            return;

        // The offset uses the tracker's stable average rather than this frame's RMS; a non-finite
        // average skips this sample, and later samples try again.
        var avgRms = _micCal94StabilityTracker.StableAverageRms();
        if (!double.IsFinite(avgRms))
            return;

        // The flag is set before saving, so further samples cannot start a second save;
        // SaveMicSplCalibration clears it again when it rejects the reference or offset, which
        // allows a retry.
        _micCal94SaveCommitted = true;
        SaveMicSplCalibration(avgRms, frame);
    }

    /// <summary>
    /// Chooses the analyzer by mode. Both return the same FrameAnalysis type, and only the external
    /// analyzer receives the user's reference SPL.
    /// </summary>
    private MicCal94DbAnalyzer.FrameAnalysis AnalyzeMicCalFrame(
        IReadOnlyList<double> bandDbfs,
        IReadOnlyList<double> freqHz,
        double rmsDbfs,
        double peakDbfs,
        bool stable)
    {
        if (MicCalMode == MicCalMode.ExternalSplMeter)
        {
            return ExternalSplCalAnalyzer.AnalyzeFrame(
                bandDbfs,
                freqHz,
                rmsDbfs,
                peakDbfs,
                stable,
                MicCalExternalReferenceSplDb);
        }

        return MicCal94DbAnalyzer.AnalyzeFrame(bandDbfs, freqHz, rmsDbfs, peakDbfs, stable);
    }

    /// <summary>
    /// The reference level is 94.0 dB in calibrator mode and the user-entered value in
    /// external-meter mode; it is used for logging and for the offset computation.
    /// </summary>
    private double ResolveMicCalReferenceSplDb() =>
        MicCalMode == MicCalMode.ExternalSplMeter
            ? MicCalExternalReferenceSplDb
            : 94.0;

    /// <summary>
    /// Resets all per-session state: the commit flag, the last logged reason, the start time, the
    /// tracker, the last frame and the result line. The routing snapshot is used here only for
    /// diagnostics.
    /// </summary>
    private void StartMicCal94Session()
    {
        _micCal94SessionActive = true;
        AddMicCaptureConsumer(MicCaptureConsumer.MicCal, "mic_cal_start");
        _micCal94SaveCommitted = false;
        _lastMicCal94LoggedReason = MicCal94DbAnalyzer.InvalidReason.None;
        _micCal94SessionStartUtc = DateTime.UtcNow;
        _micCal94StabilityTracker.Reset();
        _lastMicCal94Frame = null;
        LiveRtaMicCalResultLine = string.Empty;

        var micCalSnap = ResolveAppliedRoutingSnapshot();
        if (LiveMonitorIoRefreshGatePolicy.IsValidAppliedSnapshot(micCalSnap))
        {
            DiagnosticLog.MicCal(
                $"start_using_applied_snapshot applyGen={micCalSnap.ApplyGeneration}");
            // When the live monitor is already capturing, the session reuses it, and the current
            // mic RMS is logged only if it is finite.
            if (_inputMonitorActive && _audioEngine.IsCapturing)
            {
                DiagnosticLog.MicCal("reuse_live_monitor=true");
                var rms = _liveMicMonitor.CurrentReading.MicRmsDbfs;
                if (double.IsFinite(rms))
                    DiagnosticLog.MicCal($"micRmsDbfs={rms:0.1}");
            }
        }

        DiagnosticLog.MicCalDiag(
            $"request_start applyGen={micCalSnap?.ApplyGeneration ?? 0} mode={micCalSnap?.Mode ?? "—"} " +
            $"micIn={micCalSnap?.MicInputChannelIndex ?? -1} driver=\"{SelectedAsioDriverName ?? SelectedMic?.DisplayName ?? "—"}\"");
        MainAudioRoutingDiagnostics.LogFeatureRouting(
            "MIC_CAL",
            micCalSnap,
            SelectedAsioDriverName);
        var refSpl = ResolveMicCalReferenceSplDb();
        var currentMicRms = _liveMicMonitor.CurrentReading.MicRmsDbfs;
        DiagnosticLog.MicCalDiag(
            $"start calibratorTargetDb={refSpl:0} currentMicRmsDbfs={(double.IsFinite(currentMicRms) ? currentMicRms.ToString("0.0") : "—")}");
        DiagnosticLog.MicCal($"started mode={MicCalMode} referenceSpl={refSpl:0.1}");
        // With no frame yet, the session refresh shows dashes and off lamps until the first sample
        // arrives.
        RefreshMicCalPanelIndicators(sessionActive: true);
    }

    /// <summary>
    /// Guarded by the active flag, so a repeated call, or the window's Closed handler after a save,
    /// does nothing.
    /// </summary>
    private void StopMicCal94Session(bool saved)
    {
        if (!_micCal94SessionActive)
            return;

        _micCal94SessionActive = false;
        RemoveMicCaptureConsumer(
            MicCaptureConsumer.MicCal,
            saved ? "mic_cal_saved" : "mic_cal_closed");
        _micCal94StabilityTracker.Reset();
        _lastMicCal94Frame = null;

        if (!saved)
        {
            DiagnosticLog.MicCal("session_closed saved=false");
        }

        RefreshMicCalPanelIndicators(sessionActive: false);
    }

    /// <summary>
    /// Validates the reference and the offset before anything is stored. On rejection the previous
    /// calibration stays in effect, a reason code is shown, and the commit flag is cleared so a
    /// later sample can retry.
    /// </summary>
    private void SaveMicSplCalibration(double measuredRmsDbfs, MicCal94DbAnalyzer.FrameAnalysis frame)
    {
        var refSpl = ResolveMicCalReferenceSplDb();
        if (MicCalMode == MicCalMode.ExternalSplMeter &&
            !ExternalSplCalAnalyzer.IsValidReferenceSpl(refSpl))
        {
            DiagnosticLog.MicCal($"saved=false reason=INVALID_REFERENCE referenceSpl={refSpl:0.1}");
            LiveRtaMicCalResultLine = Loc.T(
                "MicCal_NotSavedReason",
                "INVALID_REFERENCE");
            _micCal94SaveCommitted = false;
            NotifyMicCalIndicatorPropertiesChanged();
            return;
        }

        // The offset is derived from the measured stable RMS and the reference level, then checked
        // against the helper's reasonable range.
        var offset = MicCal94DbAnalyzer.ComputeOffsetDb(measuredRmsDbfs, refSpl);
        if (!MicSplCalibrationSettingsHelper.IsReasonableOffset(offset))
        {
            DiagnosticLog.MicCal($"saved=false reason=OFFSET_OUT_OF_RANGE offsetDb={offset:0.1}");
            LiveRtaMicCalResultLine = Loc.T(
                "MicCal_NotSavedReason",
                "OFFSET");
            _micCal94SaveCommitted = false;
            NotifyMicCalIndicatorPropertiesChanged();
            return;
        }

        // The save time and the current frequency and time weightings are stored with the
        // calibration, together with the detected tone frequency.
        var savedAt = DateTimeOffset.Now;
        var weighting = SelectedWeighting;
        var timeWeighting = SelectedTimeWeighting;

        // The builder depends on the mode; only the external-meter record carries the reference
        // SPL.
        _micSplCalibration = MicCalMode == MicCalMode.ExternalSplMeter
            ? MicSplCalibrationSettingsHelper.BuildExternalSplCalibration(
                offset,
                savedAt,
                refSpl,
                weighting,
                timeWeighting,
                frame.DetectedHz)
            : MicSplCalibrationSettingsHelper.BuildCalibrator94Calibration(
                offset,
                savedAt,
                weighting,
                timeWeighting,
                frame.DetectedHz);

        // The same three values are set as in ApplyMicSplCalibrationFromSettings, so live SPL
        // readings use the new offset at once.
        SplOffsetDb = offset;
        SplWorkflowCalibrated = true;
        _splMeter.CalibrationOffsetDb = offset;

        // Persistence is skipped during initialization, while user settings are being applied, or
        // when suppressed, so loading settings does not write them back.
        if (!_suppressAppSettingsPersist && !_mainViewModelInitializing && !_applyingUserAppSettings)
            SchedulePersistUserAppSettings();

        LiveRtaMicCalResultLine = Loc.T("MicCal_SavedSuccess");
        DiagnosticLog.MicCal(
            $"saved=true mode={MicCalMode} source={_micSplCalibration.Source} offsetDb={offset:0.1} referenceSpl={refSpl:0.1}");
        PushToast(Loc.T("MicCal_SavedSuccess"));
        RefreshMicCalPanelIndicators(sessionActive: false);
        RefreshLiveSplMonitorDisplay();
        // Session teardown happens inline here rather than through StopMicCal94Session. Once the
        // active flag is cleared, the window's Closed handler only nulls its field.
        _micCal94SessionActive = false;
        RemoveMicCaptureConsumer(MicCaptureConsumer.MicCal, "mic_cal_saved");
        _micCal94StabilityTracker.Reset();
        if (_micCal94Window is not null)
        {
            _micCal94Window.Close();
            _micCal94Window = null;
        }
    }

    /// <summary>
    /// Maps one analyzed frame onto every text, meter and lamp of the session panel, then raises
    /// all of them in one batch.
    /// </summary>
    private void RefreshMicCalSessionIndicators(MicCal94DbAnalyzer.FrameAnalysis frame)
    {
        LiveRtaMicCalLevelIndicator = FormatMicCalLevelIndicator(frame.Level);
        LiveRtaMicCalToneIndicator = MicCalMode == MicCalMode.ExternalSplMeter
            ? Loc.T("MicCal_ToneNotRequired")
            : frame.ToneValid
                ? Loc.T("MicCal_ToneDetected")
                : Loc.T("MicCal_ToneNotDetected");
        LiveRtaMicCalStabilityIndicator = frame.Stable
            ? Loc.T("MicCal_Stable")
            : Loc.T("MicCal_Unstable");
        LiveRtaMicCalGainGuidanceLine = FormatMicCalGainGuidance(frame.Level);
        LiveRtaMicCalCalIndicator = ResolveMicCalCalIndicatorText(frame);
        LiveRtaMicCalSavedAtLine = BuildMicCalSavedAtLineDuringSession();

        MicCalLiveRmsDbText = MicCal94DisplayHelper.FormatLiveRmsDbText(frame.RmsDbfs);
        MicCalLivePeakDbText = MicCal94DisplayHelper.FormatLivePeakDbText(frame.PeakDbfs);
        // Both meters use a fixed -60 to 0 dBFS span.
        MicCalMeterNormalized = MicCal94DisplayHelper.NormalizeDbfsMeter(frame.RmsDbfs, -60.0, 0.0);
        MicCalPeakMeterNormalized = MicCal94DisplayHelper.NormalizeDbfsMeter(frame.PeakDbfs, -60.0, 0.0);
        MicCalLevelLampKind = MicCal94DisplayHelper.ResolveLevelLamp(frame.Level);
        MicCalToneLampKind = MicCalMode == MicCalMode.ExternalSplMeter
            ? MicCal94DisplayHelper.LampKind.Off
            : MicCal94DisplayHelper.ResolveToneLamp(frame.ToneValid);
        MicCalStabilityLampKind = MicCal94DisplayHelper.ResolveStabilityLamp(frame.Stable);
        MicCalCalLampKind = MicCal94DisplayHelper.ResolveCalLamp(MicSplCalibrationEnabled);

        // While the frame can save, the result line reads "hold steady". Otherwise the line is
        // rewritten and logged only when the invalid reason changes, so per-sample calls do not
        // flood the log or keep overwriting the no-signal message.
        if (frame.CanSave)
        {
            LiveRtaMicCalResultLine = Loc.T("MicCal_HoldSteady");
        }
        else if (frame.Reason != _lastMicCal94LoggedReason)
        {
            _lastMicCal94LoggedReason = frame.Reason;
            if (frame.Reason != MicCal94DbAnalyzer.InvalidReason.None)
            {
                DiagnosticLog.MicCal(
                    $"levelState={frame.Level} toneValid={frame.ToneValid} stable={frame.Stable} " +
                    $"saved=false reason={MicCal94DbAnalyzer.FormatInvalidReasonCode(frame.Reason)}");
            }

            LiveRtaMicCalResultLine = FormatMicCalSessionResultLine(frame.Reason);
        }

        NotifyMicCalIndicatorPropertiesChanged();
    }

    /// <summary>
    /// Shows the saved-at line only when a calibration is enabled and has a timestamp; otherwise
    /// the line is empty.
    /// </summary>
    private string BuildMicCalSavedAtLineDuringSession()
    {
        if (!MicSplCalibrationEnabled || !_micSplCalibration.SavedAt.HasValue)
            return string.Empty;
        return Loc.T("MicCal_SavedAtLine", FormatMicCalSavedAtLine(_micSplCalibration.SavedAt));
    }

    /// <summary>
    /// While a session is active, the last frame is replayed, or dashes and off lamps are shown if
    /// none exists yet; the calibration indicator is then overwritten with previous-cal or
    /// not-calibrated text. When idle, every live field is cleared and the stored calibration's
    /// state and time are shown.
    /// </summary>
    private void RefreshMicCalPanelIndicators(bool sessionActive)
    {
        if (sessionActive)
        {
            if (_lastMicCal94Frame is { } last)
                RefreshMicCalSessionIndicators(last);
            else
            {
                LiveRtaMicCalLevelIndicator = "—";
                LiveRtaMicCalToneIndicator = "—";
                LiveRtaMicCalStabilityIndicator = "—";
                MicCalLiveRmsDbText = "—";
                MicCalLivePeakDbText = "—";
                MicCalMeterNormalized = 0;
                MicCalPeakMeterNormalized = 0;
                MicCalLevelLampKind = MicCal94DisplayHelper.LampKind.Off;
                MicCalToneLampKind = MicCal94DisplayHelper.LampKind.Off;
                MicCalStabilityLampKind = MicCal94DisplayHelper.LampKind.Off;
                MicCalCalLampKind = MicCal94DisplayHelper.ResolveCalLamp(MicSplCalibrationEnabled);
            }

            LiveRtaMicCalCalIndicator = MicSplCalibrationEnabled
                ? Loc.T("MicCal_PreviousCalAvailable")
                : Loc.T("MicCal_NotCalibrated");
        }
        else
        {
            LiveRtaMicCalLevelIndicator = "—";
            LiveRtaMicCalToneIndicator = "—";
            LiveRtaMicCalStabilityIndicator = "—";
            LiveRtaMicCalGainGuidanceLine = string.Empty;
            MicCalLiveRmsDbText = "—";
            MicCalLivePeakDbText = "—";
            MicCalMeterNormalized = 0;
            MicCalPeakMeterNormalized = 0;
            MicCalLevelLampKind = MicCal94DisplayHelper.LampKind.Off;
            MicCalToneLampKind = MicCal94DisplayHelper.LampKind.Off;
            MicCalStabilityLampKind = MicCal94DisplayHelper.LampKind.Off;
            MicCalCalLampKind = MicCal94DisplayHelper.ResolveCalLamp(MicSplCalibrationEnabled);
            LiveRtaMicCalCalIndicator = BuildLiveRtaMicCalCalIndicatorWhenIdle();
            LiveRtaMicCalSavedAtLine = MicSplCalibrationEnabled && _micSplCalibration.SavedAt.HasValue
                ? Loc.T("MicCal_SavedAtLine", FormatMicCalSavedAtLine(_micSplCalibration.SavedAt))
                : string.Empty;
        }

        NotifyMicCalIndicatorPropertiesChanged();
    }

    /// <summary>
    /// The idle text is "not calibrated", or an OK text that depends on whether the stored
    /// calibration came from the 94 dB calibrator or an external meter.
    /// </summary>
    private string BuildLiveRtaMicCalCalIndicatorWhenIdle()
    {
        if (!MicSplCalibrationEnabled)
            return Loc.T("MicCal_NotCal");

        if (!_micSplCalibration.IsExternalSplMeterSource)
            return Loc.T("LiveRta_CalOk94Db");

        return Loc.T("LiveRta_CalOkExternalMeter");
    }

    /// <summary>
    /// The status line uses the same source split, but is empty when no calibration is enabled.
    /// </summary>
    internal string BuildLiveRtaCalibrationStatusLine()
    {
        if (!MicSplCalibrationEnabled)
            return string.Empty;
        return _micSplCalibration.IsExternalSplMeterSource
            ? Loc.T("LiveRta_CalOkExternalMeter")
            : Loc.T("LiveRta_CalOk94Db");
    }

    /// <summary>
    /// Raises every property the panel binds to, including the computed mode flags and localized
    /// labels, so one call refreshes the whole panel after any change.
    /// </summary>
    private void NotifyMicCalIndicatorPropertiesChanged()
    {
        OnPropertyChanged(nameof(LiveRtaMicCalLevelIndicator));
        OnPropertyChanged(nameof(LiveRtaMicCalToneIndicator));
        OnPropertyChanged(nameof(LiveRtaMicCalStabilityIndicator));
        OnPropertyChanged(nameof(LiveRtaMicCalCalIndicator));
        OnPropertyChanged(nameof(LiveRtaMicCalSavedAtLine));
        OnPropertyChanged(nameof(LiveRtaMicCalGainGuidanceLine));
        OnPropertyChanged(nameof(LiveRtaMicCalResultLine));
        OnPropertyChanged(nameof(MicSplCalibrationEnabled));
        OnPropertyChanged(nameof(MicCalLiveRmsDbText));
        OnPropertyChanged(nameof(MicCalLivePeakDbText));
        OnPropertyChanged(nameof(MicCalMeterNormalized));
        OnPropertyChanged(nameof(MicCalPeakMeterNormalized));
        OnPropertyChanged(nameof(MicCalValidZoneLeft));
        OnPropertyChanged(nameof(MicCalValidZoneWidth));
        OnPropertyChanged(nameof(MicCalValidRangeHint));
        OnPropertyChanged(nameof(MicCalLevelLampKind));
        OnPropertyChanged(nameof(MicCalToneLampKind));
        OnPropertyChanged(nameof(MicCalStabilityLampKind));
        OnPropertyChanged(nameof(MicCalCalLampKind));
        OnPropertyChanged(nameof(LiveRtaMicCalInstruction));
        OnPropertyChanged(nameof(MicCalModeCalibrator94Label));
        OnPropertyChanged(nameof(MicCalModeExternalSplLabel));
        OnPropertyChanged(nameof(MicCalExternalReferenceLabel));
        OnPropertyChanged(nameof(MicCalExternalReferenceHint));
        OnPropertyChanged(nameof(MicCalWeightingWarning));
        OnPropertyChanged(nameof(IsMicCalCalibrator94Mode));
        OnPropertyChanged(nameof(IsMicCalExternalSplMode));
        OnPropertyChanged(nameof(IsMicCalToneCheckVisible));
        OnPropertyChanged(nameof(BuildLiveRtaCalibrationStatusLine));
    }

    /// <summary>
    /// Unknown level states show a dash.
    /// </summary>
    private string FormatMicCalLevelIndicator(MicCal94DbAnalyzer.LevelState level) => level switch
    {
        MicCal94DbAnalyzer.LevelState.Low => Loc.T("MicCal_LevelLow"),
        MicCal94DbAnalyzer.LevelState.Good => Loc.T("MicCal_LevelGood"),
        MicCal94DbAnalyzer.LevelState.Hot => Loc.T("MicCal_LevelHot"),
        MicCal94DbAnalyzer.LevelState.Clip => Loc.T("MicCal_LevelClip"),
        _ => "—"
    };

    /// <summary>
    /// Gain advice for each level state; unknown states give an empty line.
    /// </summary>
    private string FormatMicCalGainGuidance(MicCal94DbAnalyzer.LevelState level) => level switch
    {
        MicCal94DbAnalyzer.LevelState.Low => Loc.T("MicCal_GainIncrease"),
        MicCal94DbAnalyzer.LevelState.Good => Loc.T("MicCal_GainHold"),
        MicCal94DbAnalyzer.LevelState.Hot => Loc.T("MicCal_GainReduce"),
        MicCal94DbAnalyzer.LevelState.Clip => Loc.T("MicCal_GainReduceClip"),
        _ => string.Empty
    };

    /// <summary>
    /// Returns "calibrated" when the frame can save; otherwise it returns "previous calibration
    /// available" if a calibration is enabled, and "not calibrated" if not.
    /// </summary>
    private string ResolveMicCalCalIndicatorText(MicCal94DbAnalyzer.FrameAnalysis frame)
    {
        if (MicSplCalibrationEnabled && !frame.CanSave)
            return Loc.T("MicCal_PreviousCalAvailable");
        if (frame.CanSave)
            return Loc.T("MicCal_Calibrated");
        if (!MicSplCalibrationEnabled)
            return Loc.T("MicCal_NotCalibrated");
        return Loc.T("MicCal_PreviousCalAvailable");
    }

    /// <summary>
    /// Reason None gives an empty line. With an existing calibration, the line reads "new attempt
    /// not saved" with the human-readable reason, followed by a line saying the previous
    /// calibration stays in use; without one, it shows only the invalid-result text.
    /// </summary>
    private string FormatMicCalSessionResultLine(MicCal94DbAnalyzer.InvalidReason reason)
    {
        if (reason == MicCal94DbAnalyzer.InvalidReason.None)
            return string.Empty;

        var text = MicSplCalibrationEnabled
            ? Loc.T("MicCal_NewAttemptNotSavedWithReason", FormatMicCalReasonHuman(reason))
            : FormatMicCalInvalidResult(reason);
        if (MicSplCalibrationEnabled)
            text += Environment.NewLine + Loc.T("MicCal_UsingPreviousCal");
        return text;
    }
}
