/*
 * Writes diagnostic lines for the SmartAutoLabFir workflow to ZenveTecDiag: the click, each field
 * of a gate snapshot, free-form steps, and the export request, service result and on-disk check.
 * Each method is a stateless log call, so call order only sets the order of lines in the log.
 */
using MineLix.Services.Audio;

namespace MineLix.Services.Ui;

/// <summary>
/// Every line carries LogTag, so one workflow run can be filtered out of the shared ZenveTecDiag
/// log.
/// </summary>
public static class SmartAutoLabFirDiagnosticHelper
{
    public const string LogTag = "[SmartAutoLabFir]";

    public static void LogClick() => ZenveTecDiag.Log("[SmartAutoLabFir] CLICK received");

    /// <summary>
    /// Writes one line per field so each value can be searched on its own; Polarity falls back to
    /// Known or Unknown from PolarityKnown when PolarityKind is null, and a null BlockReason prints
    /// as a dash.
    /// </summary>
    public static void LogGate(SmartAutoLabFirWorkflowHelper.DetailedGateSnapshot snapshot)
    {
        ZenveTecDiag.Log($"{LogTag} GateTier={snapshot.GateTier}");
        ZenveTecDiag.Log($"{LogTag} DelayCandidateMs={FormatMs(snapshot.DelayCandidateMs)}");
        ZenveTecDiag.Log($"{LogTag} DelayInserted={snapshot.DelayInserted}");
        ZenveTecDiag.Log($"{LogTag} CorrelationSigned={snapshot.CorrelationSigned:0.00}");
        ZenveTecDiag.Log($"{LogTag} CorrelationAbs={snapshot.CorrelationAbs:0.00}");
        ZenveTecDiag.Log($"{LogTag} Polarity={snapshot.PolarityKind?.ToString() ?? (snapshot.PolarityKnown ? "Known" : "Unknown")}");
        ZenveTecDiag.Log($"{LogTag} CanRun={snapshot.CanRun}");
        ZenveTecDiag.Log($"{LogTag} BlockReason={snapshot.BlockReason ?? "—"}");
    }

    public static void LogStep(string step) => ZenveTecDiag.Log($"{LogTag} {step}");

    public static void LogExportRequested(string path) =>
        ZenveTecDiag.Log($"{LogTag} export requested path={path}");

    /// <summary>
    /// Packs the whole result into one line; a null file or meta path prints as a dash.
    /// </summary>
    public static void LogExportServiceResult(
        bool success,
        string message,
        string? filePath,
        string? metaPath = null) =>
        ZenveTecDiag.Log(
            $"{LogTag} export service result=success={success} message={message} file={filePath ?? "—"} meta={metaPath ?? "—"}");

    public static void LogExportVerification(
        bool firExists,
        long firSize,
        bool metaExists,
        long metaSize,
        string? failureReason)
    {
        ZenveTecDiag.Log($"{LogTag} fir exists={firExists} size={firSize}");
        ZenveTecDiag.Log($"{LogTag} meta exists={metaExists} size={metaSize}");
        // The failure line is added only for a non-blank reason, so a passing check logs just the
        // two existence and size lines.
        if (!string.IsNullOrWhiteSpace(failureReason))
        {
            ZenveTecDiag.Log($"{LogTag} export failed reason={failureReason}");
        }
    }

    /// <summary>
    /// Null, NaN and infinite values print as a dash; finite ones keep up to three decimals, so
    /// 12.34567 becomes 12.346 and 5.0 becomes 5.
    /// </summary>
    private static string FormatMs(double? ms) =>
        ms is { } value && double.IsFinite(value) ? value.ToString("0.###") : "—";
}
