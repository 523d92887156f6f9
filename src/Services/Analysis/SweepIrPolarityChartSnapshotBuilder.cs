/*
 * Builds an IR polarity chart snapshot. It clones the raw and gated IRs, asks a polarity workspace
 * for the system onset candidate with its onset window and band-limited IR, and resolves arrival
 * and window indices. Onset detail is used when present, with fallbacks from the candidate peak or
 * the impulse peak otherwise. The sign is passed through the baseline policy and diagnostic band
 * lines are added. When a SweepPolarityResult is supplied, it overrides the decision fields.
 * SampleToRelativeMs converts sample indices into chart milliseconds relative to a reference
 * sample.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MineLix.Models;
using MineLix.Services.Audio;
using MineLix.Services.Ui;

namespace MineLix.Services.Analysis
{
    /// <summary>
    /// Builds an immutable IR Polarity chart snapshot from the exact cloned buffers used by
    /// <see cref="SweepDirectIrPolarityAnalyzer"/>. 250–8000 Hz only.
    /// </summary>
    public static class SweepIrPolarityChartSnapshotBuilder
    {
        public const double DefaultViewStartMs = -0.75;
        public const double DefaultViewEndMs = 2.5;
        public const double WideViewStartMs = -1.0;
        public const double WideViewEndMs = 5.0;

        public static SweepIrPolarityChartSnapshot TryBuild(
            SweepMeasurementResult result,
            SweepPolarityResult? polarityResult = null)
        {
            // Every failure path returns the shared Empty snapshot instead of null.
            if (result == null)
                return SweepIrPolarityChartSnapshot.Empty;

            // Copies are taken so the snapshot does not share arrays with the measurement result.
            double[] rawIr = CloneIr(result.ImpulseResponse);
            double[] polarityIr = CloneIr(result.GatedImpulseResponse);
            // Bails only when both IRs are shorter than 4 samples; one usable buffer is enough to
            // go on.
            if (rawIr.Length < 4 && polarityIr.Length < 4)
                return SweepIrPolarityChartSnapshot.Empty;

            SweepPolarityFftWorkspace? workspace = SweepPolarityFftWorkspace.TryCreate(result);
            if (workspace == null)
                return SweepIrPolarityChartSnapshot.Empty;

            // The chart is drawn from the same band-limited buffer and onset window that this
            // candidate was scored on.
            SweepDirectIrPolarityAnalyzer.Candidate candidate =
                workspace.AnalyzeSystemOnset(out double[] onsetWindow, out double[] bandLimited);
            if (bandLimited == null || bandLimited.Length == 0)
                return SweepIrPolarityChartSnapshot.Empty;

            double lowHz = 250.0;
            // Caps the upper edge below Nyquist: at 16 kHz it becomes 7840 Hz, and at 48 kHz it
            // stays at 8000 Hz.
            double highHz = Math.Min(8000.0, result.SampleRate * 0.49);
            string chartTitle = $"IR Polarity — onset {lowHz:0}–{highHz:0} Hz";

            SweepDirectIrOnsetAnalyzer.Detail? onset = candidate.OnsetDetail;
            // Without onset detail, the impulse peak clamped into the band-limited buffer stands
            // in as the raw arrival.
            int rawArrival = onset?.RawDirectArrivalSample ?? Math.Clamp(result.ImpulsePeakSampleIndex, 0, bandLimited.Length - 1);
            // Arrival priority: the onset analyzer's polarity arrival if it is non-negative, then
            // the candidate peak, then the raw arrival.
            int arrivalIdx = onset is { PolarityDirectArrivalSample: >= 0 } d
                ? d.PolarityDirectArrivalSample
                : (candidate.PeakSampleIndex >= 0 ? candidate.PeakSampleIndex : rawArrival);
            int signedIdx = candidate.PeakSampleIndex >= 0 ? candidate.PeakSampleIndex : arrivalIdx;
            // Fallback window edges come from the analyzer's ms spans. At 48 kHz, 0.2 ms rounds to
            // 10 samples before arrival and 0.75 ms to 36 samples after, clamped to the buffer
            // bounds and at least 1 sample each way.
            int windowStart = onset?.OnsetWindowStartSample ?? Math.Max(0, arrivalIdx - Math.Max(1, (int)Math.Round(SweepDirectIrPolarityAnalyzer.DirectPreWindowMs * 1e-3 * result.SampleRate)));
            int windowEnd = onset?.OnsetWindowEndSample ?? Math.Min(bandLimited.Length - 1, arrivalIdx + Math.Max(1, (int)Math.Round(SweepDirectIrPolarityAnalyzer.DirectPostWindowMs * 1e-3 * result.SampleRate)));

            double rawPeak = candidate.SignedPeak;
            // The displayed sign follows the baseline-adjusted peak, while RawSignedPeak keeps the
            // analyzer's value.
            double calibratedSignedPeak = SweepPolarityBaselinePolicy.ApplyToSignedPeak(rawPeak);
            int baselineSign = SweepPolarityBaselinePolicy.PolarityBaselineSign;
            int finalSign = calibratedSignedPeak > 0 ? 1 : calibratedSignedPeak < 0 ? -1 : 0;

            // Up to three diagnostic bands are read in order; any missing entry is shown as "—"
            // below.
            IReadOnlyList<SweepPolarityDiagnosticBandResult> band300 =
                SweepPolarityBandConsensus.AnalyzeDiagnosticBands(workspace);

            SweepPolarityResult? pr = polarityResult;

            // The same checksum fills both the source and displayed fields, because the chart
            // shows bandLimited directly.
            ulong sourceChecksum = ContiguousIrSeriesBuilder.ChecksumArray(bandLimited);

            return new SweepIrPolarityChartSnapshot
            {
                HasData = true,
                SampleRateHz = result.SampleRate,
                TotalMeasuredDelayMs = result.TotalMeasuredDelayMs,
                ImpulsePeakSampleIndex = result.ImpulsePeakSampleIndex,
                RawDirectArrivalSample = rawArrival,
                PolarityDirectArrivalSample = arrivalIdx,
                DirectCenterSampleOffset = onset?.DirectCenterSampleOffset ?? (arrivalIdx - rawArrival),
                DirectCenterOffsetMs = onset?.DirectCenterOffsetMs
                    ?? ((arrivalIdx - rawArrival) / result.SampleRate * 1000.0),
                DirectArrivalSampleIndex = arrivalIdx,
                DisplayReferenceSample = arrivalIdx,
                RawIrFromNativeComplexH = rawIr,
                DisplayGatedIr = polarityIr,
                PolarityBandLimitedIr = bandLimited,
                OnsetWindowSamples = onsetWindow ?? Array.Empty<double>(),
                OnsetWindowStartSample = windowStart,
                OnsetWindowEndSample = windowEnd,
                BandLowHz = lowHz,
                BandHighHz = highHz,
                OnsetPreWindowMs = SweepDirectIrPolarityAnalyzer.DirectPreWindowMs,
                OnsetPostWindowMs = SweepDirectIrPolarityAnalyzer.DirectPostWindowMs,
                RawSignedPeak = rawPeak,
                PolaritySignedPeak = onset?.CentralLobeSignedPeak ?? rawPeak,
                CalibratedSignedPeak = calibratedSignedPeak,
                FirstExcursionSign = onset?.FirstExcursionSign ?? MeasuredPolarityKind.Unknown,
                PositivePeak = onset?.PositivePeak ?? 0.0,
                PositivePeakSampleIndex = onset?.PositivePeakSample ?? -1,
                NegativePeak = onset?.NegativePeak ?? 0.0,
                NegativePeakSampleIndex = onset?.NegativePeakSample ?? -1,
                CentralDirectPeak = onset?.CentralLobeSignedPeak ?? rawPeak,
                OppositeRingingPeak = onset?.OppositePostRingPeak ?? 0.0,
                Dominance = candidate.PeakDominance,
                DirectToOppositeRatio = onset?.DirectToOppositeRatio ?? 0.0,
                DirectToLocalRmsRatio = onset?.DirectToLocalRmsRatio ?? 0.0,
                PreArrivalEnergy = onset?.PreArrivalEnergy ?? 0.0,
                PostArrivalEnergy = onset?.PostArrivalEnergy ?? 0.0,
                BaselineSign = baselineSign,
                FinalSign = finalSign,
                SignedPeakSampleIndex = signedIdx,
                OppositePeakSampleIndex = onset?.OppositePostRingPeakSample ?? -1,
                DetectedPolarity = pr?.DetectedPolarity ?? candidate.Polarity,
                IrResultPolarity = pr?.DirectIrPolarity ?? candidate.Polarity,
                PhaseResultPolarity = pr?.PhaseDualScorePolarity ?? MeasuredPolarityKind.Unknown,
                PolaritySource = pr?.PolaritySource ?? SweepPolaritySourceKind.DirectIr,
                ConfidenceTier = pr?.ConfidenceTier ?? SweepPolarityConfidenceTier.Insufficient,
                DecisionConfidence = pr?.DecisionConfidence ?? candidate.CandidateConfidence,
                DecisionReason = pr?.DecisionReason ?? string.Empty,
                Band300To800Result = band300.Count > 0 ? band300[0].FormatDiagnosticLine() : "—",
                Band800To2000Result = band300.Count > 1 ? band300[1].FormatDiagnosticLine() : "—",
                Band2000To6000Result = band300.Count > 2 ? band300[2].FormatDiagnosticLine() : "—",
                SourceComplexSnapshotId = result.SourceComplexSnapshotId,
                PolarityScorerIrLabel = workspace.SourceIrLabel,
                ScorerPeakIndexChecksum = signedIdx,
                SelectedPolarityBandLabel = "FULL",
                SelectedBandRangeLabel = $"{lowHz:0}–{highHz:0} Hz",
                ChartTitle = chartTitle,
                BandIdsSynchronized = true,
                AdjacentXSpacingMs = 1000.0 / result.SampleRate,
                SourceArrayChecksum = sourceChecksum,
                DisplayedSourceChecksum = sourceChecksum,
                DisplayedSourceArrayLabel = "PolarityBandLimitedIr",
                SourceArrayLength = bandLimited.Length
            };
        }

        /// <summary>Chart X in ms relative to direct arrival. Marker must use the same reference sample.</summary>
        public static double SampleToRelativeMs(int sampleIndex, int displayReferenceSample, double sampleRateHz)
        {
            // A non-positive rate gives NaN instead of dividing by zero or flipping the sign.
            if (sampleRateHz <= 0.0)
                return double.NaN;
            // Example: sample 1048, reference 1000, 48 kHz gives 48 / 48000 × 1000 = 1 ms.
            return (sampleIndex - displayReferenceSample) / sampleRateHz * 1000.0;
        }

        private static double[] CloneIr(double[]? source)
        {
            // Null and empty inputs both become an empty array, so callers only need to check
            // Length.
            if (source == null || source.Length <= 0)
                return Array.Empty<double>();
            var clone = new double[source.Length];
            Array.Copy(source, clone, source.Length);
            return clone;
        }
    }
}
