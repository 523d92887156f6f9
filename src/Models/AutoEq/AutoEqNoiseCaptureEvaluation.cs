/*
 * Carries the verdict on one pink-noise capture: an outcome and fail reason, a summary with
 * optional detail and advisory warning, and an optional snapshot.
 */
namespace MineLix.Models.AutoEq;

/// <summary>
/// Post-capture quality evaluation for AutoEQ pink-noise Step 1.
/// </summary>
public sealed class AutoEqNoiseCaptureEvaluation
{
    public AutoEqNoiseCaptureOutcome Outcome { get; init; }
    public AutoEqMeasurementFailReason FailReason { get; init; }
    public required string Summary { get; init; }
    public string? Detail { get; init; }
    public string? AdvisoryWarning { get; init; }
    public AutoEqMeasurementSnapshot? Snapshot { get; init; }
}
