/*
 * Turns AutoEq wizard prerequisites and preflight state into a fixed list of nine named checks.
 * Each check is rated Pass, Warn or Fail and flagged as blocking or not. From the checks, the code
 * derives an overall status, one next-step message and one log line per check. Evaluate builds the
 * checks in a fixed order, and that order matters: it sets the log order and decides which
 * blocking failure becomes the next action. Status and next action read both the finished checks
 * and the raw input. All members are static and keep no state between calls.
 */
using System.Collections.Generic;
using System.Linq;
using MineLix.Models.AutoEq;

namespace MineLix.Services.Analysis.AutoEq;

public static class AutoEqReadinessDiagnostics
{
    /// <summary>
    /// MissingTargetMessage and InternalRefLoopbackMessage are also returned by
    /// ResolveNextRequiredAction, so a check and its next action show identical text.
    /// </summary>
    public const string MissingTargetMessage = "Load, draw, or use default target curve first.";
    public const string InternalRefLoopbackMessage = "Select a loopback REF input before running MIC/REF preflight.";
    public const string MicCalibrationBypassWarning = "Mic calibration bypassed — Candidate EQ only.";
    public const string FirBypassWarning = "FIR verification bypassed — Candidate EQ only.";

    /// <summary>
    /// Each check is computed independently from the input. Example: with no target curve and no
    /// mic selected, both checks fail as blocking, but the next action is MissingTargetMessage
    /// because Target Curve comes first in the list.
    /// </summary>
    public static AutoEqReadinessDiagnosticsResult Evaluate(AutoEqReadinessDiagnosticsInput input)
    {
        var prereqs = input.Prerequisites;
        var entries = new List<AutoEqReadinessDiagnosticEntry>
        {
            EvaluateTargetCurve(prereqs),
            EvaluateMicDevice(prereqs),
            EvaluateMicCalibration(prereqs),
            EvaluateFir(prereqs),
            EvaluatePinkNoiseSource(prereqs),
            EvaluateRefSelection(input),
            EvaluateMicRefSignalValidity(prereqs, input),
            EvaluateSignalPreflight(prereqs, input),
            EvaluateStep1Allowed(input)
        };

        var topLevel = ResolveTopLevelStatus(input, entries);
        var nextAction = ResolveNextRequiredAction(input, entries);

        return new AutoEqReadinessDiagnosticsResult
        {
            TopLevelStatus = topLevel,
            TopLevelStatusLabel = FormatTopLevelStatusLabel(topLevel),
            NextRequiredAction = nextAction,
            Entries = entries,
            LogLines = entries.Select(FormatLogLine).ToArray()
        };
    }

    /// <summary>
    /// Any status value not listed maps to "BLOCKED", the same label as Blocked.
    /// </summary>
    public static string FormatTopLevelStatusLabel(AutoEqReadinessTopLevelStatus status) =>
        status switch
        {
            AutoEqReadinessTopLevelStatus.ReadyForStep1 => "READY_FOR_STEP_1",
            AutoEqReadinessTopLevelStatus.Blocked => "BLOCKED",
            AutoEqReadinessTopLevelStatus.WaitingForSignal => "WAITING_FOR_SIGNAL",
            AutoEqReadinessTopLevelStatus.CandidateReady => "CANDIDATE_READY",
            AutoEqReadinessTopLevelStatus.OfficialReady => "OFFICIAL_READY",
            _ => "BLOCKED"
        };

    private static AutoEqReadinessDiagnosticEntry EvaluateTargetCurve(AutoEqWizardPrerequisites prereqs)
    {
        if (!prereqs.TargetCurveReady)
            return Fail("Target Curve", MissingTargetMessage, blocking: true);

        return Pass("Target Curve", "Ready.");
    }

    private static AutoEqReadinessDiagnosticEntry EvaluateMicDevice(AutoEqWizardPrerequisites prereqs) =>
        prereqs.MicDeviceStatus switch
        {
            AutoEqMicDeviceStatus.Ready => Pass("Mic Device", "Input selected."),
            AutoEqMicDeviceStatus.InputNotSelected => Fail("Mic Device", "Mic input not selected — choose a mic first.", blocking: true),
            AutoEqMicDeviceStatus.Missing => Fail("Mic Device", "Mic device missing — connect mic / enable input first.", blocking: true),
            _ => Fail("Mic Device", "Mic device not ready.", blocking: true)
        };

