/*
 * Narrows a requested FIR band to the frequency range that the measurement and the playback limits
 * support. Resolve starts from the measured frequency span and intersects it with the span where
 * magnitude coherence gamma² is at least 0.65. It then raises the low edge to floors set by the
 * gate window, the FFT resolution, the tap count and the driver, and caps the high edge by driver
 * and target limits, adding a reason string when an edge moves by more than 1 Hz. BuildInput fills
 * the driver fields from optional profile values, and ClampRegion, RegionWithinSafeBand and the
 * Result formatters consume the resolved band.
 */
using MineLix.Models;

namespace MineLix.Services.Analysis;

/// <summary>
/// Resolves a physically valid FIR target band from requested bounds, measurement validity,
/// latency/tap limits, window truncation, and driver safe range.
/// </summary>
public static class SafeFirBandResolver
{
    /// <summary>
    /// Minimum high-to-low ratio for a usable band; a 100 Hz low edge needs a high edge of at least
    /// 120 Hz.
    /// </summary>
    public const double MinValidSpanRatio = 1.2;

    public const double DefaultDriverSafeLowHz = 80;
    public const double DefaultDriverSafeHighHz = 18_000;
    public const double DefaultTargetAllowedHighHz = 20_000;

    public const string DefaultDriverRangeSource = "default";
    public const string ProfileDriverRangeSource = "profile";

    public static Result Resolve(Input input)
    {
        var reasons = new List<string>();

        var frequencies = input.Result.FrequenciesHz;
        var coherence = input.Result.MagnitudeCoherenceGamma2;

        // With no measurement points, the span starts as the default driver range of 80–18000 Hz.
        var safeLow = frequencies.Length > 0 ? frequencies[0] : DefaultDriverSafeLowHz;
        var safeHigh = frequencies.Length > 0 ? frequencies[^1] : DefaultDriverSafeHighHz;

        // NaN means no usable coherence data, so the measured span is left unchanged.
        var (coherenceLow, coherenceHigh) = ResolveCoherenceTrustedRange(frequencies, coherence);
        if (double.IsFinite(coherenceLow))
        {
            safeLow = Math.Max(safeLow, coherenceLow);
        }

        if (double.IsFinite(coherenceHigh))
        {
            safeHigh = Math.Min(safeHigh, coherenceHigh);
        }

        var windowLow = ResolveWindowLowHz(input.Result, input.SampleRateHz);
        var tapLow = ResolveTapLatencyLowHz(input.Taps, input.SampleRateHz);

        // The low edge is the largest of all floors; for example, requested 50, measured 20,
        // window 100 (5 ms gate), taps 48000/4096≈11.7 and driver 80 give 100 Hz.
        var clampedLow = Math.Max(
            input.RequestedStartHz,
            Math.Max(safeLow, Math.Max(double.IsFinite(coherenceLow) ? coherenceLow : safeLow, Math.Max(windowLow, Math.Max(tapLow, input.DriverSafeLowHz)))));
        var clampedHigh = Math.Min(
            input.RequestedEndHz,
            Math.Min(
                safeHigh,
                Math.Min(double.IsFinite(coherenceHigh) ? coherenceHigh : safeHigh, Math.Min(input.DriverSafeHighHz, input.TargetAllowedHighHz))));

        // The 1 Hz tolerance keeps rounding-level moves from producing a reason.
        if (clampedLow > input.RequestedStartHz + 1d)
        {
            reasons.Add($"coherence/tap/window limit raised low to {clampedLow:0} Hz");
        }

        if (clampedHigh < input.RequestedEndHz - 1d)
        {
            reasons.Add($"measurement/coherence/driver limit lowered high to {clampedHigh:0} Hz");
        }

        // Fires only when the source is marked default yet the driver range lies more than 1 Hz
        // inside 80–18000 Hz, which requires an Input built directly rather than through
        // BuildInput.
        if (string.Equals(input.DriverRangeSource, DefaultDriverRangeSource, StringComparison.Ordinal)
            && (input.DriverSafeLowHz > DefaultDriverSafeLowHz + 1 || input.DriverSafeHighHz < DefaultDriverSafeHighHz - 1))
        {
            reasons.Add("driver profile range applied");
        }

        // A non-positive low edge gives a ratio of 0 and so an invalid band; 100–110 Hz gives 1.1,
        // below 1.2, and is also invalid.
        var spanRatio = clampedLow > 0 ? clampedHigh / clampedLow : 0;
        var isValid = clampedHigh > clampedLow && spanRatio >= MinValidSpanRatio;
        if (!isValid)
        {
            reasons.Add("safe FIR band too narrow after limits");
        }

        return new Result(
            clampedLow,
            clampedHigh,
            isValid,
            reasons,
            input.DriverRangeSource);
    }

    /// <summary>
    /// Intersects the requested region with the safe band and copies every band reason only when an
    /// edge moved by more than 1 Hz; validity needs both the band and the clamped region to be
    /// valid.
    /// </summary>
    public static ClampResult ClampRegion(PhaseRegionBounds requested, Result safeBand)
    {
        var reasons = new List<string>();
        var low = Math.Max(requested.LowHz, safeBand.SafeStartHz);
        var high = Math.Min(requested.HighHz, safeBand.SafeEndHz);
        var wasClamped = low > requested.LowHz + 1d || high < requested.HighHz - 1d;
        if (wasClamped)
        {
            reasons.AddRange(safeBand.LimitReasons);
        }

        var region = new PhaseRegionBounds(low, high);
        var isValid = safeBand.IsBandValid && region.IsValid;
        if (!isValid && wasClamped)
        {
            reasons.Add("clamped span too narrow for FIR");
        }

        return new ClampResult(region, wasClamped, isValid, reasons);
    }

