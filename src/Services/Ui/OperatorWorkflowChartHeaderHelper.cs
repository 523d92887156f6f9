/*
 * Turns a snapshot of Smart FIR session state into a chart header made of a workflow line shaped
 * "Step n/6 · detail · Next: action", a delay-trust pill with its status kind, and a flag for the
 * fine-weak pill. Build first checks three early states in a fixed order: measuring, then a
 * measurement with an unlocked delay, then a locked delay before fine phase. Each of these returns
 * fixed texts. Any other state combines ResolveStepNumber, ResolveDetail, ResolveNext and
 * BuildDelayTrustPill, which only read the Input record, so their call order does not matter.
 */
using MineLix.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MineLix.Services.Ui;

/// <summary>
/// Chart-header workflow/status line formatter for Smart FIR Optimize.
/// Reads only already-available UI/session state — never writes session locks.
/// </summary>
public static class OperatorWorkflowChartHeaderHelper
{
    /// <summary>
    /// Shared pill texts. Every branch of Build passes FineWeakPill as the fine-weak text and
    /// changes only whether it is shown.
    /// </summary>
    public const string DelayProvisionalPill = "Delay provisional — Official FIR export not ready";
    public const string DelayTrustedPill = "Delay trusted — Official export allowed if FIR is meaningful";
    public const string FineWeakPill = "Fine weak — Official FIR export not ready";

    /// <summary>
    /// Everything Build reads. DelayStatusLine must not be null, because BuildDelayTrustPill calls
    /// Contains on it. The last three parameters default to None or null, so callers may omit them.
    /// </summary>
    public sealed record Input(
        bool IsMeasuring,
        IReadOnlyList<SmartFirWorkflowStep>? WorkflowSteps,
        bool IsFinePhaseActive,
        bool IsFinePhaseWeak,
        bool HasRegion,
        bool HasMeasurement,
        bool DelayLockedForFinePhase,
        MeasuredDelayLockTrust MeasuredLockTrust,
        double AlignmentCorrelation,
        double LockedDelayMs,
        bool AutoFirPreviewActive,
        AutoFirPreviewSafetySnapshot? Safety,
        ExportedFirEffectReport? FirEffect,
        string DelayStatusLine,
        DelayInsertSource DelayInsertSource = DelayInsertSource.None,
        string? MeasuringSignalType = null,
        OperatorMeasurementMode MeasuringOperatorMode = OperatorMeasurementMode.None);

    /// <summary>
    /// The pill text and kind are filled even when the matching Show flag is false.
    /// </summary>
    public sealed record Header(
        string WorkflowStatusLine,
        string DelayTrustPillText,
        OperatorStatusKind DelayTrustPillKind,
        bool ShowDelayTrustPill,
        string FineWeakPillText,
        bool ShowFineWeakPill);

