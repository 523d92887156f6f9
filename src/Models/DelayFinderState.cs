/*
 * Immutable snapshot of one Delay Finder reading, set once through init accessors. It holds the
 * measured delay, current setting, correlation, polarity, trust and reject reasons, peak and noise
 * levels, and energy-time points. Derived properties work out insert eligibility and build the
 * display strings on every read by passing this snapshot's values to DelayFinderDisplayHelper.
 */
using System;
using System.Collections.Generic;
using MineLix.Services.Ui;

namespace MineLix.Models;

/// <summary>
/// Runtime-only state for the compact Delay Finder UI section.
/// Not persisted to AppSettings; never drives delay insertion or FIR generation.
/// </summary>
public sealed class DelayFinderState
{
    /// <summary>
    /// NaN stands for no measurement. HasMeasurement asks DelayDistanceDisplayHelper whether this
    /// value is valid.
    /// </summary>
    public double MeasuredDelayMs { get; init; } = double.NaN;

    public double CurrentDelaySettingMs { get; init; } = double.NaN;

    public double DeltaDelayMs { get; init; } = double.NaN;

    public double EstimatedDistanceMeters { get; init; } = double.NaN;

    public double Correlation { get; init; } = double.NaN;

    public string Polarity { get; init; } = "Unknown";

    public bool IsDelayCandidateTrusted { get; init; }

    public bool IsDelayInserted { get; init; }

    public MeasuredDelayLockTrust InsertedTrust { get; init; }

    public DelayInsertSource InsertSource { get; init; }

    public bool HasRealImpulseData { get; init; }

    public string TrustReason { get; init; } = string.Empty;

    public string RejectReason { get; init; } = string.Empty;

    public double PeakTimeMs { get; init; } = double.NaN;

    public double PeakLevelDb { get; init; } = double.NaN;

    public double NoiseFloorDb { get; init; } = double.NaN;

    public string DataSourceNote { get; init; } = string.Empty;

    public IReadOnlyList<DelayFinderEtcPoint> EtcPoints { get; init; } = Array.Empty<DelayFinderEtcPoint>();

    public bool HasMeasurement => DelayDistanceDisplayHelper.IsValidDelayValue(MeasuredDelayMs);

    /// <summary>
    /// Insert is offered only when a valid measurement exists, its candidate is trusted, and no
    /// delay has been inserted yet. If any one of these conditions fails, the result is false.
    /// </summary>
    public bool CanInsert =>
        HasMeasurement &&
        IsDelayCandidateTrusted &&
        !IsDelayInserted;

    /// <summary>
    /// A single default instance that can be shared, because its init-only properties cannot change
    /// after construction.
    /// </summary>
    public static DelayFinderState Empty { get; } = new();

    public string StatusLine => DelayFinderDisplayHelper.FormatDelayFinderStatusLine(this);

    public string MeasuredDelayDisplay => DelayFinderDisplayHelper.FormatMeasuredDelay(MeasuredDelayMs);

    public string CurrentDelaySettingDisplay =>
        DelayFinderDisplayHelper.FormatCurrentDelaySetting(IsDelayInserted, CurrentDelaySettingMs);

    public string DeltaDelayDisplay =>
        DelayFinderDisplayHelper.FormatDeltaDelay(IsDelayInserted, DeltaDelayMs);

    public string CorrelationDisplay =>
        DelayFinderDisplayHelper.FormatCorrelation(Correlation);
}
