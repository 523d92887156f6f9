namespace MineLix.Models;

/// <summary>
/// Helpers describing where a lab FIR correction region came from.
/// </summary>
public static class FirLabRegionSourceMeta
{
    /// <summary>True when the region was picked by the user (manual or one-click selection).</summary>
    public static bool IsUserSelected(FirLabRegionSource source) =>
        source is FirLabRegionSource.ManualSelected or FirLabRegionSource.SelectedRegionOneClick;

    /// <summary>Label written into exported metadata.</summary>
    public static string ToMetaString(FirLabRegionSource source) => source switch
    {
        FirLabRegionSource.SelectedRegionOneClick => "SelectedRegionOneClick",
        FirLabRegionSource.ManualSelected => "ManualSelected",
        FirLabRegionSource.SmartAutoFallback => "Fallback",
        FirLabRegionSource.SmartAutoSelected => "SmartAuto",
        _ => "SmartAuto"
    };
}
