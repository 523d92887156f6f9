using System;
using System.Collections.Generic;
using System.Linq;
using MineLix.Models;
using MineLix.Services.Audio;

namespace MineLix.Services.Analysis;

/// <summary>Picks the ± sign of delay compensation from phase-slope scores within an evaluation band.</summary>
public static class PhaseDelayCompensationSignResolver
{
    /// <summary>
    /// Default acoustic evaluation band for sign selection — Smaart trusted phase region.
    /// Excludes hardware HPF knee and upper LF where horn reflection error dominates.
    /// </summary>
    public const double DefaultEvaluationLowHz = 250.0;
    public const double DefaultEvaluationHighHz = 8000.0;

    /// <summary>When a measurement-side HPF is detected, the band floor is kept at or above this frequency.</summary>
    public const double HpfGuardLowHz = 200.0;

    /// <param name="defaultHighHz">Default upper bound when no region is selected.</param>
    /// <summary>
    /// Resolve the phase-evaluation band for sign/convention decisions.
    /// User-selected <paramref name="selectedRegion"/> is authoritative; otherwise default acoustic band.
    /// Does not use the raw sweep span (which often extends into the measurement HPF knee) unless a region is selected.
    /// </summary>
    public static EvaluationBand ResolveEvaluationBand(
        PhaseRegionBounds? selectedRegion,
        bool hpfDetected,
        double defaultLowHz = DefaultEvaluationLowHz,
        double defaultHighHz = DefaultEvaluationHighHz)
    {
        // A region must be valid and strictly positive in width. A zero-width or inverted region
        // falls back to the default band.
        if (selectedRegion is { IsValid: true } region
            && region.HighHz > region.LowHz)
        {
            return new EvaluationBand(region.LowHz, region.HighHz, "selected region");
        }

        // With the default 250 Hz floor the guard does not move the band; only the source tag
        // changes. A caller floor of 100 Hz would be raised to 200 Hz.
        var lowHz = hpfDetected
            ? Math.Max(defaultLowHz, HpfGuardLowHz)
            : defaultLowHz;

        return new EvaluationBand(
            lowHz,
            defaultHighHz,
            hpfDetected ? "default (HPF guard)" : "default");
    }

    /// <summary>Measurement-aware band resolution using HPF detection on the result trace.</summary>
    public static EvaluationBand ResolveEvaluationBandFromMeasurement(
        SweepMeasurementResult? result,
        PhaseRegionBounds? selectedRegion)
    {
        // A null result counts as no HPF detected.
        var hpf = result is not null
            && DspFilterShapeDetector.Analyze(result.FrequenciesHz, result.MagnitudeDb).HpfLike;

        return ResolveEvaluationBand(selectedRegion, hpf, DefaultEvaluationLowHz, DefaultEvaluationHighHz);
    }

