using System;
using System.Collections.Generic;

namespace MineLix.Models;

/// <summary>
/// Diagnostic correlation snapshot from a captured take (internally recorded reference vs mic).
/// Used for UI hints and logging — does not change measurement math.
/// </summary>
public sealed class SweepCorrelationDiagnostics
{
    public bool Success { get; init; }

    public string? UnavailableReason { get; init; }

    public bool IsInternalReference { get; init; }

    /// <summary>
    /// Correlations are nullable and stay null when not computed, while the dBFS levels always hold
    /// a number.
    /// </summary>
    public double? RefVsGeneratedSweepCorrelation { get; init; }

    public double? MicVsGeneratedSweepCorrelation { get; init; }

    public double? RefVsMicCorrelationRaw { get; init; }

    public double? RefVsMicCorrelationAfterBestDelay { get; init; }

    public int? BestDelaySamples { get; init; }

    /// <summary>
    /// Same lag as BestDelaySamples, in ms; at 48 kHz, 96 samples is 2 ms.
    /// </summary>
    public double? BestDelayMs { get; init; }

    public double RefRmsDbfs { get; init; }

    public double MicRmsDbfs { get; init; }

    public double RefPeakDbfs { get; init; }

    public double MicPeakDbfs { get; init; }

    /// <summary>
    /// Defaults to an empty array so callers can enumerate without a null check.
    /// </summary>
    public IReadOnlyList<string> Hints { get; init; } = Array.Empty<string>();

    public bool PossibleChannelSwap { get; init; }

    public bool PossibleWrongRefSource { get; init; }

    public bool PossibleLowMic { get; init; }

    public bool MicSweepCorrelationLow { get; init; }
}

public sealed class SweepCorrelationDiagnosticsOptions
{
    /// <summary>
    /// Shared instance; all members are init-only, so it cannot change after creation.
    /// </summary>
    public static SweepCorrelationDiagnosticsOptions Default { get; } = new();

    /// <summary>
    /// When a cheap zero/single-peak cross-correlation already indicates very strong REF↔MIC,
    /// skip expensive GCC-PHAT for Off/Low delay-search presets (diagnostics speed).
    /// </summary>
    public bool SkipGccWhenBulkStrong { get; init; } = true;

    public SweepTestMeasurementMode? ProfileHint { get; init; }
}
