/*
 * Maps the RTA line-mode enum to UI, log and status strings and parses them back, with SmoothLine
 * as the fallback for values the switches don't name. ShouldInterpolate is true only for the two
 * smooth modes, leaving BandedPoints as the one mode without an interpolated line.
 */
using MineLix.Models;

namespace MineLix.Services.Analysis;

/// <summary>Quy đổi tên UI ↔ enum cho Line mode trên RTA.</summary>
public static class RtaDisplayLineModeHelper
{
    public const string SmoothLineUiLabel = "Smooth Line";
    public const string BandedPointsUiLabel = "Banded Points";
    public const string SmoothLineWithPointsUiLabel = "Smooth + Points";

    public static string ToUiLabel(RtaDisplayLineMode mode) =>
        mode switch
        {
            RtaDisplayLineMode.BandedPoints => BandedPointsUiLabel,
            RtaDisplayLineMode.SmoothLineWithPoints => SmoothLineWithPointsUiLabel,
            _ => SmoothLineUiLabel,
        };

    public static string ToLogLabel(RtaDisplayLineMode mode) =>
        mode switch
        {
            RtaDisplayLineMode.BandedPoints => nameof(RtaDisplayLineMode.BandedPoints),
            RtaDisplayLineMode.SmoothLineWithPoints => nameof(RtaDisplayLineMode.SmoothLineWithPoints),
            _ => nameof(RtaDisplayLineMode.SmoothLine),
        };

    /// <summary>
    /// The combined mode's status text differs from its UI label, and TryParse accepts both forms,
    /// so either one parses back to SmoothLineWithPoints.
    /// </summary>
    public static string ToStatusSnippet(RtaDisplayLineMode mode) =>
        mode switch
        {
            RtaDisplayLineMode.BandedPoints => BandedPointsUiLabel,
            RtaDisplayLineMode.SmoothLineWithPoints => "Smooth Line + Points",
            _ => SmoothLineUiLabel,
        };

    public static bool ShouldInterpolate(RtaDisplayLineMode mode) =>
        mode is RtaDisplayLineMode.SmoothLine or RtaDisplayLineMode.SmoothLineWithPoints;

    /// <summary>
    /// Blank input gives SmoothLine and returns false. Otherwise enum names match
    /// case-insensitively first, then exact trimmed labels or short words, and unmatched text still
    /// gives SmoothLine with true.
    /// </summary>
    public static bool TryParse(string? value, out RtaDisplayLineMode mode)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            mode = RtaDisplayLineMode.SmoothLine;
            return false;
        }

        if (Enum.TryParse(value, ignoreCase: true, out mode))
            return true;

        mode = value.Trim() switch
        {
            SmoothLineUiLabel or "Smooth" => RtaDisplayLineMode.SmoothLine,
            BandedPointsUiLabel or "Banded" => RtaDisplayLineMode.BandedPoints,
            SmoothLineWithPointsUiLabel or "Smooth Line + Points" => RtaDisplayLineMode.SmoothLineWithPoints,
            _ => RtaDisplayLineMode.SmoothLine,
        };

        return true;
    }
}
