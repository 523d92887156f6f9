/*
 * Decides whether a cable test may start and turns a finished cable sweep result into an overall
 * Pass, Check or Fail verdict with display text. Evaluate checks busy flags in a fixed priority
 * order and reports the first blocker. ComputeOverallVerdict sends DSP-mode results to
 * CableTestDspVerdictHelper and all other modes to a passive rule set that gathers FAIL and CHECK
 * reason tags. ApplyConsistentVerdict wraps that: it skips the verdict when the signal status is
 * Unknown, builds display text, color and summary through CableTestDisplayHelper, and logs each
 * step through DiagnosticLog. Results are records, so every change returns a copy made with a with
 * expression.
 */
using MineLix.Models;
using MineLix.Services.Diagnostics;

namespace MineLix.Services.CableTest;

/// <summary>
/// Gate for starting a cable test: blocks while a test, measurement, sweep finalize/analysis
/// or measure session is still busy.
/// </summary>
public static class CableTestStartGateHelper
{
    public const int TotalTimeoutSeconds = 6;

    /// <summary>Busy flags used to evaluate the Start Test gate.</summary>
    public sealed record Input(
        bool IsCableTestRunning,
        bool IsMeasuring,
        bool IsSweepFinalizeInFlight,
        bool IsSweepAnalysisRunning,
        bool IsMeasureRunGateBusy,
        bool IsPinkRtaLiveActive,
        bool AmbientRtaLiveStreaming);

    /// <summary>Result of evaluating the Start Test gate.</summary>
    public sealed record Result(bool CanStart, string DisabledReason);

    /// <summary>
    /// Flags are tested in priority order and the first true one wins, so only one reason is
    /// reported. For example, with both IsMeasuring and IsSweepAnalysisRunning set, the caller sees
    /// "Stop measurement first."
    /// </summary>
    public static Result Evaluate(Input input)
    {
        if (input.IsCableTestRunning)
            return Block("Cable test is already running.");
        if (input.IsMeasuring)
            return Block("Stop measurement first.");
        if (input.IsSweepFinalizeInFlight)
            return Block("Sweep is still finalizing — wait a moment.");
        if (input.IsSweepAnalysisRunning)
            return Block("Sweep analysis busy — wait a moment.");
        if (input.IsMeasureRunGateBusy)
            return Block("Measure session busy — wait for audio engine to finish.");
        // An allowed start carries an empty reason, so callers can show DisabledReason without a
        // null check.
        return new Result(true, string.Empty);
    }

    /// <summary>True when the verdict is Pass, Check or Fail.</summary>
    public static bool IsOverlayVerdictEligible(CableOverallResult result) =>
        result is CableOverallResult.Pass or CableOverallResult.Check or CableOverallResult.Fail;

    private static Result Block(string message) => new Result(false, message);
}

/// <summary>
/// Pure helpers for the overall cable test verdict and its display.
/// </summary>
public static class CableTestVerdict
{
    /// <summary>Verdict decision with reasons for FAIL/CHECK (for CableTest log).</summary>
    public sealed record VerdictDecision(
        CableOverallResult Overall,
        string ConsistencyReason,
        IReadOnlyList<string> FailReasons,
        IReadOnlyList<string> CheckReasons);

    /// <summary>
    /// DSP overall uses DSP-only reasons (sub-status fields are not meaningful for DSP tests).
    /// </summary>
    public static CableTestVerdict.VerdictDecision ComputeOverallVerdict(CableSweepTestResult result)
    {
        // DSP results never reach the passive rules below, because their sub-status fields do not
        // apply there.
        if (CableTestDspVerdictHelper.IsDspMode(result.Mode))
            return CableTestDspVerdictHelper.ComputeDspVerdict(result);
        return ComputePassiveCableVerdict(result);
    }

