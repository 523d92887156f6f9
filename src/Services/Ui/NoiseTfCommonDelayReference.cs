/*
 * Rebuilds displayed phase curves under a chosen delay compensation and formats per-trace
 * effective delays. RebuildPhaseDegrees applies three steps in order: delay compensation, optional
 * coherence blanking, then optional octave smoothing. ReportDifferentDelayStacks compares each
 * trace's delay with a reference delay and reports whether all traces share one delay.
 * IsFoundNearCandidate tests whether a found delay lies within FoundCandidateNearMs of a
 * candidate.
 */
using System;
using System.Collections.Generic;
using MineLix.Services.Analysis;
using MineLix.Services.Measurement;

namespace MineLix.Services.Ui;

public static class NoiseTfCommonDelayReference
{
    public const double FoundCandidateNearMs = 0.03;

    public const double LargeFineProposalMs = 0.1;

    public static double[] RebuildPhaseDegrees(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> rawPhaseDegrees,
        IReadOnlyList<double> coherenceGamma2,
        double delayMs,
        PhaseCompensationConvention convention,
        double coherenceBlankingThreshold = 0.65,
        bool blankPhaseByCoherence = false,
        double phaseSmoothingHalfWidthOct = 0)
    {
        // The delay-compensated phase array is the working buffer; blanking writes NaN into it in
        // place.
        var displayed = NoiseTfPhaseDisplayBuilder.BuildDisplayedPhaseDegrees(
            frequenciesHz,
            rawPhaseDegrees,
            delayMs,
            convention);
        // Blanking runs only when it is requested and there is one coherence value per phase bin.
        // A null list or a length mismatch skips it with no error.
        if (blankPhaseByCoherence && coherenceGamma2 is not null && coherenceGamma2.Count == displayed.Length)
        {
            for (int i = 0; i < displayed.Length; i++)
            {
                // Bins that fail the trust test at the threshold become NaN. This happens before
                // smoothing, so the smoother receives the NaN bins.
                if (!NoiseTfCoherenceDisplayPolicy.IsBinDisplayTrusted(
                        coherenceGamma2[i],
                        coherenceBlankingThreshold))
                {
                    displayed[i] = double.NaN;
                }
            }
        }

        // A zero, negative or NaN half-width skips smoothing, because NaN > 0 is false.
        if (phaseSmoothingHalfWidthOct > 0)
        {
            displayed = OctaveSmoothingHelper.SmoothWrappedDegrees(
                frequenciesHz,
                displayed,
                phaseSmoothingHalfWidthOct);
        }

        return displayed;
    }

    public static string FormatTraceEffectiveDiagnostic(double? effectiveDelayMs)
    {
        // Both null and non-finite delays print as "--".
        if (effectiveDelayMs is not double value || !double.IsFinite(value))
        {
            return "--";
        }

        return NoiseTfPhasePrecision.FormatDelayMsDiagnostic(value);
    }

    public static string ReportDifferentDelayStacks(
        IReadOnlyList<(string Label, double? EffectiveDelayMs)> traces)
    {
        if (traces.Count == 0)
        {
            return "No traces.";
        }

        var parts = new List<string>(traces.Count);
        double? reference = null;
        bool hasDifferentStack = false;
        foreach ((string label, double? delay) in traces)
        {
            parts.Add($"{label}={FormatTraceEffectiveDiagnostic(delay)}");
            // The first non-null delay becomes the reference. Leading null delays are only listed
            // and never compared. For [A=null, B=1.2, C=1.2], B sets the reference and C matches
            // it, so the result is "Same delay stack". Once a reference is set, a later null is
            // still compared through ExactDelayEqual.
            if (reference is null)
            {
                reference = delay;
            }
            else if (!NoiseTfPhasePrecision.ExactDelayEqual(reference, delay))
            {
                hasDifferentStack = true;
            }
        }

        // Every trace appears in the report, joined by " · ", whatever the verdict.
        string stackReport = string.Join(" · ", parts);
        return hasDifferentStack
            ? "Different delay stacks: " + stackReport
            : "Same delay stack: " + stackReport;
    }

    public static bool IsFoundNearCandidate(double? foundMs, double? candidateMs)
    {
        // Both values must be present and finite, or the result is false.
        if (foundMs is not double f || candidateMs is not double c)
        {
            return false;
        }

        if (!double.IsFinite(f) || !double.IsFinite(c))
        {
            return false;
        }

        // The comparison is strict: 1.00 and 1.02 are near, 1.00 and 1.05 are not.
        return Math.Abs(f - c) < FoundCandidateNearMs;
    }
}
