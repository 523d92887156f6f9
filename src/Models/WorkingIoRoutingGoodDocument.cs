namespace MineLix.Models;

/// <summary>
/// io-routing.json: the last settings saved with complete I/O routing, kept apart from the
/// working session so a later incomplete save cannot overwrite a routing that worked.
/// </summary>
public sealed class WorkingIoRoutingGoodDocument
{
    public int SchemaVersion { get; set; } = 1;
    public DateTime SavedAtUtc { get; set; }
    public string RoutingFingerprint { get; set; } = string.Empty;
    public UserAppSettings? Routing { get; set; }
}