    public static Header Build(Input input)
    {
        // Measuring wins over every other flag. The mode is checked before the signal type, so a
        // PinkNoiseTransferFunction run shows the TF text whatever MeasuringSignalType holds. The
        // signal type is compared ignoring case, and a null signal type gives the sweep text.
        if (input.IsMeasuring)
        {
            return new Header(
                input.MeasuringOperatorMode == OperatorMeasurementMode.PinkNoiseTransferFunction
                    ? "Step 1/6 · Measuring Pink Noise TF… · Next: Wait for completion"
                    : string.Equals(input.MeasuringSignalType, "Pink noise", StringComparison.OrdinalIgnoreCase)
                    ? "Step 1/6 · Measuring pink noise RTA… · Next: Wait for completion"
                    : "Step 1/6 · Measuring sweep… · Next: Wait for completion",
                DelayProvisionalPill,
                OperatorStatusKind.Warning,
                ShowDelayTrustPill: true,
                FineWeakPillText: FineWeakPill,
                ShowFineWeakPill: false);
        }

        // Measurement ready, delay not locked → Insert Delay step, delay still provisional.
        if (input.HasMeasurement && !input.DelayLockedForFinePhase)
        {
            // The candidate is appended only for a finite, positive delay, using invariant
            // culture. For example, 3.456 becomes " · Delay candidate: 3.46 ms", while 0, a
            // negative value or NaN add nothing.
            var candidate = double.IsFinite(input.LockedDelayMs) && input.LockedDelayMs > 0d
                ? " · Delay candidate: " + input.LockedDelayMs.ToString("0.##", CultureInfo.InvariantCulture) + " ms"
                : string.Empty;
            return new Header(
                "Step 2/6 · Measurement ready · Next: Insert Delay" + candidate,
                DelayProvisionalPill,
                OperatorStatusKind.Warning,
                ShowDelayTrustPill: true,
                FineWeakPillText: FineWeakPill,
                ShowFineWeakPill: false);
        }

        // This is reached only when not measuring and either there is no measurement or the delay
        // is already locked.
        if (input.DelayLockedForFinePhase && !input.IsFinePhaseActive)
        {
            // A non-finite delay is shown as a dash. Unlike the Step 2 candidate, zero and
            // negative delays are still printed here.
            var delayText = double.IsFinite(input.LockedDelayMs) ? input.LockedDelayMs.ToString("0.##", CultureInfo.InvariantCulture) + " ms" : "—";
            var status = input.MeasuredLockTrust == MeasuredDelayLockTrust.ManualLab
                ? "Step 3/6 · Delay manually inserted: " + delayText + " · Next: Fine Phase · Official FIR locked"
                : "Step 3/6 · Delay inserted: " + delayText + " · Next: Fine Phase";
            // ManualLab changes both the status text and the pill. The correlation is formatted
            // with the current culture, so 0.8731 shows as "corr 0.87" under a culture that uses a
            // dot decimal.
            var pill = input.MeasuredLockTrust == MeasuredDelayLockTrust.ManualLab
                ? $"Delay manually locked — Official FIR not ready (corr {input.AlignmentCorrelation:0.00})"
                : DelayTrustedPill;
            return new Header(
                status,
                pill,
                input.MeasuredLockTrust == MeasuredDelayLockTrust.Trusted ? OperatorStatusKind.Ready : OperatorStatusKind.Warning,
                ShowDelayTrustPill: true,
                FineWeakPillText: FineWeakPill,
                ShowFineWeakPill: false);
        }

        // This is the general path: fine phase is active, or no earlier branch matched. The step
        // number comes from the workflow list, not from the flags.
        var stepNum = ResolveStepNumber(input.WorkflowSteps);
        var detail = ResolveDetail(input);
        var next = ResolveNext(input);
        var workflow = $"Step {stepNum}/6 · {detail} · Next: {next}";
        var trust = BuildDelayTrustPill(input.Safety, input.DelayStatusLine, input.IsFinePhaseWeak);
        // The fine-weak pill needs fine phase to be active. BuildDelayTrustPill hides the trust
        // pill whenever the weak flag is set, even with fine phase off.
        var showFineWeak = input.IsFinePhaseActive && input.IsFinePhaseWeak;
        return new Header(
            workflow,
            trust.Text,
            trust.Kind,
            trust.Show,
            FineWeakPillText: FineWeakPill,
            ShowFineWeakPill: showFineWeak);
    }

    /// <summary>
    /// Returns the 1-based index of the first Current or Warning step. Failing that, it returns the
    /// step after the last Done one, capped at 6. For example, Done, Done, Pending gives 3, and six
    /// Done steps give min(7, 6) = 6. A null or empty list, or a list with no such step, gives 1.
    /// </summary>
    internal static int ResolveStepNumber(IReadOnlyList<SmartFirWorkflowStep>? steps)
    {
        if (steps == null || steps.Count == 0)
        {
            return 1;
        }
        for (int i = 0; i < steps.Count; i++)
        {
            var st = steps[i].Status;
            if (st == SmartFirWorkflowStepStatus.Current || st == SmartFirWorkflowStepStatus.Warning)
            {
                return i + 1;
            }
        }
        for (int i = steps.Count - 1; i >= 0; i--)
        {
            if (steps[i].Status == SmartFirWorkflowStepStatus.Done)
            {
                return Math.Min(i + 2, 6);
            }
        }
        return 1;
    }

