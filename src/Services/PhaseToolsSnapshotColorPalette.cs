namespace MineLix.Services;

/// <summary>
/// Colours for new Phase Tools snapshots: the twelve swatches of the colour picker, handed out in
/// turn so consecutive snapshots differ.
/// </summary>
public static class PhaseToolsSnapshotColorPalette
{
    private static readonly uint[] Swatches =
    {
        0xFF00D4FF, 0xFFFFB84D, 0xFF9D6CFF, 0xFF42D392, 0xFFFF6B9D, 0xFF5CE1E6,
        0xFFE8E85C, 0xFFFF5D73, 0xFF88A8FF, 0xFFFF9F43, 0xFF66FFCC, 0xFFFF66AA,
    };

    private static int _next = -1;

    public static uint NextArgb()
    {
        int index = Interlocked.Increment(ref _next);
        return Swatches[(int)((uint)index % (uint)Swatches.Length)];
    }
}
