/*
 * Turns a finished cable sweep measurement into its delay presentation by subtracting a matched
 * interface calibration, choosing the display texts and notes, and demoting the verdict when the
 * delay looks wrong. EnrichDelayPresentation first resolves which calibration applies through
 * ResolveInterfaceOffsetCalibration, then checks it against the current backend, devices and
 * sample rate. Passive cable modes subtract the calibrated soundcard offset from the raw delay,
 * while active modes hand the raw delay and baseline to the DSP baseline helper. The copied record
 * is then passed through CableTestVerdict.ApplyConsistentVerdict, so the verdict set here is not
 * necessarily the final one.
 */
using MineLix.Models;
using MineLix.Services.Diagnostics;

namespace MineLix.Services.CableTest;

/// <summary>
/// Delay / offset labels for cable tests (separate delay sweeps from net cable delay).
/// </summary>
public static class CableTestDelayCalibrationHelper
{
    /// <summary>
    /// Net delays below this magnitude count as zero in ClampPassiveNet and
    /// FormatPassiveCableDelay. In active modes, an incremental DSP delay below it is treated as a
    /// suspicious zero.
    /// </summary>
    public const double PassiveClampAbsMs = 0.05;
    /// <summary>
    /// A passive net delay whose magnitude is above this many milliseconds turns a Pass into Check
    /// and replaces the note with PassiveUnexpectedNote.
    /// </summary>
    public const double PassiveUnexpectedNetMs = 1.0;

    /// <summary>
    /// Note for passive modes when no calibration was resolved at all; the result is left unchanged
    /// in that case.
    /// </summary>
    public const string PassiveNoCalibrationNote = "Hãy Calibrate Loopback để trừ độ trễ soundcard.";

    public const string PassiveWithCalibrationNote =
        "Dây thụ động gần như không có độ trễ. Giá trị ms lớn là độ trễ soundcard/driver.";

    /// <summary>
    /// Replaces the calibrated-soundcard note when the passive net delay exceeds
    /// PassiveUnexpectedNetMs.
    /// </summary>
    public const string PassiveUnexpectedNote =
        "Độ trễ dây bất thường. Kiểm tra hiệu chuẩn hoặc I/O.";
    /// <summary>
    /// Note for passive modes when a stored calibration exists but does not match the current
    /// session.
    /// </summary>
    public const string MismatchNote =
        "Cần Calibrate Loopback lại để đo delay chính xác.";

    /// <summary>
    /// Only these three modes take the passive path; every other mode goes through the active DSP
    /// baseline path.
    /// </summary>
    public static bool IsPassiveCableMode(CableTestMode mode) =>
        mode is CableTestMode.Xlr123 or CableTestMode.Signal2Wire or CableTestMode.Speaker12;

