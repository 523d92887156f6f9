using System;

namespace MineLix.Models;

/// <summary>
/// Immutable capture of the pre-export measurement state for FIR Verify.
/// All phase values use the DALVEVO "Phase" convention:
/// residual = measuredPhase - commandedDelay*2*pi*f.
/// </summary>
public sealed class FirVerifySnapshot
{
    /// <summary>
    /// Not required. When unset, MeasurementId is Guid.Empty and TimestampUtc is DateTime.MinValue.
    /// </summary>
    public Guid MeasurementId { get; init; }
    public DateTime TimestampUtc { get; init; }
    public required string SessionName { get; init; }
    public required double RegionLowHz { get; init; }
    public required double RegionHighHz { get; init; }
    public required int Taps { get; init; }
    public required double SampleRateHz { get; init; }
    public required double ExpectedFirLatencyMs { get; init; }
    public required double DelayBeforeMs { get; init; }
    /// <summary>
    /// Expected after-delay is the delay before plus the FIR latency, e.g. 3.2 ms + 5.0 ms = 8.2
    /// ms.
    /// </summary>
    public double ExpectedDelayAfterMs => DelayBeforeMs + ExpectedFirLatencyMs;

    public required double[] BeforeFrequenciesHz { get; init; }
    public required double[] BeforeMagnitudeDb { get; init; }
    /// <summary>
    /// Phase has its own frequency grid. BeforePhaseResidualDeg pairs with these frequencies, not
    /// with BeforeFrequenciesHz.
    /// </summary>
    public required double[] BeforePhaseFrequenciesHz { get; init; }
    public required double[] BeforePhaseResidualDeg { get; init; }
    public required double BeforeResidualRmsDeg { get; init; }
    public required double BeforeMaxAbsDeg { get; init; }
    public required double BeforeMagnitudeAvgDb { get; init; }
    public required double BeforeMagnitudeRippleDb { get; init; }
    public required double CorrectionStrength { get; init; }

    /// <summary>
    /// "Before" phase baseline fit (units: degrees, deg/Hz). Captured so the
    /// post-FIR verify step can evaluate the after residual against the same
    /// DALVEVO Phase reference instead of its own (potentially flat) baseline.
    /// When the device is running the exported FIR, the device's own DALVEVO
    /// reault hovers near zero and would otherwise inflate the apparent
    /// improvement. NaN intercept means no baseline was available at snapshot.
    /// </summary>
    public double BaselineInterceptDeg { get; init; }
    /// <summary>
    /// With the intercept, baseline phase at f is intercept + slope·f, e.g. 10° + 0.01 deg/Hz ×
    /// 1000 Hz = 20°.
    /// </summary>
    public double BaselineSlopeDegPerHz { get; init; }
    public int BaselinePointCount { get; init; }

    public string? ExportedFirEffectMode { get; init; }
    /// <summary>
    /// Defaults to true.
    /// </summary>
    public bool ExpectPhaseImprovement { get; init; } = true;
}
