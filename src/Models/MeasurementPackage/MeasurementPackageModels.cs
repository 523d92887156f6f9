/*
 * Defines the data shapes of a measurement package: curve snapshots with delay metadata,
 * measurement settings, device, calibration and project metadata, analysis revisions, binary
 * attachments and export options. Every type is a plain class with public get/set properties and
 * no behavior. Identifiers default to fresh GUIDs and arrays and lists to empty instances, and
 * Delay and Project default to new objects, so a newly constructed object has no null in those
 * members.
 */
using System;
using System.Collections.Generic;


namespace MineLix.Models.MeasurementPackage;

public sealed class GalbevelSnapshotDto
{
    /// <summary>
    /// Each new instance gets a 32-character hexadecimal GUID without hyphens. Any caller or
    /// deserializer that assigns the property replaces it.
    /// </summary>
    public string SnapshotId { get; set; } = Guid.NewGuid().ToString("N");
    public string DisplayName { get; set; } = "";
    public GalbevelMeasurementTypeDto MeasurementType { get; set; } = GalbevelMeasurementTypeDto.Unknown;
    public GalbevelSnapshotRoleDto SnapshotRole { get; set; }
    /// <summary>
    /// Stays at default(DateTime) unless set, unlike the attachment's CreatedUtc, which is stamped
    /// at construction.
    /// </summary>
    public DateTime TimestampUtc { get; set; }
    public uint ColorArgb { get; set; }
    public bool IsVisible { get; set; } = true;
    public GalbevelMeasurementProfileDto? MeasurementProfile { get; set; }
    /// <summary>
    /// These start empty rather than null, and the class keeps no rule that FrequencyHz and
    /// MagnitudeDb have equal length.
    /// </summary>
    public double[] FrequencyHz { get; set; } = Array.Empty<double>();
    public double[] MagnitudeDb { get; set; } = Array.Empty<double>();
    public string? MeasurementMode { get; set; }
    /// <summary>
    /// Phase, coherence and raw-magnitude arrays default to null, so readers must treat their
    /// absence separately from an empty array.
    /// </summary>
    public double[]? PhaseFrequencyHz { get; set; }
    public double[]? PhaseDeg { get; set; }
    public double[]? RawPhaseDeg { get; set; }
    public double[]? Coherence01 { get; set; }
    public double[]? RawMagnitudeFrequencyHz { get; set; }
    public double[]? RawMagnitudeDb { get; set; }
    public string? PolarityResult { get; set; }
    public double? Correlation { get; set; }
    public string? SmoothingSetting { get; set; }
    public long? NoiseTfGenerationId { get; set; }
    public long? NoiseTfSessionId { get; set; }
    public double? MicDigitalTrimDbAtCapture { get; set; }
    public double? RefDigitalTrimDbAtCapture { get; set; }
    public string? NoiseTfPhaseDisplayModeAtCapture { get; set; }
    public string? NoiseTfLockedPhaseConventionAtCapture { get; set; }
    /// <summary>
    /// Starts as an empty metadata object, so Delay is non-null on construction even though every
    /// nullable value inside it is null.
    /// </summary>
    public GalbevelDelayMetadataDto Delay { get; set; } = new();
}

public sealed class GalbevelDelayMetadataDto
{
    /// <summary>
    /// Values are nullable so an unset delay stays distinct from zero. DelayFinderType is the only
    /// non-nullable member and takes the enum's default value.
    /// </summary>
    public double? CandidateDelayMs { get; set; }
    public double? CandidateConfidence01 { get; set; }
    public string? CandidateTrust { get; set; }
    public double? FoundDelayMs { get; set; }
    public double? InsertedDelayMs { get; set; }
    public double? FineDeltaMs { get; set; }
    public double? EffectiveDelayMs { get; set; }
    public double? CommonDelayReferenceMs { get; set; }
    public string? DelaySignConvention { get; set; }
    public bool? WasRawPhaseDisplayed { get; set; }
    public bool? WasDelayCompensated { get; set; }
    public GalbevelDelayFinderTypeDto DelayFinderType { get; set; }
}

public sealed class GalbevelMeasurementSettingsDto
{
    /// <summary>
    /// Every setting is nullable, so each one can be left absent independently of the others.
    /// </summary>
    public int? SampleRate { get; set; }
    public int? FftSize { get; set; }
    public string? WindowType { get; set; }
    public double? WelchOverlap { get; set; }
    public int? AveragingDepth { get; set; }
    public string? OctaveResolution { get; set; }
    public string? Smoothing { get; set; }
    public double? FrequencyFloor { get; set; }
    public string? EvaluationBand { get; set; }
    public string? CrossoverBand { get; set; }
    public string? QualityProfile { get; set; }
    public string? GeneratorType { get; set; }
    public double? GeneratorLevelDbFs { get; set; }
    public double? SweepStartHz { get; set; }
    public double? SweepEndHz { get; set; }
    public double? SweepDurationSeconds { get; set; }
}

