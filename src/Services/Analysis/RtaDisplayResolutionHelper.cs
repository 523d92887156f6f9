/*
 * Converts the RTA resolution enum into its octave fraction, label styles for UI, chart corners,
 * logs and sweep smoothing, and a Gaussian half-width, and parses labels back. 1/3 octave is the
 * fallback for parsing and for the sweep label. The fraction, the half-width and the other labels
 * fall back to Raw, whose fraction is 0.
 */
using MineLix.Models;

namespace MineLix.Services.Analysis;

/// <summary>Quy đổi tên hiển thị UI (tiếng Anh) ↔ enum cho RTA Resolution.</summary>
public static class RtaDisplayResolutionHelper
{
    /// <summary>
    /// A computed property, so DefaultSweepSmoothingLabel follows it and resolves to "1/3 oct".
    /// </summary>
    public static RtaDisplayResolution DefaultFractionalOctave => RtaDisplayResolution.Octave3;

    public static string DefaultSweepSmoothingLabel => ToSweepSmoothingLabel(DefaultFractionalOctave);

    /// <summary>
    /// Raw and any unnamed value give 0, which ResolveGaussianHalfWidthOct turns into a zero
    /// half-width.
    /// </summary>
    public static int ToFraction(RtaDisplayResolution resolution) =>
        resolution switch
        {
            RtaDisplayResolution.Octave1 => 1,
            RtaDisplayResolution.Octave3 => 3,
            RtaDisplayResolution.Octave6 => 6,
            RtaDisplayResolution.Octave12 => 12,
            RtaDisplayResolution.Octave24 => 24,
            RtaDisplayResolution.Octave48 => 48,
            _ => 0,
        };

    /// <summary>Nhãn combobox / banner trạng thái hiển thị UI.</summary>
    public static string ToDisplayLabel(RtaDisplayResolution resolution) =>
        resolution switch
        {
            RtaDisplayResolution.Raw => "Raw FFT",
            RtaDisplayResolution.Octave1 => "1/1 Oct",
            RtaDisplayResolution.Octave3 => "1/3 Oct",
            RtaDisplayResolution.Octave6 => "1/6 Oct",
            RtaDisplayResolution.Octave12 => "1/12 Oct",
            RtaDisplayResolution.Octave24 => "1/24 Oct",
            RtaDisplayResolution.Octave48 => "1/48 Oct",
            _ => "Raw FFT",
        };

    /// <summary>Đồ thị RTA góc trên bên phải (vd. "1/3 Oct").</summary>
    public static string ToCornerOverlayLabel(RtaDisplayResolution resolution) =>
        ToChartCornerLabel(resolution) + " Oct";

    /// <summary>Đồ thị RTA góc trên bên phải (vd. "1/3").</summary>
    public static string ToChartCornerLabel(RtaDisplayResolution resolution) =>
        resolution switch
        {
            RtaDisplayResolution.Octave1 => "1/1",
            RtaDisplayResolution.Octave3 => "1/3",
            RtaDisplayResolution.Octave6 => "1/6",
            RtaDisplayResolution.Octave12 => "1/12",
            RtaDisplayResolution.Octave24 => "1/24",
            RtaDisplayResolution.Octave48 => "1/48",
            _ => ToDisplayLabel(resolution),
        };

    /// <summary>CSV / log — giữ ASCII chuẩn engine.</summary>
    public static string ToLogLabel(RtaDisplayResolution resolution) =>
        resolution switch
        {
            RtaDisplayResolution.Raw => "RawFFT",
            RtaDisplayResolution.Octave1 => "1/1oct",
            RtaDisplayResolution.Octave3 => "1/3oct",
            RtaDisplayResolution.Octave6 => "1/6oct",
            RtaDisplayResolution.Octave12 => "1/12oct",
            RtaDisplayResolution.Octave24 => "1/24oct",
            RtaDisplayResolution.Octave48 => "1/48oct",
            _ => "RawFFT",
        };

