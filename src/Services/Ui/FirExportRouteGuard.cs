/*
 * Turns an export request into a RouteDecision and renders that decision as status lines. A lab
 * preview request is always writable and needs sidecar metadata. An official request is written
 * only when the export status is not Locked, a verify key exists, and FirOfficialVerifyGateHelper
 * reports the effective state verified and allows official export. The Format methods produce the
 * route, format and verify-gate lines that FirSafetyStatusLineHelper puts into its status block.
 */
using MineLix.Models;
using MineLix.Services.Analysis;

namespace MineLix.Services.Ui;

/// <summary>Route decision: Official requires the verify gate, Lab is always allowed.</summary>
public static class FirExportRouteGuard
{
    public enum RouteKind
    {
        Locked,
        Lab,
        Official
    }

    /// <summary>
    /// AllowWrite is true only for the Lab and Official results, and RequiresSidecarMetadata only
    /// for Lab. The three verify flags feed FormatVerifyGateLine.
    /// </summary>
    public sealed record RouteDecision(
        RouteKind Route,
        string? BlockMessage,
        bool AllowWrite,
        bool RequiresSidecarMetadata,
        bool VerifyGateRequired,
        bool VerifyGateVerified,
        bool VerifyGateMismatch);

    /// <summary>
    /// The lab check comes first, so isLabPreview bypasses every status and verify check. Official
    /// requests then fail on a Locked status, then on a missing key, then on the gate helper.
    /// </summary>
    public static RouteDecision Resolve(
        bool isLabPreview,
        AutoFirExportStatus? exportStatus,
        FirOfficialVerifyState verifyState,
        FirOfficialVerifyGateKey? verifyKey)
    {
        if (isLabPreview)
        {
            return new RouteDecision(
                RouteKind.Lab,
                null,
                true,
                true,
                false,
                false,
                false);
        }

        // A null status is not Locked, so it falls through to the key check.
        if (exportStatus == AutoFirExportStatus.Locked)
        {
            return new RouteDecision(
                RouteKind.Locked,
                "Official FIR locked: verification required.",
                false,
                false,
                true,
                false,
                false);
        }

        if (verifyKey is null)
        {
            return new RouteDecision(
                RouteKind.Locked,
                "Official FIR locked: verification required.",
                false,
                false,
                true,
                false,
                false);
        }

        var effective = FirOfficialVerifyGateHelper.ResolveEffectiveState(verifyState, verifyKey);
        // Both helper checks must pass. If the effective state is verified but
        // AllowsOfficialExport refuses, the route is still Locked, with VerifyGateVerified true
        // and the message asking for verification.
        if (!effective.IsVerified || !FirOfficialVerifyGateHelper.AllowsOfficialExport(verifyState, verifyKey))
        {
            // A mismatch means the stored state claims verified while the effective state for this
            // key does not.
            var mismatch = verifyState is { IsVerified: true } && !effective.IsVerified;
            return new RouteDecision(
                RouteKind.Locked,
                mismatch ? "Official FIR locked: verify key mismatch." : "Official FIR locked: verification required.",
                false,
                false,
                true,
                effective.IsVerified,
                mismatch);
        }

        return new RouteDecision(
            RouteKind.Official,
            null,
            true,
            false,
            true,
            true,
            false);
    }

    /// <summary>
    /// Unlike Resolve, this ignores the export status and the effective state. It needs only a
    /// non-null key and AllowsOfficialExport.
    /// </summary>
    public static bool AllowOfficial(
        FirOfficialVerifyState verifyState,
        FirOfficialVerifyGateKey? verifyKey)
    {
        return verifyKey is not null && FirOfficialVerifyGateHelper.AllowsOfficialExport(verifyState, verifyKey);
    }

    public static string FormatExportFormatLine(PhaseFirExportFormat format)
    {
        // Formats without a short label fall back to the enum member name.
        var label = format switch
        {
            PhaseFirExportFormat.DalvevoGalbevelFirHeaderless => "DALVEVO",
            PhaseFirExportFormat.TxtOneTapPerLine => "TXT",
            PhaseFirExportFormat.CsvIndexValue => "CSV",
            PhaseFirExportFormat.WavMonoImpulse => "WAV",
            PhaseFirExportFormat.FirCompatibleText => "FIR",
            _ => format.ToString()
        };
        return $"Export format: {label}";
    }

    public static string FormatRouteLine(RouteKind route)
    {
        var label = route switch
        {
            RouteKind.Lab => "Lab",
            RouteKind.Official => "Official",
            _ => "Locked"
        };
        return $"Export route: {label}";
    }

    /// <summary>
    /// Precedence: Mismatch, then Verified, then Required. A Lab decision has all three flags
    /// false, so it shows "N/A".
    /// </summary>
    public static string FormatVerifyGateLine(RouteDecision decision)
    {
        if (decision.VerifyGateMismatch)
            return "Verify gate: Mismatch";
        if (decision.VerifyGateVerified)
            return "Verify gate: Verified";
        if (decision.VerifyGateRequired)
            return "Verify gate: Required";
        return "Verify gate: N/A";
    }
}
