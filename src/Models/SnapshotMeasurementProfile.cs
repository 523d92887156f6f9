namespace MineLix.Models;

/// <summary>Whether a snapshot is a full-range or a sub measurement.</summary>
public enum SnapshotMeasurementProfile
{
    Unknown,
    Full,
    Sub
}
