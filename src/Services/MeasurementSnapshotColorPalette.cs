using System.Threading;

namespace MineLix.Services;

/// <summary>
/// Colours for new measurement snapshots: each call takes the next entry of a fixed palette and
/// wraps around after the last one.
/// </summary>
public static class MeasurementSnapshotColorPalette
{
    private static readonly uint[] Palette =
    {
        0xFF42A5F5, // blue
        0xFFFFA726, // orange
        0xFF66BB6A, // green
        0xFFEF5350, // red
        0xFFAB47BC, // purple
        0xFF26C6DA, // cyan
        0xFFFFEE58, // yellow
        0xFFEC407A, // pink
        0xFF8D6E63, // brown
        0xFFBDBDBD, // grey
    };

    private static int _next = -1;

    public static uint NextArgb()
    {
        var i = Interlocked.Increment(ref _next) & int.MaxValue;
        return Palette[i % Palette.Length];
    }
}
