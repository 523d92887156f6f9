/*
 * Picks one status card for the Find Delay panel from run state, input levels, coherence and delay
 * progress, and returns its kind, two text lines and a dot color as hex. The Sub preset is handed
 * entirely to NoiseTfSubEvaluationPolicy. Otherwise the checks run in a fixed order and the first
 * match wins: missing REF outranks missing MIC, both outrank instability, and these three apply
 * only while running. After that the card follows the workflow: Ready, Receiving, Found, then
 * GoodResult or Inserted.
 */
using MineLix.Models;

namespace MineLix.Services.Ui;

/// <summary>
/// Pure mapping from Find Delay panel state + live meters to a beginner-facing quick-guide card.
/// WPF supplies hex tokens; tests assert kinds and copy without UI types.
/// </summary>
public static class NoiseTfQuickGuidePolicy
{
    /// <summary>
    /// Levels below this, or non-finite, count as no signal; exactly -70 dBFS counts as present.
    /// </summary>
    public const double MissingLevelDbfs = -70.0;

    public const string Title = "HƯỚNG DẪN NHANH";

    public const string BrushGreen = "#22C55E";
    public const string BrushYellow = "#F59E0B";
    public const string BrushRed = "#EF4444";
    public const string BrushBlue = "#3B82F6";

    public readonly record struct Snapshot(
        NoiseTfQuickGuideKind Kind,
        string StatusText,
        string HintText,
        string DotBrushHex);

    public static Snapshot Resolve(
        bool isNoiseTfRunning,
        double refLevelDbfs,
        double micLevelDbfs,
        double coherenceMeanGamma2,
        bool hasFound,
        bool isInserted,
        NoiseTfFineRunStatus fineStatus,
        NoiseTfDelayTrust trust,
        NoiseTfOperatorPreset preset = NoiseTfOperatorPreset.Full,
        NoiseTfBandEvaluationPolicy.BandStats? subBand = null,
        bool hasPhaseDisplayData = false)
    {
        if (preset == NoiseTfOperatorPreset.Sub)
        {
            // A null subBand reaches the Sub policy as a default BandStats value.
            var evalResult = NoiseTfSubEvaluationPolicy.Resolve(
                isNoiseTfRunning,
                refLevelDbfs,
                micLevelDbfs,
                subBand.GetValueOrDefault(),
                hasFound,
                isInserted,
                fineStatus,
                trust,
                hasPhaseDisplayData);
            return new Snapshot(evalResult.Kind, evalResult.StatusText, evalResult.HintText, evalResult.DotBrushHex);
        }

        if (isNoiseTfRunning && IsMissingLevel(refLevelDbfs))
        {
            return new Snapshot(
                NoiseTfQuickGuideKind.MissingRef,
                "Thiếu tín hiệu REF",
                "Kiểm tra đường loopback hoặc ngõ REF.",
                BrushRed);
        }

        if (isNoiseTfRunning && IsMissingLevel(micLevelDbfs))
        {
            return new Snapshot(
                NoiseTfQuickGuideKind.MissingMic,
                "Thiếu tín hiệu MIC",
                "Kiểm tra micro, phantom và ngõ vào MIC.",
                BrushRed);
        }

        if (isNoiseTfRunning && IsUnstable(coherenceMeanGamma2, trust, fineStatus))
        {
            return new Snapshot(
                NoiseTfQuickGuideKind.Unstable,
                "Tín hiệu chưa ổn định",
                "Kiểm tra mức REF, MIC và giảm tiếng ồn xung quanh.",
                BrushYellow);
        }

        // Reached whenever the run is stopped, whatever hasFound or isInserted say.
        if (!isNoiseTfRunning)
        {
            return new Snapshot(
                NoiseTfQuickGuideKind.Ready,
                "Sẵn sàng đo",
                "Phát Pink Noise, kiểm tra REF và MIC rồi bấm Đo.",
                BrushGreen);
        }

        // Running with healthy levels and coherence, but no delay found yet.
        if (!hasFound)
        {
            return new Snapshot(
                NoiseTfQuickGuideKind.Receiving,
                "Đang nhận tín hiệu",
                "Chờ tín hiệu ổn định rồi bấm Find.",
                BrushBlue);
        }

        if (!isInserted)
        {
            return new Snapshot(
                NoiseTfQuickGuideKind.Found,
                "Đã tìm thấy thời gian",
                "Bấm Insert để bù thời gian vào đường pha.",
                BrushYellow);
        }

        // The pattern tests only fineStatus. A good result needs Applied or Converged and also
        // Trusted; otherwise the card asks for Fine.
        if (fineStatus is NoiseTfFineRunStatus.Applied or NoiseTfFineRunStatus.Converged
            && trust == NoiseTfDelayTrust.Trusted)
        {
            return new Snapshot(
                NoiseTfQuickGuideKind.GoodResult,
                "Kết quả đo tốt",
                "Có thể lưu Snapshot hoặc tiếp tục đo vị trí khác.",
                BrushGreen);
        }

        // Inserted, but Fine has not produced a trusted Applied or Converged result.
        return new Snapshot(
            NoiseTfQuickGuideKind.Inserted,
            "Đã bù thời gian",
            "Bấm Fine để tinh chỉnh đường pha.",
            BrushYellow);
    }

    public static bool IsMissingLevel(double levelDbfs)
        => !double.IsFinite(levelDbfs) || levelDbfs < MissingLevelDbfs;

    public static bool IsUnstable(
        double coherenceMeanGamma2,
        NoiseTfDelayTrust trust,
        NoiseTfFineRunStatus fineStatus)
    {
        // A rejected Fine run counts as unstable whatever the coherence.
        if (fineStatus == NoiseTfFineRunStatus.Rejected)
        {
            return true;
        }

        // Only a finite mean coherence strictly between 0 and 0.6 flags instability; 0, NaN and
        // negative values leave the decision to the other tests.
        if (double.IsFinite(coherenceMeanGamma2)
            && coherenceMeanGamma2 > 0.0
            && coherenceMeanGamma2 < 0.6)
        {
            return true;
        }

        return false;
    }
}
