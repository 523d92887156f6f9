using System;
using System.Collections.Generic;

namespace MineLix.Models.AutoEq;

/// <summary>
/// Outcome of exporting the currently visible PEQ preview to the shared export folder.
/// </summary>
public sealed record AutoEqPeqExportResult
{
    /// <summary>
    /// False by default, so an unset result reads as a failed export.
    /// </summary>
    public bool Success { get; init; }
    public string? BlockReason { get; init; }
    public string? JsonPath { get; init; }
    public string? CsvPath { get; init; }
    public string? TxtPath { get; init; }
    public string? ExportFolder { get; init; }
    public string? ExportFingerprint { get; init; }
    public DateTime? ExportedAtUtc { get; init; }
    /// <summary>
    /// Defaults to an empty list so readers can enumerate it without a null check when no warnings
    /// were set.
    /// </summary>
    public IReadOnlyList<string> ExportWarnings { get; init; } = [];
}
