/*
 * Enums for measurement packages; most put Unknown first as 0, while GalbevelSnapshotRoleDto
 * starts with None.
 */
namespace MineLix.Models.MeasurementPackage;

public enum GalbevelAttachmentKind
{
    Unknown, MeasurementScreen, ChartsOnly, SnapshotChart, UserPhoto
}

public enum GalbevelDelayFinderTypeDto
{
    Unknown, Full, Sub, Sweep
}

public enum GalbevelMeasurementProfileDto
{
    Unknown, Full, Sub, FullSub
}

public enum GalbevelMeasurementTypeDto
{
    /// <summary>
    /// NoiseTf is 0 and Unknown is pinned at 99, so a default value reads as NoiseTf.
    /// </summary>
    NoiseTf, Sweep, LiveRta, BandSpl, Unknown = 99
}

public enum GalbevelSnapshotRoleDto
{
    None, FullReference, SubAdjust
}