    /// <summary>
    /// The first matching rule wins, so order matters. A ManualLab or Trusted lock returns before
    /// any FIR effect check, so the FIR texts appear only for other trust values.
    /// </summary>
    internal static string ResolveDetail(Input input)
    {
        if (input.IsFinePhaseActive && input.IsFinePhaseWeak)
        {
            return "Fine Phase WEAK";
        }
        if (input.IsFinePhaseActive)
        {
            return "Fine Phase ON";
        }
        if (input.HasMeasurement && !input.DelayLockedForFinePhase)
        {
            return "Measurement ready · delay provisional";
        }
        if (input.MeasuredLockTrust == MeasuredDelayLockTrust.ManualLab)
        {
            return "Delay manually locked";
        }
        if (input.MeasuredLockTrust == MeasuredDelayLockTrust.Trusted)
        {
            return "Delay locked";
        }
        if (input.AutoFirPreviewActive
            && input.Safety?.ExportStatus == AutoFirExportStatus.LabOnlyLatencyTest)
        {
            // The ExportStatus match above ensures Safety is not null here. A flat result from
            // either the verification or the report switches to the "Already flat" wording, and a
            // missing verification or report counts as not flat.
            return input.Safety.PhaseEffectVerification?.IsAlreadyFlat != true
                && input.FirEffect?.IsAlreadyFlat != true
                ? "FIR Preview: Near Identity · Export: Lab Latency Test Only"
                : "FIR Effect: Already flat · Export: Latency Test Only";
        }
        // OfficialReady counts only when the verification explicitly allows default lab export. A
        // null verification falls through.
        if (input.Safety?.ExportStatus == AutoFirExportStatus.OfficialReady
            && input.Safety.PhaseEffectVerification?.AllowsDefaultLabExport == true)
        {
            return "Export Ready · FIR Effect: Meaningful";
        }
        if (input.FirEffect?.IsAlreadyFlat == true || input.Safety?.PhaseEffectVerification?.IsAlreadyFlat == true)
        {
            return "FIR Effect: Already flat · No correction needed";
        }
        // Here a null verification does not block, because != false accepts null. Only an explicit
        // false does.
        if (input.FirEffect?.EffectStatus == FirEffectStatus.Meaningful
            && input.Safety?.PhaseEffectVerification?.AllowsDefaultLabExport != false)
        {
            return "FIR Effect: Meaningful";
        }
        if (input.FirEffect?.EffectStatus is FirEffectStatus.NearIdentity or FirEffectStatus.LatencyTestOnly
            || input.Safety?.PhaseEffectVerification?.EffectType == FirPhaseEffectType.LatencyOnly)
        {
            return "FIR Effect: Latency only · Export: Latency Test Only";
        }
        // A report status of NearIdentity or LatencyTestOnly has already returned above, so this
        // rule fires through the verification's NearIdentity effect type.
        if (input.FirEffect?.EffectStatus is FirEffectStatus.NearIdentity or FirEffectStatus.LatencyTestOnly
            || input.Safety?.PhaseEffectVerification?.EffectType == FirPhaseEffectType.NearIdentity)
        {
            return "FIR Preview: Near Identity · Export: Lab Latency Test Only";
        }
        if (input.AutoFirPreviewActive)
        {
            return "FIR Preview ready";
        }
        if (input.HasRegion)
        {
            return "Region selected";
        }
        return "Measurement ready";
    }

    /// <summary>
    /// The first match wins. A weak fine phase takes precedence even over an unlocked delay.
    /// </summary>
    internal static string ResolveNext(Input input)
    {
        if (input.IsFinePhaseActive && input.IsFinePhaseWeak)
        {
            return "Lock delay or select better measurement region";
        }
        if (!input.DelayLockedForFinePhase)
        {
            return "Insert Delay";
        }
        if (!input.HasRegion && input.IsFinePhaseActive)
        {
            return "Select region";
        }
        if (!input.IsFinePhaseActive && input.DelayLockedForFinePhase
            && input.WorkflowSteps?.Any(s => s.Label.Contains("Fine Phase", StringComparison.Ordinal) && s.Status == SmartFirWorkflowStepStatus.Current) == true)
        {
            return "Fine Phase";
        }
        // Past the Insert Delay check the delay is locked, so this returns Fine Phase whenever
        // fine phase is off, whatever the step labels say. The rules after it run only with fine
        // phase active.
        if (!input.IsFinePhaseActive && input.DelayLockedForFinePhase)
        {
            return "Fine Phase";
        }
        if (!input.HasRegion)
        {
            return "Fine Phase";
        }
        // With fine phase active and a region selected, the preview comes next. After that,
        // OfficialReady allows a plain export.
        if (!input.AutoFirPreviewActive)
        {
            return "Auto FIR Phase";
        }
        if (input.Safety?.ExportStatus == AutoFirExportStatus.OfficialReady)
        {
            return "Export FIR";
        }
        if (input.AutoFirPreviewActive)
        {
            return "Export FIR or improve delay/region";
        }
        return "Measure";
    }

    private static (string Text, OperatorStatusKind Kind, bool Show) BuildDelayTrustPill(
        AutoFirPreviewSafetySnapshot? safety,
        string delayStatusLine,
        bool isFinePhaseWeak)
    {
        // A weak fine phase hides the trust pill whatever the trust sources say. It still gets the
        // provisional text and the Warning kind.
        if (isFinePhaseWeak)
        {
            return (DelayProvisionalPill, OperatorStatusKind.Warning, false);
        }
        // Trust comes from the safety snapshot or from a case-insensitive substring match on the
        // status line, so either source alone is enough. A Provisional line ("no trusted
        // candidate") is not taken as trusted, as in OperatorStatusPillHelper.
        if (safety?.DelayTrustStatus == AutoFirDelayTrustStatus.Trusted
            || !delayStatusLine.Contains("Provisional", StringComparison.OrdinalIgnoreCase)
               && (delayStatusLine.Contains("Locked", StringComparison.OrdinalIgnoreCase)
                   || delayStatusLine.Contains("Trusted", StringComparison.OrdinalIgnoreCase)))
        {
            // && binds tighter than ||, so a Trusted snapshot wins even when the line says
            // Provisional. With no such snapshot, a line containing both "Locked" and
            // "Provisional" yields the provisional pill.
            return (DelayTrustedPill, OperatorStatusKind.Ready, true);
        }
        return (DelayProvisionalPill, OperatorStatusKind.Warning, true);
    }
}
