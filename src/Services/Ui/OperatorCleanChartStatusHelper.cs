/*
 * Builds the single status line under the operator chart by checking sources in a fixed priority:
 * a sweep progress line, live measuring, pink-noise playback, the last valid sweep, then a ready
 * text. Free-text progress lines pass through Compact to stay short, while the other texts come
 * from Loc.T keys.
 */
using System;
using System.Collections.Generic;
using MineLix.Models;

namespace MineLix.Services.Ui
{
    /// <summary>
    /// Operator chart bottom line — one short status, no assistant/debug lines.
    /// </summary>
    public static class OperatorCleanChartStatusHelper
    {
        public static string Build(Input input)
        {
            // An explicit sweep progress line wins over every other state, even when IsMeasuring
            // is false.
            if (!string.IsNullOrWhiteSpace(input.SweepProgressLine))
                return Compact(input.SweepProgressLine);

            if (input.IsMeasuring)
            {
                // Pink-noise runs are matched case-insensitively on the signal type text; any
                // other type is treated as a sweep.
                if (string.Equals(input.MeasuringSignalType, "Pink noise", StringComparison.OrdinalIgnoreCase))
                {
                    if (!string.IsNullOrWhiteSpace(input.PinkRtaProgressLine))
                        return Compact(input.PinkRtaProgressLine!);
                    return Loc.T("ChartStatus_MeasuringPinkRta");
                }

                // A percent of zero or less shows the plain sweep text rather than 0%.
                if (input.MeasurementProgressPercent > 0)
                    return Loc.T("ChartStatus_MeasuringSweepPercent", input.MeasurementProgressPercent);
                return Loc.T("ChartStatus_MeasuringSweep");
            }

            if (input.IsPinkRtaPlaying && !string.IsNullOrWhiteSpace(input.PinkRtaProgressLine))
                return Compact(input.PinkRtaProgressLine!);

            if (input.LastSweepValid)
            {
                // A missing snapshot counts as None, which is neither Fail nor Pass, so the delay
                // appears in its preview form.
                var kind = input.LastQuality?.Kind ?? LastMeasurementQualityKind.None;
                var parts = new List<string>();
                if (kind == LastMeasurementQualityKind.Fail)
                    parts.Add(Loc.T("ChartStatus_InvalidCapture"));
                else
                {
                    parts.Add(Loc.T("ChartStatus_SweepDone"));
                    // A NaN or infinite delay is left out entirely.
                    if (double.IsFinite(input.DelayMs))
                    {
                        parts.Add(kind == LastMeasurementQualityKind.Pass
                            ? Loc.T("ChartStatus_DelayMs", input.DelayMs)
                            : Loc.T("ChartStatus_DelayMsPreview", input.DelayMs));
                    }

                    // If the trust helper says phase is ready, ready is shown. Otherwise available
                    // phase on a non-Pass capture is marked untrusted. On Pass without readiness,
                    // nothing is added.
                    if (PolarityPhaseTrustDisplayHelper.IsPhaseReady(
                            input.LastQuality,
                            input.PhaseAvailable,
                            input.DelayTrusted))
                        parts.Add(Loc.T("ChartStatus_PhaseReady"));
                    else if (input.PhaseAvailable && kind != LastMeasurementQualityKind.Pass)
                        parts.Add(Loc.T("ChartStatus_PhaseUntrusted"));
                }

                // The suffix is appended after the joined parts with no separator added here, in
                // both the Fail and the success branch.
                var nat = LastMeasurementQualityDisplayHelper.ResolveCleanChartStatusSuffix(input.LastQuality);
                return string.Join(" · ", parts) + nat;
            }

            return Loc.T("ChartStatus_Ready");
        }

        private static string Compact(string line)
        {
            var t = line.Trim();
            // Lines over 96 characters keep the first 93 and gain an ellipsis, so a 120-character
            // line becomes 94 characters.
            return t.Length <= 96 ? t : t[..93] + "…";
        }

        public sealed record Input(
            bool IsMeasuring,
            string? MeasuringSignalType,
            double MeasurementProgressPercent,
            bool LastSweepValid,
            double DelayMs,
            bool PhaseAvailable,
            bool DelayTrusted,
            bool IsPinkRtaPlaying,
            string? PinkRtaProgressLine,
            string? SweepProgressLine,
            LastMeasurementQualitySnapshot? LastQuality = null);
    }
}
