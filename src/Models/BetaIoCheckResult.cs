/*
 * Captures one check of the selected mic, reference and output. It records per-path ok flags,
 * measured levels, channels, backend and driver names, and when the check ran.
 */
namespace MineLix.Models;

/// <summary>
/// Read-only I/O snapshot: does <em>selected</em> mic / reference / output look detectable right now.
/// </summary>
public sealed class BetaIoCheckResult
{
    public BetaIoCheckState State { get; init; }

    public bool MicOk { get; init; }

    public bool RefOk { get; init; }

    public bool OutputOk { get; init; }

    /// <summary>
    /// Both levels start at negative infinity, so an unmeasured path reads as silence instead of 0
    /// dBFS.
    /// </summary>
    public double MicDbfs { get; init; } = double.NegativeInfinity;

    public double RefDbfs { get; init; } = double.NegativeInfinity;

    public DateTime CheckedAt { get; init; }

    public string BackendName { get; init; }

    public string DriverName { get; init; }

    public int MicChannel { get; init; }

    public int RefChannel { get; init; }

    public int OutputChannel { get; init; }

    public string MessageVi { get; init; } = string.Empty;

    public string RoutingFingerprint { get; init; }

    public bool IsDuplicateRefMicRouting { get; init; }
}