    /// <summary>
    /// Decide whether delay phase must be added or subtracted for the current unwrap sign.
    /// Compares the anchor-band slope scores of <c>+ω·τ</c> and <c>−ω·τ</c> within <paramref name="band"/>.
    /// </summary>
    public static ResolveResult ResolveConvention(
        IReadOnlyList<double> freqHz,
        IReadOnlyList<double> rawPhaseDeg,
        double delayMs,
        EvaluationBand band,
        PhaseDisplayConvention convention = PhaseDisplayConvention.SmaartCompatible)
    {
        // Unwrap once and share the trace, so both candidate scores and the before-slope are
        // measured on the same continuous phase.
        var phaseUnwrapped = UnwrapPhaseDegreesForEvaluation(freqHz, rawPhaseDeg);
        var addSlope = PhaseDelayCompensationHelper.EstimateAnchorBandSlopeScore(
            freqHz,
            phaseUnwrapped,
            delayMs,
            PhaseCompensationConvention.AddDelayPhase,
            band.LowHz,
            band.HighHz);

        var subSlope = PhaseDelayCompensationHelper.EstimateAnchorBandSlopeScore(
            freqHz,
            phaseUnwrapped,
            delayMs,
            PhaseCompensationConvention.SubtractDelayPhase,
            band.LowHz,
            band.HighHz);

        // The smaller score wins and a tie goes to adding. Without the sign test the result is
        // always AddDelayPhase; both scores are still computed and returned.
        var compensationConvention = PhaseDisplayConventionPolicy.UseSmaartSignTest(convention)
            ? addSlope <= subSlope
                ? PhaseCompensationConvention.AddDelayPhase
                : PhaseCompensationConvention.SubtractDelayPhase
            : PhaseCompensationConvention.AddDelayPhase;

        var signLabel = compensationConvention == PhaseCompensationConvention.AddDelayPhase ? "+" : "-";
        var slopeBefore = EstimateBandSlopeDegPerDecade(freqHz, phaseUnwrapped, band.LowHz, band.HighHz);

        var compensated = PhaseDelayCompensationHelper.ApplyDelayCompensationDegrees(
            freqHz,
            phaseUnwrapped,
            delayMs,
            compensationConvention);

        // Re-wrap to ±180° and unwrap again with the same 1 kHz anchoring, so slopeAfter is
        // measured the same way as slopeBefore. Non-finite samples pass through unchanged.
        var compensatedWrapped = compensated.PhaseDegrees
            .Select(d => double.IsFinite(d) ? PhaseDisplayNormalizer.WrapTo180Degrees(d) : d)
            .ToArray();

        var compensatedUnwrapped = UnwrapPhaseDegreesForEvaluation(freqHz, compensatedWrapped);
        var slopeAfter = EstimateBandSlopeDegPerDecade(freqHz, compensatedUnwrapped, band.LowHz, band.HighHz);

        if (PhaseDisplayConventionPolicy.UseSmaartSignTest(convention))
        {
            PhaseDisplayConventionPolicy.LogConventionHeader(convention);
            ZenveTecDiag.Log($"[Phase] sign_test plusSlope={addSlope:0.###} minusSlope={subSlope:0.###}");
            ZenveTecDiag.Log($"[Phase] selectedSign={signLabel}");
            // Both slopes are in degrees per decade of frequency, i.e. per unit of log10(f).
            ZenveTecDiag.Log($"[Phase] slopeBefore={slopeBefore:0.###} slopeAfter={slopeAfter:0.###} deg/log10");
            // Logs when the after-slope keeps at least 85% of the before magnitude. For example,
            // before 400 and after 340 logs, because 340 ≥ 340 − 1e-6. This only logs; the chosen
            // convention stays as it is.
            if (double.IsFinite(slopeBefore) && double.IsFinite(slopeAfter)
                && Math.Abs(slopeAfter) >= Math.Abs(slopeBefore) * 0.85 - 1e-6)
            {
                ZenveTecDiag.Log(
                    $"[Phase] sign_test did not improve phase slope: before={slopeBefore:0.###} after={slopeAfter:0.###} deg/log10");
            }
        }

        return new ResolveResult(
            compensationConvention,
            band,
            $"Delay compensation sign: {signLabel} selected",
            addSlope,
            subSlope,
            slopeBefore,
            slopeAfter);
    }

    public static ResolveResult ResolveConvention(
        IReadOnlyList<double> freqHz,
        IReadOnlyList<double> rawPhaseDeg,
        double delayMs,
        EvaluationBand band)
        => ResolveConvention(freqHz, rawPhaseDeg, delayMs, band, PhaseDisplayConvention.SmaartCompatible);

    /// <summary>
    /// Resolve compensation sign from the live display grid (±180° wrapped degrees).
    /// Uses <paramref name="selectedRegion"/> when valid; otherwise HPF-aware default band.
    /// </summary>
    public static ResolveResult ResolveFromDisplayGrid(
        IReadOnlyList<double> displayFreqHz,
        IReadOnlyList<double> displayPhaseRadians,
        double delayMs,
        PhaseRegionBounds? selectedRegion,
        bool hpfDetected,
        PhaseDisplayConvention convention = PhaseDisplayConvention.SmaartCompatible)
    {
        // The display grid is in radians while the resolver works in degrees. The count comes from
        // the phase list; if the frequency list length differs, unwrapping is skipped.
        var phaseDeg = new double[displayPhaseRadians.Count];
        for (var i = 0; i < displayPhaseRadians.Count; i++)
            phaseDeg[i] = displayPhaseRadians[i] * (180.0 / Math.PI);

        var band = ResolveEvaluationBand(
            selectedRegion,
            hpfDetected,
            defaultLowHz: DefaultEvaluationLowHz,
            defaultHighHz: DefaultEvaluationHighHz);

        return ResolveConvention(displayFreqHz, phaseDeg, delayMs, band, convention);
    }

    public static ResolveResult ResolveFromDisplayGrid(
        IReadOnlyList<double> displayFreqHz,
        IReadOnlyList<double> displayPhaseRadians,
        double delayMs,
        PhaseRegionBounds? selectedRegion,
        bool hpfDetected)
        => ResolveFromDisplayGrid(displayFreqHz, displayPhaseRadians, delayMs, selectedRegion, hpfDetected, PhaseDisplayConvention.SmaartCompatible);