    /// <summary>Pure deterministic overall verdict for passive cable / RTA modes.</summary>
    internal static CableTestVerdict.VerdictDecision ComputePassiveCableVerdict(CableSweepTestResult result)
    {
        // Every rule adds a tag instead of returning early, so the log and the decision list every
        // problem found, not just the first.
        var failReasons = new List<string>();
        var checkReasons = new List<string>();

        // ── FAIL (hard) ──────────────────────────────────────────────
        if (result.SignalStatus == CableSignalStatus.NoSignal)
            failReasons.Add("NoSignal");
        if (result.InSignalStatus == CableTestSignalChannelStatus.Missing)
            failReasons.Add("InMissing");
        // The tag is built from the enum name, giving "OutMissing" or "OutClipping".
        if (result.OutSignalStatus is CableTestSignalChannelStatus.Missing or CableTestSignalChannelStatus.Clipping)
            failReasons.Add($"Out{result.OutSignalStatus}");
        if (result.InSignalStatus == CableTestSignalChannelStatus.Clipping)
            failReasons.Add("InClipping");
        if (result.LevelStatus == CableLevelStatus.Hot)
            failReasons.Add("LevelHot");
        // A reversed phase fails only in passive cable modes. In other modes it adds no reason
        // here.
        if (PhaseRequired(result.Mode) && result.PhaseStatus == CablePhaseStatus.Reverse)
            failReasons.Add("PhaseReverse");
        // This rule and the BandwidthLoss check below exclude each other. With Loss status, a
        // HighBandDb of -15 fails, while -10 only gives a CHECK.
        if (IsSevereBandwidthLoss(result))
            failReasons.Add("BandwidthLossSevere");
        if (ShouldFailFromResultQuality(result))
            failReasons.Add("ResponseQualitySevere");

        // ── CHECK (soft) ─────────────────────────────────────────────
        if (result.LevelStatus == CableLevelStatus.Weak)
            checkReasons.Add("LevelWeak");
        if (result.NoiseStatus == CableNoiseStatus.Noisy)
            checkReasons.Add("NoiseNoisy");
        // Channel Low/Noisy → CHECK (not FAIL).
        if (result.InSignalStatus is CableTestSignalChannelStatus.Low or CableTestSignalChannelStatus.Noisy)
            checkReasons.Add($"In{result.InSignalStatus}");
        if (result.OutSignalStatus == CableTestSignalChannelStatus.Low)
            checkReasons.Add("OutLow");
        if (result.BandwidthStatus == CableBandwidthStatus.Loss && !IsSevereBandwidthLoss(result))
            checkReasons.Add("BandwidthLoss");
        if (result.ShortStatus == CableShortStatus.Suspect)
            checkReasons.Add("ShortSuspect");
        if (HasCalibrationMismatch(result))
            checkReasons.Add("CalibrationMismatch");
        if (ShouldCheckFromResultQuality(result))
            checkReasons.Add("ResponseQualityCheck");

        // ── CHECK (soft) from non-OK statuses ─────────────────────────
        if (result.OutSignalStatus != CableTestSignalChannelStatus.Good
            && result.OutSignalStatus is not CableTestSignalChannelStatus.Missing
                and not CableTestSignalChannelStatus.Clipping)
        {
            // Any output status other than Good, Missing or Clipping becomes a CHECK tag named
            // "Out" plus the status.
            if (!failReasons.Contains($"Out{result.OutSignalStatus}"))
                checkReasons.Add($"Out{result.OutSignalStatus}");
        }
        // Silence, Missing and Clipping are left out here. The Contains checks stop "InLow" or
        // "InNoisy", already added above, from being listed twice.
        if (result.InSignalStatus != CableTestSignalChannelStatus.Good
            && result.InSignalStatus is not CableTestSignalChannelStatus.Silence
                and not CableTestSignalChannelStatus.Missing
                and not CableTestSignalChannelStatus.Clipping)
        {
            if (!checkReasons.Contains($"In{result.InSignalStatus}")
                && !failReasons.Contains($"In{result.InSignalStatus}"))
                checkReasons.Add($"In{result.InSignalStatus}");
        }

        // This is the fallback: if no rule fired but some main line is not explicitly OK, for
        // example LevelStatus still Unknown, the verdict becomes CHECK. A Pass therefore needs
        // every line to be confirmed good.
        if (failReasons.Count == 0 && checkReasons.Count == 0 && !AllMainLinesOk(result))
            checkReasons.Add("SubStatusIncomplete");

        // Any FAIL reason outranks all CHECK reasons, and Pass needs both lists to be empty.
        var overall = failReasons.Count > 0 ? CableOverallResult.Fail
            : checkReasons.Count > 0 ? CableOverallResult.Check
            : CableOverallResult.Pass;

        // The reasons of the winning tier are joined with "|", for example "LevelWeak|NoiseNoisy".
        // The string is "AllOk" when both lists are empty.
        var reason = failReasons.Count > 0 ? string.Join("|", failReasons)
            : checkReasons.Count > 0 ? string.Join("|", checkReasons)
            : "AllOk";

        DiagnosticLog.CableTest(
            $"verdict_compute subStatuses=signal:{result.SignalStatus} level:{result.LevelStatus} " +
            $"phase:{result.PhaseStatus} noise:{result.NoiseStatus} bw:{result.BandwidthStatus} " +
            $"short:{result.ShortStatus} out:{result.OutSignalStatus} in:{result.InSignalStatus} " +
            $"final={overall} reason={reason}");

        return new CableTestVerdict.VerdictDecision(overall, reason, failReasons, checkReasons);
    }

