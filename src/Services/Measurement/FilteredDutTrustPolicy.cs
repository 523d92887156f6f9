/*
 * Turns the filtered-DUT flag and the alignment correlation into a trust level, three blocking
 * flags and optional banner text. Every public entry point routes through EvaluateFullBandOnly. An
 * unfiltered DUT is Official with no banners. For a filtered DUT, an absolute correlation of at
 * least 0.75 stays Official with the filter banner. From 0.55 up to 0.75 it becomes Preview and
 * adds the low-correlation banner. Below 0.55 it becomes LowTrust and sets all three blocks.
 */
using MineLix.Models;

namespace MineLix.Services.Measurement;

public static class FilteredDutTrustPolicy
{
    public const double PreviewMaxCorrelation = 0.75;
    public const double BlockOfficialMaxCorrelation = 0.55;

    public const string FilterDetectedBanner =
        "Filtered DUT preview — HPF/LPF detected. Trust passband only; stopband/transition may be unreliable.";

    public const string LowCorrelationBanner =
        "Correlation low for filtered DUT — use Stable 512k, External REF, or wider passband.";

    public sealed record TrustEvaluation(
        FilteredDutMeasurementTrust TrustLevel,
        bool BlocksLabTrusted,
        bool BlocksOfficialDelayLock,
        bool BlocksOfficialFir,
        string? FilterBanner,
        string? LowCorrelationBanner);

    public static TrustEvaluation Evaluate(SweepMeasurementResult result)
        => EvaluateFullBandOnly(result.FilteredDutDetected, result.AlignmentCorrelation);

    public static TrustEvaluation Evaluate(bool filteredDutDetected, double alignmentCorrelation)
        => EvaluateFullBandOnly(filteredDutDetected, alignmentCorrelation);

    public static FilteredDutMeasurementTrust ResolveMeasurementTrust(
        bool filteredDutDetected,
        double alignmentCorrelation)
        => EvaluateFullBandOnly(filteredDutDetected, alignmentCorrelation).TrustLevel;

    private static TrustEvaluation OfficialTrust()
        => new(FilteredDutMeasurementTrust.Official, false, false, false, null, null);

    private static TrustEvaluation EvaluateFullBandOnly(bool filteredDutDetected, double alignmentCorrelation)
    {
        if (!filteredDutDetected)
            return OfficialTrust();

        // A NaN correlation makes every comparison below false, so a filtered DUT with NaN stays
        // Official with only the filter banner.
        double absCorr = Math.Abs(alignmentCorrelation);
        var measurementTrust = FilteredDutMeasurementTrust.Official;

        if (absCorr < PreviewMaxCorrelation)
            measurementTrust = FilteredDutMeasurementTrust.Preview;
        // Applied after the Preview check so the lower threshold overrides it.
        if (absCorr < BlockOfficialMaxCorrelation)
            measurementTrust = FilteredDutMeasurementTrust.LowTrust;

        bool blocksOfficial = absCorr < BlockOfficialMaxCorrelation;

        return new TrustEvaluation(
            measurementTrust,
            BlocksLabTrusted: blocksOfficial,
            BlocksOfficialDelayLock: blocksOfficial,
            BlocksOfficialFir: blocksOfficial,
            FilterBanner: FilterDetectedBanner,
            LowCorrelationBanner: absCorr < PreviewMaxCorrelation ? LowCorrelationBanner : null);
    }

    /// <summary>
    /// Any value other than Preview and LowTrust is labelled Official.
    /// </summary>
    public static string FormatExportTrustLabel(FilteredDutMeasurementTrust trust)
        => trust switch
        {
            FilteredDutMeasurementTrust.Preview => "Preview",
            FilteredDutMeasurementTrust.LowTrust => "LowTrust",
            _ => "Official"
        };

    public static bool IsPreviewOrLowTrust(SweepMeasurementResult result)
    {
        var trust = Evaluate(result).TrustLevel;
        return trust is FilteredDutMeasurementTrust.Preview or FilteredDutMeasurementTrust.LowTrust;
    }
}
