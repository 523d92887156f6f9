using System;
using MineLix.Services.Measurement;

namespace MineLix.Models;

public sealed class SweepMeasurementResult
{
    public required double SampleRate { get; init; }
    public required double[] ImpulseResponse { get; init; }
    public required double[] GatedImpulseResponse { get; init; }
    public required double[] FrequenciesHz { get; init; }
    /// <summary>
    /// Magnitude in dB for the spectrum plot. Quick Fix must not interpret this array as EQ gain.
    /// </summary>
    public required double[] MagnitudeDb { get; init; }

    /// <summary>Same array as <see cref="MagnitudeDb"/>.</summary>
    public double[] AbsoluteMagnitudeDb => MagnitudeDb;

    /// <summary>
    /// AbsoluteMagnitudeDb above returns the same array instance as MagnitudeDb, not a copy, in
    /// every display mode.
    /// </summary>
    public SweepMagnitudeDisplayMode MagnitudeDisplayMode { get; init; }

    /// <summary>dB offset applied for view only.</summary>
    public double DisplayOnlyOffsetDb { get; init; }

    /// <summary>True when soft RMS normalization was applied to the display spectrum. Does not affect EQ.</summary>
    public bool SoftRmsNormalizationApplied { get; init; }

    /// <summary>Linear |G| used as normalization reference.</summary>
    public double MagnitudeNormalizationReferenceLinear { get; init; }

    /// <summary>Same as <see cref="MagnitudeNormalizationReferenceLinear"/>.</summary>
    public double DisplayReferenceLinear => MagnitudeNormalizationReferenceLinear;

    /// <summary>dB of the display anchor (20·log10 of <see cref="DisplayReferenceLinear"/>); NaN when absent.</summary>
    public double PercentileReferenceDb => DisplayReferenceLinear > 0 && double.IsFinite(DisplayReferenceLinear)
        ? 20.0 * Math.Log10(DisplayReferenceLinear)
        : double.NaN;

    /// <summary>
    /// NaN when not set. PercentileReferenceDb above is also NaN when the linear reference is 0,
    /// negative or non-finite; a reference of 0.5 gives about -6.02 dB.
    /// </summary>
    public double SoftRmsReferenceDb { get; init; } = double.NaN;

    public required double[] PhaseRadians { get; init; }
    /// <summary>
    /// Seconds; DelayMsInIrWindow multiplies by 1000, so 0.0025 s reads as 2.5 ms.
    /// IsLikelyDirectElectricalPath below uses 0.15 ms, about 7 samples at 48 kHz or 5 cm of air at
    /// 343 m/s.
    /// </summary>
    public double PeakDelaySeconds { get; init; }
    /// <summary>
    /// Δt from start of the returned IR window to main peak — not physical path delay.
    /// </summary>
    public double DelayMsInIrWindow => PeakDelaySeconds * 1000.0;

    /// <summary>
    /// Total measured delay — not gate-window Δt.
    /// </summary>
    public required double TotalMeasuredDelayMs { get; init; }

    /// <summary>Legacy name; same as <see cref="TotalMeasuredDelayMs"/>.</summary>
    public double CorrelationDelayMs => TotalMeasuredDelayMs;

    /// <summary>True when the total delay is below 0.15 ms.</summary>
    public bool IsLikelyDirectElectricalPath => TotalMeasuredDelayMs < 0.15;

    /// <summary>Diagnostic only: REF↔MIC alignment delay (ms).</summary>
    public required double CorrelationAlignmentDelayMsInteger { get; init; }
    /// <summary>
    /// Refined counterpart of the integer alignment delay. Both are diagnostics, separate from
    /// TotalMeasuredDelayMs.
    /// </summary>
    public required double CorrelationAlignmentDelayMsRefined { get; init; }
    /// <summary>
    /// Δt to main peak inside the returned IR window only.
    /// </summary>
    public required double IrPeakTimeMsInWindow { get; init; }
    /// <summary>
    /// GateEndSampleExclusive below is one past the last windowed sample, so a gate over samples 0
    /// to 4799 stores 4800.
    /// </summary>
    public double GateEndMs { get; init; }
    public double RecordedSweepPeak { get; init; }
    public double DeconvolvedIrPeak { get; init; }
    public double NormalizedMagnitudePeak { get; init; }
    public double PlottedDbMin { get; init; }
    public double PlottedDbMax { get; init; }
    public int UsedSampleCount { get; init; }
    /// <summary>Best integer alignment lag (samples).</summary>
    public int AlignmentDelaySamples { get; init; }
    /// <summary>Fractional alignment lag (same sign convention as AlignmentDelaySamples).</summary>
    public required double AlignmentDelaySamplesRefined { get; init; }
    /// <summary>
    /// The only value WithAlignmentCorrelation replaces.
    /// </summary>
    public double AlignmentCorrelation { get; init; }
    /// <summary>Mean magnitude coherence in the high band.</summary>
    public double HfMagnitudeCoherenceMean { get; init; }
    public bool UsedExternalReference { get; init; }
    public bool UsedSwappedRefMicChannels { get; init; }
    public double RefRmsLinear { get; init; }
    public double MicRmsLinear { get; init; }
    public double RefPeakLinear { get; init; }
    public double MicPeakLinear { get; init; }
    public int ImpulsePeakSampleIndex { get; init; }

    /// <summary>
    /// Identifier of the source complex spectrum snapshot.
    /// </summary>
    public Guid SourceComplexSnapshotId { get; init; }

