/*
 * Builds the plain-text correlation section of a diagnostics summary from a
 * SweepCorrelationDiagnostics result. FormatTextSection writes a header, then one of three things:
 * a placeholder for null, the unavailable reason on failure, or the full block of four correlation
 * values, best delay, a mode-specific note, levels, suspicion flags and hints. The acoustic TF
 * flag switches labels to diagnostic wording and filters the hints, while the external TF flag
 * only changes the note. Numbers use the invariant culture, so the decimal separator is always a
 * point.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using MineLix.Models;

namespace MineLix.Services.Ui;

/// <summary>Formats sweep correlation diagnostics for clipboard summary. C# service: no provider/driver DLL.</summary>
public static class SweepCorrelationDiagnosticsFormatter
{
    public const string DiagnosticBestDelayNote =
        "Diagnostic best-delay correlation is for troubleshooting only; pass/fail uses Delay finder correlation.";

    public const string DiagnosticBestDelayNoteExternalTf =
        "Diagnostic best-delay correlation is for troubleshooting only. In External TF mode, pass/fail uses TF validity + IR peak/coherence, not raw waveform correlation.";

    public static string FormatTextSection(
        SweepCorrelationDiagnostics? d,
        bool externalTfMode = false,
        bool acousticTfDiagnosticWording = false)
    {
        // A null result gives the header plus a placeholder line, with no trailing line break.
        if (d == null)
            return "--- Correlation diagnostics ---\r\n(not available)";

        var sb = new StringBuilder();
        sb.AppendLine("--- Correlation diagnostics ---");
        if (!d.Success)
        {
            sb.AppendLine(d.UnavailableReason ?? "Unavailable");
            // TrimEnd drops the final line break, both here and at the end of the full block.
            return sb.ToString().TrimEnd();
        }

        // Only this line passes IsInternalReference. With an internal reference and no value it
        // prints INT instead of a dash, and in acoustic mode it keeps the plain label.
        AppendCorr(sb, "Ref vs generated sweep", d.RefVsGeneratedSweepCorrelation, d.IsInternalReference,
            acousticTfDiagnosticWording);
        AppendCorr(sb, "Mic vs generated sweep", d.MicVsGeneratedSweepCorrelation, naIfInternal: false,
            acousticTfDiagnosticWording);
        AppendCorr(sb, "Ref vs mic raw", d.RefVsMicCorrelationRaw, naIfInternal: false,
            acousticTfDiagnosticWording);
        AppendCorr(sb, "Ref vs mic diagnostic best-delay", d.RefVsMicCorrelationAfterBestDelay, naIfInternal: false,
            acousticTfDiagnosticWording);

        // Printed only when both the sample count and the milliseconds exist. For example, 48
        // samples and 1.0 ms gives "48 samples / 1 ms", because 0.### drops trailing zeros.
        if (d.BestDelaySamples is { } diagDelaySamples && d.BestDelayMs is { } diagDelayMs)
            sb.AppendLine(CultureInfo.InvariantCulture,
                $"Diagnostic best delay: {diagDelaySamples} samples / {diagDelayMs:0.###} ms");
        else
            sb.AppendLine("Diagnostic best delay: —");

        if (acousticTfDiagnosticWording)
            sb.AppendLine(
                "Note: Diagnostic only — not pass/fail gate for Acoustic TF.");
        else
            sb.AppendLine("Note: " + (externalTfMode ? DiagnosticBestDelayNoteExternalTf : DiagnosticBestDelayNote));

        sb.AppendLine(CultureInfo.InvariantCulture, $"REF RMS: {d.RefRmsDbfs:0.0} dBFS · Peak: {d.RefPeakDbfs:0.0} dBFS");
        sb.AppendLine(CultureInfo.InvariantCulture, $"MIC RMS: {d.MicRmsDbfs:0.0} dBFS · Peak: {d.MicPeakDbfs:0.0} dBFS");
        sb.AppendLine(CultureInfo.InvariantCulture, $"Channel swap suspected: {(d.PossibleChannelSwap ? "yes" : "no")}");
        sb.AppendLine(CultureInfo.InvariantCulture, $"Wrong REF source suspected: {(d.PossibleWrongRefSource ? "yes" : "no")}");
        sb.AppendLine(CultureInfo.InvariantCulture, $"Low MIC suspected: {FormatLowMicSuspected(d)}");
        if (acousticTfDiagnosticWording)
            sb.AppendLine(CultureInfo.InvariantCulture, $"Mic vs generated (diagnostic flag): {(d.MicSweepCorrelationLow ? "low vs generated" : "ok")}");
        else
            sb.AppendLine(CultureInfo.InvariantCulture, $"MIC level OK but sweep correlation low: {(d.MicSweepCorrelationLow ? "yes" : "no")}");

        var hintsOut = acousticTfDiagnosticWording
            ? AcousticTfDiagnosticsDisplayHelper.FilterAdvisorHints(d.Hints, useAcousticTfDiagnosticWording: true).ToList()
            : d.Hints;
        // In acoustic mode the Hints header appears even when no hints survive filtering, because
        // a fixed hint line is always added below it.
        if (hintsOut.Count > 0 || acousticTfDiagnosticWording)
        {
            sb.AppendLine("Hints:");
            foreach (var h in hintsOut)
                sb.AppendLine("  · " + h);
            if (acousticTfDiagnosticWording)
                sb.AppendLine(
                    "  · Mic-vs-generated thấp chỉ là diagnostic. Acoustic TF dùng captured REF IN1 làm reference chính.");
        }

        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// The OK override needs a mic-vs-generated correlation of at least 0.5 and a mic RMS from -35
    /// to -22 dBFS inclusive. A correlation of 0.62 at -28 dBFS prints the OK text, while -40 dBFS
    /// falls through to the PossibleLowMic flag.
    /// </summary>
    private static string FormatLowMicSuspected(SweepCorrelationDiagnostics d)
    {
        // MIC level OK + sweep correlation OK → low MIC is not the primary issue.
        if (d.MicVsGeneratedSweepCorrelation is { } micX && micX >= 0.5)
        {
            var micDbfs = d.MicRmsDbfs;
            if (micDbfs is >= -35 and <= -22)
                return "no (OK low level — sweep correlation OK)";
        }

        if (!d.PossibleLowMic)
            return "no";
        return "yes";
    }

    /// <summary>
    /// Acoustic-mode wrapper. Values not marked as internal get a "(diagnostic)" suffix with three
    /// decimals, so 0.98765 prints as 0.988; everything else goes to the plain overload.
    /// </summary>
    private static void AppendCorr(StringBuilder sb, string label, double? value, bool naIfInternal,
        bool acousticTfDiagnosticWording)
    {
        if (acousticTfDiagnosticWording && !naIfInternal)
        {
            if (value is { } tx)
            {
                sb.AppendLine(CultureInfo.InvariantCulture, $"{label} (diagnostic): {tx:0.000}");
                return;
            }

            sb.AppendLine(CultureInfo.InvariantCulture, $"{label} (diagnostic): —");
            return;
        }

        AppendCorr(sb, label, value, naIfInternal);
    }

    /// <summary>
    /// Plain format: INT only when naIfInternal is set and the value is missing, otherwise three
    /// decimals or a dash.
    /// </summary>
    private static void AppendCorr(StringBuilder sb, string label, double? value, bool naIfInternal)
    {
        if (naIfInternal && value == null)
        {
            sb.AppendLine(CultureInfo.InvariantCulture, $"{label}: INT (internal ref)");
            return;
        }

        if (value is { } v)
            sb.AppendLine(CultureInfo.InvariantCulture, $"{label}: {v:0.000}");
        else
            sb.AppendLine(CultureInfo.InvariantCulture, $"{label}: —");
    }
}
