using System;
using System.Collections.Generic;
using OxyPlot;

namespace MineLix.Services.Spl;

/// <summary>
/// Fixed trace colours for multi-mic RTA and multi SPL monitors. Monitors store the index and the
/// ARGB value; ResolveIndex turns either back into a palette entry.
/// </summary>
public static class MultiMicRtaTracePalette
{
    public sealed record Entry(int Index, string Key, string LocKey, OxyColor Color);

    public static Entry[] Entries { get; } =
    [
        new(0, "Cyan", "MultiSpl_Color_Cyan", OxyColor.FromRgb(0x38, 0xBD, 0xFF)),
        new(1, "Orange", "MultiSpl_Color_Orange", OxyColor.FromRgb(0xFF, 0x9F, 0x0A)),
        new(2, "Green", "MultiSpl_Color_Green", OxyColor.FromRgb(0x32, 0xD7, 0x4B)),
        new(3, "Magenta", "MultiSpl_Color_Magenta", OxyColor.FromRgb(0xE0, 0x4F, 0xD8)),
        new(4, "Yellow", "MultiSpl_Color_Yellow", OxyColor.FromRgb(0xFF, 0xD6, 0x0A)),
        new(5, "Red", "MultiSpl_Color_Red", OxyColor.FromRgb(0xFF, 0x45, 0x3A)),
        new(6, "Violet", "MultiSpl_Color_Violet", OxyColor.FromRgb(0x9B, 0x7B, 0xFF)),
        new(7, "White", "MultiSpl_Color_White", OxyColor.FromRgb(0xE6, 0xED, 0xF3)),
    ];

    /// <summary>Indices outside the palette wrap around, so -1 gives the last entry.</summary>
    public static OxyColor ForIndex(int index)
    {
        var n = Entries.Length;
        return Entries[((index % n) + n) % n].Color;
    }

    /// <summary>
    /// A valid index is kept. Otherwise the entry whose RGB equals the given ARGB is used (alpha is
    /// ignored), and with no match the first entry.
    /// </summary>
    public static int ResolveIndex(int index, uint argb)
    {
        if (index >= 0 && index < Entries.Length)
            return index;

        if (argb != 0)
        {
            foreach (var e in Entries)
            {
                if ((ToArgb(e.Color) & 0x00FF_FFFF) == (argb & 0x00FF_FFFF))
                    return e.Index;
            }
        }

        return 0;
    }

    public static uint ToArgb(OxyColor color) =>
        ((uint)color.A << 24) | ((uint)color.R << 16) | ((uint)color.G << 8) | color.B;
}
