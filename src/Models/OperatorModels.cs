using System.Text.Json.Serialization;

namespace MineLix.Models;

/// <summary>
/// Current Smart FIR next-action checklist for the simplified Noise GUI.
/// The GUI renders from this presentation snapshot instead of owning command order.
/// </summary>
public sealed class SmartFirWorkflowStep
{
    public required string Label { get; init; }
    public SmartFirWorkflowStepStatus Status { get; init; }
}

/// <summary>
/// TapCount defaults to 512 while TapCountIndex defaults to 0. They are set independently, so they
/// only agree if the creator sets both.
/// </summary>
public sealed class OperatorAutoTapSelection
{
    public int TapCountIndex { get; init; }
    public int TapCount { get; init; } = 512;
    public OperatorFirOutcomeKind Outcome { get; init; }
    public string Message { get; init; } = string.Empty;
}

public sealed class OperatorDelayDisplay
{
    /// <summary>Label shown in the Delay table cell (e.g. "Delay: Checking…", "Delay: —", "✓ 148.23 ms").</summary>
    public string DisplayLine { get; init; } = "Delay: —";

    /// <summary>True when the delay is stable enough to count as a measured result.</summary>
    public bool IsLocked { get; init; }
    public bool IsProvisional { get; init; }
    public bool ShouldAttemptSmartLock { get; init; }
    /// <summary>
    /// Defaults to true, so every display records a sample unless it opts out, the shared Checking
    /// instance included.
    /// </summary>
    public bool ShouldRecordSample { get; init; } = true;

    /// <summary>
    /// One shared instance; init-only properties keep it from being changed. IsProvisional and
    /// ShouldAttemptSmartLock stay false.
    /// </summary>
    public static OperatorDelayDisplay Checking { get; } = new()
    {
        DisplayLine = "Delay: Checking…",
        IsLocked = false,
    };
}
