/*
 * Builds the four short status lines of an operator panel (current step, delay, FIR state, next
 * action) from one snapshot record. Build picks a case: dashes outside operator mode, a fixed
 * measuring set during a sweep, and otherwise one resolver per line. Each resolver runs ordered
 * checks and returns the first that matches. No state is kept, so every call depends only on its
 * Input.
 */
using MineLix.Models;

namespace MineLix.Services.Ui;

/// <summary>
/// Operator mode shows a short current step and never uses developer action strings as top priority.
/// </summary>
public static class OperatorSmartStatusDisplayHelper
{
    /// <summary>
    /// The operator-mode check comes first, so a measuring sweep outside operator mode still yields
    /// all dashes.
    /// </summary>
    public static Lines Build(Input input)
    {
        if (!input.IsOperatorMode)
        {
            return new Lines("—", "—", "—", "—");
        }

        if (input.IsMeasuring)
        {
            // While measuring, the step, FIR and next lines are fixed and the resolvers are not
            // consulted; only the delay text is taken from the input.
            return new Lines("Measuring", CompactDelay(input.DelayStatusLine), "—", "Wait for sweep…");
        }

        var step = ResolveStepLine(input);
        var delay = CompactDelay(input.DelayStatusLine);
        var fir = ResolveFirLine(input);
        var next = ResolveNextLine(input);
        return new Lines(step, delay, fir, next);
    }

    internal static string ResolveStepLine(Input input)
    {
        // WorkflowSteps may be null. The first step marked Current overrides State, and its label
        // is shortened through ShortStepLabel.
        var active = input.WorkflowSteps?.FirstOrDefault(s => s.Status == SmartFirWorkflowStepStatus.Current);
        if (active != null)
        {
            return ShortStepLabel(active.Label);
        }

        // Under Build this case has already returned, so it takes effect only when the method is
        // called on its own.
        if (input.IsMeasuring)
        {
            return "Measuring";
        }

        if (input.State == SmartFirWorkflowState.NeedFinePhase)
        {
            return "Fine Phase";
        }

        if (input.State == SmartFirWorkflowState.NeedRegion)
        {
            return "Select Region";
        }

        // Fallback mapping from workflow state to a step name. For example,
        // ExportedWaitingForDalvevo and VerifyRunning both show "Verify FIR", and any unlisted
        // state shows "Workflow".
        return input.State switch
        {
            SmartFirWorkflowState.Idle or SmartFirWorkflowState.NeedMeasurement => "Measure",
            SmartFirWorkflowState.MeasurementReady or SmartFirWorkflowState.NeedRegion => "Select Region",
            SmartFirWorkflowState.NeedFinePhase or SmartFirWorkflowState.FinePhaseReady => "Fine Phase",
            SmartFirWorkflowState.RegionSelected => "Select Region",
            SmartFirWorkflowState.FirPreviewReady
                or SmartFirWorkflowState.FirNearIdentity
                or SmartFirWorkflowState.FirMeaningfulReady => "Export FIR",
            SmartFirWorkflowState.ExportedWaitingForDalvevo => "Verify FIR",
            SmartFirWorkflowState.VerifyRunning => "Verify FIR",
            SmartFirWorkflowState.FirWorking => "Complete",
            SmartFirWorkflowState.FirActivePhaseNotImproved
                or SmartFirWorkflowState.MagnitudeChanged => "Auto FIR",
            _ => "Workflow"
        };
    }

    /// <summary>
    /// Checks run in this order and the first substring match wins, so "Measure then Export" gives
    /// "Measure". A label with none of these words is returned unchanged.
    /// </summary>
    internal static string ShortStepLabel(string label)
    {
        if (label.Contains("Measure", StringComparison.OrdinalIgnoreCase))
        {
            return "Measure";
        }

        if (label.Contains("Select Region", StringComparison.OrdinalIgnoreCase))
        {
            return "Select Region";
        }

        if (label.Contains("Fine Phase", StringComparison.OrdinalIgnoreCase))
        {
            return "Fine Phase";
        }

        if (label.Contains("Auto FIR", StringComparison.OrdinalIgnoreCase))
        {
            return "Auto FIR";
        }

        if (label.Contains("Export", StringComparison.OrdinalIgnoreCase))
        {
            return "Export FIR";
        }

        if (label.Contains("Verify", StringComparison.OrdinalIgnoreCase))
        {
            return "Verify FIR";
        }

        return label;
    }

