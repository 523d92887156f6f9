/*
 * Restores the main view model from a saved session document and manages saved Galbevel EQ
 * presets. ApplySessionDocument copies I/O routing, measurement, calibration, target,
 * locked-workflow and PEQ settings back into bound properties and rebuilds the analysis plot
 * series. It then restores the snapshot strip, resyncs I/O readiness and refreshes overlays and
 * dashboards. ResolveTargetPresetFromDocument and TryRestoreDeviceByName map stored names back to
 * live items. The relay commands save the current PEQ bands as a JSON preset file, load a selected
 * preset, or delete it; save and delete rebuild the preset list afterward.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using OxyPlot;
using MineLix.Models;
using MineLix.Services;
using MineLix.Services.Analysis;
using MineLix.Services.Audio;
using MineLix.Services.Export;
using MineLix.Services.Measurement;
using MineLix.Views;
using Microsoft.Win32;
using NAudio.Wave;

namespace MineLix.ViewModels;

public sealed partial class MainViewModel
{
    /// <summary>
    /// Runs in two phases. The property copy runs with _restoringSession set to true, and the
    /// finally block clears the flag even if a step throws. The snapshot strip, readiness sync,
    /// overlay choice and refresh calls run only after the flag is cleared. Within the first phase,
    /// I/O routing is applied first, and the plot series are written after all settings they sit
    /// beside.
    /// </summary>
    private void ApplySessionDocument(GalbevelSessionDocument doc)
    {
        EnsureAnalysisPlotReady();
        // The plot is read once here, and every series write below uses this same instance.
        var plot = AnalysisPlot;
        _restoringSession = true;
        // Set only after the routing settings apply without throwing, so the readiness sync after
        // the try block runs only in that case.
        var ioApplied = false;
        try
        {
            if (doc.IoRoutingSettings != null)
            {
                // This flag is set only around ApplyUserAppSettings and reset in finally, so an
                // exception there cannot leave it set.
                _applyingUserAppSettings = true;
                try
                {
                    // The sample rate selected before the document's routing is applied is kept.
                    // It is parsed to a display rate and formatted again, so the earlier choice
                    // survives the apply in the localized option form. A blank previous value
                    // leaves whatever the routing settings chose.
                    var prevSampleRateRaw = SelectedSampleRate;
                    ApplyUserAppSettings(doc.IoRoutingSettings);
                    if (!string.IsNullOrWhiteSpace(prevSampleRateRaw))
                    {
                        var displayHz = IoSampleRatePolicy.ParseDisplay(prevSampleRateRaw);
                        SelectedSampleRate = FormatLocalizedSampleRateOption(displayHz);
                    }

                    ioApplied = true;
                }
                finally
                {
                    _applyingUserAppSettings = false;
                }
            }

            if (!string.IsNullOrWhiteSpace(doc.SessionName))
                SessionName = doc.SessionName;
            // Only steps 1 through 5 are accepted, so a stored 0 or 6 leaves the current step
            // unchanged.
            if (doc.CurrentWizardStep is >= 1 and <= 5)
                CurrentWizardStep = doc.CurrentWizardStep;

            // Text settings are applied only when non-blank, so a partial document keeps the
            // current values. Duration, hi-res flag, monitor level and PreferCutPeaks are copied
            // unconditionally.
            if (!string.IsNullOrWhiteSpace(doc.SelectedSmoothing))
                SelectedSmoothing = doc.SelectedSmoothing;
            if (!string.IsNullOrWhiteSpace(doc.AveragingCount))
                AveragingCount = doc.AveragingCount;
            if (!string.IsNullOrWhiteSpace(doc.SelectedSignalType))
                SelectedSignalType = doc.SelectedSignalType;
            MeasureDurationValue = doc.MeasureDurationValue;
            if (doc.MeasureLevelDbfs != null)
                MeasureLevelDbfs = doc.MeasureLevelDbfs;
            UseHiResSweep = doc.UseHiResSweep;
            // Sweep quality is derived from the stored quality name together with the hi-res flag
            // and the duration that were just set.
            ApplySweepQualityFromSettings(doc.SweepQualityName, doc.UseHiResSweep, doc.MeasureDurationValue);
            MonitorLevel = doc.MonitorLevel;
            if (doc.MaxBands != null)
                MaxBands = doc.MaxBands;
            if (doc.MaxBoostDb != null)
                MaxBoostDb = doc.MaxBoostDb;
            if (doc.MaxCutDb != null)
                MaxCutDb = doc.MaxCutDb;
            if (doc.MaxQ != null)
                MaxQ = doc.MaxQ;
            PreferCutPeaks = doc.PreferCutPeaks;
            if (!string.IsNullOrWhiteSpace(doc.SelectedBuffer))
                SelectedBuffer = IoBufferPolicy.NormalizePersistedDisplay(doc.SelectedBuffer);

            // Indices that are missing or out of range are ignored. The sweep reference accepts 0
            // to 2 and the mic channel accepts 0 to 1.
            if (doc.SweepReferenceSelectionIndex is { } sweepRefIdx
                && sweepRefIdx is >= 0 and <= 2)
                SweepReferenceSelectionIndex = sweepRefIdx;
            if (doc.SweepMicInputChannelIndex is { } micChIdx
                && micChIdx is >= 0 and <= 1)
                SweepMicInputChannelIndex = micChIdx;
            SplOffsetDb = doc.SplCalibrationOffsetDb;
            SplWorkflowCalibrated = doc.SplWorkflowCalibrated;
            if (!string.IsNullOrWhiteSpace(doc.SplReferenceSplInput))
                SplReferenceSplInput = doc.SplReferenceSplInput;
            // A weighting name is accepted only if it appears in the current option list; an
            // unknown name keeps the current selection.
            if (!string.IsNullOrWhiteSpace(doc.SplAcousticWeighting)
                && WeightingOptions.Contains(doc.SplAcousticWeighting))
                SelectedWeighting = doc.SplAcousticWeighting;
            if (!string.IsNullOrWhiteSpace(doc.SplTimeWeighting)
                && TimeWeightingOptions.Contains(doc.SplTimeWeighting))
                SelectedTimeWeighting = doc.SplTimeWeighting;

            LastSweepValid = doc.LastSweepValid;
            // A missing sample count becomes 0 and a missing error becomes empty. The in-memory
            // sweep result and phase cache are dropped because the document holds only these
            // summary values.
            LastSweepSampleCount = doc.LastSweepSampleCount ?? 0;
            LastSweepErrorSummary = doc.LastSweepError ?? string.Empty;
            _lastSweepMeasurementResult = null;
            ClearSweepPhaseDisplayCache();
            _persistedSweepDelayMs = doc.LastSweepDelayMs;
            // A gate of 0 or less falls back to DefaultSweepGateMs.
            _persistedSweepGateMs = doc.SweepGateMs > 0 ? doc.SweepGateMs : DefaultSweepGateMs;
            // The summary is chosen in this order: saved text first, then the error line for an
            // invalid sweep, then a line rebuilt from the delay, and otherwise empty. For example,
            // delay 12.4 with gate 80 prints as ~12 ms and 80 ms. The gate figure comes from the
            // document value, not the fallback above.
            if (!string.IsNullOrWhiteSpace(doc.LastSweepSummaryText))
                SweepLastSummary = doc.LastSweepSummaryText;
            else if (!doc.LastSweepValid && !string.IsNullOrWhiteSpace(doc.LastSweepError))
                SweepLastSummary = "Sweep · không hợp lệ: " + doc.LastSweepError;
            else if (doc.LastSweepDelayMs is { } savedDelayMs)
            {
                var sweepLine =
                    $"Session · sweep: delay IR ~{savedDelayMs:0} ms, gate {doc.SweepGateMs:0} ms";
                if (doc.LastSweepSampleCount is { } n)
                    sweepLine += $", {n} mẫu mono";

                SweepLastSummary = sweepLine + (doc.LastSweepValid ? " · hợp lệ" : " · không hợp lệ") + ".";
            }
            else
                SweepLastSummary = string.Empty;

            // If the .cal file fails to load, its path and file name are still kept and the state
            // becomes Invalid with the load error or a default message. A blank path resets all
            // calibration state to None.
            if (!string.IsNullOrWhiteSpace(doc.MicCalibrationFilePath))
            {
                if (_micCalibration.TryLoad(doc.MicCalibrationFilePath, out var calProf, out var calErr) && calProf != null)
                {
                    _micCalibrationProfile = calProf;
                    _micCalibrationPath = doc.MicCalibrationFilePath;
                    CalibrationMicFile = Path.GetFileName(doc.MicCalibrationFilePath);
                    SetMicCalibrationState(MicCalibrationService.ClassifyLoadedProfile(calProf));
                }
                else
                {
                    _micCalibrationProfile = null;
                    _micCalibrationPath = doc.MicCalibrationFilePath;
                    CalibrationMicFile = Path.GetFileName(doc.MicCalibrationFilePath);
                    SetMicCalibrationState(
                        MicCalibrationState.Invalid,
                        string.IsNullOrWhiteSpace(calErr) ? "File .cal trong session không đọc được" : calErr);
                }
            }
            else
            {
                _micCalibrationProfile = null;
                _micCalibrationPath = null;
                CalibrationMicFile = "(chưa chọn file .cal)";
                SetMicCalibrationState(MicCalibrationState.None);
            }

            if (doc.Notes != null)
            {
                NoteSetup = doc.Notes.NoteSetup;
                NoteMicPosition = doc.Notes.NoteMicPosition;
                NoteSpeakerName = doc.Notes.NoteSpeakerName;
                NoteDspPreset = doc.Notes.NoteDspPreset;
            }

            if (doc.InsightPeakError != null)
                InsightPeakError = doc.InsightPeakError;
            if (doc.InsightPriorityRegion != null)
                InsightPriorityRegion = doc.InsightPriorityRegion;

            // Mode names parse case-insensitively and are then matched to an option item. If the
            // name does not parse, or no item has that value, the selection stays unchanged. The
            // same pattern is used for the speaker model, the locked target mode and the vocal
            // profile.
            if (!string.IsNullOrWhiteSpace(doc.MeasurementAnalysisMode)
                && Enum.TryParse<MeasurementAnalysisMode>(doc.MeasurementAnalysisMode, true, out var restoredMode))
            {
                var item = AnalysisModeOptions.FirstOrDefault(o => o.Mode == restoredMode);
                if (item != null)
                    SelectedAnalysisModeItem = item;
            }

            if (!string.IsNullOrWhiteSpace(doc.GalbevelSpeakerModelPreset)
                && Enum.TryParse<GalbevelSpeakerModelPreset>(doc.GalbevelSpeakerModelPreset, true, out var docSpk))
            {
                var spkItem = GalbevelSpeakerModelItems.FirstOrDefault(o => o.Preset == docSpk);
                if (spkItem != null)
                    SelectedGalbevelSpeakerModelItem = spkItem;
            }

            if (!string.IsNullOrWhiteSpace(doc.GalbevelLockedTargetMode)
                && Enum.TryParse<GalbevelLockedTargetMode>(doc.GalbevelLockedTargetMode, true, out var lockedTm))
            {
                var tItem = GalbevelLockedTargetModes.FirstOrDefault(o => o.Mode == lockedTm);
                if (tItem != null)
                    SelectedGalbevelLockedTargetModeItem = tItem;
            }

            if (!string.IsNullOrWhiteSpace(doc.GalbevelLockedCustomTargetFilePath))
                GalbevelLockedCustomTargetFilePath = doc.GalbevelLockedCustomTargetFilePath;
            // These three calls run after the locked target mode and custom target path are set,
            // so they see the restored values.
            RefreshGalbevelLockedCustomTargetMetadata(silent: true);
            RefreshGalbevelLockedPresetList();
            SyncGalbevelLockedPresetSelectionFromState();

            if (!string.IsNullOrWhiteSpace(doc.VocalTargetProfile)
                && Enum.TryParse<VocalTargetProfile>(doc.VocalTargetProfile, true, out var restoredVocal))
            {
                var vItem = VocalTargetProfileOptions.FirstOrDefault(o => o.Profile == restoredVocal);
                if (vItem != null)
                    SelectedVocalTargetProfileItem = vItem;
            }

            // The custom points are replaced only when the document has at least one; an empty or
            // missing list keeps the current points.
            if (doc.VocalCustomTargetPoints is { Count: > 0 })
            {
                VocalCustomTargetPoints.Clear();
                foreach (var p in doc.VocalCustomTargetPoints)
                    VocalCustomTargetPoints.Add(new VocalTargetPointRow { FrequencyHz = p.FreqHz, GainDb = p.GainDb });
            }

            if (doc.GalbevelLockedTripleSweepCompleted is { } tlcRestored)
                GalbevelLockedTripleCompleted = tlcRestored;
            if (!string.IsNullOrWhiteSpace(doc.GalbevelLockedMeasureStep)
                && Enum.TryParse<GalbevelLockedMeasureStep>(
                    doc.GalbevelLockedMeasureStep,
                    ignoreCase: true,
                    out var tlcStep))
                GalbevelLockedMeasureStep = tlcStep;
            if (doc.GalbevelLockedCompletedPassCount is { } tlcPassCount)
            {
                // The pass count is clamped to 0..3, so a stored 5 becomes 3 and -1 becomes 0.
                GalbevelLockedCompletedPassCount = System.Math.Clamp(tlcPassCount, 0, 3);
            }
            // All three statuses are set only when at least three are stored, and any extra
            // entries are ignored. With fewer than three, all statuses stay unchanged.
            if (doc.GalbevelLockedPassStatuses is { Count: >= 3 })
            {
                GalbevelLockedPass1Status = doc.GalbevelLockedPassStatuses[0];
                GalbevelLockedPass2Status = doc.GalbevelLockedPassStatuses[1];
                GalbevelLockedPass3Status = doc.GalbevelLockedPassStatuses[2];
            }

            if (!string.IsNullOrWhiteSpace(doc.GalbevelLockedOverallConfidence))
                GalbevelLockedOverallConfidence = doc.GalbevelLockedOverallConfidence;
            if (!string.IsNullOrWhiteSpace(doc.GalbevelLockedReliabilityNote))
                GalbevelLockedReliabilityNote = doc.GalbevelLockedReliabilityNote;

            RefreshGalbevelLockedSummaryText();

            // This yields null only when TargetCurvePresets is empty, since the resolver already
            // falls back to Flat or the first item.
            SelectedTargetPreset = ResolveTargetPresetFromDocument(doc)
                                ?? TargetCurvePresets.FirstOrDefault();
            // The saved target series is reused only outside triple-sweep mode. In that mode, or
            // when the snapshot is invalid, the target is rebuilt by RefreshTargetPlotUnified.
            var docModeIsTf = IsTripleSweepAnalysisModeName(doc.MeasurementAnalysisMode);
            if (HasValidPlotSnapshot(doc.Target) && !docModeIsTf)
            {
                AnalysisPlotFactory.ApplySpectrumSnapshot(
                    plot,
                    "Target",
                    doc.Target.FrequenciesHz,
                    doc.Target.MagnitudeDb);
            }
            else
                RefreshTargetPlotUnified();

            if (HasValidPlotSnapshot(doc.Measured))
            {
                // The raw and solver arrays are separate clones of the restored data, so changing
                // one buffer in place does not alter the others.
                var mf = doc.Measured.FrequenciesHz.ToArray();
                var md = doc.Measured.MagnitudeDb.ToArray();
                _lastMeasuredFreq = mf;
                _lastMeasuredDisplayCanonicalDb = null;
                _lastMeasuredDisplayUncalibratedDb = null;
                _lastMeasuredDb = md;
                _lastMeasuredCoherenceGamma2 = null;
                // Tránh smoothed.Length==0 khi UpdateMeasuredSmoothed sau restore (mảng rỗng ≠ null).
                _lastMeasuredRawFreq = (double[])mf.Clone();
                _lastMeasuredRawDb = (double[])md.Clone();
                _lastSolverMeasuredFreq = (double[])mf.Clone();
                _lastSolverMeasuredDb = (double[])md.Clone();
                AnalysisPlotFactory.ApplySpectrumSnapshot(
                    plot,
                    "Measured",
                    mf,
                    md);
                // Phase and coherence series are cleared because the document stores neither.
                AnalysisPlotFactory.UpdateSweepPhaseSpectrum(plot, null, null, false, null);
                AnalysisPlotFactory.ApplyCoherenceGamma2Snapshot(plot, null, null, false);

                // The measured curve is frozen as sweep data only when the last sweep was valid
                // and the stored mode parses to InARoom. Otherwise it is treated as RTA data and
                // left unfrozen.
                if (doc.LastSweepValid
                    && Enum.TryParse<MeasurementAnalysisMode>(doc.MeasurementAnalysisMode, true, out var docMode)
                    && docMode == MeasurementAnalysisMode.InARoom)
                {
                    _freezeMeasuredUntilNextMeasure = true;
                    _measuredSeriesSource = MeasuredSeriesSourceKind.SweepMeasured;
                }
                else
                {
                    _freezeMeasuredUntilNextMeasure = false;
                    _measuredSeriesSource = MeasuredSeriesSourceKind.RtaMeasured;
                }
            }
            else
            {
                // With no valid measured snapshot, every measured buffer is nulled and the source
                // becomes None, so nothing from before the restore remains on the plot.
                _lastMeasuredFreq = null;
                _lastMeasuredDisplayCanonicalDb = null;
                _lastMeasuredDb = null;
                _lastMeasuredCoherenceGamma2 = null;
                _lastMeasuredRawFreq = null;
                _lastMeasuredRawDb = null;
                _lastSolverMeasuredFreq = null;
                _lastSolverMeasuredDb = null;
                AnalysisPlotFactory.ApplySpectrumSnapshot(plot, "Measured", null, null);
                AnalysisPlotFactory.UpdateSweepPhaseSpectrum(plot, null, null, false, null);
                AnalysisPlotFactory.ApplyCoherenceGamma2Snapshot(plot, null, null, false);
                _freezeMeasuredUntilNextMeasure = false;
                _measuredSeriesSource = MeasuredSeriesSourceKind.None;
            }

            if (HasValidPlotSnapshot(doc.Simulated))
                AnalysisPlotFactory.ApplySpectrumSnapshot(
                    plot,
                    "Simulated",
                    doc.Simulated.FrequenciesHz,
                    doc.Simulated.MagnitudeDb);
            else
            {
                AnalysisPlotFactory.ApplySpectrumSnapshot(
                    plot,
                    "Simulated",
                    null,
                    null);
            }

            // The bands are replaced wholesale, and a null list leaves none. A blank type becomes
            // PEQ, a Q of 0 or below becomes 1.0, and a null note becomes empty.
            PeqBands.Clear();
            foreach (var b in doc.PeqBands ?? [])
            {
                PeqBands.Add(new PeqBandRow
                {
                    Band = b.Band,
                    Type = string.IsNullOrWhiteSpace(b.Type) ? "PEQ" : b.Type,
                    Frequency = b.FrequencyHz,
                    Gain = b.GainDb,
                    Q = b.Q > 0 ? b.Q : 1.0,
                    IsEnabled = b.Enabled,
                    Note = b.Note ?? string.Empty
                });
            }

            // Devices are matched by display name without regard to case. If there is no match,
            // the current selection stays.
            TryRestoreDeviceByName(doc.SelectedMicName, MicInputs, item => SelectedMic = item);
            TryRestoreDeviceByName(doc.SelectedOutputName, Outputs, item => SelectedOutput = item);

            _delayBaselineKnownDistanceMeters = doc.DelayBaselineKnownDistanceMeters;
            _delayBaselineMeasuredTotalDelayMs = doc.DelayBaselineMeasuredTotalDelayMs;
            _delayFinderEstimatedSystemLatencyMs = doc.DelayFinderEstimatedSystemLatencyMs;
            _delayBaselineFingerprintAtCapture = doc.DelayBaselineFingerprint;
            // The saved delay baseline is kept only when its stored fingerprint equals the one
            // built from the current setup; otherwise all four values and the status line are
            // cleared. When kept, the status line needs both distance and latency, for example 3.5
            // m and 10.25 ms.
            if (_delayBaselineFingerprintAtCapture == null
                || BuildDelayBaselineFingerprint() != _delayBaselineFingerprintAtCapture)
            {
                _delayBaselineKnownDistanceMeters = null;
                _delayBaselineMeasuredTotalDelayMs = null;
                _delayFinderEstimatedSystemLatencyMs = null;
                _delayBaselineFingerprintAtCapture = null;
                DelayBaselineStatusLine = string.Empty;
            }
            else if (_delayBaselineKnownDistanceMeters is { } dist
                     && _delayFinderEstimatedSystemLatencyMs is { } est)
                DelayBaselineStatusLine = $"Baseline (session): {dist:0.###} m → est. latency {est:0.###} ms";
            else
                DelayBaselineStatusLine = string.Empty;
        }
        finally
        {
            _restoringSession = false;
        }

        // The strip is wrapped as a schema-1 WorkingSnapshotsDocument stamped with the current UTC
        // time. It runs after _restoringSession is cleared.
        if (doc.MeasurementSnapshotStrip is { Count: > 0 })
        {
            RestoreWorkingSnapshotsDocument(new WorkingSnapshotsDocument
            {
                SchemaVersion = 1,
                SavedAtUtc = DateTime.UtcNow,
                Snapshots = doc.MeasurementSnapshotStrip,
                SelectedSnapshotId = doc.SelectedMeasurementSnapshotId
            });
        }

        if (ioApplied)
            SyncMeasurementReadinessWithCurrentIo(reloadFromDisk: false);

        // The vertical axis is refit once after every series has been written.
        AnalysisPlotFactory.RefitVerticalAxis(plot);
        RefreshGalbevelFamilySummaryLine();

        // The locked overlays are restored only in triple-sweep mode, with the triple run
        // completed and a valid simulated snapshot. The advanced overlays default to hidden when
        // that flag is missing. In every other case the manual EQ overlay flags are reset and
        // redrawn.
        if (IsTripleSweepAnalysisModeName(doc.MeasurementAnalysisMode)
            && GalbevelLockedTripleCompleted
            && HasValidPlotSnapshot(doc.Simulated))
        {
            _lastGalbevelLockedSimFreq = doc.Simulated!.FrequenciesHz.ToArray();
            _lastGalbevelLockedSimDb = doc.Simulated.MagnitudeDb.ToArray();
            ShowGalbevelLockedAdvancedOverlays = doc.GalbevelLockedShowAdvancedOverlays ?? false;
            RefreshGalbevelLockedGraphLayoutFromFlags();
        }
        else
        {
            ManualEq.GalbevelLockedSuppressManualPredictedOverlay = false;
            ManualEq.GalbevelLockedForceHideManualVisual = false;
            ManualEq.RefreshAllOverlays();
        }

        RefreshNextStep();
        SyncHeaderMetrics();
        RefreshMeasurementHealth();
        RefreshAnalyzerSweepDelayOverlay();
        RefreshResultSummaryDashboard();
        RequestInputMonitorIfExplicitlyNeeded("ApplySessionDocument");
    }

    /// <summary>
    /// Tries the enum name first, then the display name ignoring case, then Flat, then the first
    /// preset. It returns null only when the list is empty.
    /// </summary>
    private TargetCurvePresetItem? ResolveTargetPresetFromDocument(GalbevelSessionDocument doc)
    {
        if (Enum.TryParse<TargetCurvePreset>(
                doc.TargetPreset,
                ignoreCase: true,
                out var parsedPreset))
        {
            var byEnum = TargetCurvePresets.FirstOrDefault(p => p.Preset == parsedPreset);
            if (byEnum != null)
                return byEnum;
        }

        if (!string.IsNullOrWhiteSpace(doc.TargetPresetDisplay))
        {
            var byDisplay = TargetCurvePresets.FirstOrDefault(
                p => string.Equals(p.DisplayName, doc.TargetPresetDisplay, StringComparison.OrdinalIgnoreCase));
            if (byDisplay != null)
                return byDisplay;
        }

        return TargetCurvePresets.FirstOrDefault(p => p.Preset == TargetCurvePreset.Flat)
               ?? TargetCurvePresets.FirstOrDefault();
    }

    /// <summary>
    /// Does nothing for a blank name or an empty device list. Otherwise it applies the first device
    /// whose name matches without regard to case.
    /// </summary>
    private static void TryRestoreDeviceByName(
        string? savedName,
        ObservableCollection<AudioDeviceItem> devices,
        Action<AudioDeviceItem> applySelection)
    {
        if (string.IsNullOrWhiteSpace(savedName) || devices.Count == 0)
            return;

        AudioDeviceItem? match = devices.FirstOrDefault(
            d => string.Equals(d.DisplayName, savedName, StringComparison.OrdinalIgnoreCase));
        if (match != null)
            applySelection(match);
    }

    [RelayCommand]
    private void RefreshGalbevelEqPresets() => RefreshGalbevelEqPresetEntries();

    [RelayCommand]
    private void SaveCurrentGalbevelEqPreset()
    {
        // The dialog opens over the main window, and its name field starts as the session name.
        // Cancelling, or leaving the name blank, aborts without writing anything.
        var owner = Application.Current?.MainWindow;
        var nameDlg = new TextPromptDialog(
            "Lưu preset Galbevel EQ",
            "Tên preset:",
            SessionName)
        {
            Owner = owner
        };
        if (nameDlg.ShowDialog() != true || string.IsNullOrWhiteSpace(nameDlg.ResultText))
            return;

        var name = nameDlg.ResultText!.Trim();
        var doc = new GalbevelEqPresetDocument
        {
            Name = name,
            SpeakerModel = SelectedGalbevelSpeakerModelItem?.DisplayName ?? string.Empty,
            ProfileMode = BuildGalbevelProfileModeLabel(),
            CreatedAt = DateTime.UtcNow,
            Bands = PeqBands.Select(PeqBandRowToDto).ToList()
        };

        // The file name comes from a safe stem of the trimmed name plus .json in the presets
        // directory. On failure the toast shows the store's error and the list is not rebuilt.
        GalbevelEqPresetStore.EnsureDirectoryExists();
        var stem = GalbevelEqPresetStore.ToSafeFileStem(name);
        var path = Path.Combine(GalbevelEqPresetStore.PresetsDirectory, stem + ".json");
        if (!_galbevelEqPresetStore.TrySave(doc, path, out var err))
        {
            PushToast("Không lưu được preset: " + err);
            return;
        }

        RefreshGalbevelEqPresetEntries();
        StatusMessage = $"Đã lưu Galbevel EQ preset: {stem}.json";
        PushToast("Đã lưu preset Galbevel EQ.");
    }

    [RelayCommand]
    private void LoadSelectedGalbevelEqPreset()
    {
        // A preset must be selected first. A failed read or a null document only shows a toast,
        // leaving the bands untouched; a successful load replaces them through
        // ApplyGalbevelEqPresetDocument without rebuilding the list.
        if (SelectedGalbevelEqPresetEntry == null)
        {
            PushToast("Chọn một preset trong danh sách.");
            return;
        }

        if (!_galbevelEqPresetStore.TryLoad(SelectedGalbevelEqPresetEntry.FilePath, out var doc, out var err)
            || doc == null)
        {
            PushToast("Không đọc được preset: " + err);
            return;
        }

        ApplyGalbevelEqPresetDocument(doc);
        StatusMessage = $"Đã tải preset Galbevel EQ: {doc.Name}";
        PushToast("Đã load Suggested EQ từ preset.");
    }

    [RelayCommand]
    private void DeleteSelectedGalbevelEqPreset()
    {
        if (SelectedGalbevelEqPresetEntry == null)
        {
            PushToast("Chọn preset cần xóa.");
            return;
        }

        // A null error is shown as empty text. After a successful delete, the selection is cleared
        // before the list is rebuilt.
        if (!_galbevelEqPresetStore.DeletePreset(SelectedGalbevelEqPresetEntry.FilePath, out var err))
        {
            PushToast("Xóa không thành công: " + (err ?? ""));
            return;
        }

        SelectedGalbevelEqPresetEntry = null;
        RefreshGalbevelEqPresetEntries();
        PushToast("Đã xóa file preset.");
    }

}
