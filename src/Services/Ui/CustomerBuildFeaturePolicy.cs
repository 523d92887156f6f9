namespace MineLix.Services.Ui;

/// <summary>
/// Build/customer feature gates.
/// </summary>
public static class CustomerBuildFeaturePolicy
{
    /// <summary>False = no region scan tool in the ribbon; no band-limited FIR UI in the tool window.</summary>
    public const bool EnableFirRegionScan = false;

    /// <summary>
    /// False = no analysis region band edits in Noise TF and no overlays of that band.
    /// </summary>
    public const bool EnableAnalysisRegionSelection = false;

    /// <summary>
    /// Reserved. Overlay is already skipped when <see cref="EnableAnalysisRegionSelection"/> is false.
    /// </summary>
    public const bool ShowFirScanRegionOverlay = false;
}
