/*
 * Holds one channel's preflight measurements as init-only values. Levels default to negative
 * infinity dBFS (silence) until set, and the list of per-sample RMS values defaults to empty.
 */
using System;
using System.Collections.Generic;

namespace MineLix.Services.Analysis.AutoEq;

public sealed class AutoEqSignalPreflightChannelMetrics
{
    public double RmsDbFs { get; init; } = double.NegativeInfinity;
    public double PeakDbFs { get; init; } = double.NegativeInfinity;
    public float PeakAbsLinear { get; init; }
    public IReadOnlyList<double> RmsSamplesDbFs { get; init; } = Array.Empty<double>();
    public bool ToneDetected { get; init; }
    public bool WrongTone { get; init; }
    public double ToneStabilityScore { get; init; }
}