    /// <summary>
    /// Gate end (one past last windowed sample).
    /// </summary>
    public int GateEndSampleExclusive { get; init; }
    public required int DeconvolutionFftSize { get; init; }
    public required int CorrelationSearchMaxDelaySamples { get; init; }
    /// <summary>
    /// Magnitude coherence γ² per bin.
    /// </summary>
    public required double[] MagnitudeCoherenceGamma2 { get; init; }
    /// <summary>
    /// True when a filtered/narrowed capture was detected.
    /// </summary>
    public bool FilteredDutDetected { get; init; }

    /// <summary>Normalization reference lower bound (Hz).</summary>
    public double MagnitudeReferenceBandLowHz { get; init; }

    /// <summary>Normalization reference upper bound (Hz).</summary>
    public double MagnitudeReferenceBandHighHz { get; init; }

    /// <summary>
    /// True when the normalization reference tracked the actual passband.
    /// </summary>
    public bool UsedPassbandAwareMagnitudeReference { get; init; }

    /// <summary>
    /// Measurement trust with respect to a filtered device under test.
    /// </summary>
    public FilteredDutMeasurementTrust FilteredDutTrust { get; init; }

    /// <summary>Equivalent air path if TotalMeasuredDelayMs were purely acoustic.</summary>
    public double EquivalentAirDistanceIfTotalWereAcousticMeters =>
        DelayFinderAcoustics.EquivalentAirDistanceMetersFromTotalDelayMs(TotalMeasuredDelayMs);

    /// <summary>
    /// Returns a copy with only AlignmentCorrelation replaced. Every init property is listed by
    /// hand, so a property added to the class must be added here too, or the copy falls back to its
    /// default. Computed members such as AbsoluteMagnitudeDb follow from the copied values.
    /// </summary>
    public SweepMeasurementResult WithAlignmentCorrelation(double alignmentCorrelation)
    {
        // Arrays are copied by reference, so the copy and the original share ImpulseResponse,
        // MagnitudeDb, the frozen transfer arrays and the rest. Writing into one changes both.
        return new SweepMeasurementResult
        {
            SampleRate = SampleRate,
            ImpulseResponse = ImpulseResponse,
            GatedImpulseResponse = GatedImpulseResponse,
            FrequenciesHz = FrequenciesHz,
            MagnitudeDb = MagnitudeDb,
            PhaseRadians = PhaseRadians,
            MagnitudeDisplayMode = MagnitudeDisplayMode,
            DisplayOnlyOffsetDb = DisplayOnlyOffsetDb,
            SoftRmsNormalizationApplied = SoftRmsNormalizationApplied,
            SoftRmsReferenceDb = SoftRmsReferenceDb,
            PeakDelaySeconds = PeakDelaySeconds,
            TotalMeasuredDelayMs = TotalMeasuredDelayMs,
            CorrelationAlignmentDelayMsInteger = CorrelationAlignmentDelayMsInteger,
            CorrelationAlignmentDelayMsRefined = CorrelationAlignmentDelayMsRefined,
            IrPeakTimeMsInWindow = IrPeakTimeMsInWindow,
            GateEndMs = GateEndMs,
            RecordedSweepPeak = RecordedSweepPeak,
            DeconvolvedIrPeak = DeconvolvedIrPeak,
            NormalizedMagnitudePeak = NormalizedMagnitudePeak,
            PlottedDbMin = PlottedDbMin,
            PlottedDbMax = PlottedDbMax,
            UsedSampleCount = UsedSampleCount,
            AlignmentDelaySamples = AlignmentDelaySamples,
            AlignmentDelaySamplesRefined = AlignmentDelaySamplesRefined,
            AlignmentCorrelation = alignmentCorrelation,
            HfMagnitudeCoherenceMean = HfMagnitudeCoherenceMean,
            UsedExternalReference = UsedExternalReference,
            UsedSwappedRefMicChannels = UsedSwappedRefMicChannels,
            RefRmsLinear = RefRmsLinear,
            MicRmsLinear = MicRmsLinear,
            RefPeakLinear = RefPeakLinear,
            MicPeakLinear = MicPeakLinear,
            ImpulsePeakSampleIndex = ImpulsePeakSampleIndex,
            FrozenTransferReal = FrozenTransferReal,
            FrozenTransferImag = FrozenTransferImag,
            SourceComplexSnapshotId = SourceComplexSnapshotId,
            GateEndSampleExclusive = GateEndSampleExclusive,
            MagnitudeNormalizationReferenceLinear = MagnitudeNormalizationReferenceLinear,
            MagnitudeReferenceBandLowHz = MagnitudeReferenceBandLowHz,
            MagnitudeReferenceBandHighHz = MagnitudeReferenceBandHighHz,
            FilteredDutDetected = FilteredDutDetected,
            UsedPassbandAwareMagnitudeReference = UsedPassbandAwareMagnitudeReference,
            FilteredDutTrust = FilteredDutTrust,
            DeconvolutionFftSize = DeconvolutionFftSize,
            CorrelationSearchMaxDelaySamples = CorrelationSearchMaxDelaySamples,
            MagnitudeCoherenceGamma2 = MagnitudeCoherenceGamma2,
        };
    }

    /// <summary>
    /// Real part of the complex transfer function.
    /// </summary>
    public double[] FrozenTransferReal { get; init; } = System.Array.Empty<double>();
    /// <summary>
    /// Imaginary part; see <see cref="FrozenTransferReal"/>.
    /// </summary>
    public double[] FrozenTransferImag { get; init; } = System.Array.Empty<double>();
}