    /// <summary>Refresh derived net delay / display fields immediately after measurement.</summary>
    public static CableSweepTestResult EnrichDelayPresentation(
        CableSweepTestResult core,
        CableTestInterfaceCalibration? calibration,
        string? backend,
        string? outputDeviceId,
        string? inputDeviceId,
        CableTestInterfaceCalibration? passiveBaselineCalibration = null)
    {
        // Falls back to DelayMs when RawDelayMs is NaN or infinite. A negative RawDelaySamples is
        // likewise treated as absent and replaced by DelaySamples.
        var rawDelayMs = double.IsFinite(core.RawDelayMs) ? core.RawDelayMs : core.DelayMs;
        var delaySamples = core.RawDelaySamples >= 0 ? core.RawDelaySamples : core.DelaySamples;
        var isPassiveMode = IsPassiveCableMode(core.Mode);

        // For active modes the mode calibration is ignored, and only a passive baseline that
        // matches the session as Xlr123 can come back.
        var resolvedCal = ResolveInterfaceOffsetCalibration(
            core.Mode,
            calibration,
            passiveBaselineCalibration,
            backend,
            outputDeviceId,
            inputDeviceId,
            core.SampleRateHz);

        // Passive modes match against their own mode. Active modes repeat the baseline-ms check
        // that ResolveInterfaceOffsetCalibration already made with the same arguments.
        var matched = resolvedCal is not null &&
                      (isPassiveMode
                          ? CableTestCalibrationStore.MatchesSession(
                              resolvedCal,
                              isPassiveMode ? core.Mode : CableTestMode.Xlr123,
                              backend,
                              outputDeviceId,
                              inputDeviceId,
                              core.SampleRateHz)
                          : CableTestCalibrationStore.MatchesSessionForBaselineMs(
                              resolvedCal,
                              CableTestMode.Xlr123,
                              backend,
                              outputDeviceId,
                              inputDeviceId,
                              core.SampleRateHz));

        DiagnosticLog.CableTest($"delay_raw samples={delaySamples} ms={(double.IsFinite(rawDelayMs) ? rawDelayMs : double.NaN):F2}");

        // The three states used in the log are: nothing resolved, resolved and matching, or
        // resolved but not matching this session.
        var calStatus = resolvedCal is null
            ? "missing"
            : matched ? "matched" : "mismatch";
        DiagnosticLog.CableTest(
            $"delay_calibration status={calStatus} offsetMs={(matched ? resolvedCal!.InterfaceDelayOffsetMs : double.NaN):F2}");

        DiagnosticLog.CableTest(
            $"calibration_apply mode={core.Mode} matched={matched} " +
            $"offsetMs={(matched ? resolvedCal!.InterfaceDelayOffsetMs : double.NaN):F2}");

        // An offset is applied only from a matching calibration, so a mismatched one never changes
        // the delay values.
        double? appliedOffsetMs = matched && resolvedCal is not null
            ? resolvedCal.InterfaceDelayOffsetMs
            : null;

        // The verdict starts from the measurement's own result and can only be demoted below.
        var result = core.Result;
        var delayNote = string.Empty;
        var displayDelayLabel = isPassiveMode ? PassiveZeroHelper.DisplayDelayLabel : "Độ trễ DSP";
        var displayRawInterfaceDelay = double.IsFinite(rawDelayMs)
            ? PassiveZeroHelper.FormatDisplayDelay(rawDelayMs)
            : "—";
        // Active modes recompute this value further down, so this first value only survives on the
        // passive path.
        var displayInterfaceOffset = matched && appliedOffsetMs is { } displayOffset
            ? PassiveZeroHelper.FormatDisplayDelay(displayOffset)
            : PassiveZeroHelper.NotCalibrated;

        double? netDelayMs = null;
        double? interfaceOffsetMs = appliedOffsetMs;
        double? interfaceBaselineMs = null;
        double? incrementalDspDelayMs = null;
        string displayDelayValue;

        if (isPassiveMode)
        {
            // Example: raw 12.40 ms minus a matched offset of 12.35 ms gives a net cable delay of
            // 0.05 ms.
            if (matched && double.IsFinite(rawDelayMs) && appliedOffsetMs is { } passiveOffset)
                netDelayMs = rawDelayMs - passiveOffset;

            if (matched && netDelayMs is { } netCond)
            {
                var display = PassiveZeroHelper.ApplyDisplayZeroPolicy(netCond);

                displayDelayValue = display.DisplayText;
                delayNote = PassiveZeroHelper.NoticeCalibratedSoundcardDelay;

                // Example: a net delay of 1.3 ms exceeds 1.0 ms, so a Pass becomes Check. A Fail
                // or Check result stays as it was.
                if (Math.Abs(netCond) > PassiveUnexpectedNetMs)
                {
                    DiagnosticLog.CableTest($"passive_cable_credit_warning netMs={netCond:F4} rawMs={rawDelayMs:F4}");
                    if (result == CableOverallResult.Pass)
                        result = CableOverallResult.Check;
                    delayNote = PassiveUnexpectedNote;
                }
            }
            else if (resolvedCal is not null && !matched)
            {
                // The mismatch branch forces Check unless the result is already Fail, so a stale
                // calibration cannot leave a Pass standing.
                displayDelayValue = PassiveZeroHelper.NotCalibrated;
                delayNote = MismatchNote;
                if (result != CableOverallResult.Fail)
                    result = CableOverallResult.Check;
            }
            else
            {
                displayDelayValue = PassiveZeroHelper.NotCalibrated;
                delayNote = PassiveNoCalibrationNote;
            }
        }
        else
        {
            // A baseline counts only when it matches and is strictly positive. Otherwise the
            // baseline is 0.0 rather than null, so the DSP helper always gets a number.
            var hasBaseline = matched && appliedOffsetMs is > 0;
            interfaceBaselineMs = hasBaseline ? appliedOffsetMs : 0.0;

            var dspCard = CableTestDspBaselineWorkflowHelper.ResolveSelectedDspDelayMs(
                core,
                rawDelayMs,
                interfaceBaselineMs);

            // The method name is compared case-insensitively with the sweep method constant.
            var isSweepDsp = string.Equals(
                core.DspDelayMethod,
                CableTestDspBaselineWorkflowHelper.SweepDspMethod,
                StringComparison.OrdinalIgnoreCase);

            // A non-finite DSP delay leaves both the net and incremental delays null.
            netDelayMs = !double.IsFinite(dspCard) ? null : dspCard;
            incrementalDspDelayMs = netDelayMs;

            displayDelayValue = double.IsFinite(dspCard)
                ? CableTestDspBaselineWorkflowHelper.ResolveDspDisplayValue(core, dspCard, hasBaseline)
                : PassiveZeroHelper.NotCalibrated;

            // When no baseline is used, the offset field shows the sweep method name for sweep
            // measurements and the not-calibrated text otherwise.
            displayInterfaceOffset = hasBaseline && appliedOffsetMs is { } offsetForUi
                ? PassiveZeroHelper.FormatDisplayDelay(offsetForUi)
                : isSweepDsp
                    ? CableTestDspBaselineWorkflowHelper.SweepDspMethod
                    : PassiveZeroHelper.NotCalibrated;

            // The branches are checked in order. An unmeasured delay comes first, then sweep
            // measurements, which take no range or zero checks. Next comes the no-baseline case,
            // then the 50 ms upper limit, then the near-zero lower limit.
            if (!double.IsFinite(dspCard))
            {
                delayNote = "Chưa đo được delay DSP kiểu Sweep. Bật REF loopback (giống đo Sweep) hoặc Calibrate Interface Baseline.";
                // A Pass is lowered to Check before the baseline-missing verdict is applied to it.
                result = CableTestDspBaselineWorkflowHelper.ApplyBaselineMissingVerdict(
                    result == CableOverallResult.Pass ? CableOverallResult.Check : result);
            }
            else if (isSweepDsp)
            {
                delayNote = "Độ trễ DSP đo kiểu Sweep (REF↔MIC). Raw ~100 ms là buffer soundcard — không phải DSP.";
            }
            else if (!hasBaseline)
            {
                CableTestDspBaselineWorkflowHelper.LogAssumedZeroBaseline(rawDelayMs, dspCard);
                // Without a baseline, 50 ms only chooses between two notes; the result is not
                // changed here.
                delayNote = dspCard > 50.0
                    ? "Raw delay lớn là latency card. Cần kênh REF (như Sweep) hoặc Calibrate Baseline để lấy delay DSP thật."
                    : "Độ trễ DSP đo kiểu Sweep (REF↔MIC). Raw ~100 ms là buffer soundcard — không phải DSP.";
            }
            else if (dspCard > 50.0)
            {
                delayNote = "DSP delay vượt 50 ms — kiểm tra routing hoặc range.";
                result = CableTestDspBaselineWorkflowHelper.ApplyDelayExceedsRangeVerdict(result);
            }
            else if (dspCard < PassiveClampAbsMs)
            {
                // This branch also catches negative DSP delays, since any value below 0.05 ms
                // lands here.
                delayNote = "Không phát hiện delay thêm. Kiểm tra DSP có bypass không hoặc baseline có bị calibrate qua DSP không.";
                result = CableTestDspBaselineWorkflowHelper.ApplySuspiciousZeroIncrementalVerdict(result);
            }
        }

        DiagnosticLog.CableTest(
            $"delay_net mode={core.Mode} rawMs={(double.IsFinite(rawDelayMs) ? rawDelayMs : double.NaN):F2} " +
            $"offsetMs={(interfaceOffsetMs ?? double.NaN):F2} netMs={(netDelayMs ?? double.NaN):F2} display={displayDelayValue}");

        // Unlike delay_net, this line logs a null net delay as 0.0 instead of NaN.
        DiagnosticLog.CableTest(
            $"delay_explain cableDelayMs={(netDelayMs ?? 0.0):F3} rawInterfaceMs={(double.IsFinite(rawDelayMs) ? rawDelayMs : double.NaN):F2} offsetMs={(interfaceOffsetMs ?? double.NaN):F2}");

        // This copy carries the Dsp* diagnostics from core unchanged. For active modes, the
        // baseline-matched and calibration-matched flags are always true. For passive modes a
        // stored calibration that does not match still counts as calibrated, so the verdict's
        // CalibrationMismatch check turns a Pass into Check.
        var enriched = core with
        {
            RawDelayMs = rawDelayMs,
            RawDelaySamples = delaySamples,
            DelayMs = rawDelayMs,
            DelaySamples = delaySamples,
            InterfaceOffsetMs = interfaceOffsetMs,
            InterfaceBaselineMs = interfaceBaselineMs,
            IncrementalDspDelayMs = incrementalDspDelayMs,
            InterfaceBaselineMatched = isPassiveMode ? matched : true,
            InterfaceBaselineRequired = false,
            IsInterfaceDelayCalibrated = isPassiveMode ? resolvedCal is not null : interfaceBaselineMs is > 0,
            IsCalibrationMatched = isPassiveMode ? matched : true,
            NetDelayMs = netDelayMs,
            Result = result,
            DisplayDelayLabel = displayDelayLabel,
            DisplayDelayValue = displayDelayValue,
            DisplayDelayNote = delayNote,
            DisplayRawInterfaceDelay = displayRawInterfaceDelay,
            DisplayInterfaceOffset = displayInterfaceOffset,
            DspRawDeltaMs = core.DspRawDeltaMs,
            DspGccIncrementalMs = core.DspGccIncrementalMs,
            DspGccScore = core.DspGccScore,
            DspPhaseSlopeDelayMs = core.DspPhaseSlopeDelayMs,
            DspPhaseSlopeConfidence = core.DspPhaseSlopeConfidence,
            DspImpulseDeltaMs = core.DspImpulseDeltaMs,
            DspImpulseScore = core.DspImpulseScore,
            DspDelayMethod = core.DspDelayMethod,
            DspDelayConfidence = core.DspDelayConfidence,
            DspDelayZeroSuspect = core.DspDelayZeroSuspect,
            DspDelayZeroSuspectReason = core.DspDelayZeroSuspectReason
        };

        // The consistent-verdict pass can still change the result chosen above.
        return CableTestVerdict.ApplyConsistentVerdict(enriched);
    }

