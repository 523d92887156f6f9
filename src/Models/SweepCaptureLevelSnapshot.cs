using System.Diagnostics.CodeAnalysis;

namespace MineLix.Models;

/// <summary>
/// RMS / peak levels of the REF and MIC channels within the active window of a capture buffer.
/// </summary>
public sealed class SweepCaptureLevelSnapshot
{
    /// <summary>
    /// False when the values are not valid.
    /// </summary>
    public bool Success { get; init; }

    /// <summary>
    /// Reason when Success == false.
    /// </summary>
    public string? UnavailableReason { get; init; }

    public bool IsInternalReference { get; init; }

    public int CaptureChannels { get; init; }

    public int InterleavedSampleCount { get; init; }

    public int SampleRate { get; init; }

    /// <summary>
    /// First sample of the active window.
    /// </summary>
    public int ActiveWindowStartSample { get; init; }

    public int ActiveWindowLengthSamples { get; init; }

    /// <summary>RMS of the REF channel inside the active window.</summary>
    public double RefRmsLinear { get; init; }

    public double RefPeakLinear { get; init; }

    /// <summary>
    /// MIC levels come from the same active window as the REF levels above. All four are linear
    /// values, not dB.
    /// </summary>
    public double MicRmsLinear { get; init; }

    public double MicPeakLinear { get; init; }

    /// <summary>
    /// RMS of REF over the whole capture buffer (optional).
    /// </summary>
    public double? FullBufferRefRmsLinear { get; init; }

    /// <summary>
    /// Both full-buffer values stay null when not measured, while the window levels default to 0.
    /// </summary>
    public double? FullBufferMicRmsLinear { get; init; }
}
