namespace MineLix.Models;

/// <summary>Item hiển thị trong ComboBox Galbevel Speaker Model.</summary>
public sealed class GalbevelSpeakerModelUiItem
{
    /// <summary>
    /// Both values are get-only, so an item never changes after it is created.
    /// </summary>
    public GalbevelSpeakerModelUiItem(GalbevelSpeakerModelPreset preset, string displayName)
    {
        Preset = preset;
        DisplayName = displayName;
    }

    public GalbevelSpeakerModelPreset Preset { get; }
    public string DisplayName { get; }
}