    /// <summary>
    /// Loaded calibration wins over an accepted bypass. The bypass gives a non-blocking Warn, and
    /// ResolveTopLevelStatus later counts that bypass toward CandidateReady.
    /// </summary>
    private static AutoEqReadinessDiagnosticEntry EvaluateMicCalibration(AutoEqWizardPrerequisites prereqs)
    {
        if (prereqs.MicCalibrationReady)
            return Pass("Mic Calibration", "Loaded.");
        if (prereqs.MicCalibrationBypassAccepted)
            return Warn("Mic Calibration", MicCalibrationBypassWarning);

        return Fail("Mic Calibration", "Mic calibration missing — calibrate mic or accept uncalibrated.", blocking: true);
    }

    private static AutoEqReadinessDiagnosticEntry EvaluateFir(AutoEqWizardPrerequisites prereqs)
    {
        if (prereqs.FirVerified)
            return Pass("FIR Verified", "Official FIR verify complete.");
        if (prereqs.FirBypassAcceptedForAutoEq)
            return Warn("FIR Verified", FirBypassWarning);

        return Fail("FIR Verified", "FIR verify or bypass required.", blocking: true);
    }

    private static AutoEqReadinessDiagnosticEntry EvaluatePinkNoiseSource(AutoEqWizardPrerequisites prereqs)
    {
        if (!prereqs.PinkNoiseSourceReady)
            return Fail("Pink Noise Source", "Pink noise source not ready — select signal and output.", blocking: true);

        return Pass("Pink Noise Source", "Signal and output ready.");
    }

    /// <summary>
    /// There are three outcomes: an internal REF with hardware preflight required fails and blocks,
    /// a loopback REF passes, and an internal REF without that requirement only warns.
    /// </summary>
    private static AutoEqReadinessDiagnosticEntry EvaluateRefSelection(AutoEqReadinessDiagnosticsInput input)
    {
        if (input.RefIsInternal && input.HardwarePreflightRequired)
            return Fail("REF Selection", InternalRefLoopbackMessage, blocking: true);

        if (!input.RefIsInternal)
            return Pass("REF Selection", "Loopback REF input selected.");

        return Warn("REF Selection", "Internal REF — loopback not used for preflight capture.");
    }

    private static AutoEqReadinessDiagnosticEntry EvaluateMicRefSignalValidity(
        AutoEqWizardPrerequisites prereqs,
        AutoEqReadinessDiagnosticsInput input)
    {
        // The same guard appears in three checks, so one misconfigured REF yields three blocking
        // failures that all carry the same message.
        if (input.RefIsInternal && input.HardwarePreflightRequired)
            return Fail("MIC/REF Signal", InternalRefLoopbackMessage, blocking: true);

        if (input.IsPreflightBusy)
            return Warn("MIC/REF Signal", "Waiting for tone...");

        // The MIC arms are tested before the REF arms, and Pass needs both channels Ok. Example:
        // MIC Ok with REF Clipping skips the MIC arms and gives the non-blocking Fail "REF
        // clipping — reduce gain.". MIC Low with REF Missing reports only the MIC warning, because
        // the Low arm matches first. Signal failures here never block.
        return prereqs.SignalPreflightMicStatus switch
        {
            AutoEqSignalChannelStatus.Ok when prereqs.SignalPreflightRefStatus == AutoEqSignalChannelStatus.Ok =>
                Pass("MIC/REF Signal", "MIC and REF levels valid."),
            AutoEqSignalChannelStatus.Low => Warn("MIC/REF Signal", FormatChannelIssue("MIC", prereqs.SignalPreflightMicStatus)),
            AutoEqSignalChannelStatus.Missing or AutoEqSignalChannelStatus.Clipping
                or AutoEqSignalChannelStatus.Unstable or AutoEqSignalChannelStatus.WrongTone =>
                Fail("MIC/REF Signal", FormatChannelIssue("MIC", prereqs.SignalPreflightMicStatus), blocking: false),
            _ when prereqs.SignalPreflightRefStatus == AutoEqSignalChannelStatus.Low =>
                Warn("MIC/REF Signal", FormatChannelIssue("REF", prereqs.SignalPreflightRefStatus)),
            _ when prereqs.SignalPreflightRefStatus is AutoEqSignalChannelStatus.Missing or AutoEqSignalChannelStatus.Clipping
                or AutoEqSignalChannelStatus.Unstable or AutoEqSignalChannelStatus.WrongTone =>
                Fail("MIC/REF Signal", FormatChannelIssue("REF", prereqs.SignalPreflightRefStatus), blocking: false),
            _ => Warn("MIC/REF Signal", "No valid signal — run 1 kHz MIC/REF test.")
        };
    }

