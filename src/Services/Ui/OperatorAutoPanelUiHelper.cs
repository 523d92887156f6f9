/*
 * Turns measurement, signal and Auto EQ state into the labels, meter looks and next-step actions
 * shown on the Operator and Auto panels. Each public method is a stateless function: callers pack
 * the current state into its parameters or one of the input records, and get back localized text
 * (via Loc.T), a display record or a decision. The methods are independent and need no call order,
 * except that the signal hint resolver expects its showHint argument to come from
 * ShouldShowOperatorSignalStatusHint. Most resolvers are ordered if-chains where the first
 * matching condition wins, so moving a branch changes which label appears.
 */
using MineLix.Models;
using MineLix.Models.AutoEq;

namespace MineLix.Services.Ui;

/// <summary>Pure helpers for Operator / Auto panel button and dot states.</summary>
public static class OperatorAutoPanelUiHelper
{
    public const string AutoPhaseTooltip =
        "Insert measured delay into TF path, then run Fine Phase (Smaart-style).";

    public const string AutoPhaseReRunTooltip =
        "Re-run Fine Phase on delay-compensated transfer function.";

    /// <summary>
    /// Pairs the short meter caption with its visual style; the caption is empty when the style
    /// alone carries the meaning.
    /// </summary>
    public sealed record SmartMeterDisplay(string StatusText, OperatorSmartMeterVisualKind VisualKind);
    public sealed record MainMeasureButtonInput(
        bool IsMeasuring,
        bool IsMeasureRunGateBusy,
        bool NeedsIoSetup,
        bool HasChannelMapError,
        bool ShowAsioInitFailure,
        bool HasMicDevice,
        bool HasOutputDevice,
        bool HasAsioDriver,
        bool LastSweepValid,
        string? LastSweepErrorSummary,
        bool IsPinkNoiseMeasuring = false);

    public sealed record AutoEqSmartAction(AutoEqSmartActionKind Kind, string Label, bool IsEnabled);

    /// <summary>
    /// Shared by the Auto Phase button text and the Auto Phase status line, so both read the same
    /// delay and preview state.
    /// </summary>
    public sealed record AutoPhaseButtonInput(
        bool DelayInserted,
        bool HasFinePhasePreview,
        double MeasuredDelayMs,
        bool DelayCandidateTrusted);

    /// <summary>
    /// The first matching step wins: busy, then I/O setup, then channel map error, then the last
    /// sweep's outcome, then the plain Measure label.
    /// </summary>
    public static string ResolveMainMeasureButtonText(MainMeasureButtonInput input)
    {
        // A running pink-noise measurement shows Stop instead of Measuring, so the operator can
        // end it from the same button.
        if (input.IsMeasuring || input.IsMeasureRunGateBusy)
        {
            return input.IsPinkNoiseMeasuring
                ? Loc.T("Operator_Stop")
                : Loc.T("Operator_Measuring");
        }

        // A missing mic or output device, a failed ASIO init or an explicit setup request all show
        // Check IO ahead of any signal or sweep state.
        var needsIoSetup = input.NeedsIoSetup
            || !input.HasMicDevice
            || !input.HasOutputDevice
            || input.ShowAsioInitFailure
            || (!input.HasAsioDriver && input.NeedsIoSetup);

        if (needsIoSetup)
            return Loc.T("Operator_CheckIo");

        if (input.HasChannelMapError)
            return Loc.T("Operator_CheckSignal");

        // A failed sweep shows Retry only when it left an error summary; a failed sweep with a
        // blank summary falls through to the plain Measure label.
        if (!input.LastSweepValid && !string.IsNullOrWhiteSpace(input.LastSweepErrorSummary))
            return Loc.T("Operator_RetryMeasure");

        if (input.LastSweepValid)
            return Loc.T("Operator_MeasureAgain");

        return Loc.T("Operator_Measure");
    }

    public static bool ShouldShowSignalLevelDetail(
        bool isTechnicianLayout,
        OperatorStatusKind refKind,
        OperatorStatusKind micKind) =>
        // Per-channel Ref/Mic smart meters are shown only in Technician layout.
        isTechnicianLayout;

