/*
 * Lists delay candidates from a correlation curve whose index is the lag in samples. It collects
 * positive local maxima, falls back to the global maximum when there are none, sorts by value, and
 * converts the top lags to milliseconds.
 */
using System.Linq;
using MineLix.Models;

namespace MineLix.Services.Measurement;

/// <summary>Dump top correlation peaks as delay candidates for diagnostics (no auto force).</summary>
public static class DelayCandidateEnumerator
{
    public static IReadOnlyList<DelayCandidateEntry> FromCorrelationCurve(
        IReadOnlyList<double> corr,
        double sampleRate,
        int maxRank = 5)
    {
        // Fewer than two points or a non-positive sample rate gives an empty list.
        if (corr.Count < 2 || sampleRate <= 0)
            return Array.Empty<DelayCandidateEntry>();

        var peaks = new List<(int lag, double val)>();
        // End points are never local maxima here, and every sample of a flat top is added.
        for (var i = 1; i < corr.Count - 1; i++)
        {
            if (corr[i] >= corr[i - 1] && corr[i] >= corr[i + 1] && corr[i] > 0)
                peaks.Add((i, corr[i]));
        }

        // If all values are at or below 0, the fallback is lag 0 with value 0.
        if (peaks.Count == 0)
        {
            var best = 0;
            var bestVal = 0.0;
            for (var i = 0; i < corr.Count; i++)
            {
                if (corr[i] > bestVal)
                {
                    bestVal = corr[i];
                    best = i;
                }
            }

            peaks.Add((best, bestVal));
        }

        peaks.Sort((a, b) => b.val.CompareTo(a.val));
        // maxRank must not be negative, since it sets the list capacity.
        var entries = new List<DelayCandidateEntry>(Math.Min(maxRank, peaks.Count));
        var rank = 1;
        // A lag of 96 at 48000 Hz gives 2 ms; rank 1 is the strongest peak.
        foreach (var (lag, val) in peaks.Take(maxRank))
        {
            entries.Add(new DelayCandidateEntry
            {
                Rank = rank++,
                DelayMs = lag / sampleRate * 1000.0,
                Correlation = val,
                PeakAmplitude = val,
                Decision = "CANDIDATE",
                Reason = null
            });
        }

        return entries;
    }
}
