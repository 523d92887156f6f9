using System;
using System.Collections.Generic;

namespace MineLix.Models.MeasurementPackage;

/// <summary>
/// manifest.json of a .titanmeasure package: format and version, the ids of its measurements and
/// snapshots, attachment names and the checksum of every other entry.
/// </summary>
public sealed class GalbevelMeasurementPackageManifest
{
    public string FormatName { get; set; } = "";
    public int SchemaVersion { get; set; }
    public int ChecksumVersion { get; set; }
    public string MinimumReaderVersion { get; set; } = "";
    public string ApplicationVersion { get; set; } = "";
    public DateTime CreatedUtc { get; set; }
    public string ArrayPrecision { get; set; } = "";
    public string Compression { get; set; } = "";
    public List<string> MeasurementIds { get; set; } = new();
    public List<string> SnapshotIds { get; set; } = new();
    public List<string> AttachmentNames { get; set; } = new();
    public bool HasProject { get; set; }
    public bool HasDevice { get; set; }
    public bool HasCalibration { get; set; }
    public int RevisionCount { get; set; }
    public List<GalbevelPackageEntryChecksum> Entries { get; set; } = new();
}