    /// <summary>
    /// Precedence: an internal reference always shows Ready; idle after a sweep with no signal
    /// shows a blank Idle meter; a failed route shows Missing; otherwise the live band decides.
    /// </summary>
    public static SmartMeterDisplay ResolveRefSmartMeterDisplay(
        bool refMeterIsInternal,
        LiveSignalBand band,
        bool isIdleAfterSweep,
        OperatorStatusKind routingKind)
    {
        if (refMeterIsInternal)
            return new SmartMeterDisplay(string.Empty, OperatorSmartMeterVisualKind.Ready);

        if (isIdleAfterSweep && band == LiveSignalBand.NoSignal)
            return new SmartMeterDisplay(string.Empty, OperatorSmartMeterVisualKind.Idle);

        if (routingKind == OperatorStatusKind.Fail)
            return new SmartMeterDisplay(Loc.T("Operator_SmartMeter_Missing"), OperatorSmartMeterVisualKind.Missing);

        return FormatBandSmartMeterDisplay(band);
    }

    /// <summary>
    /// Same as the Ref meter without the internal-reference and routing checks, so only the
    /// idle-after-sweep case overrides the live band.
    /// </summary>
    public static SmartMeterDisplay ResolveMicSmartMeterDisplay(
        LiveSignalBand band,
        bool isIdleAfterSweep)
    {
        if (isIdleAfterSweep && band == LiveSignalBand.NoSignal)
            return new SmartMeterDisplay(string.Empty, OperatorSmartMeterVisualKind.Idle);

        return FormatBandSmartMeterDisplay(band);
    }

    /// <summary>
    /// CheckSignal-style hint line. Shown only outside Technician layout, and only when
    /// the Ref or Mic signal is High or Clip.
    /// </summary>
    public static bool ShouldShowOperatorSignalStatusHint(
        bool isTechnicianMode,
        LiveSignalBand refBand,
        LiveSignalBand micBand) =>
        !isTechnicianMode
        && (refBand is LiveSignalBand.High or LiveSignalBand.Clip
            || micBand is LiveSignalBand.High or LiveSignalBand.Clip);

    /// <summary>
    /// Clip outranks High, so Ref Good with Mic Clip yields the Clip hint shortened from the Mic
    /// hint line. The Ref line is used only when the Ref band is the one at that level.
    /// </summary>
    public static string? ResolveOperatorSignalStatusHint(
        bool showHint,
        bool isIdleAfterSweep,
        LiveSignalBand refBand,
        LiveSignalBand micBand,
        bool refMeterIsInternal,
        string? refHintLine,
        string? micHintLine)
    {
        if (!showHint)
            return null;

        if (refBand == LiveSignalBand.Clip || micBand == LiveSignalBand.Clip)
            return ShortenSignalHint(refBand == LiveSignalBand.Clip ? refHintLine : micHintLine, Loc.T("Operator_SignalHint_Clip"));

        if (refBand == LiveSignalBand.High || micBand == LiveSignalBand.High)
            return ShortenSignalHint(refBand == LiveSignalBand.High ? refHintLine : micHintLine, Loc.T("Operator_SignalHint_Hot"));

        return null;
    }

    /// <summary>
    /// Only Clip, High and NoSignal carry a caption; any band value not listed falls to a blank
    /// Idle meter.
    /// </summary>
    private static SmartMeterDisplay FormatBandSmartMeterDisplay(LiveSignalBand band) => band switch
    {
        LiveSignalBand.Clip => new SmartMeterDisplay(Loc.T("Operator_SmartMeter_Clip"), OperatorSmartMeterVisualKind.Clip),
        LiveSignalBand.High => new SmartMeterDisplay(Loc.T("Operator_SmartMeter_Hot"), OperatorSmartMeterVisualKind.Hot),
        LiveSignalBand.Good => new SmartMeterDisplay(string.Empty, OperatorSmartMeterVisualKind.Good),
        LiveSignalBand.Low => new SmartMeterDisplay(string.Empty, OperatorSmartMeterVisualKind.Low),
        LiveSignalBand.NoSignal => new SmartMeterDisplay(Loc.T("Operator_SmartMeter_Missing"), OperatorSmartMeterVisualKind.Missing),
        _ => new SmartMeterDisplay(string.Empty, OperatorSmartMeterVisualKind.Idle),
    };