    private static AutoEqReadinessDiagnosticEntry EvaluateSignalPreflight(
        AutoEqWizardPrerequisites prereqs,
        AutoEqReadinessDiagnosticsInput input)
    {
        if (input.RefIsInternal && input.HardwarePreflightRequired)
            return Fail("Signal Preflight", InternalRefLoopbackMessage, blocking: true);

        if (!prereqs.SignalPreflightAudioDeviceReady)
            return Fail("Signal Preflight", "Select audio device before 1 kHz test", blocking: true);

        // The busy flag or a Testing status shows the testing warning before any stored result is
        // read.
        if (input.IsPreflightBusy || prereqs.SignalPreflightStatus == AutoEqSignalPreflightStatus.Testing)
            return Warn("Signal Preflight", "Testing 1 kHz MIC/REF tone...");

        // Warning and Fail use the result's FailReason when it is present and fall back to the
        // fixed text when the result or reason is null. A Fail here is non-blocking.
        return prereqs.SignalPreflightStatus switch
        {
            AutoEqSignalPreflightStatus.Pass => Pass("Signal Preflight", "Pass."),
            AutoEqSignalPreflightStatus.Warning => Warn("Signal Preflight", prereqs.SignalPreflightResult?.FailReason ?? "Warning — retest MIC/REF."),
            AutoEqSignalPreflightStatus.Fail => Fail("Signal Preflight", prereqs.SignalPreflightResult?.FailReason ?? "Fail — fix routing and retest.", blocking: false),
            _ => Warn("Signal Preflight", "Not tested — run 1 kHz MIC/REF test.")
        };
    }

    private static AutoEqReadinessDiagnosticEntry EvaluateStep1Allowed(AutoEqReadinessDiagnosticsInput input)
    {
        // Only the first step is examined. An empty step list counts as unavailable and blocks.
        var step1 = input.Snapshot.Steps.Count > 0 ? input.Snapshot.Steps[0] : null;
        if (step1 == null)
            return Fail("Step 1 Measurement", "Step 1 unavailable.", blocking: true);

        if (step1.CanMeasure)
        {
            // A measurable step that is not official-eligible still runs, but only as a
            // non-blocking warning for the Candidate EQ path.
            if (!input.IsOfficialEligible)
                return Warn("Step 1 Measurement", "Allowed — Candidate EQ only.");

            return Pass("Step 1 Measurement", "Allowed — official EQ path.");
        }

        return Fail("Step 1 Measurement", step1.LockReason ?? "Step 1 locked.", blocking: true);
    }

    private static AutoEqReadinessTopLevelStatus ResolveTopLevelStatus(
        AutoEqReadinessDiagnosticsInput input,
        IReadOnlyList<AutoEqReadinessDiagnosticEntry> entries)
    {
        // Rules are applied in priority order. Any blocking Fail wins outright; non-blocking Fails
        // and Warns alone never produce Blocked here.
        if (entries.Any(e => e.IsBlocking && e.Severity == AutoEqReadinessCheckSeverity.Fail))
            return AutoEqReadinessTopLevelStatus.Blocked;

        if (input.RefIsInternal && input.HardwarePreflightRequired)
            return AutoEqReadinessTopLevelStatus.Blocked;

        // An unfinished or unclean preflight gives WaitingForSignal only while step 1 cannot
        // measure. If input.Step1CanMeasure is true, signal issues do not stop the ready states
        // below. That flag is read separately from the snapshot step's CanMeasure used by the
        // entries.
        if (input.IsPreflightBusy || !input.Prerequisites.SignalPreflightPass
            || input.Prerequisites.SignalPreflightStatus is AutoEqSignalPreflightStatus.NotTested or AutoEqSignalPreflightStatus.Testing
                or AutoEqSignalPreflightStatus.Warning or AutoEqSignalPreflightStatus.Fail)
        {
            if (!input.Step1CanMeasure)
                return AutoEqReadinessTopLevelStatus.WaitingForSignal;
        }

        // The ready states are ranked: official eligibility first, then any accepted bypass
        // (calibration or FIR) as CandidateReady, else plain ReadyForStep1.
        if (input.Step1CanMeasure)
        {
            if (input.IsOfficialEligible)
                return AutoEqReadinessTopLevelStatus.OfficialReady;

            if (input.Prerequisites.MicCalibrationBypassAccepted || input.Prerequisites.FirBypassAcceptedForAutoEq)
                return AutoEqReadinessTopLevelStatus.CandidateReady;

            return AutoEqReadinessTopLevelStatus.ReadyForStep1;
        }

        if (!input.Prerequisites.SignalPreflightPass)
            return AutoEqReadinessTopLevelStatus.WaitingForSignal;

        // Reached when step 1 cannot measure despite a passing preflight, so the wizard reports
        // Blocked.
        return AutoEqReadinessTopLevelStatus.Blocked;
    }

