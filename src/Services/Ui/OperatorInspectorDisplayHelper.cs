/*
 * Turns fine-phase state, the selected frequency region, the FIR preview safety snapshot, a
 * magnitude badge and delay-trust inputs into the display strings and status kinds of the FIR
 * inspector card. BuildFirCard calls each resolver on its own and packs the results into a FirCard
 * record. The resolvers share no state, so their call order does not matter. When the auto FIR
 * preview is inactive, the effect and export fields fall back to "Not Built".
 * ResolveDefaultTabIndex picks which tab opens first.
 */
using MineLix.Models;
using MineLix.Services.Measurement;

namespace MineLix.Services.Ui;

/// <summary>Display-only helpers for Advanced Inspector FIR/EQ tab (Drarilin 1.8.11).</summary>
public static class OperatorInspectorDisplayHelper
{
    /// <summary>
    /// Fallback tooltip for the WEAK state, used only when the fine-phase state has no non-blank
    /// warning text of its own.
    /// </summary>
    public const string FinePhaseWeakTooltip =
        "Fine Phase is using provisional delay or unstable residual. Official FIR export requires trusted delay and meaningful FIR.";

    public static FirCard BuildFirCard(
        FinePhaseViewState finePhase,
        PhaseRegionBounds region,
        AutoFirPreviewSafetySnapshot safety,
        FirMagnitudeSafetyBadge magnitudeBadge,
        bool autoFirPreviewActive,
        MeasuredDelayLockTrust operatorDelayLockTrust = MeasuredDelayLockTrust.None,
        bool dspLabDelayTrusted = false,
        double? alignmentCorrelation = null)
    {
        var (fineText, fineKind, fineTooltip) = ResolveFinePhaseDisplay(finePhase, operatorDelayLockTrust);
        // Bounds are shown as whole numbers, so 120.4 and 2999.6 become "120 – 3000 Hz". A null or
        // invalid region shows a prompt to select one instead.
        var regionText = region is { IsValid: true }
            ? $"{region.LowHz:0} – {region.HighHz:0} Hz"
            : "Select region";

        var (firEffectText, firEffectKind) = ResolveFirEffectText(safety, autoFirPreviewActive);
        var firMagText = ResolveFirMagText(magnitudeBadge, safety);
        var (exportText, exportKind) = ResolveExportText(safety, autoFirPreviewActive);
        // Delay text weighs the operator lock, lab trust and alignment correlation ahead of the
        // snapshot, so it can read trusted even when the snapshot does not.
        var delayText = ResolveDelayTrustText(
            safety,
            operatorDelayLockTrust,
            dspLabDelayTrusted,
            alignmentCorrelation);

        return new FirCard(
            FinePhaseText: fineText,
            FinePhaseKind: fineKind,
            FinePhaseTooltip: fineTooltip,
            RegionText: regionText,
            FirEffectText: firEffectText,
            FirMagText: firMagText,
            ExportText: exportText,
            DelayTrustText: delayText,
            FirEffectKind: firEffectKind,
            ExportKind: exportKind);
    }

    public static int ResolveDefaultTabIndex(bool autoFirPreviewActive, bool hasSuggestedEqBands)
    {
        // An active preview always opens tab 0, so (true, true) gives 0. Only an inactive preview
        // with suggested EQ bands gives 1.
        if (autoFirPreviewActive)
        {
            return 0;
        }

        return hasSuggestedEqBands ? 1 : 0;
    }

    internal static (string Text, OperatorStatusKind Kind, string Tooltip) ResolveFinePhaseDisplay(
        FinePhaseViewState? finePhase,
        MeasuredDelayLockTrust operatorDelayLockTrust = MeasuredDelayLockTrust.None)
    {
        // A missing or disabled fine phase reads AVAILABLE when any non-None delay lock exists,
        // prompting a run; otherwise it reads OFF with an empty tooltip.
        if (finePhase is null || !finePhase.IsFineEnabled)
        {
            if (operatorDelayLockTrust != MeasuredDelayLockTrust.None)
            {
                return ("AVAILABLE", OperatorStatusKind.Ready, "Delay locked — run Fine Phase.");
            }

            return ("OFF", OperatorStatusKind.Unknown, string.Empty);
        }

        // This is checked only after the enabled check, so a disabled state never shows WEAK.
        if (finePhase.IsFineWeak)
        {
            var tooltip = string.IsNullOrWhiteSpace(finePhase.WarningText)
                ? FinePhaseWeakTooltip
                : finePhase.WarningText;
            return ("WEAK", OperatorStatusKind.Warning, tooltip);
        }

        return ("ON", OperatorStatusKind.Ready, string.Empty);
    }

