/*
 * Each predicate ANDs a permission the caller already computed with "no FIR verify running", so
 * single-run actions stay disabled while a multi-pass verify is in progress.
 */
using MineLix.Models;

namespace MineLix.Services.Ui;

/// <summary>
/// Phase 6 — mutual exclusion between Verify FIR multi-pass and single-run pipeline actions.
/// </summary>
public static class FirVerifyActionGate
{
    public static bool CanStartManualMeasure(bool isFirVerifyRunning, bool baseCanMeasure) =>
        baseCanMeasure && !isFirVerifyRunning;

    public static bool CanRunAutoPhase(bool isFirVerifyRunning, bool baseCanAutoPhase) =>
        baseCanAutoPhase && !isFirVerifyRunning;

    public static bool CanRunAutoFir(bool isFirVerifyRunning, bool baseCanAutoFir) =>
        baseCanAutoFir && !isFirVerifyRunning;

    public static bool CanExportFir(bool isFirVerifyRunning, bool baseCanExportFir) =>
        baseCanExportFir && !isFirVerifyRunning;

    /// <summary>
    /// Starting a verify also needs a session and no measurement in progress. For example,
    /// hasVerifySession true with isMeasuring true yields false.
    /// </summary>
    public static bool CanStartVerify(
        bool hasVerifySession,
        bool isFirVerifyRunning,
        bool isMeasuring,
        bool baseCanVerify) =>
        hasVerifySession && !isFirVerifyRunning && !isMeasuring && baseCanVerify;
}
