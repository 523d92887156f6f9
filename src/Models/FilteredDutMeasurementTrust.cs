namespace MineLix.Models;

/// <summary>Trust of a measurement of a band-limited (filtered) DUT; Trusted is Official.</summary>
public enum FilteredDutMeasurementTrust
{
    Official = 0,
    Trusted = Official,
    Preview = 1,
    LowTrust = 2
}