    /// <param name="wrappedPhaseDeg">±180° wrapped phase on the sweep grid.</param>
    /// <summary>Continuous unwrap on the sweep grid, anchored at 1 kHz when more than one point is present.</summary>
    internal static double[] UnwrapPhaseDegreesForEvaluation(
        IReadOnlyList<double> freqHz,
        IReadOnlyList<double> wrappedPhaseDeg)
    {
        // Empty input gives an empty array. A length mismatch returns a plain copy of the wrapped
        // phase, because no frequency can be paired with a sample.
        if (wrappedPhaseDeg.Count == 0 || wrappedPhaseDeg.Count != freqHz.Count)
            return wrappedPhaseDeg.Count == 0 ? Array.Empty<double>() : wrappedPhaseDeg.ToArray();

        var wrappedRadians = new double[wrappedPhaseDeg.Count];
        for (var i = 0; i < wrappedRadians.Length; i++)
            wrappedRadians[i] = wrappedPhaseDeg[i] * (Math.PI / 180.0);

        // A single point has no 1 kHz neighbourhood to anchor to, so it takes the plain unwrap.
        var unwrappedRadians = freqHz.Count > 1
            ? PhaseAnalysisTools.UnwrapRadiansFromReference(freqHz, wrappedRadians, referenceHz: 1000.0)
            : PhaseAnalysisTools.UnwrapRadians(wrappedRadians);

        var result = new double[unwrappedRadians.Length];
        for (var i = 0; i < result.Length; i++)
            result[i] = unwrappedRadians[i] * (180.0 / Math.PI);

        return result;
    }

    /// <summary>Least-squares slope dφ/d log10(f) in degrees per log10 decade within the band.</summary>
    internal static double EstimateBandSlopeDegPerDecade(
        IReadOnlyList<double> freqHz,
        IReadOnlyList<double> phaseDeg,
        double bandLowHz,
        double bandHighHz)
    {
        // Non-finite samples and points outside the band are dropped, and both band edges are
        // inclusive.
        var log10s = new List<double>();
        var phases = new List<double>();

        for (var i = 0; i < phaseDeg.Count && i < freqHz.Count; i++)
        {
            var hz = freqHz[i];
            var deg = phaseDeg[i];
            if (!double.IsFinite(hz) || !double.IsFinite(deg))
                continue;
            if (hz < bandLowHz || hz > bandHighHz)
                continue;

            log10s.Add(Math.Log10(hz));
            phases.Add(deg);
        }

        // Fewer than two usable points gives NaN. So does a set of points that all share one
        // frequency, since den then stays 0.
        if (log10s.Count < 2)
            return double.NaN;

        // Ordinary least squares: slope = Σdx·dy / Σdx² over x = log10(f). For example, −90° at 1
        // kHz and −450° at 10 kHz give −360° per decade.
        var meanX = log10s.Average();
        var meanY = phases.Average();
        double num = 0.0;
        double den = 0.0;
        for (var i = 0; i < log10s.Count; i++)
        {
            var dx = log10s[i] - meanX;
            num += dx * (phases[i] - meanY);
            den += dx * dx;
        }

        return den > 0.0 ? num / den : double.NaN;
    }

    /// <param name="LowHz">Inclusive lower edge (Hz).</param>
    /// <param name="HighHz">Inclusive upper edge (Hz).</param>
    /// <param name="Source">User-facing debug source tag (e.g. &quot;selected region&quot; or &quot;default&quot;).</param>
    /// <summary>Inclusive frequency range used when evaluating the phase slope.</summary>
    public sealed record EvaluationBand(double LowHz, double HighHz, string Source);

    /// <param name="Convention">Chosen existing argument convention for reactive compensation.</param>
    /// <param name="Band">Band actually used for the fit.</param>
    /// <param name="SignDiagnostic">Short status/debug line.</param>
    /// <param name="AddScore">Anchor-band slope score when adding delay-phase (smaller is better).</param>
    /// <param name="SubtractScore">Anchor-band slope score when subtracting delay-phase (smaller is better).</param>
    /// <summary>Outcome of sign selection during auto-align.</summary>
    public sealed record ResolveResult(
        PhaseCompensationConvention Convention,
        EvaluationBand Band,
        string SignDiagnostic,
        double AddScore,
        double SubtractScore,
        double SlopeBeforeDegPerOct = double.NaN,
        double SlopeAfterDegPerOct = double.NaN);
}
