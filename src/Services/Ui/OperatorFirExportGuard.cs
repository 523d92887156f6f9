/*
 * Decides whether customer preset export is blocked, and holds the dialog title and message text.
 */
namespace MineLix.Services.Ui;

/// <summary>Blocks customer DALVEVO preset export when Smart FIR verification is not trustworthy.</summary>
public static class OperatorFirExportGuard
{
    public const string CustomerPresetBlockedTitle = "Customer preset blocked";

    public const string CustomerPresetBlockedDialogMessage =
        "This FIR is not verified for customer preset. Use Technician Lab Export only?";

    /// <summary>
    /// Outside operator mode this always returns false. In operator mode, any one of the five
    /// checks being false blocks export.
    /// </summary>
    public static bool BlocksCustomerPresetExport(
        bool isOperatorMode,
        bool firMeaningful,
        bool dalvevoPhaseExpected,
        bool magnitudeSafe,
        bool verifyPassed,
        bool highConfidenceVerify) =>
        isOperatorMode && (!firMeaningful || !dalvevoPhaseExpected || !magnitudeSafe || !verifyPassed || !highConfidenceVerify);
}
