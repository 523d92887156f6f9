/*
 * A recorded delay is trusted only if delay and correlation are finite and correlation is at least
 * 0.75.
 */
namespace MineLix.Models;

public sealed class TrustedDelayState
{
    public double DelayMs { get; init; }
    public double Correlation { get; init; }
    public DateTimeOffset RecordedAtUtc { get; init; }
    public bool IsTrusted => double.IsFinite(DelayMs) && double.IsFinite(Correlation) && Correlation >= 0.75;
}
