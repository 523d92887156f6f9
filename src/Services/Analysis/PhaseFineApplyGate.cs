/*
 * Decides whether Phase Assist may enable fine delay apply and produces the text that explains a
 * refusal. Level, clipping and gate problems block in every case. Beyond that, a strong alignment
 * correlation is enough, or, in Manual mode or a locked Smart Auto mode, adequate or absent region
 * coherence. BuildBlockReason runs these checks in a fixed order and returns the first matching
 * message.
 */
using MineLix.Models;
using MineLix.Services.Measurement;

namespace MineLix.Services.Analysis;

/// <summary>
/// Determines whether Phase Assist may enable fine delay apply.
/// </summary>
public static class PhaseFineApplyGate
{
    public sealed record Input(
        SweepMeasurementResult Result,
        DelayLockMode DelayMode,
        bool RefLevelOk,
        bool MicLevelOk,
        bool ClipDetected,
        bool GateSuspected,
        double? RegionCoherence,
        bool SmartDelayLockActive = false);

    /// <summary>
    /// Any failed level check, clipping or suspected gate returns false before any correlation is
    /// considered.
    /// </summary>
    public static bool CanApply(Input input)
    {
        if (!input.RefLevelOk || !input.MicLevelOk || input.ClipDetected || input.GateSuspected)
        {
            return false;
        }

        // A correlation strength passing at 0.75 allows apply in any delay mode.
        var corrPass = AlignmentCorrelationSemantics.IsDelayStrengthPass(input.Result.AlignmentCorrelation, 0.75);
        var isManual = input.DelayMode == DelayLockMode.Manual;
        var smartLocked = input.DelayMode == DelayLockMode.SmartAuto && input.SmartDelayLockActive;
        // Region coherence counts only in Manual mode or in Smart Auto with its lock active; for
        // example, 0.72 passes and 0.65 does not.
        var regionCoherencePass = (isManual || smartLocked)
            && input.RegionCoherence is { } coh
            && double.IsFinite(coh)
            && coh >= 0.7;
        // When no region coherence was computed, Manual or locked Smart Auto is allowed through on
        // that ground alone.
        var noRegionCoherence = (isManual || smartLocked) && input.RegionCoherence is null;

        return corrPass || regionCoherencePass || noRegionCoherence;
    }

    public static string BuildBlockReason(Input input)
    {
        if (!input.RefLevelOk)
        {
            return "Fine apply blocked: REF not OK.";
        }

        if (!input.MicLevelOk)
        {
            return "Fine apply blocked: MIC not OK.";
        }

        if (input.ClipDetected)
        {
            return "Fine apply blocked: clipping detected.";
        }

        if (input.GateSuspected)
        {
            return "Fine apply blocked: gate/dynamics suspected.";
        }

        var corr = input.Result.AlignmentCorrelation;
        // The low-correlation message is used only for modes other than Manual and Smart Auto,
        // since those modes are reported by the checks below.
        if (AlignmentCorrelationSemantics.IsDelayStrengthBelow(corr, 0.75)
            && input.DelayMode is not DelayLockMode.Manual and not DelayLockMode.SmartAuto)
        {
            return $"Fine apply blocked: low corr/coherence ({corr:0.00} < {0.75:0.00}).";
        }

        if (input.DelayMode == DelayLockMode.SmartAuto && !input.SmartDelayLockActive)
        {
            return "Fine apply blocked: Smart Auto delay not locked.";
        }

        if (input.DelayMode is DelayLockMode.SmartAuto or DelayLockMode.Manual
            && input.RegionCoherence is { } coh
            && coh < 0.7)
        {
            return $"Fine apply blocked: region coherence {coh:0.00} < {0.7:0.00}.";
        }

        // Generic message for when none of the specific checks matches.
        return "Fine apply blocked.";
    }
}
