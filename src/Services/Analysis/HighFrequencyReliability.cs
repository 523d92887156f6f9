/*
 * Flags treble measurements whose 10–16 kHz band looks unreliable, and returns warning and advice
 * text without changing the curve. Evaluate takes paired frequency (f) and dB (d) arrays and
 * derives an effective Nyquist. It measures four bands with MeanRippleStdInRange: 1–4 kHz, 4–8
 * kHz, 8–10 kHz, and 10 kHz up to the treble ceiling. It then compares their means and the top
 * band's spread against fixed dB thresholds. Capture-rate limits and inter-pass disagreement are
 * merged into one Suspected flag. That flag picks the reason, the note and the confidence strings.
 */
namespace MineLix.Services.Analysis;

/// <summary>
/// Phát hiện sweep HF bất thường — thường do chưa route mic / digital cap / đặt mic không đúng (10–16 kHz).
/// Không đổi curve; chỉ hiển thị cảnh báo & gợi ý capture/placement.
/// Phân tích riêng nửa trên spectrum (8–10 kHz và 10 kHz–Nyquist), ripple std, gợi ý tính đáng tin cậy.
/// </summary>
public static class HighFrequencyReliability
{
    /// <summary>
    /// Every field is display text except Suspected. ConfidenceScore is the "HF confidence: …"
    /// label, not a number.
    /// </summary>
    public readonly record struct Result(
        bool Suspected,
        string Reason,
        string HfReliabilityText,
        string PlacementNote,
        string ConfidenceScore);

