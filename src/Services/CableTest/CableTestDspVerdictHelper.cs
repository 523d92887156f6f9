/*
 * Decides the pass/check/fail verdict for ExternalDsp cable tests and the operator-facing signal
 * and response texts. The small predicates read a CableSweepTestResult and are shared by the
 * override, the verdict and the display methods. ComputeDspVerdict first applies
 * ApplyAnalyzerSignalOverrides, so a good analyzer capture can mark the signal adequate before any
 * reason is judged. Hard problems are collected as fails and softer findings as evidence. The
 * verdict is Fail if any fail exists, else Check if any evidence exists, else Pass, and a final
 * gate can still lower Pass to Check.
 */
using MineLix.Models;

namespace MineLix.Services.CableTest;

/// <summary>v1.4.7 — DSP-only verdict + Output Analyzer signal display override.</summary>
public static class CableTestDspVerdictHelper
{
    public const double MinPassDelayMs = 0.05;
    /// <summary>
    /// A GCC score at or above this counts as good confidence even without a "Good" label.
    /// </summary>
    public const double MinGccScoreForPass = 0.12;

    public static bool IsDspMode(CableTestMode mode) => mode == CableTestMode.ExternalDsp;

    public static bool HasMeasuredDelay(CableSweepTestResult r) =>
        r.IncrementalDspDelayMs is { } ms && double.IsFinite(ms);

    /// <summary>
    /// Accepts either the label (case-insensitive) or the numeric score, so a result whose label is
    /// missing can still qualify.
    /// </summary>
    public static bool HasGoodConfidence(CableSweepTestResult r) =>
        string.Equals(r.DspDelayConfidence, "Good", StringComparison.OrdinalIgnoreCase)
        || r.DspGccScore >= MinGccScoreForPass;

    /// <summary>
    /// Fair is the wider band: good, a "Fair" label, or a score of at least 0.08.
    /// </summary>
    public static bool HasFairOrBetterConfidence(CableSweepTestResult r) =>
        HasGoodConfidence(r)
        || string.Equals(r.DspDelayConfidence, "Fair", StringComparison.OrdinalIgnoreCase)
        || r.DspGccScore >= 0.08;

    /// <summary>
    /// Needs at least 32 response frequency points plus either an SNR of at least 15 dB or a
    /// measured delay.
    /// </summary>
    public static bool HasUsableAnalyzerCapture(CableSweepTestResult r) =>
        r.ResponseFrequencyHz is { Length: >= 32 }
        && (
            (double.IsFinite(r.SnrDb) && r.SnrDb >= 15.0)
            || (double.IsFinite(r.CableSnrDb) && r.CableSnrDb >= 15.0)
            || HasMeasuredDelay(r));

    /// <summary>
    /// Used by both the override and the display methods, so the shown signal and the verdict
    /// agree.
    /// </summary>
    public static bool ShouldDisplaySignalAdequate(CableSweepTestResult r) =>
        IsDspMode(r.Mode)
        && HasUsableAnalyzerCapture(r)
        && (HasMeasuredDelay(r) || HasFairOrBetterConfidence(r));

    /// <summary>Pass requires good response & noise — not IN-capture IR SNR alone.</summary>
    public static bool IsResponseGood(CableSweepTestResult r) =>
        r.ResponseQuality == CableResponseQuality.Good
        && r.BandwidthStatus == CableBandwidthStatus.Ok
        && r.NoiseStatus == CableNoiseStatus.Good;

    /// <summary>
    /// A Good or Fair response passes only if bandwidth loss is not severe.
    /// </summary>
    public static bool IsResponseUsable(CableSweepTestResult r) =>
        r.ResponseQuality is CableResponseQuality.Good or CableResponseQuality.Fair
        && !CableTestVerdict.IsSevereBandwidthLossPublic(r);

