/*
 * Runs the Auto EQ wizard from the main view model. It loads, draws, saves and clears the target
 * curve, arms, measures, retakes and accepts wizard steps, and builds a PEQ plan from the stored
 * step snapshots. Most commands change the session or the target manager, then call
 * RefreshAutoEqWizardSession so that bound properties and command CanExecute states are read
 * again. A step capture sets per-capture fields, pins the RTA display to the Smooth profile and
 * then runs the shared measure command; RestoreAutoEqWizardCaptureDisplaySession undoes that
 * pinning and clears the profile fields. Plan building puts readiness flags and fingerprints into
 * a solver gate input, which goes to the solver with the snapshot store and the target.
 */
using System.ComponentModel;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using OxyPlot;
using MineLix.Models;
using MineLix.Models.AutoEq;
using MineLix.Services;
using MineLix.Services.Analysis;
using MineLix.Services.Analysis.AutoEq;
using MineLix.Services.Ui;
using MineLix.Services.Audio;
using MineLix.Services.Diagnostics;
using MineLix.Services.Update;
using MineLix.ViewModels;
using MineLix.Views;

namespace MineLix.ViewModels;

public partial class MainViewModel
{
    /// <summary>
    /// Raises change notifications for the wizard-bound properties and re-queries CanExecute on the
    /// wizard step commands, so buttons and text re-read session state after any change. The nested
    /// notifiers cover target, plan, prerequisite, preflight, readiness and export properties.
    /// </summary>
    private void NotifyAutoEqWizardUiChanged()
    {
        NotifyAutoEqTargetCurveUiChanged();
        NotifyAutoEqPlanUiChanged();
        NotifyAutoEqWizardPrerequisiteUiChanged();
        NotifyAutoEqSignalPreflightUiChanged();
        NotifyAutoEqWizardReadinessUiChanged();
        OnPropertyChanged(nameof(AutoEqWizardReadyButtonText));
        OnPropertyChanged(nameof(CanAutoEqWizardReady));
        OnPropertyChanged(nameof(ShowAutoEqWizardPlanInvalidated));
        OnPropertyChanged(nameof(AutoEqWizardSessionFingerprintLine));
        OnPropertyChanged(nameof(ShowAutoEqWizardSessionFingerprint));
        AutoEqWizardReadyCommand.NotifyCanExecuteChanged();
        AutoEqWizardMeasureStepCommand.NotifyCanExecuteChanged();
        AutoEqWizardRetakeStepCommand.NotifyCanExecuteChanged();
        AutoEqWizardAcceptWarningCommand.NotifyCanExecuteChanged();
        AutoEqWizardAcceptPartialCandidateCommand.NotifyCanExecuteChanged();
        AutoEqWizardViewStepSnapshotCommand.NotifyCanExecuteChanged();
        NotifyAutoEqExportUiChanged();
        AutoEqWizardBuildPlanCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Plan notifications end with the preview notifier, so preview bindings refresh whenever plan
    /// properties do.
    /// </summary>
    private void NotifyAutoEqPlanUiChanged()
    {
        OnPropertyChanged(nameof(CanAutoEqWizardBuildPlan));
        OnPropertyChanged(nameof(ShowAutoEqWizardPlanSummary));
        OnPropertyChanged(nameof(AutoEqWizardPlanStatusLine));
        OnPropertyChanged(nameof(AutoEqWizardPlanFilterCountLine));
        OnPropertyChanged(nameof(AutoEqWizardPlanGainLine));
        OnPropertyChanged(nameof(AutoEqWizardPlanHeadroomLine));
        OnPropertyChanged(nameof(AutoEqWizardPlanFingerprintLine));
        OnPropertyChanged(nameof(AutoEqWizardPlanWarningsLine));
        OnPropertyChanged(nameof(ShowAutoEqWizardPlanWarnings));
        NotifyAutoEqPreviewUiChanged();
    }

    /// <summary>
    /// Clears the rows before anything else, so the grid never holds rows from an older plan next
    /// to the current one. With no plan, the preview selection is dropped and the plot is redrawn
    /// empty before returning.
    /// </summary>
    private void RebuildAutoEqWizardPlanFilterRows()
    {
        AutoEqWizardPlanFilters.Clear();
        var plan = _autoEqWizardSession.CurrentPlan;
        if (plan == null)
        {
            AutoEqPreviewSelectedFilter = null;
            RebuildAutoEqPreviewPlot();
            return;
        }

        foreach (var f in plan.Filters)
        {
            // The filter type enum name is shown upper-cased; index, enabled state, reason and
            // safety warning are copied as they are.
            AutoEqWizardPlanFilters.Add(new AutoEqPeqFilterRowViewModel(
                f.Index,
                f.Enabled,
                f.Type.ToString().ToUpperInvariant(),
                f.FrequencyHz,
                f.Q,
                f.GainDb,
                f.Reason,
                f.SafetyWarning));
        }

        RebuildAutoEqPreviewPlot();
    }

    /// <summary>
    /// Prerequisites are computed once and read for three flags. Both the session fingerprint and
    /// the target fingerprint are passed along with the readiness and mismatch flags.
    /// </summary>
    private AutoEqSolverGateInput BuildAutoEqSolverGate()
    {
        var prerequisites = BuildAutoEqWizardPrerequisites();
        return new AutoEqSolverGateInput
        {
            AutoEqReady = _autoEqWizardSnapshot.AutoEqReady,
            HasAllValidSnapshots = AutoEqWizardStateMachine.HasAllValidSnapshots(_autoEqWizardSession),
            TargetReady = _autoEqTargetCurveManager.IsTargetReady,
            MicCalibrationReady = prerequisites.MicCalibrationReady,
            MicCalibrationSatisfied = prerequisites.MicCalibrationSatisfied,
            FirVerifiedOrBypassed = prerequisites.FirVerifiedOrBypassed,
            HasUnacceptedSevereMismatch = AutoEqWizardStateMachine.HasUnacceptedHeavySpeakerMismatch(_autoEqWizardSession),
            SessionFingerprint = _autoEqWizardSnapshot.SessionFingerprint,
            TargetFingerprint = _autoEqTargetCurveManager.BuildTargetFingerprint()
        };
    }

    /// <summary>
    /// The plan is stored on the session even when the solver reports failure. Only a Built or
    /// BuiltWithWarnings status clears the invalidated flag, so a failed build leaves that flag as
    /// it was.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAutoEqWizardBuildPlan))]
    private void AutoEqWizardBuildPlan()
    {
        var target = _autoEqTargetCurveManager.CurrentTarget;
        // Without a target, no solver call is made and the current plan stays untouched.
        if (target == null)
        {
            PushToast("Target curve missing.");
            return;
        }

        // Fresh default solver options are used on every build; the gate is rebuilt here so it
        // reflects the state at click time.
        var plan = _autoEqSolverService.BuildPlan(
            _autoEqWizardSession.SnapshotStore,
            target,
            new AutoEqSolverOptions(),
            BuildAutoEqSolverGate());

        _autoEqWizardSession.CurrentPlan = plan;
        if (plan.SolverStatus is AutoEqSolverStatus.Built or AutoEqSolverStatus.BuiltWithWarnings)
        {
            _autoEqWizardSession.AutoEqPlanInvalidated = false;
        }

        // Refresh runs before the toast so rows and status lines already show the new plan when
        // the message appears.
        RefreshAutoEqWizardSession();

        // For any status other than the two built ones, the solver's first warning message is
        // shown, or a generic failure text if there are none.
        var message = plan.SolverStatus switch
        {
            AutoEqSolverStatus.Built => $"Auto EQ plan built — {plan.Filters.Count} filters.",
            AutoEqSolverStatus.BuiltWithWarnings => $"Auto EQ plan built with warnings — {plan.Filters.Count} filters.",
            _ => plan.WarningMessages.FirstOrDefault() ?? "Auto EQ plan build failed."
        };
        PushToast(message);
    }
    /// <summary>
    /// Lets the state machine react to the new target, for example by invalidating session state,
    /// then refreshes everything.
    /// </summary>
    internal void OnAutoEqWizardTargetCurveChanged()
    {
        _autoEqWizardStateMachine.OnTargetCurveChanged(_autoEqWizardSession);
        RefreshAutoEqWizardSession();
    }

    private void NotifyAutoEqTargetCurveUiChanged()
    {
        OnPropertyChanged(nameof(AutoEqWizardTargetCurvePillText));
        OnPropertyChanged(nameof(AutoEqWizardTargetCurvePillKind));
        OnPropertyChanged(nameof(AutoEqWizardTargetNameLine));
        OnPropertyChanged(nameof(AutoEqWizardTargetFingerprintLine));
        OnPropertyChanged(nameof(AutoEqWizardTargetSourceLine));
        OnPropertyChanged(nameof(AutoEqWizardTargetStatusLine));
        OnPropertyChanged(nameof(ShowAutoEqWizardTargetDetail));
        OnPropertyChanged(nameof(AutoEqWizardTargetErrorLine));
        OnPropertyChanged(nameof(ShowAutoEqWizardTargetError));
    }

    /// <summary>
    /// With changed true, this takes the full state-machine path; otherwise only target UI and the
    /// Ready command are refreshed. Every caller in this file passes true.
    /// </summary>
    private void ApplyAutoEqTargetCurveChange(bool changed)
    {
        if (changed)
        {
            OnAutoEqWizardTargetCurveChanged();
            return;
        }

        NotifyAutoEqTargetCurveUiChanged();
        AutoEqWizardReadyCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private void AutoEqWizardLoadTarget()
    {
        // The directory is created first because it is used as the dialog's InitialDirectory.
        CustomTargetCurveService.EnsureTargetCurvesDirectoryExists();
        var dialog = new OpenFileDialog
        {
            Filter = "Target curve (*.json;*.csv;*.txt)|*.json;*.csv;*.txt|JSON (*.json)|*.json|CSV/TXT (*.csv;*.txt)|*.csv;*.txt",
            DefaultExt = "json",
            InitialDirectory = CustomTargetCurveService.TargetCurvesDirectory
        };
        // A cancelled dialog returns silently with no toast.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // On a failed load, only target UI is refreshed, so the error line shows while session
        // state stays untouched.
        if (!_autoEqTargetCurveManager.LoadTarget(dialog.FileName))
        {
            PushToast(_autoEqTargetCurveManager.LastErrorMessage ?? "Invalid target curve.");
            NotifyAutoEqTargetCurveUiChanged();
            return;
        }

        ApplyAutoEqTargetCurveChange(changed: true);
        PushToast($"Loaded Auto EQ target: {Path.GetFileName(dialog.FileName)}");
    }

    [RelayCommand]
    private void AutoEqWizardSaveTarget()
    {
        // Saving needs a ready target; this check runs before any dialog opens.
        if (!_autoEqTargetCurveManager.IsTargetReady)
        {
            PushToast("No valid target curve to save.");
            return;
        }

        CustomTargetCurveService.EnsureTargetCurvesDirectoryExists();
        var dialog = new SaveFileDialog
        {
            Filter = "JSON target (*.json)|*.json",
            DefaultExt = "json",
            AddExtension = true,
            FileName = "autoeq-target.json",
            InitialDirectory = CustomTargetCurveService.TargetCurvesDirectory
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // A failed save keeps the current target and shows the manager's error, if there is one.
        if (!_autoEqTargetCurveManager.SaveTarget(dialog.FileName))
        {
            PushToast(_autoEqTargetCurveManager.LastErrorMessage ?? "Could not save target.");
            return;
        }

        PushToast($"Saved Auto EQ target: {Path.GetFileName(dialog.FileName)}");
    }

    [RelayCommand]
    private void AutoEqWizardDrawEditTarget()
    {
        // The temp path stays null when there is no current target, and the editor then starts
        // without a file.
        string? tempPath = null;
        try
        {
            if (_autoEqTargetCurveManager.CurrentTarget != null)
            {
                // A unique name (GUID "N" format, 32 hex digits with no hyphens) keeps concurrent
                // or leftover edit files from clashing. The SaveTarget result is not checked here.
                tempPath = Path.Combine(
                    Path.GetTempPath(),
                    $"autoeq_target_edit_{Guid.NewGuid():N}.json");
                _autoEqTargetCurveManager.SaveTarget(tempPath);
            }

            var editor = new TargetCurveEditorViewModel(_customTargetCurveService, tempPath);
            var window = new TargetCurveEditorWindow
            {
                Owner = System.Windows.Application.Current?.MainWindow,
                DataContext = editor
            };
            // Blocks until the modal editor closes; its points are read afterwards however the
            // window was closed.
            window.ShowDialog();

            var points = editor.Points
                .Select(p => (p.FrequencyHz, p.GainDb))
                .ToList();
            // Fewer than two points cannot form a curve, so the current target is left unchanged
            // and no toast is shown.
            if (points.Count < 2)
            {
                return;
            }

            if (!_autoEqTargetCurveManager.SetDrawnTarget(editor.PresetName, points))
            {
                PushToast(_autoEqTargetCurveManager.LastErrorMessage ?? "Invalid drawn target.");
                NotifyAutoEqTargetCurveUiChanged();
                return;
            }

            ApplyAutoEqTargetCurveChange(changed: true);
            PushToast("Auto EQ target updated from editor.");
        }
        finally
        {
            // The temp file is removed on every exit path, including early returns and exceptions.
            // Delete errors are swallowed so cleanup never hides the original outcome.
            if (!string.IsNullOrWhiteSpace(tempPath))
            {
                try
                {
                    if (File.Exists(tempPath))
                    {
                        File.Delete(tempPath);
                    }
                }
                catch
                {
                }
            }
        }
    }

    [RelayCommand]
    private void AutoEqWizardUseDefaultTarget()
    {
        // On failure, the previous target stays and only target UI is refreshed.
        if (!_autoEqTargetCurveManager.SetDefaultTarget())
        {
            PushToast(_autoEqTargetCurveManager.LastErrorMessage ?? "Could not apply default target.");
            NotifyAutoEqTargetCurveUiChanged();
            return;
        }

        ApplyAutoEqTargetCurveChange(changed: true);
        PushToast("Default gentle house curve — editable.");
    }

    [RelayCommand]
    private void AutoEqWizardClearTarget()
    {
        // Clearing is always treated as a change, so the state machine sees the target go away.
        _autoEqTargetCurveManager.ClearTarget();
        ApplyAutoEqTargetCurveChange(changed: true);
        PushToast("Auto EQ target cleared.");
    }
    internal void OnAutoEqWizardMicCalibrationChanged()
    {
        // A loaded calibration cancels any earlier bypass acceptance, so the bypass must be
        // accepted again if calibration is later missing.
        if (IsMicCalibrationLoaded)
        {
            _autoEqWizardSession.MicCalibrationBypassAccepted = false;
        }

        _autoEqWizardStateMachine.OnMicCalibrationChanged(_autoEqWizardSession);
        RefreshAutoEqWizardSession();
    }

    internal void OnAutoEqWizardFirChanged()
    {
        // The same rule as for mic calibration: a verified FIR drops the FIR bypass acceptance
        // before the state machine runs.
        if (ResolveAutoEqWizardFirVerified())
        {
            _autoEqWizardSession.FirBypassAcceptedForAutoEq = false;
        }

        _autoEqWizardStateMachine.OnFirChanged(_autoEqWizardSession);
        RefreshAutoEqWizardSession();
    }
    /// <summary>
    /// The step enum is cast to an index into the snapshot's step list; out-of-range values disable
    /// the command. Retake is also off while any capture is running.
    /// </summary>
    private bool CanAutoEqWizardRetakeStep(AutoEqWizardStep step)
    {
        var index = (int)step;
        if (index < 0 || index >= _autoEqWizardSnapshot.Steps.Count)
        {
            return false;
        }

        return _autoEqWizardSnapshot.Steps[index].CanRetake && !IsAutoEqWizardCapturing;
    }

    /// <summary>
    /// Enabled only in technician mode for a step stored as Warning, not yet accepted, whose
    /// mismatch report is Severe. A null report compares as not Severe, so the command stays off.
    /// </summary>
    private bool CanAutoEqWizardAcceptWarning(AutoEqWizardStep step)
    {
        if (!IsTechnicianMode)
        {
            return false;
        }

        var index = (int)step;
        if (index < 0 || index >= _autoEqWizardSession.Steps.Length)
        {
            return false;
        }

        var record = _autoEqWizardSession.Steps[index];
        return record.StoredStatus == AutoEqStepStatus.Warning
            && !record.WarningAccepted
            && record.MismatchReport?.Severity == AutoEqSpeakerMismatchSeverity.Severe;
    }

    /// <summary>
    /// Prefers the snapshot in the store and falls back to the one on the step record. Only a
    /// failed step whose snapshot passes the partial-capture policy qualifies.
    /// </summary>
    private bool CanAutoEqWizardAcceptPartialCandidate(AutoEqWizardStep step)
    {
        if (!IsTechnicianMode)
        {
            return false;
        }

        var index = (int)step;
        if (index < 0 || index >= _autoEqWizardSession.Steps.Length)
        {
            return false;
        }

        var snapshot = _autoEqWizardSession.SnapshotStore.GetStepSnapshot(step)
                       ?? _autoEqWizardSession.Steps[index].Snapshot;
        return _autoEqWizardSession.Steps[index].StoredStatus == AutoEqStepStatus.Fail
               && AutoEqPartialCaptureAcceptPolicy.CanAcceptPartialCandidate(snapshot);
    }

    [RelayCommand(CanExecute = nameof(CanAutoEqWizardAcceptPartialCandidate))]
    private void AutoEqWizardAcceptPartialCandidate(AutoEqWizardStep step)
    {
        // The state machine records the acceptance; refresh then updates buttons and readiness.
        _autoEqWizardStateMachine.AcceptPartialUnstableCapture(_autoEqWizardSession, step);
        RefreshAutoEqWizardSession();
        PushToast("Partial capture accepted — Auto EQ candidate only (official EQ still locked).");
    }

    [RelayCommand(CanExecute = nameof(CanAutoEqWizardAcceptWarning))]
    private void AutoEqWizardAcceptWarning(AutoEqWizardStep step)
    {
        _autoEqWizardStateMachine.AcceptStepWarning(_autoEqWizardSession, step);
        RefreshAutoEqWizardSession();
        PushToast("Technician accepted Step 2 mismatch warning.");
    }

    /// <summary>
    /// The toast reads the display name from the snapshot rebuilt by the refresh, so it names the
    /// step as shown after the retake.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAutoEqWizardRetakeStep))]
    private void AutoEqWizardRetakeStep(AutoEqWizardStep step)
    {
        _autoEqWizardStateMachine.Retake(_autoEqWizardSession, step);
        RefreshAutoEqWizardSession();
        PushToast($"Retake armed: {_autoEqWizardSnapshot.Steps[(int)step].DisplayName}.");
    }

    /// <summary>
    /// Bounds are checked against the session's step array before asking the store, so cast values
    /// outside the enum range disable the command.
    /// </summary>
    private bool CanAutoEqWizardViewStepSnapshot(AutoEqWizardStep step)
    {
        var index = (int)step;
        if (index < 0 || index >= _autoEqWizardSession.Steps.Length)
        {
            return false;
        }

        return _autoEqWizardSession.SnapshotStore.HasStepSnapshot(step);
    }

    [RelayCommand(CanExecute = nameof(CanAutoEqWizardViewStepSnapshot))]
    private void AutoEqWizardViewStepSnapshot(AutoEqWizardStep step)
    {
        var snapshot = _autoEqWizardSession.SnapshotStore.GetStepSnapshot(step);
        if (snapshot == null)
        {
            PushToast("No stored snapshot for this step.");
            return;
        }

        // When plotting succeeds, the measured trace is frozen only if ambient live RTA is off, so
        // a running live RTA can still replace it. The axis, overlays and status lines are then
        // refreshed for the chart view.
        if (TryPlotAutoEqWizardCaptureSpectrum(snapshot))
        {
            _freezeMeasuredUntilNextMeasure = !AmbientRtaLiveEnabled;
            _measuredSeriesSource = MeasuredSeriesSourceKind.RtaMeasured;
            NotifyRtaChartOctaveSelectorChanged();
            ApplyRtaMagnitudeAxisForCurrentMode(force: true);
            AnalysisPlot?.InvalidatePlot(updateData: false);
            ManualEq.RefreshAllOverlays();
            StatusMessage = $"Auto EQ — viewing {snapshot.Step} on chart (relative 0 dB).";
            DisplayPipelineStatus = RtaDisplayStatusLine;
            NotifyOperatorAutoToolsStateChanged();
            return;
        }

        // When nothing could be plotted, a failed capture with no spectrum gets a short notice;
        // otherwise the snapshot's formatted text is shown in a message box.
        if (!AutoEqWizardDisplayHelper.HasDrawableSpectrum(snapshot))
        {
            System.Windows.MessageBox.Show(
                "No spectrum captured for this failed measurement.",
                $"Auto EQ — {snapshot.Step}",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        System.Windows.MessageBox.Show(
            AutoEqWizardDisplayHelper.FormatSnapshotViewBody(snapshot),
            $"Auto EQ — {snapshot.Step}",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    [RelayCommand(CanExecute = nameof(CanAutoEqWizardReady))]
    private void AutoEqWizardReady()
    {
        // Only shows a toast; the plan is built by its own command.
        PushToast("Auto EQ wizard complete — use Build Auto EQ Plan to generate PEQ.");
    }
    /// <summary>
    /// Shown only while a capture runs and the status text is not blank.
    /// </summary>
    public bool ShowAutoEqWizardCaptureStatusLine =>
        IsAutoEqWizardCapturing && !string.IsNullOrWhiteSpace(AutoEqWizardCaptureStatusLine);

    /// <summary>True from the start of a wizard step capture until its session is cleared.</summary>
    public bool IsAutoEqWizardCapturing => _autoEqWizardCapturingStep.HasValue;

    /// <summary>
    /// True only while a wizard step is capturing, the engine is measuring and the selected signal
    /// is pink noise.
    /// </summary>
    internal bool IsAutoEqWizardPinkAccumulationActive =>
        _autoEqWizardCapturingStep.HasValue
        && IsMeasuring
        && IsPinkNoiseSignalType(SelectedSignalType);

    /// <summary>
    /// Enabled when no wizard capture runs and the step's snapshot entry allows measuring; an
    /// out-of-range step gives false.
    /// </summary>
    private bool CanAutoEqWizardMeasureStep(AutoEqWizardStep step)
    {
        return !IsAutoEqWizardCapturing && CanAutoEqWizardMeasureStepCore(step);
    }

    private bool CanAutoEqWizardMeasureStepCore(AutoEqWizardStep step)
    {
        var index = (int)step;
        if (index < 0 || index >= _autoEqWizardSnapshot.Steps.Count)
        {
            return false;
        }

        return _autoEqWizardSnapshot.Steps[index].CanMeasure;
    }

    [RelayCommand(CanExecute = nameof(CanAutoEqWizardMeasureStep))]
    private async Task AutoEqWizardMeasureStepAsync(AutoEqWizardStep step)
    {
        // Checked again at run time, since CanExecute can be stale when the command is invoked.
        if (IsAutoEqWizardCapturing || IsMeasuring)
        {
            PushToast("Another measurement is already running.");
            return;
        }

        var prerequisites = BuildAutoEqWizardPrerequisites();
        // The state machine decides whether the step may start given the prerequisites; on refusal
        // its error, or a fallback, is shown and the UI is refreshed.
        if (!_autoEqWizardStateMachine.TryBeginMeasure(_autoEqWizardSession, prerequisites, step, out var error))
        {
            PushToast(error ?? "Cannot measure this step yet.");
            RefreshAutoEqWizardSession();
            return;
        }

        var request = BuildAutoEqWizardCaptureRequest(step);
        var captureProfile = BuildAutoEqWizardCaptureProfile(request);
        _autoEqWizardCaptureProfile = captureProfile;
        // The normalize offset and its log flag are reset so each capture freezes and logs its own
        // offset.
        _autoEqWizardFrozenNormalizeOffsetDb = null;
        _autoEqWizardNormalizeOffsetLogged = false;
        // The capturing step is set before the refresh below, so IsAutoEqWizardCapturing is
        // already true and the wizard commands re-query as disabled.
        _autoEqWizardCapturingStep = step;
        _autoEqWizardCaptureWallSecondsOverride = request.MaxWallClockSeconds;
        _autoEqWizardCaptureMinReadySecondsOverride = request.AverageSeconds;
        _autoEqWizardLiveMicLevel = AutoEqMicLevelDuringMeasurementStatus.Idle;
        _autoEqNoiseMeasurementService.Begin(request, captureProfile);
        BeginAutoEqWizardCaptureDisplaySession(captureProfile);
        BeginAutoEqWizardLiveChartSession(step);
        RefreshAutoEqWizardSession();
        // An external noise source needs the operator to start the noise, so a waiting status is
        // shown before measuring.
        if (request.NoiseSource == AutoEqNoiseSourceKind.External)
        {
            PushToast("Start external pink noise, then continue.");
            AutoEqWizardCaptureStatusLine = "Waiting for external pink noise…";
            NotifyAutoEqWizardCaptureUiChanged();
        }

        // The capture needs pink noise, so any other signal type is switched to "Pink noise".
        if (!IsPinkNoiseSignalType(SelectedSignalType))
        {
            SelectedSignalType = "Pink noise";
        }

        if (request.NoiseSource == AutoEqNoiseSourceKind.Internal)
        {
            UpdateAutoEqWizardCaptureLiveStatus();
        }

        NotifyAutoEqWizardCaptureUiChanged();

        // Routing is checked only after setup, so CancelAutoEqWizardCapture has the full capture
        // state to unwind.
        if (!CanMeasure())
        {
            CancelAutoEqWizardCapture("I/O not ready — select mic and output.");
            PushToast("Auto EQ capture blocked — check mic/output routing.");
            return;
        }

        MineLix.Services.Diagnostics.DiagnosticLog.Measure(
            $"[AutoEQ] wizard_capture_start step={step} seconds={request.AverageSeconds:0.#} smoothing={request.Smoothing}");

        _freezeMeasuredUntilNextMeasure = true;
        // ConfigureAwait(true) resumes on the captured context, normally the UI dispatcher, so
        // later UI updates stay on that thread.
        await MeasureCommand.ExecuteAsync(null).ConfigureAwait(true);
    }

    private void BeginAutoEqWizardLiveChartSession(AutoEqWizardStep step)
    {
        // Without a plot there is no chart to prepare; the session fields set by the caller still
        // apply.
        if (AnalysisPlot == null)
        {
            return;
        }

        _measuredSeriesSource = MeasuredSeriesSourceKind.RtaMeasured;
        // The previous measured snapshot is cleared and only the magnitude series is shown, so the
        // live capture starts on an empty trace.
        ClearMeasuredRtaDisplaySnapshot(AnalysisPlot);
        MineLix.Services.AnalysisPlotFactory.SetSweepDisplaySeriesVisibility(
            AnalysisPlot,
            showMagnitudeSeries: true,
            showCoherenceSeries: false,
            useLightInvalidation: true);
        RefreshRtaMeasuredChartStyle();
        ApplyRtaMagnitudeAxisForCurrentMode(force: true);
        AnalysisPlot.InvalidatePlot(updateData: true);

        var steps = _autoEqWizardSnapshot.Steps;
        // If the step index is past the snapshot's step list, the enum name is used as the label.
        var stepName = steps.ElementAtOrDefault((int)step)?.DisplayName ?? step.ToString();
        var status = $"Live Auto EQ Measurement — {stepName}";
        DisplayPipelineStatus = status;
        StatusMessage = status;
        MineLix.Services.Audio.ZenveTecDiag.Log(
            $"[AutoEQ] live_chart_session_start step={step}");
    }

    /// <summary>
    /// Every wizard capture uses the fixed default averaging time, wall-clock limit and smoothing
    /// with internal noise; only the mic channel varies.
    /// </summary>
    private AutoEqNoiseCaptureRequest BuildAutoEqWizardCaptureRequest(AutoEqWizardStep step)
    {
        return new AutoEqNoiseCaptureRequest
        {
            Step = step,
            AverageSeconds = AutoEqWizardDefaultAverageSeconds,
            MaxWallClockSeconds = AutoEqWizardDefaultMaxWallClockSeconds,
            Smoothing = AutoEqWizardDefaultSmoothing,
            MicInputChannel = ResolveAutoEqWizardMicInputChannel(),
            NoiseSource = AutoEqNoiseSourceKind.Internal
        };
    }

    private int ResolveAutoEqWizardMicInputChannel()
    {
        // A negative ASIO channel index such as -1 is clamped to channel 0.
        return Math.Max(0, AsioMicInputChannelIndex);
    }

    private AutoEqCaptureProfile BuildAutoEqWizardCaptureProfile(AutoEqNoiseCaptureRequest request)
    {
        // Uses the live capture format's sample rate when it is positive; a null format makes the
        // comparison false, so the selected sample rate setting is parsed instead.
        var sampleRateHz = _audioEngine.CaptureWaveFormat?.SampleRate > 0
            ? _audioEngine.CaptureWaveFormat!.SampleRate
            : ParseSampleRateHz(SelectedSampleRate);
        return AutoEqCaptureProfile.Create(
            sampleRateHz,
            RtaAnalysisProfile.Smooth,
            request.Smoothing);
    }

    private void BeginAutoEqWizardCaptureDisplaySession(AutoEqCaptureProfile captureProfile)
    {
        // The current display resolution is saved so RestoreAutoEqWizardCaptureDisplaySession can
        // put it back after the capture.
        _autoEqWizardRestoreRtaResolution = SelectedRtaDisplayResolution;
        _autoEqWizardPinnedRtaProfile = RtaAnalysisProfile.Smooth;

        // The sync flag is raised around the profile and resolution setters and always lowered in
        // finally, even if a setter throws.
        _syncingChartOctaveResolution = true;
        try
        {
            SelectedRtaAnalysisProfile = RtaAnalysisProfile.Smooth;
            SelectedRtaDisplayResolution = RtaDisplayResolutionHelper.DefaultFractionalOctave;
            _effectiveRtaAnalysisProfile = RtaAnalysisProfile.Smooth;
            ApplyRtaAnalysisProfileSettings(RtaAnalysisProfile.Smooth, forceResolution: false);
        }
        finally
        {
            _syncingChartOctaveResolution = false;
        }

        MineLix.Services.Audio.ZenveTecDiag.Log(
            $"[AutoEQ] capture_display_lock profile=Smooth fft={captureProfile.FftSize} " +
            $"sampleRate={captureProfile.SampleRateHz:0} expectedBins={captureProfile.ExpectedInputBins} " +
            $"resolution={CurrentRtaResolutionLogLabel} smoothing={AutoEqWizardDefaultSmoothing}");
    }

    private void RestoreAutoEqWizardCaptureDisplaySession()
    {
        // Profile and normalize fields are cleared on every call, even when no resolution was
        // saved.
        _autoEqWizardPinnedRtaProfile = null;
        _autoEqWizardCaptureProfile = null;
        _autoEqWizardFrozenNormalizeOffsetDb = null;
        _autoEqWizardNormalizeOffsetLogged = false;

        // With nothing saved, the display resolution is left as it is.
        if (_autoEqWizardRestoreRtaResolution is not { } restoreResolution)
        {
            return;
        }

        _syncingChartOctaveResolution = true;
        try
        {
            SelectedRtaDisplayResolution = restoreResolution;
        }
        finally
        {
            _syncingChartOctaveResolution = false;
        }

        // Clearing the saved value means a second restore call does not change the resolution
        // again.
        _autoEqWizardRestoreRtaResolution = null;
    }
}
