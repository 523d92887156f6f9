using System;
using MineLix.Models;

namespace MineLix.Services.Analysis;

/// <summary>Builds status text for the phase plot delay indicator.</summary>
public static class PhaseDelayDisplayLabelHelper
{
    /// <summary>Shared phase-axis prefix when the smart delay lock is active.</summary>
    public static readonly string SmartLockPhaseTitlePrefix = "Phase: smart delay lock";

    /// <param name="State">Display delay state for the selected plot.</param>
    /// <param name="DelayMode">Active delay lock mode.</param>
    /// <param name="MeasurementDelayTrusted">True when the measurement path delay passes trust rules.</param>
    /// <param name="CompensationEnabled">Whether reactive delay compensation is wired on the measurement.</param>
    /// <param name="SmartDelayLockActive">True when the smart delay lock applied its delay to the phase display.</param>
    public sealed record LabelInput(
        PhaseDelayDisplayState State,
        DelayLockMode DelayMode,
        bool MeasurementDelayTrusted,
        bool CompensationEnabled,
        bool SmartDelayLockActive = false);

    /// <summary>
    /// The checks run in priority order. A fine preview overrides every other state, including the
    /// smart lock and trust.
    /// </summary>
    public static string BuildPhaseAxisTitle(LabelInput input)
    {
        var state = input.State;

        if (state.HasFinePreview)
        {
            return state.PreviewUsesInternalUnwrap
                ? "Phase: FINE PREVIEW ONLY · untrusted · preview uses unwrapped phase"
                : "Phase: FINE PREVIEW ONLY · untrusted";
        }

        // The smart-lock title needs both SmartAuto mode and the active flag. It is chosen before
        // any trust test.
        if (input.DelayMode == DelayLockMode.SmartAuto && input.SmartDelayLockActive)
        {
            // Invariant formatting keeps the decimal point a dot whatever the UI culture.
            return FormattableString.Invariant($"{SmartLockPhaseTitlePrefix} {state.BaseDelayMs:0.###} ms");
        }

        // This returns early only when compensation is off and the delay is untrusted. If just one
        // is false, the manual and fine checks still run.
        if (!input.CompensationEnabled && !input.MeasurementDelayTrusted)
            return "Phase · delay not trusted";

        if (input.DelayMode == DelayLockMode.Manual)
        {
            // A fine correction under 1e-6 ms counts as none. The format always carries a sign, so
            // 0.25 shows as "+0.25".
            if (Math.Abs(state.AppliedFineCorrectionMs) > 1e-6)
            {
                return FormattableString.Invariant(
                    $"Phase: manual {state.BaseDelayMs:0.###} ms + fine {state.AppliedFineCorrectionMs:+0.###;-0.###;0.000} ms");
            }

            return FormattableString.Invariant(
                $"Phase: manual delay {state.BaseDelayMs:0.###} ms");
        }

        // Outside Manual mode, a fine correction is shown only when it was trusted.
        if (Math.Abs(state.AppliedFineCorrectionMs) > 1e-6 && state.AppliedFineWasTrusted)
        {
            return FormattableString.Invariant(
                $"Phase: delay compensated · fine applied ({state.AppliedFineCorrectionMs:+0.###;-0.###;0.000} ms)");
        }

        if (input.CompensationEnabled && input.MeasurementDelayTrusted)
        {
            return "Phase: delay compensated";
        }

        return "Phase · delay not trusted";
    }
}
