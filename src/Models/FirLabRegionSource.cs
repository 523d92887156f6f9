namespace MineLix.Models;

/// <summary>Where the region of a lab FIR export came from.</summary>
public enum FirLabRegionSource
{
    SmartAutoSelected,
    SmartAutoFallback,
    SelectedRegionOneClick,
    ManualSelected
}