    public static string ToShortChartLabel(RtaDisplayResolution resolution) =>
        resolution switch
        {
            RtaDisplayResolution.Raw => "Raw FFT",
            RtaDisplayResolution.Octave1 => "1/1-oct",
            RtaDisplayResolution.Octave3 => "1/3-oct",
            RtaDisplayResolution.Octave6 => "1/6-oct",
            RtaDisplayResolution.Octave12 => "1/12-oct",
            RtaDisplayResolution.Octave24 => "1/24-oct",
            RtaDisplayResolution.Octave48 => "1/48-oct",
            _ => "Raw FFT",
        };

    /// <summary>
    /// Unnamed values fall back to the default label, "1/3 oct", not "Off".
    /// </summary>
    public static string ToSweepSmoothingLabel(RtaDisplayResolution resolution) =>
        resolution switch
        {
            RtaDisplayResolution.Raw => "Off",
            RtaDisplayResolution.Octave1 => "1/1 oct",
            RtaDisplayResolution.Octave3 => "1/3 oct",
            RtaDisplayResolution.Octave6 => "1/6 oct",
            RtaDisplayResolution.Octave12 => "1/12 oct",
            RtaDisplayResolution.Octave24 => "1/24 oct",
            RtaDisplayResolution.Octave48 => "1/48 oct",
            _ => DefaultSweepSmoothingLabel,
        };

    public static bool TryMapFromSweepSmoothingLabel(string? label, out RtaDisplayResolution resolution)
    {
        // Matching is exact and case-sensitive after trimming, and unknown or null labels set the
        // 1/3-octave default. The result is true for any non-blank label, matched or not, so false
        // only signals an empty label.
        resolution = label?.Trim() switch
        {
            "Off" => RtaDisplayResolution.Raw,
            "1/1 oct" => RtaDisplayResolution.Octave1,
            "1/3 oct" => RtaDisplayResolution.Octave3,
            "1/6 oct" => RtaDisplayResolution.Octave6,
            "1/12 oct" => RtaDisplayResolution.Octave12,
            "1/24 oct" => RtaDisplayResolution.Octave24,
            "1/48 oct" => RtaDisplayResolution.Octave48,
            _ => DefaultFractionalOctave,
        };

        return !string.IsNullOrWhiteSpace(label);
    }

    /// <summary>
    /// Half-width is half the band fraction in octaves: Octave3 gives 1/6 ≈ 0.167 oct, Octave48
    /// gives 1/96, and Raw gives 0.
    /// </summary>
    public static double ResolveGaussianHalfWidthOct(RtaDisplayResolution resolution) =>
        ToFraction(resolution) is var n and > 0 ? 1.0 / (2.0 * n) : 0;

    /// <summary>
    /// Blank input sets the 1/3-octave default and returns false. Otherwise enum member names match
    /// case-insensitively first, then the trimmed labels, and unmatched text still returns true
    /// with the default.
    /// </summary>
    public static bool TryParse(string? value, out RtaDisplayResolution resolution)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            resolution = DefaultFractionalOctave;
            return false;
        }

        if (Enum.TryParse(value, ignoreCase: true, out resolution))
            return true;

        // Accepts both the display-label and the sweep-label casing, so output of ToDisplayLabel
        // and ToSweepSmoothingLabel parses back, except "Off", which falls to the default.
        resolution = value.Trim() switch
        {
            "Raw FFT" or "Raw" => RtaDisplayResolution.Raw,
            "1/1 Oct" or "1/1 oct" => RtaDisplayResolution.Octave1,
            "1/3 Oct" or "1/3 oct" => RtaDisplayResolution.Octave3,
            "1/6 Oct" or "1/6 oct" => RtaDisplayResolution.Octave6,
            "1/12 Oct" or "1/12 oct" => RtaDisplayResolution.Octave12,
            "1/24 Oct" or "1/24 oct" => RtaDisplayResolution.Octave24,
            "1/48 Oct" or "1/48 oct" => RtaDisplayResolution.Octave48,
            _ => DefaultFractionalOctave,
        };

        return true;
    }
}
