/*
 * Decides whether an Official FIR export may go ahead, based on a measured polarity report and a
 * flag saying polarity changed since the last stable sweep, and supplies the lock message when it
 * may not. AllowsOfficialExport and ResolveOfficialBlockReason test the same conditions in the
 * same order. So the reason is null exactly when export is allowed, and the first failing check
 * picks the message.
 */
using MineLix.Models;

namespace MineLix.Services.Analysis;

/// <summary>Beta v1.4 — shared measured-polarity messages / Official lock logic (PO + PO-2 + PO-2.1).</summary>
public static class PolarityOfficialGateHelper
{
    public const string UnknownOfficialLockMessage =
        "Official FIR locked: measured polarity Unknown — Lab only.";

    public const string ChangedOfficialLockMessage =
        "Official FIR locked: polarity changed since last sweep — confirm DALVEVO wiring/invert.";

    public const string NegativeUnconfirmedOfficialLockMessage =
        "Official FIR locked: absolute polarity inverted (~180°) — fix speaker/cable/routing or set DALVEVO Invert, then re-verify.";

    public const string ChangedSweepWarning =
        "Polarity changed since last sweep — check DALVEVO polarity / wiring / inversion.";

    public const string UnknownLabWarning =
        "Polarity Unknown — Lab only, Official FIR locked.";

    public const string InvertedPolarityDisplayLine =
        "Inverted polarity detected — measurement OK, Official FIR locked.";

    public const string PolarityUnknownDisplayLine = "Polarity Unknown";

    public static bool AllowsOfficialExport(
        MeasuredPolarityReport? report,
        bool polarityChangedSinceLastStable)
    {
        // A missing report never locks export; only a present report can block it.
        if (report is null)
            return true;

        // Unknown is tested first, so it wins over the changed flag and over Negative.
        if (report.Kind == MeasuredPolarityKind.Unknown)
            return false;

        // Tested before Negative, so a report that is both changed and negative shows the changed
        // message.
        if (polarityChangedSinceLastStable)
            return false;

        if (report.Kind == MeasuredPolarityKind.Negative)
            return false;

        return true;
    }

    public static string? ResolveOfficialBlockReason(
        MeasuredPolarityReport? report,
        bool polarityChangedSinceLastStable)
    {
        if (report is null)
            return null;

        if (report.Kind == MeasuredPolarityKind.Unknown)
            return UnknownOfficialLockMessage;

        if (polarityChangedSinceLastStable)
            return ChangedOfficialLockMessage;

        if (report.Kind == MeasuredPolarityKind.Negative)
            return NegativeUnconfirmedOfficialLockMessage;

        return null;
    }
}
