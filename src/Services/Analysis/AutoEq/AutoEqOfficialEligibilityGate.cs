/*
 * Decides whether Auto EQ may be marked official: the mic calibration must be ready and not
 * bypassed, and FIR must be verified and not bypassed. ResolveBlockReason checks the mic first, so
 * when both conditions fail only the mic message is returned. It returns null exactly when
 * IsOfficialEligible is true.
 */
namespace MineLix.Services.Analysis.AutoEq;

/// <summary>Gates for official Auto EQ eligibility.</summary>
public static class AutoEqOfficialEligibilityGate
{
    public const string UncalibratedMicLockMessage = "Official EQ locked — mic calibration bypass active (relative dB only).";
    public const string FirBypassLockMessage = "Official EQ locked — FIR bypass active for Auto EQ.";

    public static bool IsOfficialEligible(
        bool micCalibrationReady,
        bool micCalibrationBypassAccepted,
        bool firVerified,
        bool firBypassAcceptedForAutoEq) =>
        micCalibrationReady
        && !micCalibrationBypassAccepted
        && firVerified
        && !firBypassAcceptedForAutoEq;

    public static string? ResolveBlockReason(
        bool micCalibrationReady,
        bool micCalibrationBypassAccepted,
        bool firVerified,
        bool firBypassAcceptedForAutoEq)
    {
        if (micCalibrationBypassAccepted || !micCalibrationReady)
        {
            return UncalibratedMicLockMessage;
        }

        if (firBypassAcceptedForAutoEq || !firVerified)
        {
            return FirBypassLockMessage;
        }

        return null;
    }
}
