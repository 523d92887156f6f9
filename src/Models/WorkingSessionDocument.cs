namespace MineLix.Models;

/// <summary>
/// session.json: the working session the app saves on its own (not a user preset) and restores
/// at the next start. Session holds the same document a preset file does.
/// </summary>
public sealed class WorkingSessionDocument
{
    public int SchemaVersion { get; set; } = 1;
    public DateTime SavedAtUtc { get; set; }

    /// <summary>Whether the I/O routing was complete when saved; incomplete routing is not trusted on restore.</summary>
    public bool IsRoutingComplete { get; set; }

    public string RoutingFingerprint { get; set; } = string.Empty;
    public GalbevelSessionDocument? Session { get; set; }
    public WorkingUiLayoutSnapshot? UiLayout { get; set; }
}

/// <summary>Which panels were open and which inspector tab was selected when the session was saved.</summary>
public sealed class WorkingUiLayoutSnapshot
{
    public int SelectedInspectorTabIndex { get; set; }
    public bool IsMeasurementSetupExpanded { get; set; }
    public bool IsEqControlPanelExpanded { get; set; }
    public bool IsWorkspaceDashboardExpanded { get; set; }
    public bool IsNextStepPanelExpanded { get; set; }
}
