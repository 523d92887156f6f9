namespace MineLix.Services.Measurement;

/// <summary>
/// Numeric policy for 44.1 kHz fractional phase solving vs 0.1 ms UI limits.
/// Does not replace cross-spectrum phase with a 0.1 ms quantized TF.
/// </summary>
public static class NoiseTfPhasePrecision
{
    public const double SampleRateHz44100 = 44100.0;

    public static double DelayDifferenceToPhaseDegrees(double deltaDelayMs, double frequencyHz)
    {
        if (!double.IsFinite(deltaDelayMs) || !double.IsFinite(frequencyHz))
            return double.NaN;
        // For example, 0.1 ms at 1 kHz is 36°, and at 10 kHz it is 360°, a full turn.
        return 360.0 * frequencyHz * (deltaDelayMs / 1000.0);
    }

    public static double SamplePeriodMs(double sampleRateHz)
    {
        if (sampleRateHz <= 0 || !double.IsFinite(sampleRateHz))
            return double.NaN;
        // At 44.1 kHz one sample is about 0.022676 ms, finer than the 0.01 ms UI step.
        return 1000.0 / sampleRateHz;
    }

    public static string FormatDelayMsUi(double delayMs)
    {
        // Rounds to 0.01 ms and drops trailing zeros, so 1.50 gives "1.5 ms" and 1.004 gives "1
        // ms".
        return FormattableString.Invariant($"{delayMs:0.##} ms");
    }

    public static string FormatDelayMsDiagnostic(double delayMs)
    {
        return FormattableString.Invariant($"{delayMs:0.000000} ms");
    }

    /// <summary>True when two delays quantize to the same UI string.</summary>
    public static bool UiRoundedEqual(double aMs, double bMs)
    {
        // For example, 1.001 and 1.004 both give "1 ms" and so compare equal.
        return string.Equals(FormatDelayMsUi(aMs), FormatDelayMsUi(bMs), StringComparison.Ordinal);
    }

    public static bool ExactDelayEqual(double? a, double? b)
    {
        if (!a.HasValue && !b.HasValue)
            return true;
        if (!a.HasValue || !b.HasValue)
            return false;
        // This is bitwise-exact equality, and double.Equals treats NaN as equal to NaN.
        return a.Value.Equals(b.Value);
    }
}