    /// <summary>
    /// Maps a free-text hint to one of three short localized hints by keyword, with the caller's
    /// fallback used for blank or unmatched text. Clip is tested before hot, so a line containing
    /// both yields the Clip hint, and a line containing "low" or "routing" yields the Low hint even
    /// when the caller's fallback was Hot.
    /// </summary>
    private static string ShortenSignalHint(string? hintLine, string fallback)
    {
        if (string.IsNullOrWhiteSpace(hintLine))
            return fallback;
        if (hintLine.Contains("clipping", StringComparison.OrdinalIgnoreCase)
            || hintLine.Contains("clip", StringComparison.OrdinalIgnoreCase))
            return Loc.T("Operator_SignalHint_Clip");
        if (hintLine.Contains("hot", StringComparison.OrdinalIgnoreCase))
            return Loc.T("Operator_SignalHint_Hot");
        if (hintLine.Contains("low", StringComparison.OrdinalIgnoreCase)
            || hintLine.Contains("routing", StringComparison.OrdinalIgnoreCase))
            return Loc.T("Operator_SignalHint_Low");
        return fallback;
    }

    /// <summary>
    /// Precedence: a fine phase preview shows Rerun, an inserted delay shows Continue, and an
    /// untrusted delay candidate shows the plain Auto Phase label whatever delay was measured.
    /// </summary>
    public static string ResolveAutoPhaseButtonText(AutoPhaseButtonInput input)
    {
        if (input.HasFinePhasePreview)
            return Loc.T("Operator_RerunFinePhase");
        if (input.DelayInserted)
            return Loc.T("Operator_ContinueFinePhase");
        if (!input.DelayCandidateTrusted)
            return Loc.T("Operator_AutoPhase");
        // Only a finite delay above zero is shown; for example 3.456 formats as "3.46" with a dot
        // in every culture, while 0 or NaN falls back to the plain label.
        if (double.IsFinite(input.MeasuredDelayMs) && input.MeasuredDelayMs > 0)
        {
            var text = input.MeasuredDelayMs.ToString("0.00",
                System.Globalization.CultureInfo.InvariantCulture);
            return Loc.T("Operator_AutoPhaseDelay", text);
        }
        return Loc.T("Operator_AutoPhase");
    }

    /// <summary>
    /// Follows the same first two branches as the button text; any other state gives an empty line.
    /// </summary>
    public static string ResolveAutoPhaseStatusLine(AutoPhaseButtonInput input)
    {
        if (input.HasFinePhasePreview)
            return Loc.T("Operator_FinePhaseLocked");
        if (input.DelayInserted)
            return Loc.T("Operator_DelayInsertedContinueFinePhase");
        return string.Empty;
    }

    /// <summary>
    /// Keeps the previously locked delay alive while the operator re-measures
    /// in Operator AutoPhase tracking mode, provided the lock is trusted for fine phase.
    /// </summary>
    public static bool ShouldPreserveDelayLockOnRemeasure(
        bool isOperatorMode,
        bool autoPhaseTrackingActive,
        MeasuredDelayLockTrust lockTrust) =>
        isOperatorMode
        && autoPhaseTrackingActive
        && MeasuredDelayLockPolicy.IsLockedForFinePhase(lockTrust);

    /// <summary>
    /// Resolves the value to store on LastMeasuredDelayMs after a sweep that
    /// occurred while we are tracking an Operator AutoPhase round. If the
    /// sweep produced a finite positive shift, prefer it (the operator just
    /// asked to refine the delay) but never overwrite a known-good lock with
    /// 0/invalid output.
    /// </summary>
    public static double ResolveRemeasureLockedDelayMs(
        double measuredDelayMs,
        double previousLockedDelayMs)
    {
        if (!double.IsFinite(measuredDelayMs) || measuredDelayMs <= 0)
            return previousLockedDelayMs;
        return measuredDelayMs;
    }

