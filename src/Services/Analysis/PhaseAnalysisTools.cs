/*
 * Phase helpers for operator views. They unwrap radian phase either from the first sample or from
 * a reference frequency, smooth values with a NaN-tolerant moving average, and build single-line
 * texts for alignment quality, delay comparison and a 1 kHz / 4 kHz phase preview. NearestIndex
 * maps a target frequency to the closest sample index for both the reference unwrap and the
 * preview.
 */
namespace MineLix.Services.Analysis;

/// <summary>
/// Operator-friendly phase alignment helpers (2.2.0).
/// Unwrap remains for debug/enterprise; operator cards use delay/alignment hints instead.
/// </summary>
public static class PhaseAnalysisTools
{
    /// <summary>
    /// Unwraps from the first sample, which keeps its wrapped value; each later sample gets the
    /// accumulated 2π offset. Example: [3.0, -3.0] steps by -6.0, which is below -π, so the offset
    /// becomes +2π and the output is [3.0, 3.283].
    /// </summary>
    public static double[] UnwrapRadians(double[] wrapped)
    {
        if (wrapped.Length == 0)
            return Array.Empty<double>();

        var output = new double[wrapped.Length];
        output[0] = wrapped[0];
        var offset = 0d;

        for (var i = 1; i < wrapped.Length; i++)
        {
            // Each step is folded into ±π and the fold is added to the running offset.
            var delta = wrapped[i] - wrapped[i - 1];
            while (delta > Math.PI)
            {
                offset -= 2d * Math.PI;
                delta -= 2d * Math.PI;
            }

            while (delta < -Math.PI)
            {
                offset += 2d * Math.PI;
                delta += 2d * Math.PI;
            }

            output[i] = wrapped[i] + offset;
        }

        return output;
    }

    public static double[] UnwrapRadiansFromReference(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> wrapped,
        double referenceHz = 1000)
    {
        if (wrapped.Count == 0)
            return Array.Empty<double>();
        // With mismatched lengths there is no usable reference index, so this falls back to
        // unwrapping from the first sample.
        if (wrapped.Count != frequenciesHz.Count)
            return UnwrapRadians(wrapped.ToArray());

        var output = new double[wrapped.Count];
        for (var i = 0; i < wrapped.Count; i++)
            output[i] = wrapped[i];

        // The sample nearest referenceHz keeps its wrapped value. Both loops walk outward from it,
        // each comparing against the neighbour it has just adjusted, so corrections chain away
        // from the reference.
        var idx0 = NearestIndex(frequenciesHz, referenceHz);
        for (var i = idx0 - 1; i >= 0; i--)
        {
            var delta = output[i + 1] - output[i];
            while (delta > Math.PI)
            {
                output[i] += 2d * Math.PI;
                delta = output[i + 1] - output[i];
            }

            while (delta < -Math.PI)
            {
                output[i] -= 2d * Math.PI;
                delta = output[i + 1] - output[i];
            }
        }

        for (var i = idx0 + 1; i < wrapped.Count; i++)
        {
            var delta = output[i] - output[i - 1];
            while (delta > Math.PI)
            {
                output[i] -= 2d * Math.PI;
                delta = output[i] - output[i - 1];
            }

            while (delta < -Math.PI)
            {
                output[i] += 2d * Math.PI;
                delta = output[i] - output[i - 1];
            }
        }

        return output;
    }

    public static double[] Smooth(double[] values, int halfWindow)
    {
        // The window is clamped to 0–64 on each side. A zero or negative window, or an empty
        // array, returns a copy of the input.
        halfWindow = Math.Clamp(halfWindow, 0, 64);
        if (values.Length == 0 || halfWindow == 0)
            return (double[])values.Clone();

        var output = new double[values.Length];
        for (var i = 0; i < values.Length; i++)
        {
            // The window shrinks at the edges, and non-finite samples are skipped. Example: [1,
            // NaN, 3] with halfWindow 1 gives [1, 2, 3]. A window with no finite values keeps the
            // original sample.
            var a = Math.Max(0, i - halfWindow);
            var b = Math.Min(values.Length - 1, i + halfWindow);
            double sum = 0;
            var count = 0;
            for (var j = a; j <= b; j++)
            {
                if (double.IsFinite(values[j]))
                {
                    sum += values[j];
                    count++;
                }
            }

            output[i] = count > 0 ? sum / count : values[i];
        }

        return output;
    }

    /// <summary>Single-line operator alignment helper (2.2.0).</summary>
    public static string BuildAlignmentHelperLine(double delayMs, double corr)
    {
        // A NaN correlation fails every comparison and is rated Poor.
        var quality = corr >= 0.85 ? "Excellent"
            : corr >= 0.55 ? "Good"
            : corr >= 0.25 ? "Fair"
            : "Poor";
        return $"Alignment helper: total delay {delayMs:0.###} ms · correlation {corr:0.00} ({quality})";
    }

    /// <summary>Measured vs baseline laptop delay.</summary>
    public static string BuildDelayCompareLine(double measuredDelayMs, double? baselineDelayMs)
    {
        if (baselineDelayMs is not { } baseline || !double.IsFinite(baseline))
            return $"Delay compare: measured {measuredDelayMs:0.###} ms · baseline: —";

        var delta = measuredDelayMs - baseline;
        // Negative deltas already get a minus sign from formatting, so only zero and positive
        // deltas get an explicit plus. Example: measured 5.2 and baseline 4.0 give delta +1.2 ms.
        var sign = delta >= 0 ? "+" : "";
        return $"Delay compare: measured {measuredDelayMs:0.###} ms · baseline {baseline:0.###} ms · delta {sign}{delta:0.###} ms";
    }

    /// <summary>Compact ±180° style phase at 1 kHz and 4 kHz (2.2.0+).</summary>
    public static string BuildPhasePreviewText(double[] phaseRadians, double[] frequenciesHz)
    {
        // Fewer than 8 samples, or mismatched lengths, give a placeholder. This also keeps
        // NearestIndex off an empty list. Phases are converted to degrees as given, with no
        // wrapping.
        if (phaseRadians.Length < 8 || phaseRadians.Length != frequenciesHz.Length)
            return "Phase preview: —";

        var idx1 = NearestIndex(frequenciesHz, 1000);
        var idx4 = NearestIndex(frequenciesHz, 4000);
        var p1 = phaseRadians[idx1] * 180 / Math.PI;
        var p4 = phaseRadians[idx4] * 180 / Math.PI;
        return
            $"Phase preview: 1 kHz = {p1.ToString("+0.0;-0.0;0.0", System.Globalization.CultureInfo.InvariantCulture)}° · 4 kHz = {p4.ToString("+0.0;-0.0;0.0", System.Globalization.CultureInfo.InvariantCulture)}°";
    }

    /// <summary>
    /// A linear scan. Ties keep the earlier index because the comparison is strict, NaN entries
    /// never win, and an empty list returns 0.
    /// </summary>
    private static int NearestIndex(IReadOnlyList<double> xs, double target)
    {
        var best = 0;
        var bestDiff = double.MaxValue;
        for (var i = 0; i < xs.Count; i++)
        {
            var d = Math.Abs(xs[i] - target);
            if (d < bestDiff)
            {
                bestDiff = d;
                best = i;
            }
        }

        return best;
    }
}