    private static (string Text, OperatorStatusKind Kind) ResolveFirEffectText(
        AutoFirPreviewSafetySnapshot? safety,
        bool autoFirPreviewActive)
    {
        // A null snapshot, a missing effect report or an inactive preview all read "Not Built".
        // Passing this check makes the later uses of safety and its report non-null.
        if (!autoFirPreviewActive || safety?.FirEffectReport is null)
        {
            return ("Not Built", OperatorStatusKind.Warning);
        }

        // Flatness from either the phase verification or the report wins over EffectStatus, so a
        // Meaningful report that is also flat still shows "Already flat".
        if (safety.PhaseEffectVerification?.IsAlreadyFlat == true ||
            safety.FirEffectReport.IsAlreadyFlat)
        {
            return ("Already flat", OperatorStatusKind.Warning);
        }

        // Only Meaningful yields Ready; every other status, including unlisted ones, is a Warning.
        return safety.FirEffectReport.EffectStatus switch
        {
            FirEffectStatus.Meaningful => ("Meaningful", OperatorStatusKind.Ready),
            FirEffectStatus.PureDelay or FirEffectStatus.LatencyTestOnly => ("Latency only", OperatorStatusKind.Warning),
            FirEffectStatus.NearIdentity => ("Near identity", OperatorStatusKind.Warning),
            _ => ("Not Built", OperatorStatusKind.Warning),
        };
    }

    private static string ResolveFirMagText(FirMagnitudeSafetyBadge badge, AutoFirPreviewSafetySnapshot? safety)
    {
        // The snapshot status overrides the badge only when it is Dangerous or LabOnly. Any other
        // value falls through to the badge, so a Dangerous badge still shows.
        if (safety?.MagnitudeSafetyStatus is { } status)
        {
            string? statusText = status switch
            {
                AutoFirMagnitudeSafetyStatus.Dangerous => "DANGEROUS",
                AutoFirMagnitudeSafetyStatus.LabOnly => "LAB ONLY",
                _ => null,
            };

            if (statusText is not null)
            {
                return statusText;
            }
        }

        // Any badge other than Dangerous or LabOnly, including the default value, gets the "SAFE"
        // label.
        return badge switch
        {
            FirMagnitudeSafetyBadge.Dangerous => "DANGEROUS",
            FirMagnitudeSafetyBadge.LabOnly => "LAB ONLY",
            _ => "SAFE",
        };
    }

    private static (string Text, OperatorStatusKind Kind) ResolveExportText(
        AutoFirPreviewSafetySnapshot? safety,
        bool autoFirPreviewActive)
    {
        // Unlike the effect text, this needs only an active preview and a snapshot, not an effect
        // report.
        if (!autoFirPreviewActive || safety is null)
        {
            return ("Not Built", OperatorStatusKind.Warning);
        }

        // Locked is the only export state given the Fail kind.
        return safety.ExportStatus switch
        {
            AutoFirExportStatus.OfficialReady => ("Official", OperatorStatusKind.Ready),
            AutoFirExportStatus.LabOnly => ("Lab Only", OperatorStatusKind.Warning),
            AutoFirExportStatus.LabOnlyLatencyTest => ("Latency Test", OperatorStatusKind.Warning),
            AutoFirExportStatus.Locked => ("Locked", OperatorStatusKind.Fail),
            _ => ("Not Built", OperatorStatusKind.Warning),
        };
    }

    private static string ResolveDelayTrustText(
        AutoFirPreviewSafetySnapshot? safety,
        MeasuredDelayLockTrust operatorDelayLockTrust,
        bool dspLabDelayTrusted,
        double? alignmentCorrelation)
    {
        // A non-None operator lock takes precedence over every other source and uses the policy's
        // own wording.
        if (operatorDelayLockTrust != MeasuredDelayLockTrust.None)
        {
            return MeasuredDelayLockPolicy.FormatInspectorDelayText(operatorDelayLockTrust);
        }

        if (dspLabDelayTrusted)
        {
            return "Lab Trusted";
        }

        // The 0.75 threshold is tested before 0.7, so a value passing both reads "Trusted" and one
        // passing only 0.7 reads "Insert Ready". A NaN or infinite correlation skips both checks.
        if (alignmentCorrelation.HasValue && double.IsFinite(alignmentCorrelation.Value) &&
            AlignmentCorrelationSemantics.IsDelayStrengthPass(alignmentCorrelation.Value, 0.75))
        {
            return "Trusted";
        }

        if (alignmentCorrelation.HasValue && double.IsFinite(alignmentCorrelation.Value) &&
            AlignmentCorrelationSemantics.IsDelayStrengthPass(alignmentCorrelation.Value, 0.7))
        {
            return "Insert Ready";
        }

        // A null snapshot or null status falls to the default "Untrusted". An Untrusted status
        // becomes "Provisional" when the lock reason contains that word, matched
        // case-insensitively.
        return safety?.DelayTrustStatus switch
        {
            AutoFirDelayTrustStatus.Trusted => "Trusted",
            AutoFirDelayTrustStatus.Untrusted when safety.ExportLockReason.Contains("Provisional", StringComparison.OrdinalIgnoreCase) => "Provisional",
            AutoFirDelayTrustStatus.Untrusted => "Untrusted",
            _ => "Untrusted",
        };
    }

    /// <summary>
    /// The three OperatorStatusKind fields give status kinds for fine phase, FIR effect and export
    /// only; the magnitude, region and delay fields are plain text.
    /// </summary>
    public sealed record FirCard(
        string FinePhaseText,
        OperatorStatusKind FinePhaseKind,
        string FinePhaseTooltip,
        string RegionText,
        string FirEffectText,
        string FirMagText,
        string ExportText,
        string DelayTrustText,
        OperatorStatusKind FirEffectKind,
        OperatorStatusKind ExportKind);
}