    public enum AutoEqSmartActionKind
    {
        None,
        LoadTarget,
        CalibrateMic,
        AcceptUncalibratedMic,
        TestSignal,
        BuildPlan,
        Export,
        Ready,
    }

    /// <summary>
    /// The labels are fixed English strings rather than Loc.T keys; WaitingForSignal and any other
    /// status not listed read "Blocked".
    /// </summary>
    public static string FormatAutoEqCompactStatus(AutoEqReadinessTopLevelStatus status)
    {
        return status switch
        {
            AutoEqReadinessTopLevelStatus.OfficialReady => "Official",
            AutoEqReadinessTopLevelStatus.CandidateReady => "Candidate",
            AutoEqReadinessTopLevelStatus.ReadyForStep1 => "Ready",
            AutoEqReadinessTopLevelStatus.WaitingForSignal => "Blocked",
            _ => "Blocked",
        };
    }

    /// <summary>
    /// A ready session returns Ready at once; otherwise the NextRequiredAction text is matched by
    /// keyword in a fixed order, so text mentioning both "target" and "signal" yields Load Target.
    /// </summary>
    public static AutoEqSmartAction ResolveAutoEqSmartAction(
        AutoEqReadinessDiagnosticsResult diagnostics,
        AutoEqWizardSessionState session,
        bool planBuilt)
    {
        if (session.AutoEqReady)
            return new AutoEqSmartAction(AutoEqSmartActionKind.Ready, AutoEqWizardDisplayHelper.BuildAutoEqButtonLabel(session), true);

        // A null next action becomes empty, so the Contains checks below cannot throw and an
        // absent action reaches the final disabled branches.
        var next = diagnostics.NextRequiredAction ?? string.Empty;
        if (next.Contains("target", StringComparison.OrdinalIgnoreCase))
            return new AutoEqSmartAction(AutoEqSmartActionKind.LoadTarget, "Load Target", true);
        if (next.Contains("calibrat", StringComparison.OrdinalIgnoreCase))
            return new AutoEqSmartAction(AutoEqSmartActionKind.CalibrateMic, "Calibrate Mic", true);
        if (next.Contains("uncalibrated", StringComparison.OrdinalIgnoreCase)
            || next.Contains("accept", StringComparison.OrdinalIgnoreCase))
            return new AutoEqSmartAction(AutoEqSmartActionKind.AcceptUncalibratedMic, "Accept Candidate", true);
        if (next.Contains("1 kHz", StringComparison.OrdinalIgnoreCase)
            || next.Contains("preflight", StringComparison.OrdinalIgnoreCase)
            || next.Contains("signal", StringComparison.OrdinalIgnoreCase))
            return new AutoEqSmartAction(AutoEqSmartActionKind.TestSignal, "Check Signal", true);
        // Any matched keyword action is returned before this point, so an outstanding setup step
        // still wins over Export once a plan exists.
        if (planBuilt)
            return new AutoEqSmartAction(AutoEqSmartActionKind.Export, "Export", session.AutoEqReady);
        // Any step that passed or passed with a warning is enough to offer an enabled Build EQ.
        if (session.Steps.Any(s => s.Status is AutoEqStepStatus.Pass or AutoEqStepStatus.Warning))
            return new AutoEqSmartAction(AutoEqSmartActionKind.BuildPlan, "Build EQ", true);
        // Unmatched next-action text gives a disabled Continue Setup; with no next action and no
        // passing step, Build EQ is shown but disabled.
        if (!string.IsNullOrWhiteSpace(next))
            return new AutoEqSmartAction(AutoEqSmartActionKind.None, "Continue Setup", false);
        return new AutoEqSmartAction(AutoEqSmartActionKind.BuildPlan, "Build EQ", false);
    }
}
