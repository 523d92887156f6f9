/*
 * Groups everything in a measurement package into one object: the manifest, the project, device
 * and calibration metadata, and lists of revisions, measurements, snapshots and attachments. Every
 * member is initialised, so a new session has no null parts and no items.
 */
using System.Collections.Generic;

namespace MineLix.Models.MeasurementPackage;

/// <summary>Everything a .titanmeasure package holds, as written and read.</summary>
public sealed class GalbevelMeasurementSessionDto
{
    public GalbevelMeasurementPackageManifest Manifest { get; set; } = new();
    public GalbevelProjectMetadataDto Project { get; set; } = new();
    public GalbevelDeviceMetadataDto Device { get; set; } = new();
    public GalbevelCalibrationMetadataDto Calibration { get; set; } = new();
    public List<GalbevelAnalysisRevisionDto> Revisions { get; set; } = new();
    public List<GalbevelMeasurementDto> Measurements { get; set; } = new();
    public List<GalbevelSnapshotDto> Snapshots { get; set; } = new();
    public List<GalbevelAttachmentDto> Attachments { get; set; } = new();
}
