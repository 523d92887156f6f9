/*
 * Judges whether the direct arrival in a measured impulse response is positive or inverted. The
 * public entry points build a SweepPolarityFftWorkspace from a measurement and hand the band
 * analysis to it. They either return its Candidate as is or reduce it to a smaller Result, and
 * fall back to an empty Result or an invalid Candidate when no workspace can be made.
 * AnalyzePreparedIr runs a similar check straight on a given IR array. The onset analyzer finds
 * the window and central lobe, then sign-split energy, peak-to-window and edge tests set validity
 * and a confidence score.
 */
using System;
using MineLix.Models;

namespace MineLix.Services.Analysis
{
    public static class SweepDirectIrPolarityAnalyzer
    {
        /// <summary>
        /// Analyze centres its band on the geometric mean of these limits: sqrt(80 × 8000) = 800
        /// Hz.
        /// </summary>
        public const double BandLowHz = 80.0;
        public const double BandHighHz = 8000.0;
        /// <summary>
        /// Pre- and post-arrival spans in ms passed to the onset analyzer; the chart builder also
        /// uses them to size its fallback window.
        /// </summary>
        public const double DirectPreWindowMs = 0.2;
        public const double DirectPostWindowMs = 0.75;
        public const double MinClearDominance = 0.40;
        public const double MinVeryClearDominance = 0.62;
        /// <summary>
        /// Central-lobe magnitudes below this are treated as no signal and give an invalid
        /// candidate.
        /// </summary>
        public const double MinAbsPeakLinear = 1e-12;
        /// <summary>
        /// Per-sample energy floor: samples whose square falls below it are left out of both energy
        /// sums, and the same-sign sum must exceed it.
        /// </summary>
        public const double MinBandEnergy = 1e-24;
        public const double MinBandSnr = 0.08;
        public const double EdgeGuardFraction = 0.12;
        /// <summary>Direct central peak must be not tiny vs the strongest time sample in the onset window.</summary>
        public const double MinOctavePeakInWindowRatio = 0.28;

        /// <summary>
        /// Reduced form of a Candidate: IsClear is the candidate's validity and IsVeryClear also
        /// needs confidence of at least 0.7.
        /// </summary>
        public readonly struct Result
        {
            public required MeasuredPolarityKind Polarity { get; init; }
            public required double SignedPeak { get; init; }
            public required double Dominance { get; init; }
            public required bool IsClear { get; init; }
            public required bool IsVeryClear { get; init; }
            public required int PeakSampleIndex { get; init; }
        }

        /// <summary>
        /// Outcome for one band. Invalid candidates carry -1 indices, PeakNearEdge true and Unknown
        /// polarity, while SignedPeak may still hold the measured value.
        /// </summary>
        public readonly struct Candidate
        {
            public required double CenterHz { get; init; }
            public required double LowHz { get; init; }
            public required double HighHz { get; init; }
            public required double SignedPeak { get; init; }
            public required MeasuredPolarityKind Polarity { get; init; }
            public required double PeakDominance { get; init; }
            public required double BandEnergy { get; init; }
            public required double BandSnr { get; init; }
            public required double CandidateConfidence { get; init; }
            public required bool IsValid { get; init; }
            public required bool IsPrimary { get; init; }
            public required int PeakSampleIndex { get; init; }
            public required int PeakIndexInWindow { get; init; }
            public required bool PeakNearEdge { get; init; }
            public SweepDirectIrOnsetAnalyzer.Detail? OnsetDetail { get; init; }
        }

        /// <summary>Full 80–8000 Hz direct-IR polarity (primary IPA band).</summary>
        public static Result Analyze(SweepMeasurementResult result)
        {
            // TryCreate returns null when the measurement cannot be prepared; that yields Unknown
            // polarity with index -1.
            SweepPolarityFftWorkspace? ws = SweepPolarityFftWorkspace.TryCreate(result);
            if (ws == null)
                return Empty();

            double geom = Math.Sqrt(BandLowHz * BandHighHz);
            // Passes true as isPrimary and discards the out value, which Result has no field for.
            Candidate cand = ws.AnalyzeOctave(geom, true, out _);
            return new Result
            {
                Polarity = cand.Polarity,
                SignedPeak = cand.SignedPeak,
                Dominance = cand.PeakDominance,
                IsClear = cand.IsValid,
                IsVeryClear = cand.IsValid && cand.CandidateConfidence >= 0.7,
                PeakSampleIndex = cand.PeakSampleIndex
            };
        }

