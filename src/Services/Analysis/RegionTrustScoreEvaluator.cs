/*
 * Scores whether a selected frequency region of a sweep can be trusted for export. It combines
 * level and clipping flags, gate suspicion, point count, the unwrap-jump flag, coherence
 * statistics and a straight-line phase fit, adding a readable reason for each failed check. The
 * coherence minimum and the phase fit are computed here from the raw sweep arrays inside the
 * region bounds. The average coherence, point count and unwrap flag come from the analysis passed
 * in. Helpers also check whether a stored trusted delay is recent enough and build warning text
 * for wide regions and short tap counts.
 */
using MineLix.Models;

namespace MineLix.Services.Analysis;

/// <summary>
/// v1.4 — Region trust scoring + Last Trusted helper.
/// </summary>
public static class RegionTrustScoreEvaluator
{
    /// <summary>
    /// A region is trusted only if average coherence is at least 0.85 and minimum coherence at
    /// least 0.65. When finite, phase scatter must also be at most 50° and the slope-fit residual
    /// at most 35°.
    /// </summary>
    public const double MinExportAvgCoherence = 0.85d;

    public const double MinExportMinCoherence = 0.65d;

    public const double MaxPhaseScatterDegForExport = 50d;

    public const double MaxSlopeFitResidualDegForExport = 35d;

    public const double WideBandSpanRatioThreshold = 6d;

    public static RegionTrustScore Evaluate(PhaseRegionTrustValidator.Input input)
    {
        var block = new List<string>();
        var bounds = input.Bounds;
        var analysis = input.Analysis;
        var result = input.Result;

        var avgCoh = analysis?.AvgCoherence ?? double.NaN;
        var minCoh = ComputeMinCoherence(result.MagnitudeCoherenceGamma2, result.FrequenciesHz, bounds);
        // When the analysis gives no average, the region minimum stands in for it, which can only
        // be lower than a true average.
        if (!double.IsFinite(avgCoh) && double.IsFinite(minCoh))
            avgCoh = minCoh;

        var slopeFit = ComputePhaseStability(input);
        var phaseScatter = slopeFit.scatter;
        var slopeResidual = slopeFit.residual;

        // Needs valid bounds, an analysis, and at least eight points as counted by that analysis.
        var enoughPoints = bounds is { IsValid: true } && analysis is not null &&
                           analysis.PointCount >= 8;
        var noClip = !input.RefClip && !input.MicClip;
        var noWarp = !(analysis?.UnwrapJumpSuspected ?? false);

        if (!input.RefLevelOk)
            block.Add("REF signal not OK.");
        if (!input.MicLevelOk)
            block.Add("MIC signal not OK.");
        if (!noClip)
            block.Add("Clipping detected on REF or MIC.");
        if (input.GateSuspected)
            block.Add("Gate/dynamics suspected.");
        if (!enoughPoints)
            block.Add("Too few points in selected region.");
        // Coherence reasons are added only for finite values below threshold. The trusted flag
        // also needs both coherence values to be finite, so NaN coherence leaves the region
        // untrusted without a coherence reason.
        if (double.IsFinite(avgCoh) && avgCoh < MinExportAvgCoherence)
            block.Add($"Region avg coherence {avgCoh:0.00} < {MinExportAvgCoherence:0.00}.");
        if (double.IsFinite(minCoh) && minCoh < MinExportMinCoherence)
            block.Add($"Region min coherence {minCoh:0.00} < {MinExportMinCoherence:0.00}.");
        if (!noWarp)
            block.Add("Unwrap jump suspected in region.");
        if (double.IsFinite(phaseScatter) && phaseScatter > MaxPhaseScatterDegForExport)
            block.Add($"Phase scatter {phaseScatter:0.0}° too high.");
        if (double.IsFinite(slopeResidual) && slopeResidual > MaxSlopeFitResidualDegForExport)
            block.Add($"Slope fit residual {slopeResidual:0.0}° too high.");

        // Scatter and residual can block only when finite; a NaN from a failed fit does not by
        // itself make the region untrusted.
        var trusted = input.RefLevelOk && input.MicLevelOk && noClip && !input.GateSuspected &&
                      enoughPoints && noWarp &&
                      double.IsFinite(avgCoh) && avgCoh >= MinExportAvgCoherence &&
                      double.IsFinite(minCoh) && minCoh >= MinExportMinCoherence &&
                      (!double.IsFinite(phaseScatter) || phaseScatter <= MaxPhaseScatterDegForExport) &&
                      (!double.IsFinite(slopeResidual) || slopeResidual <= MaxSlopeFitResidualDegForExport);

        return new RegionTrustScore
        {
            AvgCoherence = avgCoh,
            MinCoherence = minCoh,
            PhaseScatterDeg = phaseScatter,
            SlopeFitResidualDeg = slopeResidual,
            RefLevelOk = input.RefLevelOk,
            MicLevelOk = input.MicLevelOk,
            NoClip = noClip,
            NoGateSuspected = !input.GateSuspected,
            EnoughPoints = enoughPoints,
            UnwrapJumpSuspected = !noWarp,
            IsRegionTrusted = trusted,
            BlockReasons = block
        };
    }

    public static bool IsLastTrustedDelayUsable(TrustedDelayState? state, TimeSpan? maxAge = null)
    {
        if (state is not { IsTrusted: true })
            return false;

        maxAge ??= TimeSpan.FromHours(24);
        // Age is measured against the current UTC time with a 24-hour default; a recording time in
        // the future gives a negative age, which passes.
        var age = DateTimeOffset.UtcNow - state.RecordedAtUtc;
        return age <= maxAge;
    }

