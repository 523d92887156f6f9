namespace MineLix.Models;

/// <summary>
/// snapshots.json: the measurement snapshot strip of the working session, with the snapshot that
/// was selected. Also used to restore the strip saved inside a session document.
/// </summary>
public sealed class WorkingSnapshotsDocument
{
    public int SchemaVersion { get; set; } = 1;
    public DateTime SavedAtUtc { get; set; }
    public List<WorkingMeasurementSnapshotDto> Snapshots { get; set; } = new();
    public Guid? SelectedSnapshotId { get; set; }
}
