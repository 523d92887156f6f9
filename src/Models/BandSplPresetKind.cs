namespace MineLix.Models;

/// <summary>Band selection presets of the band SPL dashboard (see BandSplLayoutPolicy.Presets).</summary>
public enum BandSplPresetKind
{
    All,
    Sub,
    Low,
    Mid,
    High,
    Custom
}
