/*
 * Maps the RTA level-mode enum to UI, log and status strings and parses those strings back.
 * RelativeNormalized is the fallback for any value the switches don't name. ToUiLabel and TryParse
 * share the label constants, so a label shown in the UI parses back to the same mode.
 */
using MineLix.Models;

namespace MineLix.Services.Analysis;

/// <summary>Quy đổi tên UI ↔ enum cho Level mode trên RTA.</summary>
public static class RtaDisplayLevelModeHelper
{
    public const string RelativeUiLabel = "Relative 0 dB";
    public const string AbsoluteUiLabel = "Absolute dBFS";

    public static string ToUiLabel(RtaDisplayLevelMode mode) =>
        mode switch
        {
            RtaDisplayLevelMode.AbsoluteDbfsBand => AbsoluteUiLabel,
            RtaDisplayLevelMode.RelativeNormalized => RelativeUiLabel,
            _ => RelativeUiLabel,
        };

    public static string ToLogLabel(RtaDisplayLevelMode mode) =>
        mode switch
        {
            RtaDisplayLevelMode.AbsoluteDbfsBand => nameof(RtaDisplayLevelMode.AbsoluteDbfsBand),
            RtaDisplayLevelMode.RelativeNormalized => nameof(RtaDisplayLevelMode.RelativeNormalized),
            _ => nameof(RtaDisplayLevelMode.RelativeNormalized),
        };

    /// <summary>
    /// The relative snippet formats its reference band with the "0" format, giving "relative 0 dB,
    /// ref 500 Hz–4 kHz".
    /// </summary>
    public static string ToStatusSnippet(RtaDisplayLevelMode mode) =>
        mode switch
        {
            RtaDisplayLevelMode.AbsoluteDbfsBand => "absolute dBFS/band",
            RtaDisplayLevelMode.RelativeNormalized =>
                $"relative 0 dB, ref {500.0:0} Hz–{4000.0 / 1000.0:0} kHz",
            _ => "relative 0 dB",
        };

    /// <summary>
    /// Blank input sets RelativeNormalized and returns false. Otherwise enum names match
    /// case-insensitively first, then the trimmed UI labels or the short words, and any other
    /// non-blank text still yields RelativeNormalized and returns true.
    /// </summary>
    public static bool TryParse(string? value, out RtaDisplayLevelMode mode)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            mode = RtaDisplayLevelMode.RelativeNormalized;
            return false;
        }

        if (Enum.TryParse(value, ignoreCase: true, out mode))
            return true;

        mode = value.Trim() switch
        {
            RelativeUiLabel or "Relative" => RtaDisplayLevelMode.RelativeNormalized,
            AbsoluteUiLabel or "Absolute" => RtaDisplayLevelMode.AbsoluteDbfsBand,
            _ => RtaDisplayLevelMode.RelativeNormalized,
        };

        return true;
    }
}
