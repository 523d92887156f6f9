/*
 * Builds the one-line dominant-error summaries used in recommendation text from a
 * ResponseErrorResult, one for the strongest narrow peak and one for the strongest broad region.
 * Both methods follow the same steps: drop entries beyond the range's ValidDiagnosticMaxHz, drop
 * entries whose magnitude is not finite or is above the 42 dB ceiling, pick the largest remaining
 * magnitude, then format it with the band's 20 Hz to max label. If nothing survives the filters,
 * they return a dash-led fallback message that names that same band. ClampDisplayDb is applied
 * before printing.
 */
namespace MineLix.Services.Analysis;

/// <summary>
/// Formats dominant deviation for recommendation text. Insights clamp display to a plausible range
/// so inflated peak values do not print absurd numbers.
/// </summary>
public static class ResponseErrorInsightFormatter
{
    /// <summary>Ceiling (dB) for formatted deviations.</summary>
    public const double MaxPlausibleInsightErrorDb = 42.0;

    public static string FormatTopPeakInsight(ResponseErrorResult err, DiagnosticFrequencyRange range)
    {
        var eligible = err.SignificantPeaks
            .Where(p => p.PeakFrequencyHz <= range.ValidDiagnosticMaxHz)
            .Where(p => p.MaxAbsErrorDb <= MaxPlausibleInsightErrorDb && double.IsFinite(p.MaxAbsErrorDb))
            .ToList();
        // A peak exactly at ValidDiagnosticMaxHz is still kept, because the filter above uses <=.
        if (eligible.Count == 0)
        {
            return $"— (không có peak đáng kể trong {DiagnosticFrequencyRangeHelper.FormatHzPair(20, range.ValidDiagnosticMaxHz)})";
        }

        // Ties in magnitude resolve to the first peak in SignificantPeaks order, since MaxBy keeps
        // the earliest maximum.
        var p = eligible.MaxBy(r => r.MaxAbsErrorDb)!;
        // Only non-negative values need an explicit "+", because the number format already prints
        // the minus sign; for example, -5.24 dB at 125 Hz prints as "-5.2 dB @ 125 Hz".
        var sign = p.SignedMaxErrorDb >= 0 ? "+" : string.Empty;
        var shownMag = ClampDisplayDb(p.SignedMaxErrorDb);
        var maxBand =
            $"max trong {DiagnosticFrequencyRangeHelper.FormatHzPair(20, range.ValidDiagnosticMaxHz)}";
        return $"{sign}{shownMag:0.0} dB @ {p.PeakFrequencyHz:0} Hz · {maxBand}";
    }

    public static string FormatBroadRegionInsight(ResponseErrorResult err, DiagnosticFrequencyRange range)
    {
        // Regions that start at or past the limit are dropped, and regions that cross it are
        // clipped to it.
        var candidates = err.BroadRegions
            .Where(r => r.FrequencyStartHz < range.ValidDiagnosticMaxHz)
            .Select(r =>
            {
                var end = Math.Min(r.FrequencyEndHz, range.ValidDiagnosticMaxHz);
                // A region is kept only if its clipped end is more than 20 Hz past its start; for
                // example, 950–2000 Hz with a 960 Hz limit clips to 950–960 and is dropped.
                return new { Region = r, Overlap = end > r.FrequencyStartHz + 20 };
            })
            .Where(x => x.Overlap)
            .Where(x => x.Region.MaxAbsErrorDb <= MaxPlausibleInsightErrorDb && double.IsFinite(x.Region.MaxAbsErrorDb))
            .ToList();
        if (candidates.Count == 0)
        {
            return $"— (không có vùng rộng đáng kể trong {DiagnosticFrequencyRangeHelper.FormatHzPair(20, range.ValidDiagnosticMaxHz)})";
        }

        var r = candidates.MaxBy(x => x.Region.MaxAbsErrorDb)!.Region;
        // The clipping is repeated here so that the printed range matches the span that passed the
        // overlap test.
        var end = Math.Min(r.FrequencyEndHz, range.ValidDiagnosticMaxHz);
        var shown = ClampDisplayDb(r.MaxAbsErrorDb);
        return $"{r.FrequencyStartHz:0} – {end:0} Hz · " +
               $"|e|≈{shown:0.#} dB (smoothed) · " +
               $"ưu tiên trong {DiagnosticFrequencyRangeHelper.FormatHzPair(20, range.ValidDiagnosticMaxHz)}";
    }

    private static double ClampDisplayDb(double db)
    {
        return Math.Clamp(db, -MaxPlausibleInsightErrorDb, MaxPlausibleInsightErrorDb);
    }
}