    internal static string CompactDelay(string line)
    {
        // A blank line and the exact placeholder "Delay: —" both collapse to a single dash.
        if (string.IsNullOrWhiteSpace(line) || line == "Delay: —")
        {
            return "—";
        }

        const string prefix = "Delay: ";
        // The prefix is removed only on a case-sensitive ordinal match, so "Delay: 12" becomes
        // "12" while "delay: 12" is returned unchanged.
        return line.StartsWith(prefix, StringComparison.Ordinal) ? line[prefix.Length..] : line;
    }

    /// <summary>
    /// Explicit outcome and summary text take priority over anything derived from State. The
    /// recommendation title is used only when no state rule matches.
    /// </summary>
    internal static string ResolveFirLine(Input input)
    {
        if (!string.IsNullOrWhiteSpace(input.FirOutcomeLine))
        {
            return input.FirOutcomeLine;
        }

        if (!string.IsNullOrWhiteSpace(input.FirSummaryLine))
        {
            return input.FirSummaryLine;
        }

        if (input.State == SmartFirWorkflowState.FirNearIdentity)
        {
            return "Latency Test Only";
        }

        // An active preview in FirPreviewReady counts as meaningful. An active preview in any
        // other state falls through to "Preview ready".
        if (input.State == SmartFirWorkflowState.FirMeaningfulReady
            || (input.AutoFirPreviewActive && input.State == SmartFirWorkflowState.FirPreviewReady))
        {
            return "Meaningful";
        }

        if (input.AutoFirPreviewActive)
        {
            return "Preview ready";
        }

        if (input.State is SmartFirWorkflowState.FirActivePhaseNotImproved
            or SmartFirWorkflowState.MagnitudeChanged)
        {
            return "Needs retry";
        }

        if (!string.IsNullOrWhiteSpace(input.RecommendationTitle))
        {
            return input.RecommendationTitle;
        }

        return "Not ready";
    }

    internal static string ResolveNextLine(Input input)
    {
        if (input.IsMeasuring)
        {
            return "Wait for sweep…";
        }

        // A non-blank label only gates this branch. The displayed text comes from the action enum,
        // and the label is shown only for actions without a mapping.
        if (!string.IsNullOrWhiteSpace(input.PrimaryActionLabel))
        {
            return FormatNextFromAction(input.PrimaryAction, input.PrimaryActionLabel);
        }

        if (input.State == SmartFirWorkflowState.NeedRegion || input.State == SmartFirWorkflowState.MeasurementReady)
        {
            // This matches the SelectRegion action text, so these states read the same with or
            // without a primary action.
            return "Drag phase region, then Fine Phase";
        }

        if (!string.IsNullOrWhiteSpace(input.RecommendationMessage))
        {
            return TruncateMessage(input.RecommendationMessage);
        }

        return "Run Measure";
    }

    private static string FormatNextFromAction(SmartFirPrimaryAction action, string label)
        => action switch
        {
            SmartFirPrimaryAction.SelectRegion => "Drag phase region, then Fine Phase",
            SmartFirPrimaryAction.FinePhase => "Fine Phase",
            SmartFirPrimaryAction.AutoFir => "Auto FIR Phase",
            SmartFirPrimaryAction.ExportFir => "Export FIR",
            SmartFirPrimaryAction.VerifyFir => "Verify FIR",
            SmartFirPrimaryAction.RetryStrongerFir => "Try 1024 taps / narrower region",
            SmartFirPrimaryAction.Measure => "Measure",
            _ => label
        };

    private static string TruncateMessage(string message)
    {
        var trimmed = message.Trim();
        // The result never exceeds 72 characters. A 100-character message keeps its first 71
        // characters plus the ellipsis, which makes 72.
        return trimmed.Length <= 72 ? trimmed : trimmed[..71] + "…";
    }

    /// <summary>
    /// Snapshot of workflow values. The string members are checked for blank or whitespace before
    /// use, and WorkflowSteps is nullable.
    /// </summary>
    public sealed record Input(
        bool IsMeasuring,
        bool IsOperatorMode,
        SmartFirWorkflowState State,
        SmartFirPrimaryAction PrimaryAction,
        string PrimaryActionLabel,
        string DelayStatusLine,
        string FirOutcomeLine,
        string FirSummaryLine,
        string RecommendationTitle,
        string RecommendationMessage,
        bool AutoFirPreviewActive,
        IReadOnlyList<SmartFirWorkflowStep>? WorkflowSteps);

    /// <summary>
    /// The four display strings, in the order Build fills them.
    /// </summary>
    public sealed record Lines(string StepLine, string DelayLine, string FirLine, string NextLine);
}
