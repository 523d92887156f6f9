/*
 * Builds the text for delay-finder results. It converts RMS levels to dBFS and a mic-minus-ref
 * difference, grades mean high-frequency coherence into a room label, and assembles a multi-line
 * body. The body covers total versus correlation delay, the IR peak position, and either
 * baseline-derived acoustic delay or an all-air equivalent distance.
 */
using System;
using System.Globalization;
using MineLix.Models;

namespace MineLix.Services.Analysis
{
    /// <summary>Detail copy for Sweep Delay Finder results (VI/EN labels, clear total vs correlation).</summary>
    public static class SweepMeasurementDelayOverlayFormatter
    {
        /// <summary>
        /// Example: 0.5 RMS gives about −6.02 dBFS. Zero, negative or non-finite input gives −∞,
        /// which FormatDbfs shows as "—".
        /// </summary>
        public static double LinearRmsToDbfs(double rmsLinear)
        {
            if (rmsLinear <= 0.0 || !double.IsFinite(rmsLinear))
                return double.NegativeInfinity;
            return 20.0 * Math.Log10(rmsLinear);
        }

        public static string FormatDbfs(double dbfs)
        {
            if (!double.IsFinite(dbfs))
                return "—";
            return dbfs.ToString("0.0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Example: mic 0.1 and ref 0.2 give 20·log10(0.5) ≈ −6.0 dB. Any non-positive or
        /// non-finite level gives NaN.
        /// </summary>
        public static double MicMinusRefDb(double micRms, double refRms)
        {
            if (micRms <= 0.0 || refRms <= 0.0 || !double.IsFinite(micRms) || !double.IsFinite(refRms))
                return double.NaN;
            return 20.0 * Math.Log10(micRms / refRms);
        }

        /// <summary>
        /// Grades mean γ²: 0.72 and above is good, 0.38 and above is fair, anything lower is
        /// diffuse, and NaN gives a dash label.
        /// </summary>
        public static string ClassifyRoomFromHfCoherenceMean(double hfGamma2Mean)
        {
            if (!double.IsFinite(hfGamma2Mean))
                return "Phản hồi phòng: —";
            if (hfGamma2Mean >= 0.72)
                return "Phản hồi phòng: tốt (ổn định HF)";
            if (hfGamma2Mean >= 0.38)
                return "Phản hồi phòng: tạm";
            return "Phản hồi phòng: nhiều khuếch tán / phản hồi (HF)";
        }

        public static string BuildDetailBody(SweepMeasurementResult r, DelayFinderUiContext ctx)
        {
            double micDbfs = LinearRmsToDbfs(r.MicRmsLinear);
            double refDbfs = LinearRmsToDbfs(r.RefRmsLinear);
            double deltaMicRef = MicMinusRefDb(r.MicRmsLinear, r.RefRmsLinear);
            // Adds "+" for non-negative values only, since negative numbers already carry their
            // minus sign.
            string deltaTxt = double.IsFinite(deltaMicRef)
                ? (deltaMicRef >= 0 ? "+" : "") + deltaMicRef.ToString("0.0", CultureInfo.InvariantCulture) + " dB"
                : "—";

            string roomTag = ClassifyRoomFromHfCoherenceMean(r.HfMagnitudeCoherenceMean);
            // Formatted directly, so a NaN mean prints as the culture's NaN text while the room
            // tag shows a dash.
            string hfGamma = r.HfMagnitudeCoherenceMean.ToString("0.00", CultureInfo.InvariantCulture);
            string gammaLine = $"γ² TB 8–16 kHz: {hfGamma} — {roomTag}";

            double total = r.TotalMeasuredDelayMs;
            double corrReported = r.CorrelationDelayMs;

            // When present, the direct-path note comes before the delay lines.
            string directPathNote = r.IsLikelyDirectElectricalPath
                ? $"Direct electrical (khóa dây): tổng trễ ~0 ms — correlation/refine OK.\n"
                : string.Empty;

            string lines =
                directPathNote +
                $"Total measured delay (ref→mic): {total:0.###} ms · Correlation delay: {corrReported:0.###} ms · corr {r.AlignmentCorrelation:0.00}\n" +
                $"IR peak in window: {r.IrPeakTimeMsInWindow:0.###} ms @ mẫu {r.ImpulsePeakSampleIndex} (parabolic mẫu {r.AlignmentDelaySamplesRefined:0.###})\n";

            // The baseline line appears only when calibration is set and all three values exist
            // and are finite; otherwise the equivalent-distance line is shown.
            if (ctx.IsBaselineCalibrated
                && ctx.EstimatedSystemLatencyMs.HasValue
                && ctx.AcousticDelayMs.HasValue
                && ctx.AcousticDistanceMeters.HasValue
                && double.IsFinite(ctx.EstimatedSystemLatencyMs.Value)
                && double.IsFinite(ctx.AcousticDelayMs.Value)
                && double.IsFinite(ctx.AcousticDistanceMeters.Value))
            {
                double bLat = ctx.EstimatedSystemLatencyMs.Value;
                double bAc = ctx.AcousticDelayMs.Value;
                double bDist = ctx.AcousticDistanceMeters.Value;
                lines +=
                    $"Baseline: latency (ước lượng) ~{bLat:0.###} ms → Acoustic delay ~{bAc:0.###} ms (~{bDist:0.###} m) [343 m/s]\n";
            }
            else
            {
                lines +=
                    $"Equivalent distance if entire delay were air: {r.EquivalentAirDistanceIfTotalWereAcousticMeters:0.###} m — not physical speaker/mic distance without baseline.\n";
            }

            // Output order: the level line, then the delay and baseline lines, then the coherence
            // line last with no trailing newline.
            return $"Mic {FormatDbfs(micDbfs)} dBFS · Ref {FormatDbfs(refDbfs)} dBFS · Δmic−ref {deltaTxt}\n" +
                   lines +
                   gammaLine;
        }
    }
}
