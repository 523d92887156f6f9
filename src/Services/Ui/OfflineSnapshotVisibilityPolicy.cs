/*
 * Picks default overlay rows to show in an offline snapshot, but only when no row is already
 * visible. It prefers the first Full-reference row and the first Sub row shown together; otherwise
 * it shows row 0. Visibility changes go through the setVisible callback by row index.
 */
using MineLix.Models;

namespace MineLix.Services.Ui;

public static class OfflineSnapshotVisibilityPolicy
{
    /// <param name="items">One tuple per overlay row: display role, profile, and current visibility.</param>
    public static void ApplyDefaults(
        IReadOnlyList<(SnapshotDisplayRole Role, SnapshotMeasurementProfile Profile, bool IsVisible)> items,
        Action<int, bool> setVisible)
    {
        if (items.Count == 0)
            return;

        bool anyVisible = false;
        for (int i = 0; i < items.Count; i++)
        {
            if (items[i].IsVisible)
            {
                anyVisible = true;
                break;
            }
        }

        // An existing visible choice is left untouched.
        if (anyVisible)
            return;

        int fullReferenceIdx = -1;
        int activeTargetIdx = -1;
        for (int i = 0; i < items.Count; i++)
        {
            var it = items[i];
            if (fullReferenceIdx < 0 &&
                (it.Role == SnapshotDisplayRole.FullReference ||
                 it.Profile == SnapshotMeasurementProfile.Full))
                fullReferenceIdx = i;
            if (activeTargetIdx < 0 &&
                (it.Role == SnapshotDisplayRole.SubAdjust ||
                 it.Profile == SnapshotMeasurementProfile.Sub))
                activeTargetIdx = i;
        }

        // A row matching both the Full and the Sub tests gives the same index for both, so it
        // drops to the row-0 fallback.
        if (fullReferenceIdx >= 0 && activeTargetIdx >= 0 && fullReferenceIdx != activeTargetIdx)
        {
            setVisible(fullReferenceIdx, true);
            setVisible(activeTargetIdx, true);
            return;
        }

        // Example: with only a Full row at index 2 and no Sub row, row 0 is shown, not row 2.
        setVisible(0, true);
    }
}
