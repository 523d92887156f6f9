/*
 * Turns export and import failure facts into UserFacingError values built by
 * UserFacingErrorAdvisor. Each advisor call gets a detail string of space-separated key=value
 * pairs, and blank fields are dropped. Import failures are classified by matching substrings of
 * the parser's error text. The class holds no state.
 */
using System;
using System.IO;
using System.Linq;
using MineLix.Models;

namespace MineLix.Services.Diagnostics;

public static class ExportImportUserErrorResolver
{
    /// <summary>
    /// The bool is written in lower case, giving for example "format=csv lastSweepValid=false"; a
    /// null format gives "format=".
    /// </summary>
    public static UserFacingError ResolveNoMeasurementToExport(string format, bool lastSweepValid) =>
        UserFacingErrorAdvisor.BuildNoMeasurementToExport(
            $"format={format} lastSweepValid={lastSweepValid.ToString().ToLowerInvariant()}");

    public static UserFacingError ResolveCannotWriteExportFile(ExportWriteContext context) =>
        UserFacingErrorAdvisor.BuildCannotWriteExportFile(FormatExportWriteDetail(context));

    /// <summary>
    /// The threshold appears only as text and pointCount is not compared here. For example, 60000
    /// points with no format gives "points=60000 format=smaart_clean_ascii_export threshold=50000".
    /// </summary>
    public static UserFacingError ResolveExportFileTooDenseForSmaartV9(
        int pointCount,
        string? format = null) =>
        UserFacingErrorAdvisor.BuildExportFileTooDenseForSmaartV9(
            $"points={pointCount} format={format ?? "smaart_clean_ascii_export"} threshold=50000");

    public static UserFacingError ResolveImportFailure(ImportFailureContext context)
    {
        // The same detail string goes to either error. A blank error message cannot match the
        // column check, so it ends up as an unrecognized format.
        var detail = FormatImportDetail(context);
        if (!IsMissingRequiredColumns(context.ErrorMessage))
            return UserFacingErrorAdvisor.BuildUnrecognizedTraceFormat(detail);

        return UserFacingErrorAdvisor.BuildMissingRequiredColumns(detail);
    }

    internal static bool IsMissingRequiredColumns(string? errorMessage)
    {
        if (string.IsNullOrWhiteSpace(errorMessage))
            return false;

        // Lower-casing first and then using ordinal Contains makes the match case-insensitive.
        // "Header lacks Frequency and Magnitude" matches through the frequency, magnitude and
        // header branch. "Missing frequency column" does not match, because it lacks "magnitude"
        // and "required".
        var message = errorMessage.ToLowerInvariant();
        return message.Contains("missing required frequency", StringComparison.Ordinal) ||
               message.Contains("missing frequency / magnitude", StringComparison.Ordinal) ||
               (message.Contains("frequency", StringComparison.Ordinal) &&
                message.Contains("magnitude", StringComparison.Ordinal) &&
                (message.Contains("missing", StringComparison.Ordinal) ||
                 message.Contains("column", StringComparison.Ordinal) ||
                 message.Contains("header", StringComparison.Ordinal)));
    }

    /// <summary>
    /// A blank context sends null rather than "context=", and the FIR variant below does the same.
    /// </summary>
    public static UserFacingError ResolveBetaPeqExportDisabled(string? context) =>
        UserFacingErrorAdvisor.BuildBetaPeqExportDisabled(
            string.IsNullOrWhiteSpace(context) ? null : $"context={context}");

    public static UserFacingError ResolveBetaFirExportDisabled(string? context) =>
        UserFacingErrorAdvisor.BuildBetaFirExportDisabled(
            string.IsNullOrWhiteSpace(context) ? null : $"context={context}");

    /// <summary>
    /// PhaseType and both bools are always present. Only the FormatText parts can drop out.
    /// </summary>
    public static string FormatExportWriteDetail(ExportWriteContext context) =>
        string.Join(" ", new[]
        {
            FormatText("path", context.Path),
            FormatText("format", context.Format),
            FormatText("exception", context.Exception),
            FormatText("smartMeasureMode", context.SmartMeasureMode),
            FormatText("polarity", context.Polarity),
            $"phaseType={context.PhaseType}",
            $"delayCompensated={context.DelayCompensated.ToString().ToLowerInvariant()}",
            $"lastSweepValid={context.LastSweepValid.ToString().ToLowerInvariant()}",
        }.Where(part => !string.IsNullOrWhiteSpace(part)));

    public static string FormatImportDetail(ImportFailureContext context)
    {
        // GetExtension keeps the dot, so "trace.txt" gives ".txt". A path with no extension yields
        // empty text, which FormatText omits.
        var extension = string.IsNullOrWhiteSpace(context.FilePath)
            ? null
            : Path.GetExtension(context.FilePath);
        return string.Join(" ", new[]
        {
            FormatText("path", context.FilePath),
            FormatText("extension", extension),
            FormatText("parser", context.Parser),
            FormatText("error", context.ErrorMessage),
            FormatText("header", context.HeaderLine),
        }.Where(part => !string.IsNullOrWhiteSpace(part)));
    }

    /// <summary>
    /// Only outer whitespace is trimmed. A value with inner spaces, such as a path, spans several
    /// of the space-separated words.
    /// </summary>
    private static string? FormatText(string key, string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : $"{key}={value.Trim()}";

    /// <summary>
    /// Parameters left out take these defaults: phaseType=RawTfWrapped, delayCompensated=false and
    /// lastSweepValid=true.
    /// </summary>
    public sealed record ExportWriteContext(
        string? Path,
        string? Format,
        string? Exception,
        string? SmartMeasureMode,
        string? Polarity,
        string PhaseType = "RawTfWrapped",
        bool DelayCompensated = false,
        bool LastSweepValid = true);

    public sealed record ImportFailureContext(
        string? FilePath,
        string? ErrorMessage,
        string? Parser = null,
        string? HeaderLine = null);
}
