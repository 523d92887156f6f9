using MineLix.Models;

namespace MineLix.Services.Alignment;

/// <summary>
/// Ngưỡng cường độ nhãn invert/non-invert — <b>không</b> ảnh hưởng slopeDirection hay bestRC.
/// Hiệu chỉnh dần khi có thêm mẫu thực tế; không phỏng đoán từ comb/correlation thấp.
/// </summary>
public static class FullSubPhaseAlignConfidencePolicy
{
    public const double TrustedCoverage = 0.75;
    public const double GoodCoverage = 0.60;
    public const double TrustedMeanAfterDeg = 25.0;
    public const double GoodMeanAfterDeg = 45.0;
    public const double MinCoherence = 0.35;
    public const double AmbiguityScoreGap = 0.04;
    /// <summary>Lệch nhiều mili-giây so với Found hoặc delay +180 đổi chiều — cảnh báo nhãn.</summary>
    public const double PriorMismatchMs = 4.0;

    /// <summary>
    /// Order matters. The Insufficient gate runs first, then any ambiguity or weak coverage or mean
    /// forces Low before Trusted or Good is tried. Trusted compares confidence01 against
    /// TrustedCoverage (0.75). For example, coverage 0.8, mean 20° and confidence 0.7 misses
    /// Trusted but is Good.
    /// </summary>
    public static FullSubConfidenceTier ResolveTier(
        double coverage,
        double meanAbsAfterDeg,
        double confidence01,
        bool cycleAmbiguous,
        bool polarityUncertain)
    {
        if (coverage < 0.40 || confidence01 < MinCoherence)
            return FullSubConfidenceTier.Insufficient;

        if (cycleAmbiguous || polarityUncertain
            || coverage < GoodCoverage
            || meanAbsAfterDeg > GoodMeanAfterDeg)
        {
            return FullSubConfidenceTier.Low;
        }

        if (coverage >= TrustedCoverage
            && meanAbsAfterDeg <= TrustedMeanAfterDeg
            && confidence01 >= TrustedCoverage)
        {
            return FullSubConfidenceTier.Trusted;
        }

        if (coverage >= GoodCoverage && meanAbsAfterDeg <= GoodMeanAfterDeg
            && confidence01 >= 0.55)
        {
            return FullSubConfidenceTier.Good;
        }

        // This is reached when confidence01 lies between MinCoherence and 0.55.
        return FullSubConfidenceTier.Low;
    }

    /// <summary>
    /// Any unlisted tier maps to the Insufficient key.
    /// </summary>
    public static string LocKeyForTier(FullSubConfidenceTier tier) => tier switch
    {
        FullSubConfidenceTier.Trusted => "FullSubAlign_Conf_Trusted",
        FullSubConfidenceTier.Good => "FullSubAlign_Conf_Good",
        FullSubConfidenceTier.Low => "FullSubAlign_Conf_Low",
        _ => "FullSubAlign_Conf_Insufficient",
    };
}