    public static CableSweepTestResult ApplyAnalyzerSignalOverrides(CableSweepTestResult result)
    {
        // Results outside DSP mode, or without an adequate analyzer capture, are returned
        // unchanged.
        if (!IsDspMode(result.Mode) || !ShouldDisplaySignalAdequate(result))
            return result;

        var oldSignal = result.SignalStatus;
        var oldIn = result.InSignalStatus;
        // Returns a copy through `with`, so the caller's original result is left unchanged.
        var updated = result with
        {
            SignalStatus = CableSignalStatus.Ok,
            InSignalStatus = result.InSignalStatus is
                CableTestSignalChannelStatus.Missing
                or CableTestSignalChannelStatus.Low
                or CableTestSignalChannelStatus.Low
                    ? CableTestSignalChannelStatus.Good
                    : result.InSignalStatus,
        };
        // Logs only when the override actually changed a status.
        if (oldSignal != updated.SignalStatus || oldIn != updated.InSignalStatus)
        {
            Diagnostics.DiagnosticLog.CableTest(
                $"dsp_signal_override reason=AnalyzerValid oldSignal={oldSignal} newSignal={updated.SignalStatus} "
                + $"oldIn={oldIn} newIn={updated.InSignalStatus}");
        }

        return updated;
    }

    /// <summary>Pass requires measured delay, good confidence and no fail or check reasons.</summary>
    public static CableTestVerdict.VerdictDecision ComputeDspVerdict(CableSweepTestResult result)
    {
        // Overrides come first so that clipping and no-capture checks see the adjusted signal
        // statuses.
        result = ApplyAnalyzerSignalOverrides(result);
        var fails = new List<string>();
        var evidence = new List<string>();

        // A missing baseline is only evidence and alone gives Check, not Fail.
        if (!result.InterfaceBaselineMatched)
            evidence.Add("BaselineOptional");
        if (result.LevelStatus == CableLevelStatus.Hot
            || result.InSignalStatus == CableTestSignalChannelStatus.Clipping
            || result.OutSignalStatus == CableTestSignalChannelStatus.Clipping)
        {
            fails.Add("Clipping");
        }

        // NoCapture needs both an unusable capture and a NoSignal status.
        if (!HasUsableAnalyzerCapture(result) && result.SignalStatus == CableSignalStatus.NoSignal)
            fails.Add("NoCapture");

        // NoDelay is added only when no earlier fail exists, so clipping or no-capture stays the
        // sole reported cause. Delays over 50 ms become evidence whose name depends on interface
        // calibration.
        if (!HasMeasuredDelay(result) && fails.Count == 0)
            fails.Add("NoDelay");
        else if (HasMeasuredDelay(result)
                 && result.IncrementalDspDelayMs is > 50.0
                 && result.IsInterfaceDelayCalibrated)
        {
            evidence.Add("DelayOutOfRange");
        }
        else if (HasMeasuredDelay(result)
                 && result.IncrementalDspDelayMs is > 50.0
                 && !result.IsInterfaceDelayCalibrated)
        {
            evidence.Add("LargePathDelayOptionalBaseline");
        }

        if (result.DspDelayZeroSuspect)
            evidence.Add("ZeroDelaySuspect");

        if (CableTestVerdict.IsSevereBandwidthLossPublic(result))
            fails.Add("BandwidthLossSevere");

        // A severe response is forgiven when delay confidence is good.
        if (result.ResponseQuality == CableResponseQuality.Severe && !HasGoodConfidence(result))
            fails.Add("ResponseQualitySevere");

        // Quality evidence is gathered only when a delay exists and nothing has failed; a reversed
        // phase replaces the noise, bandwidth and response checks.
        if (HasMeasuredDelay(result) && HasGoodConfidence(result) && fails.Count == 0)
        {
            if (result.PhaseStatus == CablePhaseStatus.Reverse)
                evidence.Add("PhaseReverse");
            else if (!IsResponseGood(result))
            {
                if (result.NoiseStatus == CableNoiseStatus.Noisy)
                    evidence.Add("NoiseNoisy");
                if (result.BandwidthStatus == CableBandwidthStatus.Loss)
                    evidence.Add("BandwidthLoss");
                if (result.ResponseQuality == CableResponseQuality.Noisy)
                    evidence.Add("ResponseNoisy");
            }
            if (result.LevelStatus == CableLevelStatus.Weak)
                evidence.Add("LevelWeak");
            if (!HasGoodConfidence(result) && HasFairOrBetterConfidence(result))
                evidence.Add("ConfidenceFair");
        }
        else if (HasMeasuredDelay(result) && HasFairOrBetterConfidence(result) && fails.Count == 0)
        {
            // Fair confidence always adds evidence here, so this path never yields Pass.
            evidence.Add("ConfidenceFair");
            if (result.NoiseStatus == CableNoiseStatus.Noisy)
                evidence.Add("NoiseNoisy");
        }

        var overall = fails.Count > 0
            ? CableOverallResult.Fail
            : evidence.Count > 0
                ? CableOverallResult.Check
                : CableOverallResult.Pass;

        // Final gate: a Pass without measured delay, good confidence, normal phase and a usable
        // response becomes Check. For example, a measured delay with a score of 0.05, no label and
        // no fails adds no evidence, yet ends as Check.
        if (overall == CableOverallResult.Pass
            && !(HasMeasuredDelay(result)
                 && HasGoodConfidence(result)
                 && result.PhaseStatus == CablePhaseStatus.Normal
                 && IsResponseUsable(result)))
        {
            overall = CableOverallResult.Check;
        }

        // The reason joins the reasons of the deciding list with "|", e.g.
        // "ConfidenceFair|NoiseNoisy".
        var reason = fails.Count > 0
            ? string.Join("|", fails)
            : evidence.Count > 0
                ? string.Join("|", evidence)
                : "DspAllOk";
        var delayMs = result.IncrementalDspDelayMs ?? double.NaN;
        Diagnostics.DiagnosticLog.CableTest(
            $"dsp_verdict_compute delayMs={(double.IsFinite(delayMs) ? delayMs : double.NaN):F2} "
            + $"confidence={result.DspDelayConfidence} phase={result.PhaseStatus} "
            + $"response={result.ResponseQuality} final={CableTestDisplayHelper.VerdictLogTag(overall)}");
        return new CableTestVerdict.VerdictDecision(overall, reason, fails, evidence);
    }