    /// <summary>
    /// Single place to apply consistency + display (verdictConsistency, displayVerdictMap, summaryMessage).
    /// </summary>
    public static CableSweepTestResult ApplyConsistentVerdict(CableSweepTestResult result)
    {
        // Without a known signal status no verdict is computed. The existing Result is kept and
        // only its text, color and summary are refreshed.
        if (!HasCompleteMeasurementStatuses(result))
            return ApplyDisplayOnly(result);

        // DSP mode: promote signal statuses from the analyzer before computing the verdict.
        if (CableTestDspVerdictHelper.IsDspMode(result.Mode))
            result = CableTestDspVerdictHelper.ApplyAnalyzerSignalOverrides(result);

        // In DSP mode the decision is computed from the copy that carries the analyzer's signal
        // overrides, not from the caller's original.
        var decision = ComputeOverallVerdict(result);
        var overall = decision.Overall;

        // CalibrationMismatch → CHECK when otherwise Pass (passive cable / RTA only).
        if (!CableTestDspVerdictHelper.IsDspMode(result.Mode)
            && HasCalibrationMismatch(result)
            && overall == CableOverallResult.Pass)
        {
            overall = CableOverallResult.Check;
        }

        // Text and color come from the final overall verdict. The summary below is built from a
        // copy with Result set to that verdict, so it never describes the older value.
        var (displayText, displayColor) = CableTestDisplayHelper.VerdictPresentation(overall);

        // DSP mode uses a DSP-specific summary.
        var summaryMessage = CableTestDspVerdictHelper.IsDspMode(result.Mode)
            ? CableTestDspVerdictHelper.GetDspSummary(result with { Result = overall })
            : CableTestDisplayHelper.GetVietnameseSummary(result with { Result = overall });

        if (CableTestDspVerdictHelper.IsDspMode(result.Mode)
            && !string.IsNullOrWhiteSpace(summaryMessage))
        {
            // Only DSP summaries that are not blank are logged. The passive summary is not written
            // to this log.
            DiagnosticLog.CableTest($"dsp_result_message message=\"{summaryMessage}\"");
        }

        DiagnosticLog.CableTest(
            $"verdict_consistency final={CableTestDisplayHelper.VerdictLogTag(overall)} " +
            $"reason={decision.ConsistencyReason}");

        DiagnosticLog.CableTest(
            $"display_vi verdict={CableTestDisplayHelper.VerdictLogTag(overall)}");

        // SignalStatus and InSignalStatus are taken from result, which in DSP mode is the
        // analyzer-overridden copy, so those overrides reach the caller.
        return result with
        {
            Result = overall,
            DisplayVerdictText = displayText,
            DisplayVerdictColor = displayColor,
            SummaryMessage = summaryMessage,
            SignalStatus = result.SignalStatus,
            InSignalStatus = result.InSignalStatus
        };
    }