    public static string BuildWideBandWarning(PhaseRegionBounds bounds)
    {
        // The comparisons are negated, so a NaN span ratio or high frequency yields no warning.
        // Both a span ratio of at least 6 and a top above 2 kHz are needed.
        if (!(bounds.SpanRatio >= WideBandSpanRatioThreshold) || !(bounds.HighHz > 2000d))
            return string.Empty;

        return "Wide band selected. Start with 300 Hz–2 kHz first.";
    }

    public static string BuildShortTapsWarning(PhaseRegionBounds bounds, int tapCount)
    {
        // The low-frequency case is checked first, so a short-tap region that is both low and wide
        // gets only this message.
        if (tapCount <= 512 && bounds.LowHz < 400d)
        {
            return "Warning: 512 taps is short for low-frequency phase correction. Use 2048/4096 taps.";
        }

        if (tapCount <= 512 && bounds.SpanRatio >= WideBandSpanRatioThreshold)
        {
            return "512 taps may be too short for wide-band phase correction.";
        }

        return string.Empty;
    }

    private static double ComputeMinCoherence(
        IReadOnlyList<double>? coherence,
        IReadOnlyList<double> frequenciesHz,
        PhaseRegionBounds? bounds)
    {
        // Returns NaN when coherence is absent, its length differs from the frequency list, or the
        // bounds are invalid. Non-finite values are skipped, and NaN is also returned when no
        // point in the band remains.
        if (coherence is null || coherence.Count != frequenciesHz.Count || bounds is not { IsValid: true })
            return double.NaN;

        var minVal = double.PositiveInfinity;
        var found = false;
        for (var i = 0; i < frequenciesHz.Count; i++)
        {
            var f = frequenciesHz[i];
            if (!double.IsFinite(f) || f < bounds.LowHz || f > bounds.HighHz)
                continue;

            var v = coherence[i];
            if (!double.IsFinite(v))
                continue;

            minVal = Math.Min(minVal, v);
            found = true;
        }

        return found ? minVal : double.NaN;
    }

    /// <summary>
    /// Fits a least-squares line to delay-compensated, unwrapped phase against frequency in the
    /// region and returns the RMS deviation from it in degrees; both tuple members carry that same
    /// value. NaN is returned when bounds or analysis are missing, fewer than two region indices
    /// exist, or no finite points remain.
    /// </summary>
    private static (double scatter, double residual) ComputePhaseStability(PhaseRegionTrustValidator.Input input)
    {
        var bounds = input.Bounds;
        var analysis = input.Analysis;
        var result = input.Result;
        if (bounds is not { IsValid: true } || analysis is null)
            return (double.NaN, double.NaN);

        if (!PhaseRegionAnalyzer.TryCollectRegionIndicesForTrust(
                result.FrequenciesHz,
                bounds.LowHz,
                bounds.HighHz,
                out var idxs) || idxs.Count < 2)
        {
            return (double.NaN, double.NaN);
        }

        var compDelayMs = result.TotalMeasuredDelayMs;
        var ph = PhaseRegionAnalyzer.BuildCompensatedUnwrappedDegrees(
            result.PhaseRadians,
            result.FrequenciesHz,
            idxs,
            compDelayMs,
            delayCompensationOn: true);

        if (ph.Length < 2)
            return (double.NaN, double.NaN);

        // fr[k] holds the frequency of region index idxs[k], pairing each phase value with its
        // frequency.
        var fr = new double[ph.Length];
        for (var k = 0; k < idxs.Count; k++)
            fr[k] = result.FrequenciesHz[idxs[k]];

        var slope = LinearSlope(fr, ph);
        double intercept;
        {
            // Least-squares intercept, taken as the mean of phase minus slope times frequency over
            // finite phase values; it is 0 when none are finite.
            var sumXY = 0d;
            var nn = 0;
            for (var t = 0; t < ph.Length; t++)
            {
                if (!double.IsFinite(ph[t]))
                    continue;
                sumXY += ph[t] - slope * fr[t];
                nn++;
            }

            intercept = nn > 0 ? sumXY / nn : 0d;
        }

        var ssRes = 0d;
        var n = 0;
        for (var t = 0; t < ph.Length; t++)
        {
            if (!double.IsFinite(ph[t]) || !double.IsFinite(fr[t]))
                continue;
            var fit = intercept + slope * fr[t];
            var d = ph[t] - fit;
            ssRes += d * d;
            n++;
        }

        if (n == 0)
            return (double.NaN, double.NaN);

        // Example: residuals of 3°, -4° and 0° give sqrt(25/3) ≈ 2.9°.
        var rms = Math.Sqrt(ssRes / n);
        return (rms, rms);
    }

    /// <summary>
    /// Ordinary least-squares slope of y on x over pairs where both values are finite. Returns 0,
    /// meaning a flat line, for fewer than two pairs or when all x values are equal and the
    /// denominator is near zero.
    /// </summary>
    private static double LinearSlope(IReadOnlyList<double> x, IReadOnlyList<double> y)
    {
        var sumX = 0d;
        var sumY = 0d;
        var sumXY = 0d;
        var sumXX = 0d;
        var n = 0;
        for (var i = 0; i < x.Count && i < y.Count; i++)
        {
            if (!double.IsFinite(x[i]) || !double.IsFinite(y[i]))
                continue;
            sumX += x[i];
            sumY += y[i];
            sumXY += x[i] * y[i];
            sumXX += x[i] * x[i];
            n++;
        }

        if (n < 2)
            return 0d;

        var denom = n * sumXX - sumX * sumX;
        if (Math.Abs(denom) < 1e-18)
            return 0d;

        return (n * sumXY - sumX * sumY) / denom;
    }
}
