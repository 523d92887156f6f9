/*
 * Holds one saved session as a flat set of get/set properties, covering PEQ bands, target choice,
 * measurement and sweep state, delay baseline, SPL calibration, plots, notes and device routing.
 * Non-nullable members start with defaults: schema 4, app "MineLix", target "Flat", a 200 ms gate,
 * wizard step 1 and cut peaks preferred. Most later fields are nullable, so when System.Text.Json
 * loads a document that lacks them they stay null rather than taking a made-up value.
 */
using System.Text.Json.Serialization;
using MineLix.ViewModels;

namespace MineLix.Models;

/// <summary>
/// Schema version 4: extends v3 with restore of Galbevel-locked measurement UI, vocal profile, last sweep metrics,
/// analysis mode key, and a working snapshot of PEQ vs Preset for v2/v3 document migration.
/// </summary>
public sealed class GalbevelSessionDocument
{
    /// <summary>4 = full UI + audio routing snapshot (see <see cref="IoRoutingSettings"/>). Unknown future versions are rejected on load.</summary>
    public int SchemaVersion { get; set; } = 4;

    public string App { get; set; } = "MineLix";
    public string SessionName { get; set; } = string.Empty;
    /// <summary>
    /// Both timestamps are plain strings, not parsed dates, and stay empty until set.
    /// </summary>
    public string CreatedAt { get; set; } = string.Empty;
    public string UpdatedAt { get; set; } = string.Empty;
    public string TargetPreset { get; set; } = "Flat";
    /// <summary>
    /// Gate length in milliseconds; 200 unless the document supplies another value.
    /// </summary>
    public double SweepGateMs { get; set; } = 200.0;

    /// <summary>
    /// Starts as an empty list rather than null.
    /// </summary>
    public List<EqExportBandSnapshot> PeqBands { get; set; } = new();

    public int CurrentWizardStep { get; set; } = 1;
    public bool PreferCutPeaks { get; set; } = true;

    /// <summary>
    /// Nullable, unlike TargetPreset, so a missing value stays distinct from the "Flat" default.
    /// </summary>
    public string? TargetPresetDisplay { get; set; }

    /// <summary>Non-Locked analysis mode key (technical / vocal / music); absent on v2 → infer from peqGenerationProfile.</summary>
    public string? MeasurementAnalysisMode { get; set; }

    public string? VocalTargetProfile { get; set; }

    public List<VocalTargetPointSnapshot>? VocalCustomTargetPoints { get; set; }

    public int? GalbevelLockedInternalPresetVersion { get; set; }

    public string? GalbevelLockedTargetMode { get; set; }

    public string? GalbevelSpeakerModelPreset { get; set; }

    public string? GalbevelLockedCustomTargetFilePath { get; set; }

    /// <summary>
    /// These nullable bools and ints keep "not saved" apart from false or zero.
    /// </summary>
    public bool? GalbevelLockedTripleSweepCompleted { get; set; }

    public string? GalbevelLockedMeasureStep { get; set; }

    public int? GalbevelLockedCompletedPassCount { get; set; }

    public List<string>? GalbevelLockedPassStatuses { get; set; }

    public string? GalbevelLockedOverallConfidence { get; set; }

    public string? GalbevelLockedReliabilityNote { get; set; }

    public bool? GalbevelLockedShowAdvancedOverlays { get; set; }

    /// <summary>V1 anchor step: latency estimate and delay-baseline fingerprint (v4+ sessions).</summary>
    public double? LastSweepDelayMs { get; set; }

    public double? DelayBaselineKnownDistanceMeters { get; set; }

    public double? DelayBaselineMeasuredTotalDelayMs { get; set; }

    public double? DelayFinderEstimatedSystemLatencyMs { get; set; }

    public string? DelayBaselineFingerprint { get; set; }

    /// <summary>
    /// Non-nullable, so a document without this field loads as false.
    /// </summary>
    public bool LastSweepValid { get; set; }

    public int? LastSweepSampleCount { get; set; }

    public string? LastSweepSummaryText { get; set; }

    public string? LastSweepError { get; set; }

    /// <summary>
    /// Measured, target and simulated curves share one snapshot type and may each be absent.
    /// </summary>
    public SessionPlotSnapshot? Measured { get; set; }

    public SessionPlotSnapshot? Target { get; set; }

    public SessionPlotSnapshot? Simulated { get; set; }

    public SessionNotesSnapshot? Notes { get; set; }

    public string? InsightPeakError { get; set; }

    public string? InsightPriorityRegion { get; set; }

    public string? SelectedSmoothing { get; set; }

    public string? AveragingCount { get; set; }

    public string? SelectedSignalType { get; set; }

    /// <summary>
    /// A missing value loads as 0, because the property is not nullable.
    /// </summary>
    public double MeasureDurationValue { get; set; }

    public string? MeasureLevelDbfs { get; set; }

    public bool UseHiResSweep { get; set; }

    public string? SweepQualityName { get; set; }

    public double MonitorLevel { get; set; }

    /// <summary>
    /// Band, boost, cut and Q limits are kept as strings, like the other UI selections in this
    /// class, not as numbers.
    /// </summary>
    public string? MaxBands { get; set; }

    public string? MaxBoostDb { get; set; }

    public string? MaxCutDb { get; set; }

    public string? MaxQ { get; set; }

    public string? SelectedSampleRate { get; set; }

    public string? SelectedBuffer { get; set; }

    public string? SelectedMicName { get; set; }

    public string? SelectedOutputName { get; set; }

    /// <summary>
    /// Null here means no index was saved, which is distinct from index 0.
    /// </summary>
    public int? SweepReferenceSelectionIndex { get; set; }

    public int? SweepMicInputChannelIndex { get; set; }

    public string? MicCalibrationFilePath { get; set; }

    public string? MicCalibrationStateName { get; set; }

    /// <summary>
    /// Offset in dB; 0 when absent.
    /// </summary>
    public double SplCalibrationOffsetDb { get; set; }

    public bool SplWorkflowCalibrated { get; set; }

    public string? SplReferenceSplInput { get; set; }

    public string? SplAcousticWeighting { get; set; }

    public string? SplTimeWeighting { get; set; }

    public List<WorkingMeasurementSnapshotDto>? MeasurementSnapshotStrip { get; set; }

    /// <summary>
    /// Null when the document holds no selected id.
    /// </summary>
    public Guid? SelectedMeasurementSnapshotId { get; set; }

    /// <summary>
    /// The routing snapshot reuses the application settings type rather than a separate routing
    /// type.
    /// </summary>
    public UserAppSettings? IoRoutingSettings { get; set; }
}
