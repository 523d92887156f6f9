namespace MineLix.Models;

/// <summary>Stable path + display name for preset combo boxes (no reflection on the view model).</summary>
public sealed class GalbevelEqPresetListEntry
{
    /// <summary>
    /// Both members are required, so the compiler rejects an initializer that omits either one.
    /// </summary>
    public required string FilePath { get; init; }

    public required string DisplayName { get; init; }
}