    /// <summary>
    /// The guarded Check arm must come before the general Check arm, or the message about a large
    /// uncalibrated delay would never be chosen; unlisted results give an empty string.
    /// </summary>
    public static string GetDspSummary(CableSweepTestResult r) => r.Result switch
    {
        CableOverallResult.Pass => "Đã đo được độ trễ DSP.",
        CableOverallResult.Check when !r.IsInterfaceDelayCalibrated
                                      && r.IncrementalDspDelayMs is > 50.0 =>
            "Raw delay lớn là latency card. Cần kênh REF (như Sweep) hoặc Calibrate Baseline để lấy delay DSP thật.",
        CableOverallResult.Check => "Đo được delay — kiểm tra lại tín hiệu/routing nếu cần.",
        CableOverallResult.Fail =>
            "Không đo được delay DSP. Kiểm tra OUT → DSP IN → DSP OUT → IN.",
        _ => string.Empty,
    };

    public static string OverlayTitle => "KẾT QUẢ ĐO DSP";

    public static string SignalDisplayText(CableSweepTestResult? r)
    {
        if (r is null)
            return "—";
        // A null result shows "—"; an adequate capture overrides the stored status text.
        return ShouldDisplaySignalAdequate(r) ? "Đủ" : CableTestDisplayHelper.SignalText(r.SignalStatus);
    }

    public static OperatorStatusKind SignalDisplayKind(CableSweepTestResult? r)
    {
        if (r is null)
            return OperatorStatusKind.Unknown;
        return ShouldDisplaySignalAdequate(r)
            ? OperatorStatusKind.Ready
            : CableTestDisplayHelper.SignalKind(r.SignalStatus);
    }

    public static string ResponseDisplayText(CableSweepTestResult? r)
    {
        if (r is null)
            return "—";
        // A non-blank response summary is preferred over the bandwidth status text.
        return string.IsNullOrWhiteSpace(r.ResponseSummary)
            ? CableTestDisplayHelper.BandwidthText(r.BandwidthStatus)
            : r.ResponseSummary;
    }
}