    /// <summary>
    /// Allows 1 Hz of slack on each side, matching the tolerance used when clamping, so a region
    /// produced by ClampRegion passes.
    /// </summary>
    public static bool RegionWithinSafeBand(PhaseRegionBounds region, Result safeBand)
    {
        return region.IsValid
               && region.LowHz >= safeBand.SafeStartHz - 1d
               && region.HighHz <= safeBand.SafeEndHz + 1d
               && safeBand.IsBandValid;
    }

    /// <summary>
    /// A supplied driverHighHz sets both the driver and target high limits; without it the target
    /// high stays at 20000 while the driver high of 18000 still caps the band. The source becomes
    /// "profile" when either bound is given.
    /// </summary>
    public static Input BuildInput(
        PhaseRegionBounds requested,
        SweepMeasurementResult result,
        int taps,
        double sampleRateHz,
        double? driverLowHz = null,
        double? driverHighHz = null)
    {
        return new Input(
            requested.LowHz,
            requested.HighHz,
            result,
            taps,
            sampleRateHz,
            driverLowHz ?? DefaultDriverSafeLowHz,
            driverHighHz ?? DefaultDriverSafeHighHz,
            driverHighHz ?? DefaultTargetAllowedHighHz,
            driverLowHz is null && driverHighHz is null ? DefaultDriverRangeSource : ProfileDriverRangeSource);
    }

    /// <summary>
    /// Returns the lowest and highest finite frequencies whose gamma² is at least 0.65, so
    /// low-coherence points between them do not split the range. Returns NaN for an empty list,
    /// null or length-mismatched coherence, or when no point qualifies.
    /// </summary>
    private static (double Low, double High) ResolveCoherenceTrustedRange(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> coherenceGamma2)
    {
        if (frequenciesHz.Count == 0 || coherenceGamma2 is null || coherenceGamma2.Count != frequenciesHz.Count)
        {
            return (double.NaN, double.NaN);
        }

        var low = double.PositiveInfinity;
        var high = double.NegativeInfinity;
        var found = false;
        for (var i = 0; i < frequenciesHz.Count; i++)
        {
            var frequency = frequenciesHz[i];
            var coherence = coherenceGamma2[i];
            if (!double.IsFinite(frequency) || !double.IsFinite(coherence) || coherence < 0.65)
            {
                continue;
            }

            found = true;
            low = Math.Min(low, frequency);
            high = Math.Max(high, frequency);
        }

        return found ? (low, high) : (double.NaN, double.NaN);
    }

    /// <summary>
    /// A gate end above 0.5 ms gives half its reciprocal, 500/ms, so a 5 ms gate gives 100 Hz.
    /// Otherwise the FFT bin spacing is used (48000/65536≈0.73 Hz), and 80 Hz is the last fallback.
    /// </summary>
    private static double ResolveWindowLowHz(SweepMeasurementResult result, double sampleRateHz)
    {
        if (result.GateEndMs > 0.5d)
        {
            return 500d / result.GateEndMs;
        }

        if (sampleRateHz > 0 && result.DeconvolutionFftSize > 0)
        {
            return sampleRateHz / result.DeconvolutionFftSize;
        }

        return DefaultDriverSafeLowHz;
    }

    /// <summary>
    /// The floor is one cycle per filter length, so 1024 taps at 48 kHz give about 46.9 Hz;
    /// non-positive inputs fall back to 80 Hz.
    /// </summary>
    private static double ResolveTapLatencyLowHz(int taps, double sampleRateHz)
    {
        if (taps <= 0 || sampleRateHz <= 0)
        {
            return DefaultDriverSafeLowHz;
        }

        return sampleRateHz / taps;
    }

    public sealed record Input(
        double RequestedStartHz,
        double RequestedEndHz,
        SweepMeasurementResult Result,
        int Taps,
        double SampleRateHz,
        double DriverSafeLowHz = DefaultDriverSafeLowHz,
        double DriverSafeHighHz = DefaultDriverSafeHighHz,
        double TargetAllowedHighHz = DefaultTargetAllowedHighHz,
        string DriverRangeSource = DefaultDriverRangeSource);

    public sealed record Result(
        double SafeStartHz,
        double SafeEndHz,
        bool IsBandValid,
        IReadOnlyList<string> LimitReasons,
        string DriverRangeSource = DefaultDriverRangeSource)
    {
        /// <summary>
        /// Reasons follow the range, separated by middle dots, and are omitted when the list is
        /// empty.
        /// </summary>
        public string FormatSummaryLine()
        {
            return $"Safe FIR band: {SafeStartHz:0}–{SafeEndHz:0} Hz"
                   + (LimitReasons.Count > 0 ? " · " + string.Join(" · ", LimitReasons) : string.Empty);
        }

        public string FormatClampStatusLines(double requestedLowHz, double requestedHighHz)
        {
            var lines = new List<string>
            {
                $"Requested FIR band: {requestedLowHz:0}–{requestedHighHz:0} Hz",
                FormatSummaryLine()
            };

            if (LimitReasons.Count > 0)
            {
                lines.Add("Clamped because: " + string.Join("; ", LimitReasons));
            }

            // Shown whenever the source string is "default", including when Input's own default
            // limits were used.
            if (string.Equals(DriverRangeSource, DefaultDriverRangeSource, StringComparison.Ordinal))
            {
                lines.Add("Driver profile missing, default safe range used.");
            }

            return string.Join("\n", lines);
        }
    }

    public sealed record ClampResult(PhaseRegionBounds ClampedRegion, bool WasClamped, bool IsValidAfterClamp, IReadOnlyList<string> ClampReasons);
}
