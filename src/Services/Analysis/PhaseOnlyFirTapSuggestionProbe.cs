/*
 * Suggests a FIR tap count for phase-only correction by asking whether any correction strength
 * yields a design that passes every gate. Probe tests the current tap count first and returns
 * CurrentOk if it passes. Otherwise it tries 1024 and then 2048, skipping counts not above the
 * current one and skipping 2048 unless allowed. If nothing passes, it falls back on a fixed
 * suggestion. HasMeaningfulCandidate walks the strengths from ResolveStrengths, designing a filter
 * for each and checking its predicted-phase metrics through EvaluateMetrics.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MineLix.Models;
using MineLix.Services.Analysis;

namespace MineLix.Services.Analysis;

/// <summary>
/// v1.7.7.6 — If Current taps already meet improvement metrics, return Current OK.
/// Otherwise probe real Phase-only candidates at 1024 / 2048.
/// </summary>
public static class PhaseOnlyFirTapSuggestionProbe
{
    private static readonly int[] ProbeTapCounts = { 1024, 2048 };

    public static AutoFirTapsSuggestion Probe(
        PhaseZeroFirPhaseReference.PreparedReference reference,
        PhaseRegionBounds region,
        IReadOnlyList<double> outputFreqs,
        IReadOnlyList<double> originalDeg,
        int currentTaps,
        double sampleRateHz,
        bool delayTrusted,
        string delaySource,
        bool allow2048Probe)
    {
        if (HasMeaningfulCandidate(reference, region, outputFreqs, originalDeg, currentTaps, sampleRateHz, delayTrusted, delaySource))
            return AutoFirTapsSuggestion.CurrentOk;

        // Ascending order means the smallest passing count above currentTaps wins, so when 1024
        // passes, 2048 is never designed.
        foreach (var t in ProbeTapCounts)
        {
            if (t <= currentTaps)
                continue;
            if (t >= 2048 && !allow2048Probe)
                continue;
            if (!HasMeaningfulCandidate(reference, region, outputFreqs, originalDeg, t, sampleRateHz, delayTrusted, delaySource))
                continue;
            return t >= 2048 ? AutoFirTapsSuggestion.Try2048 : AutoFirTapsSuggestion.Try1024;
        }

        // Reached only when neither the current count nor any probed count passed; the choice
        // depends on currentTaps alone, so 512 gives Try1024 and 1000 gives Try2048.
        if (currentTaps > 512)
            return AutoFirTapsSuggestion.Try2048;

        return AutoFirTapsSuggestion.Try1024;
    }

    /// <summary>
    /// Strengths are listed strongest first, so HasMeaningfulCandidate accepts the strongest one
    /// that passes. An untrusted delay from any other source narrows the list to 0.15 and 0.10.
    /// delaySource is dereferenced when delayTrusted is false, so it must be non-null then.
    /// </summary>
    private static IEnumerable<double> ResolveStrengths(bool delayTrusted, string delaySource)
    {
        var full = new[] { 1.0, 0.75, 0.5, 0.35, 0.25, 0.15, 0.10 };
        if (delayTrusted || IsManualOrSmart(delaySource))
            return full;
        return full.Where(s => s <= 0.15);
    }

    /// <summary>
    /// The comparison ignores case, so "manual" and "SMART" also match.
    /// </summary>
    private static bool IsManualOrSmart(string delaySource)
        => delaySource.Equals("Manual", StringComparison.OrdinalIgnoreCase)
           || delaySource.Equals("Smart", StringComparison.OrdinalIgnoreCase)
           || delaySource.Equals("Manual", StringComparison.OrdinalIgnoreCase)
           || delaySource.Equals("Smart", StringComparison.OrdinalIgnoreCase);

    private static bool HasMeaningfulCandidate(
        PhaseZeroFirPhaseReference.PreparedReference reference,
        PhaseRegionBounds region,
        IReadOnlyList<double> outputFreqs,
        IReadOnlyList<double> originalDeg,
        int taps,
        double sampleRateHz,
        bool delayTrusted,
        string delaySource)
    {
        foreach (var strength in ResolveStrengths(delayTrusted, delaySource))
        {
            var design = PhaseOnlyFirLeastSquaresDesigner.TryDesign(
                reference, region, sampleRateHz, taps, strength, 0.35, 60);
            if (!design.Success || !design.HasMeaningfulPhaseCorrection || !design.MagnitudeSafe)
                continue;
            // EvaluateMetrics takes no tap count, so for a given strength this gate gives the same
            // answer at every tap count; only the design checks change with taps.
            if (!PhaseFirResidualPreviewHelper.MeetsPhaseImprovementForAutoFir(
                    EvaluateMetrics(reference, region, outputFreqs, originalDeg, strength)))
                continue;
            // The negated form also rejects a NaN difference, because any comparison with NaN is
            // false; the design must move phase at least 5 degrees RMS away from identity.
            if (!(design.PhaseDiffVsIdentityRmsDeg >= 5d))
                continue;
            return true;
        }

        return false;
    }

    private static PhaseFirResidualPreviewHelper.ResidualBandMetrics EvaluateMetrics(
        PhaseZeroFirPhaseReference.PreparedReference reference,
        PhaseRegionBounds region,
        IReadOnlyList<double> outputFreqs,
        IReadOnlyList<double> originalDeg,
        double strength)
    {
        // Sized to outputFreqs so the predicted phase lines up index by index with originalDeg for
        // ComputeBandMetrics.
        var predicted = new double[outputFreqs.Count];
        PhaseZeroFirPlanBuilder.ApplyDesignedPredictedPhasePublic(
            reference, region, strength, outputFreqs, originalDeg, predicted);
        return PhaseFirResidualPreviewHelper.ComputeBandMetrics(
            outputFreqs, originalDeg, predicted, reference.Baseline, region);
    }
}
