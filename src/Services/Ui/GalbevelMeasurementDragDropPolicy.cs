/*
 * Turns a list of dropped paths into a single drop decision plus an optional user message key. It
 * accepts only when exactly one entry is recognized as a measurement package. Evaluate does the
 * classification, and CanAcceptDrag reuses it for drag feedback.
 */
using System.Collections.Generic;

namespace MineLix.Services.Ui;

/// <summary>
/// Drag/drop rules for opening a measurement package (one package only).
/// </summary>
public static class GalbevelMeasurementDragDropPolicy
{
    public enum DropDecision
    {
        Reject,
        AcceptSingle,
        RejectMultiplePackages,
        RejectDirectory,
    }

    public sealed record DropResult(
        DropDecision Decision,
        string? AcceptedPath,
        string? UserMessageKey);

    public static DropResult Evaluate(IReadOnlyList<string>? paths)
    {
        // Null or empty input is rejected with no message key.
        if (paths == null || paths.Count == 0)
        {
            return new DropResult(DropDecision.Reject, null, null);
        }

        var packages = new List<string>();
        var hasDirectory = false;

        foreach (string raw in paths)
        {
            // Blank entries are skipped, so a list of only blanks ends as Reject with the
            // extension message.
            if (string.IsNullOrWhiteSpace(raw))
            {
                continue;
            }

            // If the directory check throws, the entry still goes on to the package-path test
            // below.
            try
            {
                if (System.IO.Directory.Exists(raw))
                {
                    hasDirectory = true;
                    continue;
                }
            }
            catch
            {
                /* treat as file path */
            }

            if (StartupMeasurementPackageContext.IsGalbevelMeasurementPackagePath(raw))
            {
                packages.Add(raw);
            }
        }

        // A directory only matters when no package was found. For example, [package, folder] is
        // accepted with the package, while [folder] alone gives RejectDirectory.
        if (packages.Count == 0)
        {
            if (hasDirectory)
            {
                return new DropResult(
                    DropDecision.RejectDirectory,
                    null,
                    "GalbevelMeasure_DropRejectDirectory");
            }

            return new DropResult(DropDecision.Reject, null, "GalbevelMeasure_DropRejectExtension");
        }

        if (packages.Count > 1)
        {
            return new DropResult(
                DropDecision.RejectMultiplePackages,
                null,
                "GalbevelMeasure_DropOneFileOnly");
        }

        return new DropResult(DropDecision.AcceptSingle, packages[0], null);
    }

    public static bool CanAcceptDrag(IReadOnlyList<string>? paths)
    {
        DropDecision d = Evaluate(paths).Decision;
        // Returns true for a single package and also for several packages. Every other decision,
        // including a directory, returns false.
        return d is DropDecision.AcceptSingle or DropDecision.RejectMultiplePackages;
    }
}
