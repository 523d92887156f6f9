using MineLix.Models;

namespace MineLix.Services.Ui;

/// <summary>
/// Sub-woofer evaluation policy for the quick guide.
///
/// Order of checks:
///   REF / MIC levels → running state → fine status → sub band summary (35–140 Hz) →
///   Candidate → Found → Inserted → result quality.
///
/// The sub band mean coherence and coverage decide whether the signal is usable and how good
/// the inserted result is.
/// </summary>
public static class NoiseTfSubEvaluationPolicy
{
    /// <summary>Minimum mean coherence and coverage for a usable sub band.</summary>
    public const double UnstableCoherence = NoiseTfSubSignalQualityPolicy.PreviewCoverageMin;
    /// <summary>Minimum mean coherence for "good" messaging.</summary>
    public const double GoodCoherence = 0.75;
    /// <summary>Minimum mean coherence for "excellent" messaging.</summary>
    public const double VeryGoodCoherence = 0.9;

    /// <summary>
    /// One UI state for the guide. DotBrushHex is a "#RRGGBB" colour string.
    /// </summary>
    public readonly record struct Snapshot(
        NoiseTfQuickGuideKind Kind,
        string StatusText,
        string HintText,
        string DotBrushHex);

    /// <param name="subBand">Whole-band summary of the sub evaluation window.</param>
    /// <param name="isInserted">True when the found delay has been inserted.</param>
    /// <param name="fineStatus">Runtime fine run status.</param>
    /// <param name="hasPhaseDisplayData">True when raw phase chart has any plottable series.</param>
    public static Snapshot Resolve(
        bool isNoiseTfRunning,
        double refLevelDbfs,
        double micLevelDbfs,
        NoiseTfBandEvaluationPolicy.BandStats subBand,
        bool hasFound,
        bool isInserted,
        NoiseTfFineRunStatus fineStatus,
        NoiseTfDelayTrust candidateTrust,
        bool hasPhaseDisplayData)
    {
        // REF is checked before MIC, so when both are missing the REF message wins. Levels are
        // only checked while running.
        if (isNoiseTfRunning && NoiseTfQuickGuidePolicy.IsMissingLevel(refLevelDbfs))
        {
            return new Snapshot(
                NoiseTfQuickGuideKind.MissingRef,
                "Kiểm tra tín hiệu REF",
                "Đường tham chiếu chưa đủ mức để đo sub chính xác.",
                "#EF4444");
        }

        if (isNoiseTfRunning && NoiseTfQuickGuidePolicy.IsMissingLevel(micLevelDbfs))
        {
            return new Snapshot(
                NoiseTfQuickGuideKind.MissingMic,
                "Kiểm tra tín hiệu MIC",
                "Kiểm tra micro, gain và tín hiệu từ loa sub.",
                "#EF4444");
        }

        // When not running, Ready is returned whatever the band, found or trust inputs are.
        if (!isNoiseTfRunning)
        {
            return new Snapshot(
                NoiseTfQuickGuideKind.Ready,
                "Sẵn sàng đo",
                "Phát Pink Noise, kiểm tra REF và MIC rồi bấm Đo.",
                "#22C55E");
        }

        // A Rejected fine run overrides band quality and shows Unstable even when the band summary
        // is usable.
        if (fineStatus == NoiseTfFineRunStatus.Rejected)
        {
            return new Snapshot(
                NoiseTfQuickGuideKind.Unstable,
                "Tín hiệu dải sub chưa ổn định",
                "Kiểm tra mức REF, MIC và chỉ đánh giá vùng 35–140 Hz.",
                "#F59E0B");
        }

        // The same 0.6 threshold applies to both mean coherence and coverage. Example: mean 0.8
        // with coverage 0.55 is not usable.
        bool usableForInsert = subBand.IsValid
            && double.IsFinite(subBand.MeanCoherence)
            && subBand.MeanCoherence >= UnstableCoherence
            && subBand.CoverageRatio >= UnstableCoherence;

        // Warmup / no usable band summary — yellow, never a forced green.
        if (!subBand.IsValid || !double.IsFinite(subBand.MeanCoherence))
        {
            return new Snapshot(
                NoiseTfQuickGuideKind.Unstable,
                "Chưa đủ dữ liệu dải sub",
                "Chờ tín hiệu ổn định trong vùng hoạt động của loa sub.",
                "#F59E0B");
        }

        // Here the band is valid and finite but below 0.6 on coherence or coverage.
        if (!usableForInsert)
        {
            return new Snapshot(
                NoiseTfQuickGuideKind.Unstable,
                "Tín hiệu dải sub chưa ổn định",
                "Kiểm tra REF, MIC và mức Pink Noise.",
                "#F59E0B");
        }

        // Candidate messaging.
        if (!hasFound)
        {
            // Trust is checked in order: Trusted, then Preview, then phase data. Any other trust
            // value falls through to the generic waiting message.
            if (candidateTrust == NoiseTfDelayTrust.Trusted)
            {
                return new Snapshot(
                    NoiseTfQuickGuideKind.Receiving,
                    "Đã xác định thời gian sub — bấm Find",
                    "Candidate Trusted. Bấm Find để đóng Found Delay.",
                    "#3B82F6");
            }

            if (candidateTrust == NoiseTfDelayTrust.Preview)
            {
                return new Snapshot(
                    NoiseTfQuickGuideKind.Receiving,
                    "Tín hiệu sub tốt — đang kiểm tra Candidate",
                    "Chờ Candidate ổn định rồi Find khi Trusted.",
                    "#3B82F6");
            }

            if (hasPhaseDisplayData)
            {
                return new Snapshot(
                    NoiseTfQuickGuideKind.Receiving,
                    "Tín hiệu sub tốt",
                    "Raw Phase đã sẵn sàng. Chờ bộ tìm thời gian xác định Candidate.",
                    "#3B82F6");
            }

            return new Snapshot(
                NoiseTfQuickGuideKind.Receiving,
                "Tín hiệu sub tốt — đang xác định thời gian",
                "Chờ thêm dữ liệu để Finder khóa Candidate.",
                "#3B82F6");
        }

        // Found but not yet inserted.
        if (!isInserted)
        {
            return new Snapshot(
                NoiseTfQuickGuideKind.Found,
                "Đã tìm thấy thời gian sub",
                "Bấm Insert để bù thời gian vào đường pha.",
                "#F59E0B");
        }

        // Only the Applied and Converged fine statuses can reach a good result. Any other status ends
        // at the amber Inserted state, however high the coherence.
        var fineOpen = fineStatus == NoiseTfFineRunStatus.Applied || fineStatus == NoiseTfFineRunStatus.Converged;

        // The 0.9 check must come before the 0.75 check, or "very good" is never shown. Example:
        // 0.8 gives "good", 0.92 gives "very good".
        if (fineOpen && subBand.MeanCoherence >= VeryGoodCoherence)
        {
            return new Snapshot(
                NoiseTfQuickGuideKind.GoodResult,
                "Kết quả sub rất tốt",
                "Lưu Snapshot SUB và tiếp tục kiểm tra FULL + SUB.",
                "#22C55E");
        }

        if (fineOpen && subBand.MeanCoherence >= GoodCoherence)
        {
            return new Snapshot(
                NoiseTfQuickGuideKind.GoodResult,
                "Kết quả sub tốt",
                "Có thể lưu Snapshot và so pha tại vùng crossover.",
                "#22C55E");
        }

        return new Snapshot(
            NoiseTfQuickGuideKind.Inserted,
            "Đã bù thời gian sub",
            "So sánh Snapshot FULL và SUB trong vùng 63–100 Hz.",
            "#F59E0B");
    }
}
