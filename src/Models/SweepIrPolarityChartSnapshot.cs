using System;

namespace MineLix.Models;

/// <summary>
/// Observed IR vs polarity model: bands, candidate arrivals, decision.
/// </summary>
public sealed class SweepIrPolarityChartSnapshot
{
    /// <summary>
    /// Empty leaves HasData false, every index that defaults to -1 at -1, and every array empty.
    /// </summary>
    public bool HasData { get; init; }

    /// <summary>Sample rate for interpreting the sample indices.</summary>
    public double SampleRateHz { get; init; }

    /// <summary>Total measured delay — caption only.</summary>
    public double TotalMeasuredDelayMs { get; init; }

    /// <summary>
    /// Defaults to 0, not -1 like the onset and peak indices below, so an unset value looks like
    /// sample 0.
    /// </summary>
    public int ImpulsePeakSampleIndex { get; init; }

    public int RawDirectArrivalSample { get; init; }

    public int PolarityDirectArrivalSample { get; init; }

    /// <summary>Offset of the direct center sample.</summary>
    public int DirectCenterSampleOffset { get; init; }

    /// <summary>
    /// Audit / advisory only: <see cref="DirectCenterSampleOffset"/> expressed in ms.
    /// Not part of Total Measured Delay.
    /// </summary>
    public double DirectCenterOffsetMs { get; init; }

    public int DirectArrivalSampleIndex { get; init; }

    public double RawSignedPeak { get; init; }

    public double PolaritySignedPeak { get; init; }

    public double CalibratedSignedPeak { get; init; }

    public MeasuredPolarityKind FirstExcursionSign { get; init; }

    public double PositivePeak { get; init; }

    public double NegativePeak { get; init; }

    public double CentralDirectPeak { get; init; }

    public double OppositeRingingPeak { get; init; }

    public double Dominance { get; init; }

    public double DirectToOppositeRatio { get; init; }

    public double DirectToLocalRmsRatio { get; init; }

    public double PreArrivalEnergy { get; init; }

    public double PostArrivalEnergy { get; init; }

    /// <summary>
    /// Defaults to 0, while BaselineSign defaults to +1.
    /// </summary>
    public int FinalSign { get; init; }

    public MeasuredPolarityKind DetectedPolarity { get; init; }

    public MeasuredPolarityKind IrResultPolarity { get; init; }

    public MeasuredPolarityKind PhaseResultPolarity { get; init; }

    public SweepPolaritySourceKind PolaritySource { get; init; }

    public SweepPolarityConfidenceTier ConfidenceTier { get; init; }

    public double DecisionConfidence { get; init; }

    /// <summary>
    /// Guid.Empty when no source snapshot id was set.
    /// </summary>
    public Guid SourceComplexSnapshotId { get; init; }

    /// <summary>
    /// The three IR arrays default to empty, never null.
    /// </summary>
    public double[] RawIrFromNativeComplexH { get; init; } = Array.Empty<double>();

    public double[] DisplayGatedIr { get; init; } = Array.Empty<double>();

    public double[] PolarityBandLimitedIr { get; init; } = Array.Empty<double>();

    public double[] OnsetWindowSamples { get; init; } = Array.Empty<double>();

    /// <summary>
    /// -1 marks an absent onset window. With the default 0.2 ms pre and 0.75 ms post windows at 48
    /// kHz, the window covers about 10 samples before the direct index and 36 after.
    /// </summary>
    public int OnsetWindowStartSample { get; init; } = -1;

    public int OnsetWindowEndSample { get; init; } = -1;

    /// <summary>Polarity scorer passband lower edge.</summary>
    public double BandLowHz { get; init; } = 250d;

    /// <summary>Polarity scorer passband upper edge.</summary>
    public double BandHighHz { get; init; } = 8000d;

    /// <summary>Pre-arrival window (ms before direct index).</summary>
    public double OnsetPreWindowMs { get; init; } = 0.2;

    /// <summary>Post-arrival window (ms after direct index).</summary>
    public double OnsetPostWindowMs { get; init; } = 0.75;

    /// <summary>Global max of the displayed onset trace (positive excursion).</summary>
    public int PositivePeakSampleIndex { get; init; } = -1;

    /// <summary>Global min of the displayed onset trace (negative excursion).</summary>
    public int NegativePeakSampleIndex { get; init; } = -1;

    /// <summary>Baseline sign: +1 / −1.</summary>
    public int BaselineSign { get; init; } = 1;

    /// <summary>Sample whose sign defines the decision.</summary>
    public int SignedPeakSampleIndex { get; init; } = -1;

    /// <summary>Opposite excursion used only as a ratio/report magnitude.</summary>
    public int OppositePeakSampleIndex { get; init; } = -1;

    public int ScorerPeakIndexChecksum { get; init; }

    public int DisplayedPointCount { get; init; }

    public ulong SourceArrayChecksum { get; init; }

    public ulong DisplayedSourceChecksum { get; init; }

    public int SourceArrayLength { get; init; }

    /// <summary>
    /// Reason the selected band produced this decision.
    /// </summary>
    public string DecisionReason { get; init; } = string.Empty;

    /// <summary>
    /// Band results show "—" until a result is written.
    /// </summary>
    public string Band300To800Result { get; init; } = "—";

    public string Band800To2000Result { get; init; } = "—";

    public string Band2000To6000Result { get; init; } = "—";

    /// <summary>Label of the IR handed to the polarity scorer.</summary>
    public string PolarityScorerIrLabel { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to "FULL", unlike the other labels, which default to empty.
    /// </summary>
    public string SelectedPolarityBandLabel { get; init; } = "FULL";

    public string SelectedBandRangeLabel { get; init; } = string.Empty;

    public string ChartTitle { get; init; } = string.Empty;

    /// <summary>
    /// Sample index used as the left edge for relative time = 0.
    /// </summary>
    public int DisplayReferenceSample { get; init; } = -1;

    /// <summary>True when the band snapshots are synchronized.</summary>
    public bool BandIdsSynchronized { get; init; } = true;

    /// <summary>Sync diagnostic for warnings / logs.</summary>
    public string BandSyncErrorMessage { get; init; } = string.Empty;

    /// <summary>First absolute IR sample index shown.</summary>
    public int DisplayedStartSample { get; init; } = -1;

    /// <summary>
    /// Last absolute IR sample index shown.
    /// </summary>
    public int DisplayedEndSample { get; init; } = -1;

    /// <summary>
    /// Adjacent sample spacing in ms.
    /// </summary>
    public double AdjacentXSpacingMs { get; init; } = double.NaN;

    /// <summary>
    /// Human-readable name of the displayed source array.
    /// </summary>
    public string DisplayedSourceArrayLabel { get; init; } = string.Empty;

    /// <summary>
    /// Shared instance; its arrays are zero-length, so nothing in it can be changed.
    /// </summary>
    public static SweepIrPolarityChartSnapshot Empty { get; } = new();
}
