/*
 * Builds the default export folder, file names and trace label for transfer-function exports,
 * telling sweep sources from noise sources. Each file name ends in a local-time stamp in
 * year-month-day_hour-minute-second form. User-supplied names pass through SanitizeTraceName
 * before they become part of a file name.
 */
using System;
using System.IO;
using MineLix.Models;

namespace MineLix.Services.Export;

/// <summary>Default paths and safe names for Galbevel Tools Analyzer Smaart transfer-function exports (Noise TF / Sweep TF).</summary>
public static class SmaartTransferFunctionExportFileHelper
{
    public const int MaxTraceNameLength = 80;

    public static string DefaultExportDirectory
    {
        get
        {
            // The getter creates the folder under the settings directory on every read, so the
            // folder exists when the path is returned.
            string dir = Path.Combine(AppSettingsStore.SettingsDirectory, "Exports", "Smaart");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    public static string BuildDefaultFileName(TransferFunctionExportSnapshot snapshot)
    {
        string stamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
        // Snapshot sources get names of the form hint_mode_stamp.txt. When the sanitized trace
        // name is empty, the hint repeats the mode, giving for example SweepTF_SweepTF_stamp.txt;
        // other sources use the snapshot's own prefix.
        if (snapshot.DataSourceDescription.StartsWith("Snapshot ", StringComparison.OrdinalIgnoreCase))
        {
            string traceHint = SanitizeTraceName(snapshot.TraceName);
            if (string.IsNullOrEmpty(traceHint))
            {
                traceHint = snapshot.SourceKind == TransferFunctionSourceKind.Sweep
                    ? "SweepTF"
                    : "NoiseTF";
            }

            string mode = snapshot.SourceKind == TransferFunctionSourceKind.Sweep ? "SweepTF" : "NoiseTF";
            return $"{traceHint}_{mode}_{stamp}.txt";
        }

        return snapshot.DefaultFileNamePrefix + "_" + stamp + ".txt";
    }

    /// <summary>Default filename using Noise TF branding.</summary>
    public static string BuildDefaultFileName(string traceName)
        => BuildDefaultFileName(traceName, TransferFunctionSourceKind.NoiseTf);

    public static string BuildDefaultFileName(string traceName, TransferFunctionSourceKind sourceKind)
    {
        string stamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
        string brand = sourceKind == TransferFunctionSourceKind.Sweep ? "Galbevel_SweepTF" : "Galbevel_NoiseTF";

        if (string.IsNullOrWhiteSpace(traceName))
            return brand + "_" + stamp + ".txt";

        // A usable name replaces the brand entirely, so such file names carry no source kind.
        string safe = SanitizeTraceName(traceName);
        if (!string.IsNullOrEmpty(safe))
            return safe + "_" + stamp + ".txt";

        return brand + "_" + stamp + ".txt";
    }
    /// <summary>
    /// Example: "  Main  L/R " trims to "Main  L/R", the slash becomes an underscore, and the
    /// doubled space collapses, giving "Main L_R". The invalid-character set comes from the
    /// platform. Names over MaxTraceNameLength are cut to 80 characters and trimmed again, so they
    /// can end up shorter.
    /// </summary>
    public static string SanitizeTraceName(string traceName)
    {
        if (string.IsNullOrWhiteSpace(traceName))
            return string.Empty;

        var sb = traceName.Trim();
        foreach (char c in Path.GetInvalidFileNameChars())
            sb = sb.Replace(c, '_');

        while (sb.Contains("  ", StringComparison.Ordinal))
            sb = sb.Replace("  ", " ", StringComparison.Ordinal);

        sb = sb.Trim();
        if (sb.Length > MaxTraceNameLength)
            sb = sb[..MaxTraceNameLength].TrimEnd();

        return sb;
    }

    /// <summary>Resolved Trace Name for export (session name, else source-specific brand).</summary>
    public static string ResolveTraceName(string? sessionName, TransferFunctionSourceKind sourceKind)
    {
        // Session names are only trimmed here; unlike the file-name builders, invalid file-name
        // characters are kept.
        if (!string.IsNullOrWhiteSpace(sessionName))
            return sessionName.Trim();

        return sourceKind == TransferFunctionSourceKind.Sweep
            ? "Galbevel Sweep TF"
            : "Galbevel Noise TF";
    }

    /// <summary>Noise TF session resolve.</summary>
    public static string ResolveTraceName(string? sessionName)
        => ResolveTraceName(sessionName, TransferFunctionSourceKind.NoiseTf);
}