    /// <summary>For tests only.</summary>
    internal static bool IsSevereBandwidthLossPublic(CableSweepTestResult result) =>
        IsSevereBandwidthLoss(result);

    /// <summary>
    /// Phase counts in the passive cable modes, where a reversed polarity is a wiring fault. The
    /// DSP mode has its own verdict.
    /// </summary>
    private static bool PhaseRequired(CableTestMode mode) => CableTestDelayCalibrationHelper.IsPassiveCableMode(mode);

    /// <summary>
    /// A mismatch needs the interface delay to be calibrated. An uncalibrated result never counts
    /// as mismatched, whatever IsCalibrationMatched holds.
    /// </summary>
    private static bool HasCalibrationMismatch(CableSweepTestResult result) =>
        result.IsInterfaceDelayCalibrated && !result.IsCalibrationMatched;

    /// <summary>
    /// A HighBandDb that is NaN or infinite never counts as severe, so such a loss can only reach
    /// the CHECK tier.
    /// </summary>
    private static bool IsSevereBandwidthLoss(CableSweepTestResult result) =>
        result.BandwidthStatus == CableBandwidthStatus.Loss
        && double.IsFinite(result.HighBandDb)
        && result.HighBandDb < -12;

    /// <summary>
    /// Either SNR figure under 15 dB fails the test, for example a CableSnrDb of 12. Values that
    /// are not finite are ignored rather than treated as low.
    /// </summary>
    private static bool ShouldFailFromResultQuality(CableSweepTestResult result) =>
        result.ResponseQuality == CableResponseQuality.Severe
        || (double.IsFinite(result.CableSnrDb) && result.CableSnrDb < 15)
        || (double.IsFinite(result.SnrDb) && result.SnrDb < 15);

    /// <summary>
    /// Ripple above 6 dB across the response, or above 8 dB at high frequencies, gives a CHECK.
    /// Unstable or Warning quality does the same, while Severe is handled by the FAIL rule.
    /// </summary>
    private static bool ShouldCheckFromResultQuality(CableSweepTestResult result)
    {
        if (result.ResponseQuality is CableResponseQuality.Unstable or CableResponseQuality.Warning)
            return true;
        if (double.IsFinite(result.ResponseRippleDb) && result.ResponseRippleDb > 6)
            return true;
        if (double.IsFinite(result.HighFreqRippleDb) && result.HighFreqRippleDb > 8)
            return true;
        return false;
    }

    /// <summary>
    /// This is the strict all-clear used by the fallback rule. Phase matters only in passive cable
    /// modes, and any short status other than Suspect passes.
    /// </summary>
    private static bool AllMainLinesOk(CableSweepTestResult result) =>
        result.SignalStatus == CableSignalStatus.Ok
        && result.LevelStatus == CableLevelStatus.Ok
        && (!PhaseRequired(result.Mode) || result.PhaseStatus == CablePhaseStatus.Normal)
        && result.NoiseStatus == CableNoiseStatus.Good
        && result.BandwidthStatus == CableBandwidthStatus.Ok
        && result.ShortStatus != CableShortStatus.Suspect
        && result.OutSignalStatus == CableTestSignalChannelStatus.Good
        && result.InSignalStatus == CableTestSignalChannelStatus.Good
        && !HasCalibrationMismatch(result)
        && !ShouldCheckFromResultQuality(result);

    private static bool HasCompleteMeasurementStatuses(CableSweepTestResult result)
    {
        // Only the signal status is required; other statuses may legitimately stay Unknown.
        return result.SignalStatus != CableSignalStatus.Unknown;
    }

    private static CableSweepTestResult ApplyDisplayOnly(CableSweepTestResult result)
    {
        // This path uses the verdict already stored in result.Result, and builds the summary from
        // the unchanged result.
        var (text, color) = CableTestDisplayHelper.VerdictPresentation(result.Result);
        return result with
        {
            DisplayVerdictText = text,
            DisplayVerdictColor = color,
            SummaryMessage = CableTestDisplayHelper.GetVietnameseSummary(result)
        };
    }
}
