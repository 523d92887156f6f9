/*
 * Data carriers for a readiness diagnostics pass: an input bundle of wizard prerequisites, a
 * session snapshot and several boolean flags; the per-check entries it yields; and a result
 * pairing a top-level status and label with those entries and log lines.
 */
using System.Collections.Generic;

namespace MineLix.Models.AutoEq;

/// <summary>
/// Input parameters for the composed readiness diagnostics evaluation.
/// </summary>
public sealed class AutoEqReadinessDiagnosticsInput
{
    /// <summary>
    /// Prerequisites and Snapshot are required, so the compiler rejects an object initializer that
    /// leaves either one out.
    /// </summary>
    public required AutoEqWizardPrerequisites Prerequisites { get; init; }
    public required AutoEqWizardSessionState Snapshot { get; init; }

    public bool RefIsInternal { get; init; }
    public bool HardwarePreflightRequired { get; init; }
    public bool IsPreflightBusy { get; init; }
    public bool IsOfficialEligible { get; init; }
    public bool Step1CanMeasure { get; init; }
}

/// <summary>
/// Readiness diagnostic item entry.
/// </summary>
public sealed class AutoEqReadinessDiagnosticEntry
{
    public required string CheckName { get; init; }
    public AutoEqReadinessCheckSeverity Severity { get; init; }
    public required string Message { get; init; }
    public bool IsBlocking { get; init; }
}

/// <summary>
/// Composed readiness diagnostics result block.
/// </summary>
public sealed class AutoEqReadinessDiagnosticsResult
{
    public AutoEqReadinessTopLevelStatus TopLevelStatus { get; init; }
    public required string TopLevelStatusLabel { get; init; }
    public string NextRequiredAction { get; init; }
    public required IReadOnlyList<AutoEqReadinessDiagnosticEntry> Entries { get; init; }
    public required IReadOnlyList<string> LogLines { get; init; }
}
