/*
 * One preflight finding: its severity, a short machine code, and user-facing message.
 */
namespace MineLix.Services.Measurement;

public sealed class MeasurementPreFlightIssue
{
    public required MeasurementPreFlightSeverity Severity { get; init; }

    public required string Code { get; init; }

    public required string Message { get; init; }
}
