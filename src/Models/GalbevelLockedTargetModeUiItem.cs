/*
 * Pairs a locked target mode with its display text, both fixed at construction; ToString returns
 * that text for list controls.
 */
namespace MineLix.Models;

public sealed class GalbevelLockedTargetModeUiItem
{
    public GalbevelLockedTargetModeUiItem(GalbevelLockedTargetMode mode, string displayName)
    {
        Mode = mode;
        DisplayName = displayName;
    }

    public GalbevelLockedTargetMode Mode { get; }

    public string DisplayName { get; }

    public override string ToString() => DisplayName;
}
