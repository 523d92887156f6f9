namespace MineLix.Services.Ui;

/// <summary>
/// Single consumer main window. Master profiles use the same shell with workflow policies.
/// </summary>
public static class CleanOperatorUiPolicy
{
    /// <summary>
    /// As a const, this value is copied into each use at compile time, unlike the properties below.
    /// </summary>
    public const bool UseCleanOperatorUi = true;

    /// <summary>
    /// Every flag in this class is fixed, so the main window never shows the inspector.
    /// </summary>
    public static bool HideInspector => true;

    public static bool HideTechnicianTools => true;

    public static bool HideStandardLiteToggle => true;

    public static bool UseCompactChartStatus => true;

    public static bool HideAutoFirSidebarCard => true;

    public static bool HideAutoEqAssistantPanel => true;

    /// <summary>
    /// First-pass guided performance diagnosis belongs in the primary measurement workflow.
    /// The underlying acoustic/test-access service remains available for handoff into deeper investigation.
    /// </summary>
    public static bool ShowCableTestPanel => true;

    /// <summary>Main window keeps measurement-first layout; I/O control moves to an on-demand dialog.</summary>
    public static bool HideIoTestControlsOnMain => true;

    public static bool ShowSubAlignPanel => true;

    public static bool HideStatusBarTechnicalDetails => true;
}