    private static string? ResolveNextRequiredAction(
        AutoEqReadinessDiagnosticsInput input,
        IReadOnlyList<AutoEqReadinessDiagnosticEntry> entries)
    {
        // The first blocking Fail in entry order supplies the message, which makes the list order
        // in Evaluate the priority of next actions.
        var blocker = entries.FirstOrDefault(e => e.IsBlocking && e.Severity == AutoEqReadinessCheckSeverity.Fail);
        if (blocker != null)
            return blocker.Message;

        // The checks below are reached only when no entry blocks, and they run from setup items
        // toward the signal test.
        if (input.RefIsInternal && input.HardwarePreflightRequired)
            return InternalRefLoopbackMessage;

        if (!input.Prerequisites.TargetCurveReady)
            return MissingTargetMessage;

        if (!input.Prerequisites.SignalPreflightAudioDeviceReady)
            return "Select audio device before 1 kHz test";

        if (input.IsPreflightBusy)
            return "Wait for 1 kHz MIC/REF test to finish.";

        if (!input.Prerequisites.SignalPreflightPass)
            return "Run 1 kHz MIC/REF test first.";

        if (!input.Step1CanMeasure)
            return (input.Snapshot.Steps.Count > 0 ? input.Snapshot.Steps[0]?.LockReason : null)
                ?? AutoEqWizardPrerequisiteHelper.BuildStepLockReason(input.Prerequisites);

        // A null result means no action is required.
        return null;
    }

    /// <summary>
    /// Status values not listed read as "not tested", e.g. ("REF", unlisted) gives "REF not
    /// tested.".
    /// </summary>
    private static string FormatChannelIssue(string channel, AutoEqSignalChannelStatus status) =>
        status switch
        {
            AutoEqSignalChannelStatus.Low => $"{channel} level low — check gain and routing.",
            AutoEqSignalChannelStatus.Missing => $"{channel} signal missing — check routing.",
            AutoEqSignalChannelStatus.Clipping => $"{channel} clipping — reduce gain.",
            AutoEqSignalChannelStatus.Unstable => $"{channel} tone unstable — hold level steady.",
            AutoEqSignalChannelStatus.WrongTone => $"{channel} wrong tone — check routing.",
            AutoEqSignalChannelStatus.Ok => $"{channel} OK.",
            _ => $"{channel} not tested."
        };

    /// <summary>
    /// Example: a calibration bypass logs as "WARN  Mic Calibration: Mic calibration bypassed —
    /// Candidate EQ only." with two spaces after the token.
    /// </summary>
    private static string FormatLogLine(AutoEqReadinessDiagnosticEntry entry) =>
        $"{FormatSeverityToken(entry.Severity)}  {entry.CheckName}: {entry.Message}";

    private static string FormatSeverityToken(AutoEqReadinessCheckSeverity severity) =>
        severity switch
        {
            AutoEqReadinessCheckSeverity.Pass => "PASS",
            AutoEqReadinessCheckSeverity.Warn => "WARN",
            AutoEqReadinessCheckSeverity.Fail => "FAIL",
            _ => "FAIL"
        };

    /// <summary>
    /// Pass is never blocking and Warn defaults to non-blocking, but Fail makes the caller state
    /// blocking explicitly. Only blocking Fails force Blocked and supply the first next action.
    /// </summary>
    private static AutoEqReadinessDiagnosticEntry Pass(string name, string message) =>
        new()
        {
            CheckName = name,
            Severity = AutoEqReadinessCheckSeverity.Pass,
            Message = message,
            IsBlocking = false
        };

    private static AutoEqReadinessDiagnosticEntry Warn(string name, string message, bool blocking = false) =>
        new()
        {
            CheckName = name,
            Severity = AutoEqReadinessCheckSeverity.Warn,
            Message = message,
            IsBlocking = blocking
        };

    private static AutoEqReadinessDiagnosticEntry Fail(string name, string message, bool blocking) =>
        new()
        {
            CheckName = name,
            Severity = AutoEqReadinessCheckSeverity.Fail,
            Message = message,
            IsBlocking = blocking
        };
}