    /// <param name="nyquistHz">Nếu &gt; 1 thì dùng làm biên trên miền tin cậy (vd 48k → 24k). 0 = suy từ sample rate capture.</param>
    /// <param name="interPassHfMeanAbsDiffDb">Độ lệch TB |A−B| trên 16–20 kHz (inter-pass); &lt; 0 = không có A/B HF.</param>
    public static Result Evaluate(
        double[] f,
        double[] d,
        int liveCaptureSampleRateOrZero,
        int measureCaptureSampleRateFallback,
        double nyquistHz = 0,
        double interPassHfMeanAbsDiffDb = -1)
    {
        // Mismatched, missing or short inputs (fewer than 32 points) return a neutral result with
        // Suspected false, so callers never need to null-check.
        if (f == null || d == null || f.Length != d.Length || f.Length < 32)
        {
            return new Result(
                Suspected: false,
                Reason: string.Empty,
                HfReliabilityText: "—",
                PlacementNote: "Đo sweep/pink lại để đánh giá độ tin cậy dải trép.",
                ConfidenceScore: "—");
        }

        // A positive live capture rate wins over the measurement fallback. If both are zero or
        // less, the rate stays unknown and the sample-rate checks below are skipped.
        var effectiveSampleRate = liveCaptureSampleRateOrZero > 0
            ? liveCaptureSampleRateOrZero
            : measureCaptureSampleRateFallback;

        // Lower-mid in-band anchor: giúp nhận diện trường hợp 10–16 kHz thực sự sụp sâu hơn upper-mid.
        // Biên trên trép: min(16k, Nyquist×0.96) — tránh diễn giải sai dải trên Nyquist / mirror.
        var nyquist = nyquistHz > 1
            ? nyquistHz
            : effectiveSampleRate > 0
                ? effectiveSampleRate * 0.5
                : 0d;
        // The treble ceiling is 16 kHz unless 0.96 of Nyquist is lower. At 44.1 kHz, Nyquist 22050
        // × 0.96 = 21168, so the ceiling stays 16000. At 22.05 kHz, it becomes 10584, which caps
        // upperMidHi at 10000 but leaves midLateHi at 8000.
        var hfUpper = nyquist > 1 ? Math.Min(16_000d, nyquist * 0.96) : 16_000d;
        var upperMidHi = Math.Min(10_000d, hfUpper);
        var midLateHi = Math.Min(8000d, hfUpper);

        var mid = MeanRippleStdInRange(f, d, 1000, 4000);
        var midLate = MeanRippleStdInRange(f, d, 4000, midLateHi);
        var upperMid = MeanRippleStdInRange(f, d, 8000, upperMidHi);
        var top = MeanRippleStdInRange(f, d, 10_000, hfUpper);
        // At 16 kHz capture, the ceiling is 7680, so the 10 kHz-to-ceiling range is empty, top.n
        // is 0 and this branch returns. Eight points are also required in 1–4 kHz.
        if (mid.n < 8 || top.n < 8)
        {
            return new Result(
                Suspected: false,
                Reason: string.Empty,
                HfReliabilityText: "Không đủ điểm 10–16 kHz",
                PlacementNote: "Tăng sample rate capture (44.1/48 kHz) và đo lại để đánh giá trép.",
                ConfidenceScore: "HF confidence: —");
        }

        var topRelMid = top.mean - mid.mean;
        var topRelLateMid = top.mean - midLate.mean;
        // A population std above 6.5 dB in the top band counts as unstable on its own, even with a
        // normal mean level.
        var highUnstable = top.std > 6.5;
        var topMuchBelowUpperAfterDrop = upperMid.n >= 4
                                         && top.n >= 4
                                         && upperMid.mean - top.mean > 9.0
                                         && top.mean < midLate.mean - 6.0;
        var topMuchBelowMidLate = midLate.n >= 4
                                  && top.n >= 4
                                  && midLate.mean - top.mean > 11.0
                                  && top.mean < -26.0;
        var severeCollapse = top.mean < -30.0 && mid.mean > -22 && midLate.mean > top.mean + 7.5;
        // Example: mid −20, midLate −22, top −35 gives −15 and −13, which meets the stricter first
        // pair. A milder drop of −11/−9 still meets the second pair.
        var dropVsMid = (topRelMid < -14.0 && topRelLateMid < -11.0) || (topRelMid < -10.5 && topRelLateMid < -8.5);
        var suspected = dropVsMid || topMuchBelowUpperAfterDrop || topMuchBelowMidLate || severeCollapse;

        var sampleRateLowForHfNyquist = effectiveSampleRate > 0 && effectiveSampleRate < 44100;
        var nyquistLimited = nyquist > 1 && nyquist < 12_000;
        // Negative input means no A/B data, so only a measured mean difference above 3.2 dB sets
        // this.
        var interPassHfUnstable = interPassHfMeanAbsDiffDb >= 0 && interPassHfMeanAbsDiffDb > 3.2;
        var suspectedFinal = suspected || highUnstable || sampleRateLowForHfNyquist || nyquistLimited || interPassHfUnstable;

        // The reason reports only the first true condition, in this priority: inter-pass, low
        // sample rate, Nyquist limit, drop versus mid, drop versus 8–10 kHz, drop versus 4–8 kHz,
        // collapse, ripple. It is empty if none are true.
        var reason = interPassHfUnstable
            ? $"HF không nhất quán giữa các pass (~{interPassHfMeanAbsDiffDb:0.#} dB TB)"
            : sampleRateLowForHfNyquist
                ? $"sample rate thu {effectiveSampleRate} Hz (Nyquist ~{effectiveSampleRate * 0.5:0} Hz) — giới hạn vật lý HF"
                : nyquistLimited
                    ? $"Nyquist ~{nyquist:0} Hz — dữ liệu HF trên đồ thị/chỉnh sửa bị giới hạn"
                    : dropVsMid
                        ? $"10–16 kHz thấp hơn 1–4 kHz {Math.Abs(topRelMid):0.#} dB"
                        : topMuchBelowUpperAfterDrop
                            ? $"tụt mạnh 10–16 kHz so với 8–10 kHz (~{upperMid.mean - top.mean:0.#} dB)"
                            : topMuchBelowMidLate
                                ? $"10–16 kHz sụt so với 4–8 kHz (~{midLate.mean - top.mean:0.#} dB) — dễ boost sai 6–9 kHz"
                                : severeCollapse
                                    ? "10–16 kHz gần sàn nhiễu trong khi mid còn ổn"
                                    : highUnstable
                                        ? $"HF ripple/noise cao (std {top.std:0.#} dB)"
                                        : string.Empty;

        var confidenceScore = suspectedFinal ? "HF confidence: Low" : "HF confidence: OK";
        var note = suspectedFinal
            ? "Kiểm tra input device mode (disable AGC/noise suppression), routing, và vị trí mic/hướng mic."
            : "HF ổn định theo đo hiện tại.";
        // The top band has at least 8 points here, so std is finite. A perfectly flat band (std 0)
        // still shows the dash.
        var hfText = top.std > 0 && top.std < 999
            ? $"HF ripple std: {top.std:0.#} dB (10 kHz–Nyquist)"
            : "HF ripple std: —";

        return new Result(suspectedFinal, reason, hfText, note, confidenceScore);
    }

    internal static bool InRange(double hz, double lo, double hi) => hz >= lo && hz <= hi;

    /// <summary>
    /// The bounds are inclusive at both ends, and NaN or infinite dB values are ignored in both
    /// passes. The first pass finds the mean, and the second gives the population std (divided by
    /// count). For example, −20, −22, −24 gives mean −22 and std √(8/3) ≈ 1.63. An empty range
    /// returns NaN, NaN and 0.
    /// </summary>
    internal static (double mean, double std, int n) MeanRippleStdInRange(double[] fHz, double[] db, double lo, double hi)
    {
        var sum = 0.0;
        var count = 0;
        for (var i = 0; i < fHz.Length; i++)
        {
            if (!InRange(fHz[i], lo, hi))
            {
                continue;
            }

            if (!double.IsFinite(db[i]))
            {
                continue;
            }

            sum += db[i];
            count++;
        }

        if (count == 0)
        {
            return (double.NaN, double.NaN, 0);
        }

        var mean = sum / count;
        var ss = 0.0;
        for (var i = 0; i < fHz.Length; i++)
        {
            if (!InRange(fHz[i], lo, hi))
            {
                continue;
            }

            if (!double.IsFinite(db[i]))
            {
                continue;
            }

            var x = db[i] - mean;
            ss += x * x;
        }

        var std = Math.Sqrt(ss / count);

        return (mean, std, count);
    }
}
