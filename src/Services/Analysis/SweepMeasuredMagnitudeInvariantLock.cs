/*
 * Captures measured magnitude (uncalibrated and calibrated), phase and optional coherence,
 * resampled onto a display frequency grid. This gives later phase-only steps a fixed reference to
 * check against. Capture validates and resamples the inputs, ResolveMagnitudeDb picks a curve,
 * ComputeMagnitudeHash gives a short fingerprint of it, and MagnitudesEqual compares curves within
 * a dB tolerance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace MineLix.Services.Analysis
{
    /// <summary>
    /// Snapshot of measured magnitude/phase at display grid — delay trim and fine phase may only change phase.
    /// </summary>
    public sealed class SweepMeasuredMagnitudeInvariantLock
    {
        public double[] DisplayFrequencyHz { get; }
        public double[] MagnitudeDbUncalibrated { get; }
        public double[] MagnitudeDbCalibrated { get; }
        public double[] PhaseRadians { get; }
        public double[]? CoherenceGamma2 { get; }

        /// <summary>
        /// Stores the arrays as given; in this class only Capture calls it, and Capture passes
        /// freshly produced arrays.
        /// </summary>
        private SweepMeasuredMagnitudeInvariantLock(
            double[] displayFrequencyHz,
            double[] magnitudeDbUncalibrated,
            double[] magnitudeDbCalibrated,
            double[] phaseRadians,
            double[]? coherenceGamma2)
        {
            DisplayFrequencyHz = displayFrequencyHz;
            MagnitudeDbUncalibrated = magnitudeDbUncalibrated;
            MagnitudeDbCalibrated = magnitudeDbCalibrated;
            PhaseRadians = phaseRadians;
            CoherenceGamma2 = coherenceGamma2;
        }

        public static SweepMeasuredMagnitudeInvariantLock? Capture(
            IReadOnlyList<double> rawFrequencyHz,
            IReadOnlyList<double> rawMagnitudeDbUncalibrated,
            IReadOnlyList<double> rawMagnitudeDbCalibrated,
            IReadOnlyList<double> rawPhaseRadians,
            IReadOnlyList<double> displayFrequencyHz,
            IReadOnlyList<double>? rawCoherenceGamma2 = null)
        {
            // All raw series must match the raw frequency count, and neither grid may be empty;
            // otherwise no lock is made.
            if (rawFrequencyHz.Count == 0
                || rawMagnitudeDbUncalibrated.Count != rawFrequencyHz.Count
                || rawMagnitudeDbCalibrated.Count != rawFrequencyHz.Count
                || rawPhaseRadians.Count != rawFrequencyHz.Count
                || displayFrequencyHz.Count == 0)
                return null;

            double[] magU = SpectrumPlotDisplayPipeline.ResampleLinearLogMagnitude(
                rawFrequencyHz, rawMagnitudeDbUncalibrated, displayFrequencyHz);
            double[] magC = SpectrumPlotDisplayPipeline.ResampleLinearLogMagnitude(
                rawFrequencyHz, rawMagnitudeDbCalibrated, displayFrequencyHz);
            double[] phase = PhaseDisplayPipeline.SamplePhaseAtDisplayFrequencies(
                rawFrequencyHz, rawPhaseRadians, displayFrequencyHz);

            double[]? coh = null;
            // Coherence is resampled only when its length matches the raw grid; any other length
            // leaves CoherenceGamma2 null without an error.
            if (rawCoherenceGamma2 is { Count: > 0 } gamma && gamma.Count == rawFrequencyHz.Count)
                coh = SpectrumPlotDisplayPipeline.ResampleLinearLogMagnitude(
                    rawFrequencyHz, gamma, displayFrequencyHz);

            // The display grid is copied, so later changes to the caller's list do not move the
            // lock's frequencies.
            return new SweepMeasuredMagnitudeInvariantLock(
                displayFrequencyHz.ToArray(),
                magU,
                magC,
                phase,
                coh);
        }

        public IReadOnlyList<double> ResolveMagnitudeDb(bool useMicCalibration) =>
            useMicCalibration ? MagnitudeDbCalibrated : MagnitudeDbUncalibrated;

        /// <summary>
        /// Each finite value is formatted to 4 decimals in invariant culture and followed by '|'.
        /// The text is hashed with SHA-256 and the first 8 bytes are returned as 16 hex characters.
        /// Non-finite points are skipped, and changes smaller than the 4-decimal rounding may leave
        /// the hash unchanged.
        /// </summary>
        public string ComputeMagnitudeHash(bool useMicCalibration = true)
        {
            IReadOnlyList<double> db = ResolveMagnitudeDb(useMicCalibration);
            var sb = new StringBuilder(db.Count * 12);
            for (int i = 0; i < db.Count; i++)
            {
                if (!double.IsFinite(db[i]))
                    continue;
                sb.Append(db[i].ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture));
                sb.Append('|');
            }

            byte[] bytes = Encoding.UTF8.GetBytes(sb.ToString());
            byte[] hash = SHA256.HashData(bytes);
            return Convert.ToHexString(hash.AsSpan(0, 8));
        }

        /// <summary>
        /// Lengths must match. Positions where both values are non-finite count as equal, while one
        /// non-finite value fails. Otherwise the difference must not exceed the tolerance; with the
        /// default 1e-4, −3.00000 and −3.00008 compare equal.
        /// </summary>
        public static bool MagnitudesEqual(
            IReadOnlyList<double> a,
            IReadOnlyList<double> b,
            double toleranceDb = 1e-4)
        {
            if (a.Count != b.Count)
                return false;
            for (int i = 0; i < a.Count; i++)
            {
                double va = a[i];
                double vb = b[i];
                if (!double.IsFinite(va) && !double.IsFinite(vb))
                    continue;
                if (!double.IsFinite(va) || !double.IsFinite(vb))
                    return false;
                if (Math.Abs(va - vb) > toleranceDb)
                    return false;
            }

            return true;
        }
    }
}
