/*
 * Turns a phase series in radians into chart-ready degrees, along with the label, axis range and
 * report text that go with it. BuildDisplayPhaseDegrees works on a copy of the input and may apply
 * delay compensation. It then either unwraps the values or folds each into (-π, π], and smooths
 * them with a window chosen by MapSmoothingHalfWindow. Finally it converts to degrees and, after
 * compensation, re-zeroes the series at 1 kHz through NormalizePhaseDegreesToReference and
 * InterpolatePhaseAtFrequency. Every method is static and keeps no state. Frequency lists are read
 * as ascending and must match the phase list index for index.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MineLix.Services.Analysis;

/// <summary>App-side phase display policy (native engine unchanged). Shared by chart, diagnostics, and reports.</summary>
public static class PhaseDisplayHelper
{
    /// <summary>Builds chart-ready phase degrees; applies delay compensation when requested (by default when <paramref name="delayTrusted"/> is true).</summary>
    public static BuildResult BuildDisplayPhaseDegrees(
        IReadOnlyList<double> phaseRadians,
        IReadOnlyList<double> frequenciesHz,
        double delayMs,
        bool delayTrusted,
        bool unwrap,
        double smoothingHalfWidthOct,
        string phaseSource,
        bool normalizeToReference = true,
        bool? applyDelayCompensation = null,
        PhaseCompensationConvention compensationConvention = PhaseCompensationConvention.AddDelayPhase)
    {
        // Empty or mismatched input yields an empty series with PhaseAvailable false and an empty
        // label, so callers can test that flag instead of the array length.
        if (phaseRadians.Count == 0 || phaseRadians.Count != frequenciesHz.Count)
            return new BuildResult(Array.Empty<double>(), false, phaseSource, false, delayMs, string.Empty, delayTrusted);

        // Working copy, because the compensation step below edits the array in place and must not
        // touch the caller's list.
        var work = new double[phaseRadians.Count];
        for (var i = 0; i < work.Length; i++)
            work[i] = phaseRadians[i];

        // A null override follows delayTrusted, and an explicit true or false wins either way. A
        // NaN or infinite delay cancels compensation even when it is requested, and compApplied
        // then stays false for the label and the result.
        var applyComp = applyDelayCompensation ?? delayTrusted;
        var compApplied = applyComp && double.IsFinite(delayMs);
        if (compApplied)
            PhaseDelayCompensationHelper.ApplyInPlaceRadians(work, frequenciesHz, delayMs, compensationConvention);

        // Unwrap also runs whenever delay compensation was applied, even with unwrap turned off;
        // compensated phase is unwrapped from the 1 kHz reference.
        var unwrapForDisplay = unwrap || compApplied;
        double[] phaseForDisplay;
        if (unwrapForDisplay)
            phaseForDisplay = compApplied
                ? PhaseAnalysisTools.UnwrapRadiansFromReference(frequenciesHz, work, 1000d)
                : PhaseAnalysisTools.UnwrapRadians(work);
        else
        {
            // Atan2 of sine and cosine folds any angle into (-π, π]; for example, 4 rad becomes
            // about -2.28 rad.
            phaseForDisplay = new double[work.Length];
            for (var i = 0; i < work.Length; i++)
                phaseForDisplay[i] = Math.Atan2(Math.Sin(work[i]), Math.Cos(work[i]));
        }

        var nSmooth = MapSmoothingHalfWindow(smoothingHalfWidthOct);
        if (nSmooth > 0)
        {
            // Wrapped phase is smoothed as unit phasors so the ±180 jumps are not averaged.
            if (unwrapForDisplay)
                phaseForDisplay = PhaseAnalysisTools.Smooth(phaseForDisplay, nSmooth);
            else
            {
                // Values go to degrees here because the circular smoother takes degrees, then back
                // to radians so that the shared conversion below serves both branches.
                var deg = new double[phaseForDisplay.Length];
                for (int i = 0; i < phaseForDisplay.Length; i++)
                    deg[i] = phaseForDisplay[i] * (180d / Math.PI);
                deg = OctaveSmoothingHelper.SmoothCircularUnitPhasorDegrees(deg, nSmooth);
                for (int i = 0; i < phaseForDisplay.Length; i++)
                    phaseForDisplay[i] = deg[i] * (Math.PI / 180d);
            }
        }

        var display = new double[phaseForDisplay.Length];
        for (int i = 0; i < phaseForDisplay.Length; i++)
            display[i] = phaseForDisplay[i] * (180d / Math.PI);

        // Re-reference to 1 kHz only when delay compensation forced the unwrap.
        if (unwrapForDisplay && compApplied && normalizeToReference)
            display = NormalizePhaseDegreesToReference(frequenciesHz, display, 1000d);

        // The label checks trust first, so an untrusted delay is flagged even when
        // applyDelayCompensation forced compensation on.
        var label = BuildDisplayLabel(delayTrusted, compApplied);

        // DelayMsUsed echoes the requested delay even when no compensation ran, so check
        // DelayCompensationApplied before treating the delay as used.
        return new BuildResult(display, true, phaseSource, compApplied, delayMs, label, delayTrusted);
    }

    /// <summary>
    /// Chooses one of three fixed captions: trusted and compensated, untrusted whatever
    /// compensationApplied says, or plain "Phase" when the delay is trusted but no compensation
    /// ran.
    /// </summary>
    public static string BuildDisplayLabel(bool delayTrusted, bool compensationApplied)
    {
        if (delayTrusted && compensationApplied)
            return "Phase: delay compensated";
        if (!delayTrusted)
            return "Phase · delay not trusted";
        return "Phase";
    }

    /// <summary>
    /// Either transfer-function flag selects the external label; the source is H1 only when both
    /// flags are false.
    /// </summary>
    public static string ResolvePhaseSource(bool externalTfPath, bool acousticTfPath)
    {
        if (externalTfPath || acousticTfPath)
            return "External TF";
        return "H1";
    }

    /// <summary>
    /// Steps through inclusive thresholds to turn an octave half-width into a half-window in
    /// points: up to 1/48 gives 1, 1/24 gives 2, 1/12 gives 4, 1/6 gives 12, and anything wider,
    /// including values above 0.5, gives 24. For example, 0.1 lies past 1/12 (about 0.083) and
    /// returns 12, while zero or a negative width returns 0 and turns smoothing off.
    /// </summary>
    public static int MapSmoothingHalfWindow(double smoothingHalfWidthOct)
    {
        if (smoothingHalfWidthOct <= 0) return 0;
        if (smoothingHalfWidthOct <= 1.0 / 48.0) return 1;
        if (smoothingHalfWidthOct <= 1.0 / 24.0) return 2;
        if (smoothingHalfWidthOct <= 1.0 / 12.0) return 4;
        if (smoothingHalfWidthOct <= 1.0 / 6.0) return 12;
        if (smoothingHalfWidthOct <= 0.5) return 24;
        return 24;
    }

    /// <summary>
    /// Shifts the whole series so that it reads zero at <paramref name="referenceHz"/> (log-frequency
    /// interpolated). Non-finite values become NaN; if the reference cannot be resolved the series is returned unchanged.
    /// </summary>
    public static double[] NormalizePhaseDegreesToReference(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> phaseDegrees,
        double referenceHz = 1000d)
    {
        // Mismatched lengths return an unshifted copy rather than an empty array; only empty input
        // gives an empty result.
        if (phaseDegrees.Count == 0 || phaseDegrees.Count != frequenciesHz.Count)
            return phaseDegrees.Count == 0 ? Array.Empty<double>() : phaseDegrees.ToArray();

        // Example: if the reference reads -30°, a point at 10° becomes 40° and the reference point
        // itself reads 0°.
        var referenceDeg = InterpolatePhaseAtFrequency(frequenciesHz, phaseDegrees, referenceHz);
        if (!double.IsFinite(referenceDeg))
            return phaseDegrees.ToArray();

        var result = new double[phaseDegrees.Count];
        for (var i = 0; i < phaseDegrees.Count; i++)
            result[i] = double.IsFinite(phaseDegrees[i]) ? phaseDegrees[i] - referenceDeg : double.NaN;
        return result;
    }

    /// <summary>Wrapped: ±180. Unwrapped: padded min/max within the axis band, capped at <paramref name="maxSpanDeg"/> around the center.</summary>
    public static (double Min, double Max) ResolvePhaseAxisRange(
        IReadOnlyList<double> phaseDegrees,
        bool unwrap,
        IReadOnlyList<double>? frequenciesHz = null,
        double axisBandMinHz = 500d,
        double axisBandMaxHz = 16000d,
        double maxSpanDeg = 540)
    {
        // A wrapped display, or no data at all, uses the fixed ±180 axis.
        if (!unwrap || phaseDegrees.Count == 0)
            return (-180, 180);

        double min = double.PositiveInfinity;
        double max = double.NegativeInfinity;
        for (var i = 0; i < phaseDegrees.Count; i++)
        {
            // A point is skipped only when its frequency is finite and lies outside the band.
            // Points past the end of a shorter frequency list, points with a non-finite frequency,
            // and every point when no list is given still count toward min and max.
            if (frequenciesHz != null && frequenciesHz.Count > 0 && i < frequenciesHz.Count)
            {
                var hz = frequenciesHz[i];
                if (double.IsFinite(hz) && (hz < axisBandMinHz || hz > axisBandMaxHz))
                    continue;
            }

            var value = phaseDegrees[i];
            if (!double.IsFinite(value))
                continue;
            if (value < min) min = value;
            if (value > max) max = value;
        }

        // When no finite value falls inside the band, the axis falls back to ±180.
        if (!double.IsFinite(min) || !double.IsFinite(max))
            return (-180, 180);

        var span = max - min;
        // Wide spans are cut to maxSpanDeg around the midpoint with no padding: min -600 and max
        // 200 give a center of -200 and the range (-470, 70).
        if (span > maxSpanDeg)
        {
            var center = (min + max) * 0.5;
            var half = maxSpanDeg * 0.5;
            return (center - half, center + half);
        }

        // Padding is 12% of the span, held between 15° and 90°. A 300° span gets 36°, so (-200,
        // 100) becomes (-236, 136), and a 50° span gets the 15° floor.
        var padding = Math.Clamp(span * 0.12, 15, 90);
        return (min - padding, max + padding);
    }

    /// <summary>Log-frequency linear interpolation of phase degrees.</summary>
    public static double InterpolatePhaseAtFrequency(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> phaseDegrees,
        double frequencyHz)
    {
        // Zero or negative targets are rejected because the logarithm below needs positive
        // frequencies.
        if (frequenciesHz.Count == 0 || frequenciesHz.Count != phaseDegrees.Count || frequencyHz <= 0)
            return double.NaN;

        // Targets outside the grid clamp to the end values instead of extrapolating.
        if (frequencyHz <= frequenciesHz[0])
            return phaseDegrees[0];

        var last = frequenciesHz.Count - 1;
        if (frequencyHz >= frequenciesHz[last])
            return phaseDegrees[last];

        // Linear scan for the first sample at or above the target; the sample before it is the
        // lower bracket.
        for (var i = 1; i < frequenciesHz.Count; i++)
        {
            if (frequencyHz > frequenciesHz[i])
                continue;

            var flo = frequenciesHz[i - 1];
            var fhi = frequenciesHz[i];
            // A repeated or descending frequency pair cannot be interpolated, so the upper sample
            // is returned as it is.
            if (fhi <= flo)
                return phaseDegrees[i];

            // Position is measured on log frequency: between 500 Hz at 0° and 2000 Hz at -60°, a
            // target of 1000 Hz gives ratio ln2/ln4 = 0.5 and returns -30°.
            var ratio = (Math.Log(frequencyHz) - Math.Log(flo)) / (Math.Log(fhi) - Math.Log(flo));
            return phaseDegrees[i - 1] + ratio * (phaseDegrees[i] - phaseDegrees[i - 1]);
        }

        // Reached only when the scan finds no sample at or above the target.
        return double.NaN;
    }

    public static string FormatPhaseReportSection(
        bool phaseAvailable,
        string phaseSource,
        bool delayCompensationOn,
        double delayMsUsed,
        int displayPointCount,
        bool delayTrusted,
        string displayMode = "separate chart")
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("--- Phase display ---");
        // Invariant formatting keeps the decimal point independent of the user's culture. The
        // delay line below prints up to three decimals, so 1.23456 ms shows as 1.235 ms.
        sb.AppendLine(System.FormattableString.Invariant($"Phase available: {(phaseAvailable ? "yes" : "no")}"));
        sb.AppendLine(System.FormattableString.Invariant($"Phase source: {phaseSource}"));
        sb.AppendLine(System.FormattableString.Invariant($"Phase display mode: {displayMode}"));
        sb.AppendLine(System.FormattableString.Invariant($"Delay compensation: {(delayCompensationOn ? "on" : "off")}"));
        sb.AppendLine(System.FormattableString.Invariant($"Delay used: {delayMsUsed:0.###} ms"));
        sb.AppendLine(System.FormattableString.Invariant($"Phase points: {displayPointCount}"));
        // The inspection-only warning appears only when phase exists and the delay is untrusted.
        if (phaseAvailable && !delayTrusted)
            sb.AppendLine("Phase shown for inspection only — delay not trusted.");
        // TrimEnd drops the line break left by the last AppendLine.
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Carries the chart series together with the flags and label that explain it. When built by
    /// BuildDisplayPhaseDegrees, PhaseAvailable is false only for the empty series.
    /// </summary>
    public sealed record BuildResult(
        double[] DisplayPhaseDegrees,
        bool PhaseAvailable,
        string PhaseSource,
        bool DelayCompensationApplied,
        double DelayMsUsed,
        string DisplayLabel,
        bool DelayTrusted);
}
