/*
 * Holds the operator messages and the two gate checks that decide whether a Lab FIR export aimed
 * at DALVEVO may proceed, judged from a phase preview status and a phase-effect verification
 * report. IsOperatorDalvevoPhaseExportReady gives a yes/no answer, ResolveOperatorBlockReason
 * returns the text to show when export is blocked (or null), and TryConfirmPhaseFailedLabExport
 * asks the operator in a modal Yes/No dialog whether to save the file anyway. Both gates use the
 * same 10° median-correction threshold, but they treat a null status differently.
 */
using System.Globalization;
using System.Windows;
using MineLix.Models;
using MineLix.Services.Audio;
using MineLix.Services.Measurement;

namespace MineLix.Services.Ui;

/// <summary>Operator-facing Lab FIR phase export messages and gate interpretation.</summary>
public static class LabPhaseExportGateHelper
{
    public const string PhasePreviewFailedBlockMessage =
        "Auto Lab FIR blocked: Phase preview failed in selected region — DALVEVO phase will not change. " +
        "Try 1000–3000 Hz (≥800 Hz wide), re-Measure, Insert Delay, then Auto FIR again.";

    public const string PhaseCorrectionTooWeakBlockMessage =
        "Auto Lab FIR blocked: phase correction too weak for DALVEVO (need ≥10° in region). " +
        "Widen region, enable Strong Lab Phase Correction (Technician), or re-Measure.";

    public const string DalvevoBypassHint =
        "On DALVEVO FIR slot: turn BYPASS OFF (not red) and open Phase tab after STORE.";

    public const string PhaseFailedConfirmTitle = "Lab FIR — phase preview failed";

    public const string PhaseFailedConfirmPrompt =
        "Phase preview failed in the selected region.\n\n" +
        "DALVEVO may only change delay — phase tab may stay flat.\n\n" +
        "Save Lab .fir file anyway?";

    /// <summary>
    /// Operator DSP w poolce tylko przy pozytywnym analizatorze (nie tylko UI status).
    /// </summary>
    public static bool IsOperatorDalvevoPhaseExportReady(
        AutoFirPhasePreviewStatus? phaseStatus,
        FirPhaseEffectVerificationReport? report)
    {
        // Only Ok and Weak get past this check; a null status, Failed or any other value returns
        // false before the report is looked at.
        if (phaseStatus is not (
            AutoFirPhasePreviewStatus.Ok or
            AutoFirPhasePreviewStatus.Weak))
        {
            return false;
        }

        if (report is null)
        {
            return false;
        }

        if (report.EffectType != FirPhaseEffectType.MeaningfulPhaseCorrection)
        {
            return false;
        }

        // The threshold matches the "≥10°" in the block message, so exactly 10.0 passes and 9.9
        // fails.
        return report.ActualFirCorrectionMedianDeg >= 10.0d;
    }

    public static bool TryConfirmPhaseFailedLabExport(string detailMessage)
    {
        // The dialog blocks the calling thread and puts the detail text before the fixed prompt,
        // with a blank line between them; only Yes returns true.
        return MessageBox.Show(
            detailMessage + "\n\n" + PhaseFailedConfirmPrompt,
            PhaseFailedConfirmTitle,
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning) == MessageBoxResult.Yes;
    }

    /// <summary>
    /// Checks run in order and the first match wins: Failed status, then a missing report, then a
    /// weak effect or low median, then Weak status without meaningful correction.
    /// </summary>
    public static string? ResolveOperatorBlockReason(
        AutoFirPhasePreviewStatus? phaseStatus,
        FirPhaseEffectVerificationReport? report)
    {
        if (phaseStatus == AutoFirPhasePreviewStatus.Failed)
        {
            return PhasePreviewFailedBlockMessage;
        }

        if (report is null)
        {
            return PhasePreviewFailedBlockMessage;
        }

        // The `is … or …` pattern binds before `||`, so this blocks on NearIdentity or
        // LatencyOnly, or on any effect type whose median is below 10°.
        if (report.EffectType is
                FirPhaseEffectType.NearIdentity or
                FirPhaseEffectType.LatencyOnly ||
            report.ActualFirCorrectionMedianDeg < 10.0d)
        {
            // The invariant culture keeps a dot as the decimal separator, and "0.#" allows one
            // optional decimal, so a median of 7.34 ends the message with "Current correction
            // 7.3°.".
            return string.Create(
                CultureInfo.InvariantCulture,
                $"{PhaseCorrectionTooWeakBlockMessage} Current correction {report.ActualFirCorrectionMedianDeg:0.#}°.");
        }

        // This is reached only with a median of at least 10° and an effect other than NearIdentity
        // or LatencyOnly, so it catches a Weak status paired with any other non-meaningful effect
        // type.
        if (phaseStatus is AutoFirPhasePreviewStatus.Weak &&
            report.EffectType != FirPhaseEffectType.MeaningfulPhaseCorrection)
        {
            return PhaseCorrectionTooWeakBlockMessage;
        }

        // Null means no block. It does not mean IsOperatorDalvevoPhaseExportReady would agree,
        // because that method also requires a positive status.
        return null;
    }
}
