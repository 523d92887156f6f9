using MineLix.Models;

namespace MineLix.Services.Ui;

/// <summary>Pure policy for AutoFIR Lab-only UI (no ViewModel required).</summary>
public static class AutoFirLabModePolicy
{
    /// <summary>
    /// Lab mode follows only whether advanced setup is open.
    /// </summary>
    public static bool IsLabModeEnabled(bool isAdvancedSetupOpen)
        => isAdvancedSetupOpen;

    /// <summary>
    /// The hint is hidden only for a Dangerous badge outside lab mode.
    /// </summary>
    public static bool ShouldShowLabPreviewHint(
        FirMagnitudeSafetyBadge magnitudeBadge,
        bool labModeEnabled)
        => magnitudeBadge != FirMagnitudeSafetyBadge.Dangerous || labModeEnabled;
}
