/*
 * Turns a two-speaker alignment result or mode into wizard text for Auto Align. A failed result
 * yields its own error message or a fixed fallback, and a successful one yields a five-line
 * preview.
 */
using MineLix.Models;

namespace MineLix.Services.Alignment;

/// <summary>Wizard copy for Auto Align preview and mode hints.</summary>
public static class AlignmentPreviewService
{
    public static string BuildPreviewNote(TwoSpeakerAlignResult result)
    {
        if (!result.Success)
            return result.ErrorMessage ?? "Chưa có preview.";

        // Band is read null-conditionally, so a result without a band leaves that line with only
        // its label.
        return $"Preview Auto Align — {result.Speaker1Name} vs {result.Speaker2Name}\n" +
               $"Vùng {result.Band?.Display}\n" +
               $"{result.RecommendationLine}\n" +
               $"Residual {result.ResidualBeforeDeg:0.#}° → {result.ResidualAfterDeg:0.#}°\n" +
               $"Không sửa Snapshot / Delay Noise TF.";
    }

    /// <summary>
    /// Only FullSubFar4to10m gets its own hint, and every other mode shares the snapshot-only text.
    /// </summary>
    public static string BuildFarModeHint(TwoSpeakerAlignMode mode)
    {
        if (mode != TwoSpeakerAlignMode.FullSubFar4to10m)
            return "Chế độ Auto Align chỉ đọc Snapshot; không thay Find/Insert/Fine trên phép đo chính.";

        return "Chế độ Full–Sub xa 4–10 m: engine quét mở rộng (±40 ms), Fine quanh candidate, thử polarity — không đổi Find Noise TF.";
    }
}
