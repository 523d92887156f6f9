namespace MineLix.Models;

/// <summary>Role of a snapshot in full/sub alignment.</summary>
public enum SnapshotDisplayRole
{
    None,
    FullReference,
    SubAdjust
}
