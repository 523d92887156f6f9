namespace MineLix.Models;

/// <summary>Parameters passed to noise Cable Test delay resolution. Not persisted.</summary>
public sealed class DelayLockContext
{
    /// <summary>
    /// Shared default: Mode holds the enum's default value and every optional delay is null.
    /// </summary>
    public static DelayLockContext AutoDefault { get; } = new();

    public DelayLockMode Mode { get; init; }

    public double? ManualDelayMs { get; init; }

    public TrustedDelayState? LastTrusted { get; init; }

    public double? PersistedDelayMs { get; init; }
}
