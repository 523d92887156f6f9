/*
 * Records which areas of a session have unsaved changes as seven independent flags. Flags are set
 * only by the Mark methods and cleared all together by ClearAll, which the save coordinator calls
 * after a fully successful save. There is no way to clear a single area.
 */
namespace MineLix.Services.Orchestration;

public sealed class SessionDirtyTracker
{
    public bool SettingsDirty { get; private set; }

    public bool IoRoutingDirty { get; private set; }

    public bool MeasurementDirty { get; private set; }

    public bool SnapshotsDirty { get; private set; }

    public bool UiLayoutDirty { get; private set; }

    public bool CalibrationDirty { get; private set; }

    public bool ProjectDirty { get; private set; }

    /// <summary>
    /// True when at least one of the seven flags is set.
    /// </summary>
    public bool AnyDirty =>
        SettingsDirty ||
        IoRoutingDirty ||
        MeasurementDirty ||
        SnapshotsDirty ||
        UiLayoutDirty ||
        CalibrationDirty ||
        ProjectDirty;

    /// <summary>
    /// Builds a comma-joined list in fixed order for logs. For example, settings and snapshots
    /// dirty gives "settings,snapshots". With nothing dirty it returns "none" rather than an empty
    /// string.
    /// </summary>
    public string BuildDirtySummary()
    {
        var parts = new System.Collections.Generic.List<string>(7);
        if (SettingsDirty)
            parts.Add("settings");
        if (IoRoutingDirty)
            parts.Add("io");
        if (MeasurementDirty)
            parts.Add("measurement");
        if (SnapshotsDirty)
            parts.Add("snapshots");
        if (UiLayoutDirty)
            parts.Add("ui");
        if (CalibrationDirty)
            parts.Add("calibration");
        if (ProjectDirty)
            parts.Add("project");
        return parts.Count == 0 ? "none" : string.Join(",", parts);
    }

    public void MarkSettingsDirty() => SettingsDirty = true;

    public void MarkIoRoutingDirty() => IoRoutingDirty = true;

    public void MarkMeasurementDirty() => MeasurementDirty = true;

    public void MarkSnapshotsDirty() => SnapshotsDirty = true;

    public void MarkUiLayoutDirty() => UiLayoutDirty = true;

    public void MarkCalibrationDirty() => CalibrationDirty = true;

    public void MarkProjectDirty() => ProjectDirty = true;

    public void ClearAll()
    {
        SettingsDirty = false;
        IoRoutingDirty = false;
        MeasurementDirty = false;
        SnapshotsDirty = false;
        UiLayoutDirty = false;
        CalibrationDirty = false;
        ProjectDirty = false;
    }
}
