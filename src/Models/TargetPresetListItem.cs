namespace MineLix.Models;

/// <summary>Explicit list entry for the target preset dropdown; <see cref="FilePath"/> is always authoritative.</summary>
public sealed class TargetPresetListItem
{
    public TargetPresetListItem(string displayName, string filePath, bool isBuiltIn, bool isInternalReference)
    {
        DisplayName = displayName;
        FilePath = filePath;
        IsBuiltIn = isBuiltIn;
        IsInternalReference = isInternalReference;
    }

    public bool IsInternalReference { get; }

    public string DisplayName { get; }

    public string FilePath { get; }

    public bool IsBuiltIn { get; }

    /// <summary>
    /// Returns DisplayName so the dropdown shows it without a display member. Matching a selection
    /// should use FilePath, since display names can repeat.
    /// </summary>
    public override string ToString() => DisplayName;
}
