/*
 * Turns a swept phase measurement into a fine-phase view. The phase is rendered onto the display
 * grid twice through the same chart pipeline, once without and once with delay compensation. A
 * baseline is then fitted over a region inside the fine band, and the leftover residual is
 * re-referenced at 1 kHz and scored by in-band RMS and peak. That score, together with the delay
 * trust inputs, picks one quality reason, which drives both the status line and the warning text.
 * The reason constants, EvaluateQuality, BuildStatusText and BuildWarningText therefore have to
 * stay in step. Empty or mismatched inputs, or a build that reports no phase, give the disabled
 * state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MineLix.Models;
using MineLix.Services.Measurement;

namespace MineLix.Services.Analysis;

/// <summary>
/// Delay-aligned fine phase display (residual after removing a fitted regional baseline).
/// </summary>
public static class FinePhaseProcessor
{
    /// <summary>
    /// Fine band used when a bound is not supplied; each bound falls back on its own, and both
    /// reset together if the result is inverted or empty.
    /// </summary>
    public const double DefaultBandLowHz = 250.0;
    public const double DefaultBandHighHz = 8000.0;
    /// <summary>
    /// Residual limits in degrees for a trusted delay: RMS above 25° or any single in-band point
    /// above 90° in magnitude still marks the view weak.
    /// </summary>
    public const double AcceptableResidualRmsDeg = 25.0;
    public const double WeakResidualPeakDeg = 90.0;
    /// <summary>
    /// Minimum count of in-band points with a finite residual needed for a quality score; it is
    /// also passed to the zero-anchor helper as its point minimum.
    /// </summary>
    public const int MinQualityPoints = 4;
    /// <summary>
    /// Returned by BuildWarningText for any quality reason that has no case of its own.
    /// </summary>
    public const string ProvisionalWarningText = "Fine Phase is provisional — remeasure or lock delay for strongest FIR correction.";
    /// <summary>
    /// These strings are stored as QualityResult.QualityReason and matched by value in
    /// BuildStatusText and BuildWarningText, so each must stay distinct from the others.
    /// </summary>
    public const string QualityReasonFinePhaseLocked = "Fine phase locked";
    public const string QualityReasonDelayProvisional = "Delay provisional / untrusted";
    public const string QualityReasonCorrelationTooLow = "Correlation too low";
    public const string QualityReasonManualLabDelay = "Delay manually locked for Lab only";
    public const string QualityReasonResidualUnstable = "Fine residual still unstable";
    public const string QualityReasonInsufficientPoints = "Insufficient fine-band points";

    /// <summary>
    /// PhaseRadians must have as many entries as FrequenciesHz, and every output array is laid out
    /// on DisplayFrequenciesHz. A non-finite DelayMs turns off delay compensation and the sign
    /// diagnostic. A null CompensationConvention lets the sign be resolved from the data.
    /// </summary>
    public sealed record Input(
        IReadOnlyList<double> FrequenciesHz,
        IReadOnlyList<double> PhaseRadians,
        IReadOnlyList<double> DisplayFrequenciesHz,
        double DelayMs,
        bool DelayTrusted,
        double? BandLowHz,
        double? BandHighHz,
        bool Unwrap,
        double SmoothingHalfWidthOct,
        string PhaseSource,
        double AlignmentCorrelation = double.NaN,
        MeasuredDelayLockTrust DelayLockTrust = MeasuredDelayLockTrust.None,
        PhaseRegionBounds? AnchorRegion = null,
        PhaseCompensationConvention? CompensationConvention = null,
        bool HpfDetected = false,
        PhaseDisplayConvention PhaseConvention = PhaseDisplayConvention.SmaartCompatible);

    /// <summary>
    /// Both chart builds use the same unwrap and smoothing, so the raw and compensated arrays line
    /// up index for index with displayFreq. Only the compensated build feeds the baseline fit and
    /// the residual.
    /// </summary>
    public static FinePhaseViewState Process(Input input)
    {
        // A count mismatch between phase and frequency, or an empty source or display grid,
        // disables the view before any pipeline call.
        if (input.FrequenciesHz.Count == 0 ||
            input.PhaseRadians.Count != input.FrequenciesHz.Count ||
            input.DisplayFrequenciesHz.Count == 0)
        {
            return FinePhaseViewState.Disabled;
        }

        // Example: BandLowHz 9000 with no high bound gives 9000–8000; that pair is inverted, so
        // the band resets to 250–8000 Hz.
        double bandLow = input.BandLowHz ?? DefaultBandLowHz;
        double bandHigh = input.BandHighHz ?? DefaultBandHighHz;
        if (bandHigh <= bandLow)
        {
            bandLow = DefaultBandLowHz;
            bandHigh = DefaultBandHighHz;
        }

        // NaN or infinite delay skips compensation in the second build and leaves signResolution
        // null, which also skips the diagnostic prefix on the status text.
        bool hasDelay = double.IsFinite(input.DelayMs);
        var displayFreq = input.DisplayFrequenciesHz.ToArray();

        // Trusted rendering grid (unwrap + smoothing only). Do not subtract delay phase here.
        PhaseDisplayHelper.BuildResult rawBuild = PhaseDisplayPipeline.BuildSweepPhaseForChart(
            input.PhaseRadians,
            input.FrequenciesHz,
            input.DisplayFrequenciesHz,
            input.DelayMs,
            input.DelayTrusted,
            unwrap: true,
            input.SmoothingHalfWidthOct,
            input.PhaseSource,
            normalizeToReference: false,
            applyDelayCompensation: false,
            PhaseCompensationConvention.AddDelayPhase);

        if (!rawBuild.PhaseAvailable)
        {
            return FinePhaseViewState.Disabled;
        }

        var rawPhaseDeg = rawBuild.DisplayPhaseDegrees.ToArray();
        PhaseZeroAnchorHelper.ResolveAnchorBand(new PhaseZeroAnchorHelper.Input(
            displayFreq,
            rawPhaseDeg,
            input.AnchorRegion,
            bandLow,
            bandHigh,
            MinQualityPoints,
            false));

        // With an explicit convention, a result is built directly, holding only the evaluation
        // band and a sign label and leaving the scores at zero or NaN. Otherwise the sign is
        // resolved from the raw phase sampled on the display grid. Without a delay, the convention
        // stays the explicit one or AddDelayPhase.
        PhaseDelayCompensationSignResolver.ResolveResult? signResolution = null;
        PhaseCompensationConvention convention = input.CompensationConvention ?? PhaseCompensationConvention.AddDelayPhase;
        if (hasDelay)
        {
            signResolution = input.CompensationConvention.HasValue
                ? new PhaseDelayCompensationSignResolver.ResolveResult(
                    input.CompensationConvention.Value,
                    PhaseDelayCompensationSignResolver.ResolveEvaluationBand(input.AnchorRegion, input.HpfDetected, DefaultBandLowHz, DefaultBandHighHz),
                    input.CompensationConvention.Value == PhaseCompensationConvention.AddDelayPhase
                        ? "Delay compensation sign: + selected"
                        : "Delay compensation sign: - selected",
                    0,
                    0,
                    double.NaN,
                    double.NaN)
                : PhaseDelayCompensationSignResolver.ResolveFromDisplayGrid(
                    displayFreq,
                    PhaseDisplayPipeline.SamplePhaseAtDisplayFrequencies(
                        input.FrequenciesHz,
                        input.PhaseRadians,
                        input.DisplayFrequenciesHz),
                    input.DelayMs,
                    input.AnchorRegion,
                    input.HpfDetected,
                    input.PhaseConvention);
            convention = signResolution.Convention;
        }

        // Identical to the first build except that delay compensation is applied with the resolved
        // sign, so any difference between the two arrays comes from the delay term.
        PhaseDisplayHelper.BuildResult correctedBuild = PhaseDisplayPipeline.BuildSweepPhaseForChart(
            input.PhaseRadians,
            input.FrequenciesHz,
            input.DisplayFrequenciesHz,
            input.DelayMs,
            input.DelayTrusted,
            unwrap: true,
            input.SmoothingHalfWidthOct,
            input.PhaseSource,
            normalizeToReference: false,
            applyDelayCompensation: hasDelay,
            convention);

        if (!correctedBuild.PhaseAvailable)
        {
            return FinePhaseViewState.Disabled;
        }

        var compensatedPhaseDeg = correctedBuild.DisplayPhaseDegrees.ToArray();
        // The zero-anchored copy is only reported in the output; the baseline and residual below
        // use the unanchored compensatedPhaseDeg.
        PhaseZeroAnchorHelper.Result anchorResult = PhaseZeroAnchorHelper.ApplyDisplayZeroAnchor(
            new PhaseZeroAnchorHelper.Input(
                displayFreq,
                compensatedPhaseDeg,
                input.AnchorRegion,
                bandLow,
                bandHigh,
                MinQualityPoints,
                false));

        PhaseRegionBounds fitRegion = ResolveFitRegion(displayFreq, bandLow, bandHigh);
        PhaseZeroFirPhaseReference.BaselineFit baseline = PhaseZeroFirPhaseReference.FitRegionBaseline(
            displayFreq,
            compensatedPhaseDeg,
            fitRegion);

        // A non-finite grid frequency gets a NaN residual, which EvaluateQuality then skips.
        var residualDeg = new double[compensatedPhaseDeg.Length];
        for (int i = 0; i < compensatedPhaseDeg.Length; i++)
        {
            double f = displayFreq[i];
            residualDeg[i] = double.IsFinite(f)
                ? PhaseZeroFirPhaseReference.ResidualDegAt(baseline, f, compensatedPhaseDeg[i])
                : double.NaN;
        }

        // Quality is scored on this 1 kHz-referenced array, not on residualDeg, so a constant
        // offset in the residual does not count against it.
        var displayPhaseDeg = PhaseDisplayHelper.NormalizePhaseDegreesToReference(displayFreq, residualDeg, 1000.0);

        var quality = EvaluateQuality(
            displayFreq,
            displayPhaseDeg,
            bandLow,
            bandHigh,
            input.DelayTrusted,
            input.AlignmentCorrelation,
            input.DelayLockTrust);

        string statusText = BuildStatusText(
            input.DelayMs,
            bandLow,
            bandHigh,
            quality,
            input.AlignmentCorrelation,
            input.DelayLockTrust);

        // Raw phase is sampled again, converted from radians to degrees and unwrapped. It is then
        // compared with the compensated phase inside the sign resolver's band, not inside the fine
        // band. The final text reads convention, then diagnostic if any, then the base status,
        // joined by " · ".
        if (hasDelay && signResolution != null)
        {
            var sampledPhaseDeg = PhaseDisplayPipeline.SamplePhaseAtDisplayFrequencies(
                    input.FrequenciesHz,
                    input.PhaseRadians,
                    input.DisplayFrequenciesHz)
                .Select(r => r * (180.0 / Math.PI))
                .ToArray();
            var unwrappedPhaseDeg = PhaseDelayCompensationSignResolver.UnwrapPhaseDegreesForEvaluation(displayFreq, sampledPhaseDeg);
            string diagnosticText = PhaseDelayCompensationDiagnostic.FormatStatusLines(
                PhaseDelayCompensationDiagnostic.CompareInBand(
                    displayFreq,
                    unwrappedPhaseDeg,
                    compensatedPhaseDeg,
                    signResolution.Band.LowHz,
                    signResolution.Band.HighHz),
                signResolution.SignDiagnostic,
                input.HpfDetected);
            string conventionText = PhaseDisplayConventionPolicy.FormatStatusLine(input.PhaseConvention);
            statusText = !string.IsNullOrWhiteSpace(diagnosticText)
                ? $"{conventionText} · {diagnosticText} · {statusText}"
                : $"{conventionText} · {statusText}";
        }

        // A warning is produced only for weak results; a locked result carries an empty string.
        string warningText = quality.IsFineWeak
            ? BuildWarningText(quality, input.AlignmentCorrelation, input.DelayLockTrust)
            : string.Empty;

        // DelayUsedMs comes from the compensated build rather than from input.DelayMs.
        return new FinePhaseViewState
        {
            IsFineEnabled = true,
            IsFineTrusted = quality.IsFineTrusted,
            IsFineWeak = quality.IsFineWeak,
            DelayUsedMs = correctedBuild.DelayMsUsed,
            BaselineSlopeDegPerHz = baseline.SlopeDegPerHz,
            BaselineInterceptDeg = baseline.InterceptDeg,
            FineBandLowHz = bandLow,
            FineBandHighHz = bandHigh,
            FineResidualRmsDeg = quality.RmsDeg,
            FineResidualPeakDeg = quality.PeakDeg,
            FineQualityReason = quality.QualityReason,
            FrequenciesHz = displayFreq,
            DisplayPhaseDegrees = displayPhaseDeg,
            ResidualPhaseDegrees = residualDeg,
            CompensatedPhaseDegrees = compensatedPhaseDeg,
            RawMeasuredPhaseDegrees = rawPhaseDeg,
            ZeroAnchoredDisplayPhaseDegrees = anchorResult.DisplayPhaseDegrees,
            DisplayZeroAnchorApplied = anchorResult.AnchorApplied,
            DisplayZeroAnchorMedianDeg = anchorResult.AnchorMedianDeg,
            StatusText = statusText,
            WarningText = warningText
        };
    }

    /// <summary>
    /// Scores points whose frequency is finite and inside [bandLowHz, bandHighHz] inclusive and
    /// whose phase is finite. The checks run in a fixed order: too few points first, then an
    /// untrusted delay, then the residual thresholds. Because of that order, an untrusted delay is
    /// weak however small the residual is.
    /// </summary>
    internal static QualityResult EvaluateQuality(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> displayPhaseDegrees,
        double bandLowHz,
        double bandHighHz,
        bool delayTrusted,
        double alignmentCorrelation = double.NaN,
        MeasuredDelayLockTrust delayLockTrust = MeasuredDelayLockTrust.None)
    {
        double sumSq = 0.0;
        int count = 0;
        double peak = 0.0;

        // Iterates only over the shorter of the two lists, so a length mismatch drops the tail
        // instead of throwing.
        for (int i = 0; i < displayPhaseDegrees.Count && i < frequenciesHz.Count; i++)
        {
            double f = frequenciesHz[i];
            if (!double.IsFinite(f) || f < bandLowHz || f > bandHighHz)
            {
                continue;
            }

            double d = displayPhaseDegrees[i];
            if (!double.IsFinite(d))
            {
                continue;
            }

            sumSq += d * d;
            count++;
            peak = Math.Max(peak, Math.Abs(d));
        }

        if (count < MinQualityPoints)
        {
            // RMS is reported as NaN here while the peak and the count found so far are kept.
            return new QualityResult(double.NaN, peak, count, false, true, QualityReasonInsufficientPoints);
        }

        double rms = Math.Sqrt(sumSq / count);
        if (!delayTrusted)
        {
            // A manual Lab lock takes precedence over the correlation check.
            if (delayLockTrust == MeasuredDelayLockTrust.ManualLab)
            {
                return new QualityResult(rms, peak, count, false, true, QualityReasonManualLabDelay);
            }

            // A NaN correlation skips this check and falls through to the provisional reason.
            if (double.IsFinite(alignmentCorrelation)
                && AlignmentCorrelationSemantics.IsDelayStrengthBelow(alignmentCorrelation, 0.8))
            {
                return new QualityResult(rms, peak, count, false, true, QualityReasonCorrelationTooLow);
            }

            return new QualityResult(rms, peak, count, false, true, QualityReasonDelayProvisional);
        }

        // Strict comparisons: an RMS of exactly 25° passes. Example: 30 points at 10° plus one at
        // 95° give an RMS of about 19.7°, but the 95° peak still marks the residual unstable.
        if (rms > AcceptableResidualRmsDeg || peak > WeakResidualPeakDeg)
        {
            return new QualityResult(rms, peak, count, false, true, QualityReasonResidualUnstable);
        }

        return new QualityResult(rms, peak, count, true, false, QualityReasonFinePhaseLocked);
    }

    /// <summary>
    /// Clamps the fine band to the span of finite grid frequencies. If the clamped span is too
    /// narrow (high at most 1.2 × low), it uses the whole grid span instead. Example: a grid of
    /// 20–300 Hz with a band of 250–8000 clamps to 250–300; since 300 ≤ 300, the region becomes
    /// 20–300.
    /// </summary>
    internal static PhaseRegionBounds ResolveFitRegion(IReadOnlyList<double> displayFreq, double bandLow, double bandHigh)
    {
        if (displayFreq.Count == 0)
        {
            return new PhaseRegionBounds(bandLow, bandHigh);
        }

        // When no grid frequency is finite, the defaults make gridMin and gridMax the band bounds
        // themselves.
        double gridMin = displayFreq.Where(double.IsFinite).DefaultIfEmpty(bandLow).Min();
        double gridMax = displayFreq.Where(double.IsFinite).DefaultIfEmpty(bandHigh).Max();
        double low = Math.Max(bandLow, gridMin);
        double high = Math.Min(bandHigh, gridMax);

        if (high <= low * 1.2)
        {
            low = gridMin;
            high = gridMax;
        }

        return new PhaseRegionBounds(low, high);
    }

    /// <summary>
    /// A trusted result gives the ON line with delay and band. Weak results pick a line by reason.
    /// Low correlation with a NaN value, unstable residual with a NaN RMS, and insufficient points
    /// all fall through to the generic weak line.
    /// </summary>
    internal static string BuildStatusText(
        double delayMs,
        double bandLow,
        double bandHigh,
        QualityResult quality,
        double alignmentCorrelation = double.NaN,
        MeasuredDelayLockTrust delayLockTrust = MeasuredDelayLockTrust.None)
    {
        // Example: 250 and 8000 give "250 Hz – 8 kHz".
        string band = $"{bandLow.ToString("0", CultureInfo.InvariantCulture)} Hz – {FormatBandHigh(bandHigh)}";
        if (quality.IsFineTrusted)
        {
            string delayText = $"delay {delayMs.ToString("0.##", CultureInfo.InvariantCulture)} ms";
            return $"Fine Phase: ON · {delayText} · band {band}";
        }

        if (quality.QualityReason == QualityReasonCorrelationTooLow && double.IsFinite(alignmentCorrelation))
        {
            return $"Fine Phase: WEAK · correlation {alignmentCorrelation.ToString("0.00", CultureInfo.InvariantCulture)} too low · delay-comp phase shown · residual limited to trusted band";
        }

        if (quality.QualityReason == QualityReasonManualLabDelay)
        {
            string delayText = double.IsFinite(delayMs)
                ? $"delay {delayMs.ToString("0.##", CultureInfo.InvariantCulture)} ms manual Lab"
                : "delay manual Lab";
            return $"Fine Phase: WEAK · {delayText} · display normalized to ±180° · band {band}";
        }

        if (quality.QualityReason == QualityReasonDelayProvisional)
        {
            string delayText = double.IsFinite(delayMs)
                ? $"delay {delayMs.ToString("0.##", CultureInfo.InvariantCulture)} ms provisional"
                : "delay provisional";
            return $"Fine Phase: WEAK · {delayText} · band {band}";
        }

        if (quality.QualityReason == QualityReasonResidualUnstable && double.IsFinite(quality.RmsDeg))
        {
            string rms = quality.RmsDeg.ToString("0.0", CultureInfo.InvariantCulture);
            return $"Fine Phase: WEAK · residual RMS {rms}° · lock delay and re-measure";
        }

        return $"Fine Phase: WEAK · band {band}";
    }

    /// <summary>
    /// A manual Lab reason with a finite correlation gets the correlation wording plus the Lab
    /// note; with a NaN correlation it gets the plain manual text. A low-correlation reason with a
    /// NaN value falls to the default.
    /// </summary>
    internal static string BuildWarningText(
        QualityResult quality,
        double alignmentCorrelation = double.NaN,
        MeasuredDelayLockTrust delayLockTrust = MeasuredDelayLockTrust.None)
    {
        switch (quality.QualityReason)
        {
            case QualityReasonCorrelationTooLow when double.IsFinite(alignmentCorrelation):
                return
                    $"Fine Phase WEAK: correlation {alignmentCorrelation.ToString("0.00", CultureInfo.InvariantCulture)} is too low; phase display is for inspection only. Re-measure recommended before Auto FIR.";
            case QualityReasonManualLabDelay when double.IsFinite(alignmentCorrelation):
                return
                    $"Fine Phase WEAK: correlation {alignmentCorrelation.ToString("0.00", CultureInfo.InvariantCulture)} is too low; phase display is for inspection only. Delay is manually locked for Lab only. Re-measure recommended before official FIR.";
            case QualityReasonManualLabDelay:
                return "Fine Phase WEAK: manual/lab delay; display normalized to ±180°. Re-measure recommended before official FIR.";
            case QualityReasonDelayProvisional:
                return "Fine Phase WEAK: delay is provisional; lock delay and re-measure.";
            case QualityReasonResidualUnstable:
                return "Fine Phase WEAK: phase residual too high — lock delay and re-measure.";
            case QualityReasonInsufficientPoints:
                return "Fine Phase WEAK: coherence/trust band too narrow — select a better region.";
            default:
                return ProvisionalWarningText;
        }
    }

    /// <summary>
    /// Example: 12500 gives "12.5 kHz", 1000 gives "1 kHz", and 999 gives "999 Hz".
    /// </summary>
    private static string FormatBandHigh(double bandHigh)
    {
        if (bandHigh >= 1000.0)
        {
            return $"{(bandHigh / 1000.0).ToString("0.#", CultureInfo.InvariantCulture)} kHz";
        }

        return $"{bandHigh.ToString("0", CultureInfo.InvariantCulture)} Hz";
    }

    /// <summary>
    /// In every result EvaluateQuality builds, IsFineTrusted and IsFineWeak are opposite.
    /// </summary>
    public sealed record QualityResult(
        double RmsDeg,
        double PeakDeg,
        int PointCount,
        bool IsFineTrusted,
        bool IsFineWeak,
        string QualityReason);
}
