/*
 * Holds the fixed codes, log texts and paired Vietnamese and English messages for sweep export,
 * with small helpers around them. A preferVietnamese flag picks one string of each pair,
 * CanExportSweep gates export on a valid sweep result, and LogNoSweepExportError writes a
 * formatted no-measurement error to the export diagnostic log.
 */
using MineLix.Services.Diagnostics;

namespace MineLix.Services.Ui;

public static class OperatorSweepExportUiHelper
{
    public const string NoSweepExportErrorCode = "EXPORT-001";
    public const string NoSweepExportLogTitle = "No valid sweep to export";
    public const string NoSweepExportLogAction = "Run Measure first";

    public const string NoSweepMessageVi =
        "Chưa có phép đo Sweep hợp lệ để xuất đáp tuyến/phase. Hãy bấm Measure trước.";
    public const string NoSweepMessageEn =
        "No valid sweep measurement is available for response/phase export. Please run Measure first.";

    public const string BetaPeqDisabledMessageVi = "Auto EQ / PEQ Export đang tắt trong bản Beta.";
    public const string BetaPeqDisabledMessageEn = "Auto EQ / PEQ Export is disabled in the Beta build.";

    public const string PhaseExportHelpVi =
        "File export dùng magnitude TF raw và phase raw wrapped degree. Phase chưa bù delay hiển thị.";
    public const string PhaseExportHelpEn =
        "The export uses raw TF magnitude and raw wrapped phase in degrees. Display delay compensation is not applied.";

    public const string PrimaryExportLogKind = "smaart_v9_safe_export";

    /// <summary>
    /// Always true, so sweep export is the primary export mode in every case.
    /// </summary>
    public static bool IsSweepExportPrimaryMode => true;

    /// <summary>
    /// Both a valid last sweep and a present result are required; either one alone is not enough.
    /// </summary>
    public static bool CanExportSweep(bool lastSweepValid, bool hasSweepResult) =>
        lastSweepValid && hasSweepResult;

    public static string ResolveNoSweepExportMessage(bool preferVietnamese) =>
        preferVietnamese ? NoSweepMessageVi : NoSweepMessageEn;

    public static string ResolveBetaPeqDisabledMessage(bool preferVietnamese) =>
        preferVietnamese ? BetaPeqDisabledMessageVi : BetaPeqDisabledMessageEn;

    public static void LogNoSweepExportError()
    {
        // The context string is fixed to lastSweepValid=false regardless of the caller's actual
        // state.
        DiagnosticLog.Export(UserFacingErrorLogFormatter.Format(
            UserFacingErrorAdvisor.BuildNoMeasurementToExport("format=sweep lastSweepValid=false")));
    }
}
