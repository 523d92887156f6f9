/*
 * Maps operator status kinds and the official and lab badges to fixed fill, border and foreground
 * brush triples for status pills. Any status kind not listed gets a neutral default triple. Every
 * call builds new frozen brushes instead of sharing cached ones.
 */
using System.Windows.Media;
using MineLix.Models;

namespace MineLix.Services.Ui;

/// <summary>Dense operator status pills — fill/border/foreground triplets plus OFFICIAL/LAB badges.</summary>
public static class GalbevelToolsPillPalette
{
    public static (Brush Fill, Brush Border, Brush Foreground) Resolve(OperatorStatusKind kind)
    {
        // The discard arm covers every kind not named above, including values added to the enum
        // later.
        var (fill, border, foreground) = kind switch
        {
            OperatorStatusKind.Ready => (B(21, 42, 34), B(42, 92, 58), B(143, 214, 168)),
            OperatorStatusKind.Warning => (B(26, 21, 16), B(107, 74, 20), B(216, 162, 58)),
            OperatorStatusKind.Fail => (B(26, 18, 20), B(122, 48, 48), B(232, 138, 138)),
            _ => (B(21, 30, 43), B(42, 57, 77), B(170, 184, 204))
        };
        return (fill, border, foreground);
    }

    public static Brush ForegroundOnly(OperatorStatusKind kind) => Resolve(kind).Foreground;

    public static (Brush Fill, Brush Border, Brush Foreground) Official()
        => (B(20, 34, 53), B(47, 143, 239), B(126, 200, 232));

    public static (Brush Fill, Brush Border, Brush Foreground) LabOnly()
        => (B(26, 24, 16), B(74, 58, 24), B(216, 162, 58));

    /// <summary>
    /// Freezing makes each brush unmodifiable and usable from any thread.
    /// </summary>
    private static SolidColorBrush B(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }
}