public sealed class GalbevelDeviceMetadataDto
{
    public string? SoundcardName { get; set; }
    public string? DriverName { get; set; }
    public string? DriverType { get; set; }
    public string? InputChannelMapping { get; set; }
    public string? RefChannel { get; set; }
    public string? MicChannel { get; set; }
    public string? OutputChannel { get; set; }
    public string? SampleFormat { get; set; }
    /// <summary>
    /// Numeric fields are nullable, so an unknown buffer size or rate is null rather than 0.
    /// </summary>
    public int? BufferSize { get; set; }
    public int? SampleRateHz { get; set; }
    public string? DeviceProfile { get; set; }
    public string? DspModelName { get; set; }
    public string? ProcessorName { get; set; }
    public string? AmplifierName { get; set; }
    public string? SpeakerModel { get; set; }
    public string? SpeakerSerial { get; set; }
}

public sealed class GalbevelCalibrationMetadataDto
{
    /// <summary>
    /// This is the only non-nullable member and defaults to false. The other calibration fields are
    /// nullable.
    /// </summary>
    public bool IsMicCalibrated { get; set; }
    public string? CalibrationMethod { get; set; }
    public string? CalibratorLevel { get; set; }
    public double? SplOffsetDb { get; set; }
    public string? MicrophoneProfileName { get; set; }
    public string? MicrophoneSerial { get; set; }
    public DateTime? CalibrationTimestampUtc { get; set; }
    public string? CalibrationStatus { get; set; }
    public string? InputGainNote { get; set; }
    public string? CalibrationFilePathNote { get; set; }
}

public sealed class GalbevelProjectMetadataDto
{
    public string? CustomerName { get; set; }
    public string? Phone { get; set; }
    public string? ProjectName { get; set; }
    public string? Location { get; set; }
    public string? OperatorName { get; set; }
    public string? SpeakerModel { get; set; }
    /// <summary>
    /// Speaker count, temperature and distance are free text, not numbers, so no parsing or range
    /// rule applies to them here.
    /// </summary>
    public string? SpeakerCount { get; set; }
    public string? Dsp { get; set; }
    public string? Preset { get; set; }
    public string? MicrophonePosition { get; set; }
    public string? MicrophoneDistance { get; set; }
    public string? Temperature { get; set; }
    public string? Notes { get; set; }
    public string? MeasurementGoal { get; set; }
}

public sealed class GalbevelAnalysisRevisionDto
{
    /// <summary>
    /// Each revision gets a fresh GUID in the same format as the snapshot id.
    /// </summary>
    public string RevisionId { get; set; } = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Starts as an empty list, so callers can add ids without creating it first.
    /// </summary>
    public List<string> SourceMeasurementIds { get; set; } = new();
    public string? AnalystName { get; set; }
    public DateTime CreatedUtc { get; set; }
    public string? Notes { get; set; }
    public string? RecommendationHpfLpf { get; set; }
    public string? RecommendationEq { get; set; }
    public string? RecommendationDelay { get; set; }
    public string? RecommendationPolarity { get; set; }
    public string? RecommendationMicPosition { get; set; }
    public string? Conclusion { get; set; }
}

public sealed class GalbevelAttachmentDto
{
    public string AttachmentId { get; set; } = Guid.NewGuid().ToString("N");
    public GalbevelAttachmentKind Kind { get; set; }
    public string FileName { get; set; } = "";
    public string ContentType { get; set; } = "image/png";
    /// <summary>
    /// Stamped with the current UTC time when the object is constructed, and overwritten if
    /// assigned afterwards.
    /// </summary>
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public int Width { get; set; }
    public int Height { get; set; }
    /// <summary>
    /// Resolution defaults to 96 DPI on both axes, while Width and Height default to 0.
    /// </summary>
    public double DpiX { get; set; } = 96d;
    public double DpiY { get; set; } = 96d;
    public string? Sha256 { get; set; }
    public string? Caption { get; set; }
    public string? CaptureSource { get; set; }
    public List<string> RelatedMeasurementIds { get; set; } = new();
    public List<string> RelatedSnapshotIds { get; set; } = new();
    /// <summary>
    /// Holds the attachment bytes inline. Sha256 is a separate nullable string and is not computed
    /// from Data here.
    /// </summary>
    public byte[] Data { get; set; } = Array.Empty<byte>();
}

public sealed class GalbevelMeasurementExportOptions
{
    /// <summary>
    /// Inclusion and screen-capture switches default to true, while CaptureSelectedSnapshots,
    /// IncludeUserPhotos and SavePngBesidePackage default to false.
    /// </summary>
    public bool IncludeFullSnapshots { get; set; } = true;
    public bool IncludeSubSnapshots { get; set; } = true;
    public bool IncludeFullSubSnapshots { get; set; } = true;
    public bool IncludeLiveNoiseTf { get; set; } = true;
    public bool IncludeLiveSweep { get; set; } = true;
    public bool IncludeDevice { get; set; } = true;
    public bool IncludeMicCal { get; set; } = true;
    public bool IncludeNotes { get; set; } = true;
    public bool CaptureSelectedSnapshots { get; set; }
    public bool CaptureMeasurementScreen { get; set; } = true;
    public bool CaptureChartsOnly { get; set; } = true;
    public bool IncludeUserPhotos { get; set; }
    /// <summary>
    /// Embedding and saving beside the package are independent flags, so both can be on or both
    /// off.
    /// </summary>
    public bool EmbedPngInPackage { get; set; } = true;
    public bool SavePngBesidePackage { get; set; }
    /// <summary>
    /// Project metadata and the attachment list start as new empty instances for each options
    /// object.
    /// </summary>
    public GalbevelProjectMetadataDto Project { get; set; } = new();
    public List<GalbevelAttachmentDto> Attachments { get; set; } = new();
}