    /// <summary>
    /// Active modes need a passive baseline for interface offset; when the mode-specific cal
    /// is missing, fall back to the last passive calibration (refreshes target after Xlr123 etc.).
    /// </summary>
    internal static CableTestInterfaceCalibration? ResolveInterfaceOffsetCalibration(
        CableTestMode mode,
        CableTestInterfaceCalibration? modeCalibration,
        CableTestInterfaceCalibration? passiveBaselineCalibration,
        string? backend,
        string? outputDeviceId,
        string? inputDeviceId,
        int sampleRateHz)
    {
        // Passive modes get their own calibration back whether or not it matches. The caller
        // decides whether it is a match.
        if (IsPassiveCableMode(mode))
            return modeCalibration;

        // The baseline is checked as an Xlr123 calibration, whatever active mode is being
        // measured.
        if (passiveBaselineCalibration is not null &&
            CableTestCalibrationStore.MatchesSessionForBaselineMs(
                passiveBaselineCalibration,
                CableTestMode.Xlr123,
                backend,
                outputDeviceId,
                inputDeviceId,
                sampleRateHz))
        {
            return passiveBaselineCalibration;
        }

        return null;
    }

    /// <summary>
    /// Any magnitude below 0.05 ms returns 0.0 with clamped set to true. For example, -0.03 and
    /// 0.02 both become 0.0, while 0.05 is returned as it is. NaN fails both comparisons, so it is
    /// returned unchanged with clamped false.
    /// </summary>
    public static double ClampPassiveNet(double netMs, out bool clamped)
    {
        clamped = false;
        if (netMs < 0 && Math.Abs(netMs) < PassiveClampAbsMs)
        {
            clamped = true;
            return 0.0;
        }

        if (Math.Abs(netMs) < PassiveClampAbsMs)
        {
            clamped = true;
            return 0.0;
        }

        return netMs;
    }

    /// <summary>
    /// Uses the same 0.05 ms limit as ClampPassiveNet, so values shown as "0.000 ms" are exactly
    /// those that clamp to zero. Larger values and NaN go to the electrical delay formatter.
    /// </summary>
    public static string FormatPassiveCableDelay(double netMs) =>
        Math.Abs(netMs) < PassiveClampAbsMs
            ? "0.000 ms"
            : CableTestDisplayHelper.FormatElectricalDelay(netMs);
}
