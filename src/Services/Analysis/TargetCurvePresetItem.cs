/*
 * Pairs a target-curve preset with a display label. Equality and hashing look only at the preset,
 * so two items that differ only in label count as equal.
 */
namespace MineLix.Services.Analysis;

public sealed class TargetCurvePresetItem : System.IEquatable<TargetCurvePresetItem>
{
    public TargetCurvePresetItem(TargetCurvePreset preset, string displayName)
    {
        Preset = preset;
        DisplayName = displayName;
    }

    public TargetCurvePreset Preset { get; }

    public string DisplayName { get; }

    public bool Equals(TargetCurvePresetItem? other) => other is not null && Preset == other.Preset;

    public override bool Equals(object? obj) => Equals(obj as TargetCurvePresetItem);

    /// <summary>
    /// The hash is the preset's underlying integer, which keeps it consistent with Equals.
    /// </summary>
    public override int GetHashCode() => (int)Preset;

    public override string ToString() => DisplayName;
}
