/*
 * Builds a serializable snapshot of the measurement session from the view model's current state.
 * BuildSessionDocument copies into one GalbevelSessionDocument the selections, sweep and delay
 * state, calibration, PEQ bands, notes, the working snapshot strip and the routing settings. The
 * measured curve comes from cached arrays when they are usable and otherwise from the plot. The
 * Target and Simulated curves are read off the analysis plot's line series, looked up by title.
 * HasValidPlotSnapshot checks that a stored curve has non-empty, equal-length frequency and
 * magnitude lists.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Linq;
using System.Net.Http.Headers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using MathNet.Numerics;
using NAudio.Wave;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using MineLix.Services.Analysis;
using MineLix.Services.Audio;
using MineLix.Services;
using MineLix.Services.Locked;
using MineLix.Models;
using MessageBox = System.Windows.MessageBox;
using Color = System.Windows.Media.Color;
using FontFamily = System.Windows.Media.FontFamily;
using TextBox = System.Windows.Controls.TextBox;
using Window = System.Windows.Window;
using Colors = System.Windows.Media.Colors;
using ComboBox = System.Windows.Controls.ComboBox;
using ColorConverter = System.Windows.Media.ColorConverter;
using OxyColor = OxyPlot.OxyColor;

namespace MineLix.ViewModels
{
    public partial class MainViewModel : ObservableObject, IDisposable, IIoTestCenterHost, IIoConfigRoutingSink
    {
        /// <summary>
        /// Both timestamps arrive as already formatted strings and are copied unchanged, so the
        /// caller decides whether CreatedAt keeps an earlier value. The method only reads state,
        /// but the initializer also calls CaptureWorkingSnapshotsDocument and
        /// CaptureUserAppSettings, so whatever those do happens on every build. TargetPresetDisplay
        /// gives Music and Vocal their own labels. Any other mode in triple-sweep mode takes the
        /// Locked label, which is split by custom curve versus reference target. Each label ends
        /// with the speaker model name, or "Default Galbevel" when none is selected.
        /// SweepLastSummary is stored as null when it is blank or whitespace.
        /// </summary>
        internal GalbevelSessionDocument BuildSessionDocument(string createdAtIso, string updatedAtIso)
        {
            // The plot is read once into a local, so the Target and Simulated curves both come
            // from the same PlotModel instance even if AnalysisPlot is replaced during the build.
            var plot = AnalysisPlot;
            // In triple-sweep mode the stored preset name is the analysis mode name, falling back
            // to the GalbevelLockedAutoEq name when no mode item is selected. Otherwise it is the
            // target preset name, and with no preset selected it becomes "Flat". For example, a
            // regular session with SelectedTargetPreset null saves TargetPreset as "Flat", while
            // TargetPresetDisplay is saved as null.
            var targetPresetName = IsGalbevelTripleSweepMode
                ? SelectedAnalysisModeItem?.Mode.ToString() ?? nameof(MeasurementAnalysisMode.GalbevelLockedAutoEq)
                : SelectedTargetPreset?.Preset.ToString() ?? nameof(TargetCurvePreset.Flat);

            // Galbevel-specific fields are written only in triple-sweep mode (locked-target fields
            // only in locked mode) and are null otherwise, so a loader can tell "not applicable"
            // from a stored value. The pass status list always holds three entries, any of which
            // may be null. The sweep delay prefers the live measurement result, falls back to the
            // persisted value, and is null when no valid sweep exists. The gate falls back to
            // DefaultSweepGateMs in that case. An error summary is kept only while the sweep is
            // invalid. The plotted Target is not saved in triple-sweep mode.
            var doc = new GalbevelSessionDocument
            {
                SchemaVersion = GalbevelSessionJson.CurrentSchemaVersion,
                App = "MineLix",
                SessionName = SessionName,
                CreatedAt = createdAtIso,
                UpdatedAt = updatedAtIso,
                TargetPreset = targetPresetName,
                TargetPresetDisplay = IsGalbevelTripleSweepMode
                    ? SelectedAnalysisModeItem?.Mode switch
                    {
                        MeasurementAnalysisMode.GalbevelMusicAutoEq => $"Galbevel Music · {SelectedGalbevelSpeakerModelItem?.DisplayName ?? "Default Galbevel"}",
                        MeasurementAnalysisMode.GalbevelVocalAutoEq => $"Galbevel Vocal · {SelectedGalbevelSpeakerModelItem?.DisplayName ?? "Default Galbevel"}",
                        _ => SelectedGalbevelLockedTargetModeItem?.Mode == GalbevelLockedTargetMode.CustomCurve
                            ? $"Galbevel Locked · custom: {GalbevelLockedCustomTargetDisplayLabel} · {SelectedGalbevelSpeakerModelItem?.DisplayName ?? "Default Galbevel"}"
                            : $"Galbevel Locked (Galbevel Reference) · {SelectedGalbevelSpeakerModelItem?.DisplayName ?? "Default Galbevel"}"
                    }
                    : SelectedTargetPreset?.DisplayName,
                MeasurementAnalysisMode = SelectedAnalysisModeItem?.Mode.ToString(),
                VocalTargetProfile = SelectedVocalTargetProfileItem?.Profile.ToString(),
                VocalCustomTargetPoints = VocalCustomTargetPoints
                    .Select(r => new VocalTargetPointSnapshot { FreqHz = r.FrequencyHz, GainDb = r.GainDb })
                    .ToList(),
                GalbevelLockedInternalPresetVersion = IsGalbevelTripleSweepMode
                    ? GalbevelLockedReferenceProvider.Instance.PresetVersion
                    : null,
                GalbevelLockedTargetMode = IsGalbevelLockedAutoEqMode
                    ? SelectedGalbevelLockedTargetModeItem?.Mode.ToString()
                    : null,
                GalbevelSpeakerModelPreset = IsGalbevelTripleSweepMode
                    ? SelectedGalbevelSpeakerModelItem?.Preset.ToString()
                    : null,
                GalbevelLockedCustomTargetFilePath = IsGalbevelLockedAutoEqMode
                    ? GalbevelLockedCustomTargetFilePath
                    : null,
                GalbevelLockedTripleSweepCompleted = IsGalbevelTripleSweepMode ? GalbevelLockedTripleCompleted : null,
                GalbevelLockedMeasureStep = IsGalbevelTripleSweepMode ? GalbevelLockedMeasureStep.ToString() : null,
                GalbevelLockedCompletedPassCount = IsGalbevelTripleSweepMode
                    ? GalbevelLockedCompletedPassCount
                    : null,
                GalbevelLockedPassStatuses = IsGalbevelTripleSweepMode
                    ? new List<string?> { GalbevelLockedPass1Status, GalbevelLockedPass2Status, GalbevelLockedPass3Status }
                    : null,
                GalbevelLockedOverallConfidence = IsGalbevelTripleSweepMode ? GalbevelLockedOverallConfidence : null,
                GalbevelLockedReliabilityNote = IsGalbevelTripleSweepMode ? GalbevelLockedReliabilityNote : null,
                GalbevelLockedShowAdvancedOverlays = IsGalbevelTripleSweepMode ? ShowGalbevelLockedAdvancedOverlays : null,
                CurrentWizardStep = CurrentWizardStep,
                SelectedSmoothing = SelectedSmoothing,
                AveragingCount = AveragingCount,
                SelectedSignalType = SelectedSignalType,
                MeasureDurationValue = MeasureDurationValue,
                MeasureLevelDbfs = MeasureLevelDbfs,
                UseHiResSweep = UseHiResSweep,
                SweepQualityName = SelectedSweepQuality.ToString(),
                MonitorLevel = MonitorLevel,
                MaxBands = MaxBands,
                MaxBoostDb = MaxBoostDb,
                MaxCutDb = MaxCutDb,
                MaxQ = MaxQ,
                PreferCutPeaks = PreferCutPeaks,
                SelectedSampleRate = SelectedSampleRate,
                SelectedBuffer = SelectedBuffer,
                SelectedMicName = SelectedMic?.DisplayName,
                SelectedOutputName = SelectedOutput?.DisplayName,
                SweepReferenceSelectionIndex = SweepReferenceSelectionIndex,
                SweepMicInputChannelIndex = SweepMicInputChannelIndex,
                MicCalibrationFilePath = _micCalibrationPath,
                MicCalibrationStateName = MicCalibrationState.ToString(),
                SplCalibrationOffsetDb = SplOffsetDb,
                SplWorkflowCalibrated = SplWorkflowCalibrated,
                SplReferenceSplInput = SplReferenceSplInput,
                SplAcousticWeighting = SelectedWeighting,
                SplTimeWeighting = SelectedTimeWeighting,
                LastSweepDelayMs = LastSweepValid
                    ? _lastSweepMeasurementResult?.TotalMeasuredDelayMs ?? _persistedSweepDelayMs
                    : null,
                DelayBaselineKnownDistanceMeters = _delayBaselineKnownDistanceMeters,
                DelayBaselineMeasuredTotalDelayMs = _delayBaselineMeasuredTotalDelayMs,
                DelayFinderEstimatedSystemLatencyMs = _delayFinderEstimatedSystemLatencyMs,
                DelayBaselineFingerprint = _delayBaselineFingerprintAtCapture,
                SweepGateMs = LastSweepValid
                    ? _lastSweepMeasurementResult?.GateEndMs ?? _persistedSweepGateMs
                    : DefaultSweepGateMs,
                LastSweepValid = LastSweepValid,
                LastSweepSampleCount = LastSweepValid ? LastSweepSampleCount : null,
                LastSweepSummaryText = string.IsNullOrWhiteSpace(SweepLastSummary) ? null : SweepLastSummary,
                LastSweepError = LastSweepValid || string.IsNullOrEmpty(LastSweepErrorSummary) ? null : LastSweepErrorSummary,
                Measured = BuildMeasuredSnapshot(),
                Target = IsGalbevelTripleSweepMode ? null : ReadPlotSnapshot(plot, "Target"),
                Simulated = ReadPlotSnapshot(plot, "Simulated"),
                PeqBands = PeqBands.Select(b => new EqExportBandSnapshot
                {
                    Band = b.Band,
                    Type = b.Type,
                    FrequencyHz = b.Frequency,
                    GainDb = b.Gain,
                    Q = b.Q,
                    Enabled = b.IsEnabled,
                    Note = b.Note ?? string.Empty
                }).ToList(),
                Notes = new SessionNotesSnapshot
                {
                    NoteSetup = NoteSetup,
                    NoteMicPosition = NoteMicPosition,
                    NoteSpeakerName = NoteSpeakerName,
                    NoteDspPreset = NoteDspPreset
                },
                InsightPeakError = InsightPeakError,
                InsightPriorityRegion = InsightPriorityRegion,
                MeasurementSnapshotStrip = CaptureWorkingSnapshotsDocument().Snapshots,
                SelectedMeasurementSnapshotId = SelectedMeasurementSnapshot?.Id,
                IoRoutingSettings = CaptureUserAppSettings()
            };

            // The document is returned without validation, so a loader must cope with null curves,
            // null Galbevel fields and a null display name.
            return doc;
        }

        /// <summary>
        /// Prefers the cached measurement arrays and falls back to the plotted measured curve. It
        /// returns null when neither gives a usable pair. For example, 512 cached frequencies with
        /// only 511 magnitudes fail the length check, so the plot is tried instead.
        /// </summary>
        SessionPlotSnapshot? BuildMeasuredSnapshot()
        {
            // The property patterns check for null and for a non-empty length in a single test.
            // Equal lengths are required so that each frequency has exactly one magnitude.
            if (_lastMeasuredFreq is { Length: > 0 } f && _lastMeasuredDb is { Length: > 0 } m && f.Length == m.Length)
            {
                // ToList builds new lists, so the document does not hold the view model's cached
                // arrays.
                return new SessionPlotSnapshot
                {
                    FrequenciesHz = f.ToList(),
                    MagnitudeDb = m.ToList()
                };
            }

            // The fallback applies the same rules as the cache path: the read must succeed, be
            // non-empty and have matching lengths. Otherwise the document stores no measured
            // curve.
            return TryReadMeasuredFromPlot(out var f2, out var m2) && f2.Length > 0 && f2.Length == m2.Length
                ? new SessionPlotSnapshot { FrequenciesHz = f2.ToList(), MagnitudeDb = m2.ToList() }
                : null;
        }

        /// <summary>
        /// Finds the first LineSeries whose Title equals seriesTitle exactly, with case counting.
        /// It returns the X values as frequencies and the Y values as magnitudes. It gives null
        /// when there is no plot, no matching series, or a series with zero points, so an empty
        /// curve is never stored.
        /// </summary>
        static SessionPlotSnapshot? ReadPlotSnapshot(PlotModel? plot, string seriesTitle)
        {
            if (plot is null)
            {
                return null;
            }

            // Only LineSeries are searched; a series of another type with the same title is
            // ignored. If several line series share the title, the first one in plot order wins.
            var line = plot.Series.OfType<LineSeries>().FirstOrDefault(s => s.Title == seriesTitle);
            if (line is null || line.Points.Count == 0)
            {
                return null;
            }

            // Both lists are sized to the point count up front, so filling them does not
            // reallocate.
            var freqs = new List<double>(line.Points.Count);
            var mags = new List<double>(line.Points.Count);
            // Points are copied in plot order with no sorting or filtering, so the snapshot
            // reproduces exactly what is drawn. This includes any points outside the visible axis
            // range.
            foreach (var p in line.Points)
            {
                freqs.Add(p.X);
                mags.Add(p.Y);
            }

            return new SessionPlotSnapshot { FrequenciesHz = freqs, MagnitudeDb = mags };
        }

        /// <summary>
        /// Returns true only for a non-null snapshot whose frequency list is non-empty and the same
        /// length as its magnitude list. For example, three frequencies with three magnitudes pass,
        /// while zero frequencies, or three frequencies with two magnitudes, fail.
        /// </summary>
        static bool HasValidPlotSnapshot(SessionPlotSnapshot? s) =>
            s is not null && s.FrequenciesHz is { Count: > 0 } && s.FrequenciesHz.Count == s.MagnitudeDb.Count;
    }
}