        /// <summary>
        /// Same reduction as Analyze, but the band centre comes from the caller instead of the
        /// fixed 800 Hz.
        /// </summary>
        public static Result AnalyzeOctave(SweepMeasurementResult result, double centerHz)
        {
            SweepPolarityFftWorkspace? ws = SweepPolarityFftWorkspace.TryCreate(result);
            if (ws == null)
                return Empty();

            Candidate cand = ws.AnalyzeOctave(centerHz, true, out _);
            return new Result
            {
                Polarity = cand.Polarity,
                SignedPeak = cand.SignedPeak,
                Dominance = cand.PeakDominance,
                IsClear = cand.IsValid,
                IsVeryClear = cand.IsValid && cand.CandidateConfidence >= 0.7,
                PeakSampleIndex = cand.PeakSampleIndex
            };
        }

        /// <summary>
        /// Returns the full Candidate. On workspace failure the band edges still come from the
        /// octave catalog, so even an invalid candidate reports its band range.
        /// </summary>
        public static Candidate AnalyzeOctaveCandidate(
            SweepMeasurementResult result,
            double centerHz,
            bool isPrimary,
            double? nyquistLimitHz = null)
        {
            SweepPolarityFftWorkspace? ws = SweepPolarityFftWorkspace.TryCreate(result);
            if (ws == null)
            {
                double lo = SweepPolarityTargetCatalog.OctaveLowHz(centerHz);
                double hi = SweepPolarityTargetCatalog.OctaveHighHz(centerHz);
                return InvalidCandidatePublic(centerHz, lo, hi, isPrimary);
            }

            return ws.AnalyzeOctave(centerHz, isPrimary, out _);
        }

        /// <summary>Diagnostic octave candidate from prepared verification IR (unit / smoke tests).</summary>
        internal static Candidate AnalyzePreparedIr(
            double[] ir,
            int length,
            double sampleRate,
            int impulsePeakSampleIndex,
            double lowHz,
            double highHz,
            double centerHz,
            bool isPrimary,
            out double[]? previewWindow)
        {
            previewWindow = null;
            // Needs at least 8 samples and a finite sample rate of 1 kHz or more before any
            // windowing is attempted.
            if (length < 8 || !double.IsFinite(sampleRate) || sampleRate < 1000.0)
                return InvalidCandidatePublic(centerHz, lowHz, highHz, isPrimary);

            // Clamps the caller's peak index so the onset analyzer always starts inside the
            // buffer.
            int peakSample = Math.Clamp(impulsePeakSampleIndex, 0, length - 1);
            SweepDirectIrOnsetAnalyzer.Detail onset = SweepDirectIrOnsetAnalyzer.Analyze(
                ir,
                length,
                sampleRate,
                peakSample,
                DirectPreWindowMs,
                DirectPostWindowMs);

            int ws = onset.OnsetWindowStartSample;
            int we = onset.OnsetWindowEndSample;
            // An empty or reversed window means no onset was found.
            if (we <= ws)
                return InvalidCandidatePublic(centerHz, lowHz, highHz, isPrimary);

            int peakIdx = onset.CentralLobePeakSample;
            double rawPeak = Math.Abs(onset.CentralLobeSignedPeak);
            double signedPeak = onset.CentralLobeSignedPeak;
            if (!double.IsFinite(signedPeak) || rawPeak < MinAbsPeakLinear)
                return InvalidCandidatePublic(centerHz, lowHz, highHz, isPrimary);

            // Splits window energy by sign relative to the central peak. Example: peak +1 and
            // samples 1, −0.5, 0.5 give same-sign 1.25 and opposite 0.25. Zero samples never reach
            // the sign test, because their energy is below MinBandEnergy.
            double oppEnergy = 0.0;
            double bandEnergy = 0.0;
            for (int i = ws; i <= we; i++)
            {
                double v = ir[i];
                double e = v * v;
                if (e < MinBandEnergy)
                    continue;

                bool opposite = signedPeak >= 0.0 ? v < 0.0 : v >= 0.0;
                if (opposite)
                    oppEnergy += e;
                else
                    bandEnergy += e;
            }

            // The ratio bound is Math.Max(0.2, 1.25) = 1.25, so opposite-sign energy may be up to
            // 1.25 times the same-sign energy; the example above has a ratio of 0.2 and passes.
            bool preWindowOk = bandEnergy > MinBandEnergy
                && oppEnergy / bandEnergy <= Math.Max(DirectPreWindowMs, 1.25);

            double dominance = onset.PeakDominance;
            double maxInWindow = 0.0;
            for (int i = ws; i <= we; i++)
                maxInWindow = Math.Max(maxInWindow, Math.Abs(ir[i]));

            // If the window is essentially silent the ratio becomes 0, which fails the
            // MinOctavePeakInWindowRatio test.
            double peakVsWindowRatio = maxInWindow > 1e-15 ? rawPeak / maxInWindow : 0.0;
            bool valid = preWindowOk
                         && rawPeak >= MinAbsPeakLinear
                         && peakVsWindowRatio >= MinOctavePeakInWindowRatio;

            MeasuredPolarityKind polarity = signedPeak > 0 ? MeasuredPolarityKind.NormalPositive
                : signedPeak < 0 ? MeasuredPolarityKind.InvertedNegative
                    : MeasuredPolarityKind.Unknown;

            // Peak energy, not window energy, is what gets reported as BandEnergy, and BandSnr is
            // fixed at 1.0 on this path.
            double peakEnergy = rawPeak * rawPeak;
            double bandSnr = 1.0;

            // Beyond the energy and ratio tests, a valid candidate also needs its peak away from
            // the window edge and a non-zero sign.
            bool hardValid = valid
                             && !onset.PeakNearEdge
                             && polarity != MeasuredPolarityKind.Unknown;

            // Confidence = 0.45·dominance + 0.35 + 0.2·(1.0 if the peak ratio is at least 0.85,
            // else 0.7). With dominance 0.6 and ratio 0.9 it is 0.82; with ratio 0.5 it is 0.76.
            // To reach the 0.7 very-clear threshold, dominance must be about 0.33 or more when the
            // ratio is at least 0.85, and about 0.47 or more otherwise.
            double candidateConfidence = hardValid
                ? Clamp01(
                    0.45 * dominance
                    + 0.35
                    + 0.2 * (peakVsWindowRatio >= 0.85 ? 1.0 : 0.7))
                : 0.0;

            // Copies the window inclusively from ws to we for preview, so its length is we − ws +
            // 1.
            int sampleCount = we - ws + 1;
            previewWindow = new double[sampleCount];
            for (int i = 0; i < sampleCount; i++)
                previewWindow[i] = ir[ws + i];

            return new Candidate
            {
                CenterHz = centerHz,
                LowHz = lowHz,
                HighHz = highHz,
                SignedPeak = signedPeak,
                Polarity = hardValid ? polarity : MeasuredPolarityKind.Unknown,
                PeakDominance = dominance,
                BandEnergy = peakEnergy,
                BandSnr = bandSnr,
                CandidateConfidence = candidateConfidence,
                IsValid = hardValid,
                IsPrimary = isPrimary,
                PeakSampleIndex = peakIdx,
                PeakIndexInWindow = onset.PeakIndexInWindow,
                PeakNearEdge = onset.PeakNearEdge,
                OnsetDetail = onset
            };
        }

