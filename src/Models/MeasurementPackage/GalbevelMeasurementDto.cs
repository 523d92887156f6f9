using System;

namespace MineLix.Models.MeasurementPackage;

/// <summary>
/// One measurement in a .titanmeasure package: its meta.json fields plus the per-point arrays
/// (frequency, magnitude and the optional phase, coherence and validity mask).
/// </summary>
public sealed class GalbevelMeasurementDto
{
    public string MeasurementId { get; set; } = Guid.NewGuid().ToString("N");
    public string DisplayName { get; set; } = "";
    public GalbevelMeasurementTypeDto MeasurementType { get; set; } = GalbevelMeasurementTypeDto.Unknown;
    public GalbevelMeasurementProfileDto MeasurementProfile { get; set; }
    public DateTime TimestampUtc { get; set; }
    public double[] FrequencyHz { get; set; } = Array.Empty<double>();
    public double[] MagnitudeDb { get; set; } = Array.Empty<double>();
    public double[]? PhaseDeg { get; set; }
    public double[]? Coherence01 { get; set; }
    /// <summary>Per-point validity; null when the measurement carries none.</summary>
    public bool[]? ValidityMask { get; set; }
    public string? SmoothingSetting { get; set; }
    public double? DisplayFloorDb { get; set; }
    public double? DisplayCeilingDb { get; set; }
    public string? PolarityResult { get; set; }
    public GalbevelDelayMetadataDto Delay { get; set; } = new();
    public GalbevelMeasurementSettingsDto Settings { get; set; } = new();
    /// <summary>Colour used when the measurement is shown as a snapshot; null picks a default.</summary>
    public uint? SnapshotColorArgb { get; set; }
    public bool SnapshotVisibleDefault { get; set; } = true;
    public GalbevelSnapshotRoleDto SnapshotRole { get; set; }
}
