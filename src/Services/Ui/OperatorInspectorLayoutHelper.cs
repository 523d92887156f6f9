/*
 * Decides whether the inspector panel and its toggle button are shown, from technician mode,
 * drawer state and a clean-UI flag. The clean-UI flag hides both whatever the other inputs are.
 */
namespace MineLix.Services.Ui;

/// <summary>Visibility rules for the Advanced Inspector / technician drawer (Drarilin 1.8.12).</summary>
public static class OperatorInspectorLayoutHelper
{
    public static bool ShouldShowInspectorPanel(
        bool isTechnicianMode,
        bool isOperatorDrawerOpen,
        bool useCleanOperatorUi = false)
    {
        if (useCleanOperatorUi)
        {
            return false;
        }

        // Technician mode shows the panel even with the drawer closed.
        return isTechnicianMode || isOperatorDrawerOpen;
    }

    public static bool ShouldShowOperatorInspectorToggle(
        bool isTechnicianMode,
        bool useCleanOperatorUi = false)
    {
        if (useCleanOperatorUi)
        {
            return false;
        }

        // The toggle appears only outside technician mode, where the drawer is the only way to
        // open the panel.
        return !isTechnicianMode;
    }

    public static string ResolveOperatorInspectorToggleButtonText(bool isDrawerOpen)
    {
        return isDrawerOpen ? "Hide" : "Details";
    }

    /// <summary>Legacy alias for <see cref="ShouldShowInspectorPanel"/> with default UI flag off.</summary>
    public static bool IsInspectorPanelActiveForUi(bool isTechnicianMode, bool isOperatorDrawerOpen)
    {
        return ShouldShowInspectorPanel(isTechnicianMode, isOperatorDrawerOpen);
    }
}
