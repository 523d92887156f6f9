/*
 * Builds the filtered-DUT warning banner for a sweep result. It asks FilteredDutTrustPolicy for a
 * filter banner and a low-correlation banner, then joins whichever are non-blank with a space. The
 * banner is empty when hidden, when there is no result, or when nothing was detected.
 */
using System.Collections.Generic;
using MineLix.Models;
using MineLix.Services.Measurement;

namespace MineLix.Services.Ui;

/// <summary>Display helpers for filtered-DUT warnings.</summary>
public static class FilteredDutWarningDisplayHelper
{
    public static Display Build(Input input)
    {
        if (!input.ShowForSweep || input.Result is null || !input.Result.FilteredDutDetected)
            return new(string.Empty);

        var trust = FilteredDutTrustPolicy.Evaluate(input.Result);
        var parts = new List<string>(2);
        if (!string.IsNullOrWhiteSpace(trust.FilterBanner))
            parts.Add(trust.FilterBanner);
        if (!string.IsNullOrWhiteSpace(trust.LowCorrelationBanner))
            parts.Add(trust.LowCorrelationBanner);

        // If both banners are present the result is "A B"; if only one is non-blank it is that
        // banner alone.
        return new(parts.Count > 0 ? string.Join(" ", parts) : string.Empty);
    }

    public sealed record Input(bool ShowForSweep, SweepMeasurementResult? Result);

    public sealed record Display(string FilteredDutWarningBanner);
}