        /// <summary>
        /// Builds an invalid candidate with zero peak, Unknown polarity, -1 indices and
        /// PeakNearEdge set. Callers may pass band energy and SNR through for diagnostics.
        /// </summary>
        public static Candidate InvalidCandidatePublic(
            double centerHz,
            double lo,
            double hi,
            bool isPrimary,
            double bandEnergy = 0.0,
            double bandSnr = 0.0) =>
            new()
            {
                CenterHz = centerHz,
                LowHz = lo,
                HighHz = hi,
                SignedPeak = 0.0,
                Polarity = MeasuredPolarityKind.Unknown,
                PeakDominance = 0.0,
                BandEnergy = bandEnergy,
                BandSnr = bandSnr,
                CandidateConfidence = 0.0,
                IsValid = false,
                IsPrimary = isPrimary,
                PeakSampleIndex = -1,
                PeakIndexInWindow = -1,
                PeakNearEdge = true
            };

        private static Result Empty() =>
            new()
            {
                Polarity = MeasuredPolarityKind.Unknown,
                SignedPeak = 0.0,
                Dominance = 0.0,
                IsClear = false,
                IsVeryClear = false,
                PeakSampleIndex = -1
            };

        /// <summary>
        /// Forwards to the onset analyzer's direct-centre search and drops its out value.
        /// </summary>
        public static int ResolveDirectCenterSamplePublic(int impulsePeakSampleIndex, double[] bandLimited, int length, double sr) =>
            SweepDirectIrOnsetAnalyzer.ResolvePolarityDirectCenter(impulsePeakSampleIndex, bandLimited, length, sr, out _);

        /// <summary>
        /// Non-finite inputs map to 0 rather than propagating NaN into confidence.
        /// </summary>
        private static double Clamp01(double v) => double.IsFinite(v) ? Math.Clamp(v, 0.0, 1.0) : 0.0;
    }
}
