using MineLix.Models;

namespace MineLix.Services.Analysis;

/// <summary>Quyết định vẽ RTA qua mic — gate tối thiểu (ambient / server-log).</summary>
public static class RtaDisplaySignalGateHelper
{
    /// <summary>Pink spectrum — điều kiện tối thiểu để vẽ đường RTA.</summary>
    public static bool IsMicTrustedForRtaDisplay(LiveSignalBand micBand) =>
        micBand == LiveSignalBand.Good;

    /// <summary>Tiếng ồn phòng — cho vẽ khi mic hữu dụng (Low trở lên, dưới HIGH).</summary>
    public static bool IsMicTrustedForAmbientRtaDisplay(LiveSignalBand micBand) =>
        micBand is LiveSignalBand.Good or LiveSignalBand.Low;

    /// <summary>Tạm dừng RTA (analysis thoáng qua) — chưa áp dụng cho vẽ bám mic.</summary>
    public static bool IsMicInvalidForRtaDisplay(LiveSignalBand micBand) =>
        micBand is LiveSignalBand.NoSignal or LiveSignalBand.Clip;

    /// <summary>
    /// Only NoSignal, Low, Clip and High get their own tags. Good and anything else log "OK".
    /// </summary>
    public static string ToLogMicState(LiveSignalBand micBand) =>
        micBand switch
        {
            LiveSignalBand.NoSignal => "OFF",
            LiveSignalBand.Low => "LOW",
            LiveSignalBand.Clip => "CLIP",
            LiveSignalBand.High => "HOT",
            _ => "OK",
        };

    /// <summary>
    /// High has no message of its own and gets the generic pause text. High also passes neither
    /// trust check.
    /// </summary>
    public static string ToPauseMessage(LiveSignalBand micBand) =>
        micBand switch
        {
            LiveSignalBand.NoSignal => "RTA chờ tín hiệu MIC hợp lệ…",
            LiveSignalBand.Low => "MIC thấp — RTA ồn vẫn vẽ; tăng gain (~−20 dBFS) để đo pink chính xác.",
            LiveSignalBand.Clip => "MIC clipping — giảm gain trước khi đo.",
            _ => "RTA tạm dừng.",
        };
}
