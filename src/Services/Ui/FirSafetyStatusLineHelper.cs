/*
 * Builds the multi-line preview safety block: the snapshot summary, then route, format, verify
 * gate, way-type source and sidecar lines. When a RouteDecision is supplied it drives the route
 * and verify lines. Without one, they are derived from the snapshot's export status and the verify
 * state.
 */
using MineLix.Models;
using MineLix.Services.Analysis;

namespace MineLix.Services.Ui;

/// <summary>Preview safety block after Auto FIR Phase.</summary>
public static class FirSafetyStatusLineHelper
{
    public static string BuildPreviewStatusBlock(
        AutoFirPreviewSafetySnapshot safety,
        FirExportSafetyContext context,
        FirOfficialVerifyState verifyState,
        FirOfficialVerifyGateKey? verifyKey,
        PhaseFirExportFormat? exportFormat = null,
        FirExportRouteGuard.RouteDecision? route = null,
        bool? sidecarCreated = null)
    {
        // Without a route, OfficialReady maps to Official and Locked to Locked. Every other status
        // maps to Lab.
        var routeKind = route?.Route ?? safety.ExportStatus switch
        {
            AutoFirExportStatus.OfficialReady => FirExportRouteGuard.RouteKind.Official,
            AutoFirExportStatus.Locked => FirExportRouteGuard.RouteKind.Locked,
            _ => FirExportRouteGuard.RouteKind.Lab
        };

        // With no route, the local FormatVerifyGateLine applies, and its rules differ from those
        // of the route guard.
        var verifyLine = route is not null
            ? FirExportRouteGuard.FormatVerifyGateLine(route)
            : FormatVerifyGateLine(safety, verifyState, verifyKey);
        // A null format means nothing has been exported yet, so a preview placeholder is shown
        // instead.
        var formatLine = exportFormat is not null
            ? FirExportRouteGuard.FormatExportFormatLine(exportFormat.Value)
            : "Export format: (preview)";
        // Null means no export has run yet. The when guard must stay before the catch-all so that
        // a false result for the DALVEVO format reports the embedded sidecar.
        var formatSuffix = sidecarCreated switch
        {
            null => "Metadata sidecar: pending export",
            true => "Metadata sidecar: created",
            _ when exportFormat == PhaseFirExportFormat.DalvevoGalbevelFirHeaderless =>
                "Metadata sidecar: embedded in .fir.meta.json",
            _ => "Metadata sidecar: not required"
        };

        // The summary line is placed first unchanged, and the other lines follow in a fixed order,
        // one per line.
        return safety.CombinedSummaryLine
               + "\n" + FirExportRouteGuard.FormatRouteLine(routeKind)
               + "\n" + formatLine
               + "\n" + verifyLine
               + "\n" + FormatWaySourceLine(context)
               + "\n" + formatSuffix;
    }

    /// <summary>
    /// Precedence: a missing key gives Required, an effective verification gives Verified, and a
    /// stored claim without effective verification gives Mismatch. Otherwise the snapshot's status
    /// decides. Example: an unverified key with status OfficialReady still reports Verified,
    /// whereas Resolve would report Required for the same inputs.
    /// </summary>
    public static string FormatVerifyGateLine(
        AutoFirPreviewSafetySnapshot safety,
        FirOfficialVerifyState verifyState,
        FirOfficialVerifyGateKey? verifyKey)
    {
        if (verifyKey is null)
            return "Verify gate: Required";

        var effective = FirOfficialVerifyGateHelper.ResolveEffectiveState(verifyState, verifyKey);
        if (effective.IsVerified)
            return "Verify gate: Verified";

        if (verifyState is { IsVerified: true })
            return "Verify gate: Mismatch";

        if (safety.ExportStatus != AutoFirExportStatus.OfficialReady)
            return "Verify gate: Required";

        return "Verify gate: Verified";
    }

    /// <summary>
    /// A non-blank source is returned as-is, so it must carry its own label. Only a blank source
    /// gets the default "Auto" line.
    /// </summary>
    public static string FormatWaySourceLine(FirExportSafetyContext context)
    {
        if (!string.IsNullOrWhiteSpace(context.WaySafeRangeSource))
            return context.WaySafeRangeSource;

        return "Way type source: Auto";
    }
}
