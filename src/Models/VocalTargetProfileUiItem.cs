namespace MineLix.Models;

public sealed class VocalTargetProfileUiItem
{
    public VocalTargetProfileUiItem(VocalTargetProfile profile, string displayName)
    {
        Profile = profile;
        DisplayName = displayName;
    }

    public VocalTargetProfile Profile { get; }

    public string DisplayName { get; }

    /// <summary>
    /// Returns DisplayName so a combo box shows the label without a display-member binding.
    /// </summary>
    public override string ToString() => DisplayName;
}
