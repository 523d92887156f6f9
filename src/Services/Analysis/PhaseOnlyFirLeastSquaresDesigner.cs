/*
 * Designs a phase-only FIR by alternating projection between the frequency and tap domains. Each
 * bin gets a target phase, the strength-scaled negative of the reference residual, plus phase and
 * magnitude weights that favour correction inside the region and unity gain everywhere else. Taps
 * are seeded from an all-pass correction spectrum. Each pass transforms the causal layout and
 * pulls every bin toward its target phase and unit magnitude. It then transforms back, truncates,
 * normalises gain, regularises, anchors the centre tap and caps coefficients at ±1. The
 * best-scoring taps go to BuildResult for safety and effect checks, and ScoreCandidate ranks
 * finished designs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using MathNet.Numerics.IntegralTransforms;
using MineLix.Models;

namespace MineLix.Services.Analysis;

/// <summary>
/// Iterative projection phase-only FIR for DALVEVO CenterAndSpread NonLinearPhase (center + negative side).
/// Targets desired anti-residual phase in region; Identity-centered magnitude like Identity FIR.
/// </summary>
public static class PhaseOnlyFirLeastSquaresDesigner
{
    public const string DesignMethodName = "IterativeProjection";
    public const double DefaultTransitionWidthOctaves = 0.35;
    public const int DefaultMaxIterations = 60;

    /// <summary>Blend step per iteration (0–1). Smaller = safer, slower.</summary>
    public const double BlendStep = 0.48;

    /// <summary>Weight multipliers on phase vs magnitude pulls.</summary>
    public const double RegionPhaseWeight = 12.0;

    /// <summary>
    /// Every magnitude weight is at least 10, so after multiplying by BlendStep (for example 10 ×
    /// 0.48 = 4.8) it clamps to 1. The magnitude is therefore reset to unity on every bin in every
    /// pass.
    /// </summary>
    public const double RegionMagnitudeWeight = 10.0;
    public const double OutsideBypassWeight = 14.0;
    public const double TrebleBypassWeight = 16.0;
    public const double DcNyquistWeight = 12.0;
    /// <summary>
    /// Each pass multiplies every non-centre tap by 0.9999.
    /// </summary>
    public const double RegularizationLambda = 1e-4;

    public static PhaseOnlyFirDesignResult TryDesign(
        PhaseZeroFirPhaseReference.PreparedReference reference,
        PhaseRegionBounds region,
        double sampleRateHz,
        int taps,
        double correctionStrength,
        double transitionWidthOctaves = DefaultTransitionWidthOctaves,
        int maxIterations = DefaultMaxIterations)
    {
        // A non-positive tap count, rate or strength fails at once, before any FFT work.
        if (taps <= 0 || sampleRateHz <= 0 || correctionStrength <= 0)
            return Fail("Invalid taps, sample rate, or strength.");

        // The FFT is at least twice the tap count and never below 512. For example, a normalised
        // count of 1024 gives nFft 2048 and 1024 bins plus the Nyquist bin.
        var nTaps = PhaseZeroFirPlanBuilder.NormalizeTapCount(taps);
        var nFft = NextPow2(Math.Max(nTaps * 2, 512));
        var nBins = nFft / 2;
        var centerIdx = FirDalvevoTapLayout.ResolveCenterTapIndex(nTaps);
        var lowHz = region.LowHz;
        var highHz = region.HighHz;

        var desiredPhaseRad = new double[nBins + 1];
        var phaseWeights = new double[nBins + 1];
        var magWeights = new double[nBins + 1];

        for (var k = 0; k <= nBins; k++)
        {
            // Bin centre frequency, for example k = 10 at 48 000 Hz with nFft 2048 gives about
            // 234.4 Hz.
            var freq = k * sampleRateHz / nFft;
            var fade = PhaseFirCorrectionBuilder.CosineBandFadeWeight(freq, lowHz, highHz, transitionWidthOctaves);
            var residual = PhaseZeroFirPhaseReference.ResidualRadAtFrequency(reference, freq, region, fade);
            // The target is the negated residual scaled by strength, so a strength of 1 aims to
            // cancel the whole faded residual.
            desiredPhaseRad[k] = -correctionStrength * residual;
            phaseWeights[k] = fade * RegionPhaseWeight;
            magWeights[k] = RegionMagnitudeWeight;

            // Beyond a 15 % guard band on each side (below 85 Hz for a 100 Hz low edge) magnitude
            // is held harder. The phase pull drops to at most 0.05 × 0.48 = 0.024 per pass.
            if (freq < lowHz * 0.85 || freq > highHz * 1.15)
            {
                magWeights[k] = Math.Max(magWeights[k], OutsideBypassWeight);
                phaseWeights[k] = Math.Min(phaseWeights[k], 0.05);
            }

            // This applies only when the region ends below 2 kHz. It protects the band from 2 kHz
            // up to the lower of 20 kHz and 0.49 × the sample rate.
            if (highHz < 2000 && freq >= 2000 && freq <= Math.Min(20_000, sampleRateHz * 0.49))
            {
                magWeights[k] = Math.Max(magWeights[k], TrebleBypassWeight);
                phaseWeights[k] = Math.Min(phaseWeights[k], 0.02);
            }

            // The two lowest bins and the two highest bins, including Nyquist, get the strongest
            // magnitude hold and nearly no phase pull.
            if (k <= 1 || k >= nBins - 1)
            {
                magWeights[k] = Math.Max(magWeights[k], DcNyquistWeight);
                phaseWeights[k] = Math.Min(phaseWeights[k], 0.01);
            }
        }

        // The best taps start as the seed, so if no pass scores higher the seed itself is
        // returned.
        var tapsCentered = InitializeCenteredTapsFromAllPass(
            reference, region, sampleRateHz, nTaps, nFft, correctionStrength);
        var bestTaps = (double[])tapsCentered.Clone();
        var bestScore = ScoreIteration(tapsCentered, reference, region, sampleRateHz, correctionStrength);

        for (var iter = 0; iter < maxIterations; iter++)
        {
            // The phase targets are matched against the causal layout's spectrum, the same layout
            // BuildResult later measures.
            var causal = FirDalvevoTapLayout.ToCausalLayout(tapsCentered);
            var spectrum = ForwardSpectrum(causal, nFft);

            for (var k = 0; k <= nBins; k++)
            {
                var H = spectrum[k];
                var mag = H.Magnitude;
                var phase = H.Phase;
                var targetPhase = desiredPhaseRad[k];
                // fade × 12 × 0.48 reaches the clamp at 1 once fade is about 0.174 or more. From
                // there the bin's phase jumps straight to its target, while smaller fades move it
                // only part way.
                var wPhase = Math.Clamp(phaseWeights[k] * BlendStep, 0, 1);
                var wMag = Math.Clamp(magWeights[k] * BlendStep, 0, 1);

                var newPhase = LerpAngle(phase, targetPhase, wPhase);
                // With wMag clamped to 1 this sets the magnitude to exactly 1. The 1e-9 floor
                // keeps the polar rebuild from a zero magnitude.
                var newMag = mag + (1.0 - mag) * wMag;
                if (newMag < 1e-9)
                    newMag = 1e-9;

                spectrum[k] = Complex.FromPolarCoordinates(newMag, newPhase);
                // Mirroring conjugates for bins 1 to nBins − 1 keeps the spectrum Hermitian, so
                // the inverse is essentially real. The DC and Nyquist bins are not mirrored.
                if (k > 0 && k < nBins)
                    spectrum[nFft - k] = Complex.Conjugate(spectrum[k]);
            }

            // Only the first nTaps samples of the nFft-point inverse are kept. This truncation is
            // why the pull has to repeat.
            causal = InverseRealTaps(spectrum, nTaps);

            var (normLow, normHigh) = FirFrequencyResponse.ResolveNormalizationBand(lowHz, highHz, 1.35);
            // When normalisation fails the taps are not updated, and the next pass starts again
            // from the same taps.
            if (FirFrequencyResponse.TryApplyUnityGainNormalization(
                    causal,
                    sampleRateHz,
                    normLow,
                    normHigh,
                    out _,
                    out _))
            {
                tapsCentered = FirDalvevoTapLayout.ToCenteredLayout(causal);
                // The order matters: regularise and anchor first, then limit, so the stored taps
                // always end within ±1.
                ApplyRegularization(tapsCentered, centerIdx);
                EnforceCenterIdentityAnchor(tapsCentered, centerIdx, 0.12);
                LimitCoefficientsInPlace(tapsCentered, 1.0);

                var score = ScoreIteration(tapsCentered, reference, region, sampleRateHz, correctionStrength);
                // The comparison is strict, so a tie keeps the earlier taps.
                if (score > bestScore)
                {
                    bestScore = score;
                    bestTaps = (double[])tapsCentered.Clone();
                }
            }
        }

        // The loop has no early exit, so IterationsUsed always equals maxIterations.
        return BuildResult(bestTaps, reference, region, sampleRateHz, correctionStrength, maxIterations);
    }

    /// <summary>
    /// Any failed, unsafe, non-meaningful or coefficient-scaled design scores negative infinity.
    /// Otherwise the score is improvement% + 0.5·phaseDiff − 2.5·ripple − 4·maxCoeff − 8·taps/4096.
    /// For example, 40 + 10 − 1 − 3.6 − 4 = 41.4 for a 20° diff, 0.4 dB ripple, 0.9 peak and 2048
    /// taps.
    /// </summary>
    public static double ScoreCandidate(
        PhaseOnlyFirDesignResult design,
        PhaseFirResidualPreviewHelper.ResidualBandMetrics metrics,
        bool coefficientLimitScaled)
    {
        if (!design.Success || !design.MagnitudeSafe || !design.HasMeaningfulPhaseCorrection)
            return double.NegativeInfinity;

        if (coefficientLimitScaled)
            return double.NegativeInfinity;

        var residualMetric = metrics.ImprovementPercent;
        var magPenalty = design.RegionMagnitudeRippleDb * 2.5;
        var coeffPenalty = design.MaxAbsCoefficient * 4.0;
        var tapCostPenalty = design.TapsCentered.Length / 4096.0 * 8.0;
        var phaseCorrectionBonus = design.PhaseDiffVsIdentityRmsDeg * 0.5;

        return residualMetric + phaseCorrectionBonus - magPenalty - coeffPenalty - tapCostPenalty;
    }

    /// <summary>
    /// Inverse-transforms the all-pass spectrum in place and keeps the real part of the first nTaps
    /// samples. It then normalises gain, caps the taps at ±1 and converts them to the centred
    /// layout. If normalisation fails, the taps are used unnormalised.
    /// </summary>
    private static double[] InitializeCenteredTapsFromAllPass(
        PhaseZeroFirPhaseReference.PreparedReference reference,
        PhaseRegionBounds region,
        double sampleRateHz,
        int nTaps,
        int nFft,
        double correctionStrength)
    {
        var allPass = PhaseZeroFirPlanBuilder.BuildAllPassPhaseCorrectionSpectrum(
            reference, region, correctionStrength, sampleRateHz, nFft, out _);

        Fourier.Inverse(allPass, FourierOptions.AsymmetricScaling);
        var causal = new double[nTaps];
        for (var i = 0; i < nTaps; i++)
            causal[i] = allPass[i].Real;

        var (nLow, nHigh) = FirFrequencyResponse.ResolveNormalizationBand(region.LowHz, region.HighHz, 1.35);
        FirFrequencyResponse.TryApplyUnityGainNormalization(
            causal,
            sampleRateHz,
            nLow,
            nHigh,
            out _,
            out _);
        LimitCoefficientsInPlace(causal, 1.0);
        return FirDalvevoTapLayout.ToCenteredLayout(causal);
    }

    private static PhaseOnlyFirDesignResult BuildResult(
        double[] tapsCentered,
        PhaseZeroFirPhaseReference.PreparedReference reference,
        PhaseRegionBounds region,
        double sampleRateHz,
        double correctionStrength,
        int iterationsUsed)
    {
        var safety = FirMagnitudeSafetyAnalyzer.Analyze(
            FirDalvevoTapLayout.ToCausalLayout(tapsCentered),
            sampleRateHz,
            region.LowHz,
            region.HighHz);
        // The phase is read on the causal layout, as the iterations shape it; the centred layout
        // adds the centre tap's bulk delay to every bin.
        var response = FirFrequencyResponse.Compute(FirDalvevoTapLayout.ToCausalLayout(tapsCentered), sampleRateHz, pointCount: 256);
        // The effect analysis takes the centred layout, unlike the safety and response checks.
        var effect = ExportedFirEffectAnalyzer.Analyze(tapsCentered, sampleRateHz, region.LowHz, region.HighHz);
        var regionMag = CollectInBand(response.FrequenciesHz, response.MagnitudeDb, region.LowHz, region.HighHz);
        // This band spans 20 Hz up to the lower of 18 kHz and 0.49 × the sample rate, and feeds
        // FullbandMagnitudeRippleDb.
        var outside = CollectInBand(response.FrequenciesHz, response.MagnitudeDb, 20, Math.Min(18_000, sampleRateHz * 0.49));
        var treble = CollectInBand(response.FrequenciesHz, response.MagnitudeDb, 2000, Math.Min(20_000, sampleRateHz * 0.49));

        var regionPhaseErr = MeasureRegionPhaseErrorDeg(
            response.FrequenciesHz, response.PhaseDegrees, reference, region, correctionStrength);
        var maxCoeff = tapsCentered.Max(v => Math.Abs(v));

        var meaningful = IsMeaningfulCorrection(effect, correctionStrength, regionPhaseErr, reference, region);
        // A design counts as magnitude-safe only if the analyser passes it, it raises no
        // treble-bypass warning and its largest coefficient stays within 1 plus a tiny tolerance.
        var magSafe = safety.OfficialSafe
                      && !safety.Warnings.Any(w => w.Contains("Treble bypass", StringComparison.OrdinalIgnoreCase))
                      && maxCoeff <= 1.000001;

        // Success depends on safety and a finite phase error only. Meaningfulness is reported
        // separately and gates ScoreCandidate.
        var passed = magSafe && double.IsFinite(regionPhaseErr);

        return new PhaseOnlyFirDesignResult {
            TapsCentered = tapsCentered,
            FrequenciesHz = response.FrequenciesHz,
            MagnitudeDb = response.MagnitudeDb,
            PhaseCorrectionDeg = response.PhaseDegrees,
            RegionPhaseErrorRmsDeg = regionPhaseErr,
            RegionMagnitudeRippleDb = regionMag.Count > 1
                ? regionMag.Max() - regionMag.Min() : 0,
            FullbandMagnitudeRippleDb = outside.Count > 1
                ? outside.Max() - outside.Min() : 0,
            TrebleBypassMinDb = treble.Count > 0 ? treble.Min() : double.NaN,
            MaxAbsCoefficient = maxCoeff,
            PhaseDiffVsIdentityRmsDeg = effect.PhaseDiffVsIdentityRmsDegInRegion,
            MagnitudeSafe = magSafe,
            HasMeaningfulPhaseCorrection = meaningful,
            Success = passed,
            DesignMethod = DesignMethodName,
            FailureReason = passed ? string.Empty : DescribeFailure(magSafe, meaningful, maxCoeff),
            IterationsUsed = iterationsUsed
        };
    }

    private static bool IsMeaningfulCorrection(
        ExportedFirEffectReport effect,
        double correctionStrength,
        double regionPhaseErrorDeg,
        PhaseZeroFirPhaseReference.PreparedReference reference,
        PhaseRegionBounds region)
    {
        // The checks run in order: too little strength or a delay-like response rejects first,
        // then either 5° RMS figure accepts.
        if (correctionStrength < 0.1)
            return false;
        if (effect.IsPureDelayLike)
            return false;
        if (effect.PhaseDiffVsIdentityRmsDegInRegion >= 5.0)
            return true;
        if (effect.PhaseCorrectionRmsDegInRegion >= 5.0)
            return true;

        // For example, a 40° maximum residual at strength 1 gives 40 × 1 × 0.35 = 14°. The design
        // then passes if its phase error is at most 14° and it differs from Identity by at least
        // 3° RMS.
        var defectThreshold = Math.Max(5.0,
            reference.Baseline.MaxAbsResidualDegInRegion
            * correctionStrength
            * DefaultTransitionWidthOctaves);

        return double.IsFinite(regionPhaseErrorDeg)
               && regionPhaseErrorDeg <= defectThreshold
               && effect.PhaseDiffVsIdentityRmsDegInRegion >= 3.0;
    }

    /// <summary>
    /// IterationsUsed keeps its default value here.
    /// </summary>
    private static PhaseOnlyFirDesignResult Fail(string reason) => new() {
        TapsCentered = [],
        FrequenciesHz = [],
        MagnitudeDb = [],
        PhaseCorrectionDeg = [],
        RegionPhaseErrorRmsDeg = double.NaN,
        RegionMagnitudeRippleDb = double.NaN,
        FullbandMagnitudeRippleDb = double.NaN,
        TrebleBypassMinDb = double.NaN,
        MaxAbsCoefficient = double.NaN,
        PhaseDiffVsIdentityRmsDeg = double.NaN,
        MagnitudeSafe = false,
        HasMeaningfulPhaseCorrection = false,
        Success = false,
        DesignMethod = DesignMethodName,
        FailureReason = reason
    };

    private static string DescribeFailure(bool magnitudeSafe, bool meaningful, double maxCoeff)
    {
        // Reasons are checked in a fixed order, so an oversized coefficient is reported even when
        // the magnitude check also failed.
        if (maxCoeff > 1.000001)
            return "Coefficient exceeds ±1.0 DALVEVO limit.";
        if (!magnitudeSafe)
            return "Magnitude not safe vs DALVEVO Identity reference.";
        if (!meaningful)
            return "Phase correction not meaningful vs Identity.";
        return "Design failed acceptance.";
    }

    /// <summary>
    /// Computes the RMS of the wrapped difference between actual and desired phase over points
    /// inside the inclusive region. It uses a fixed 1/6-octave fade rather than the design's
    /// transition width. With no in-region points it returns NaN.
    /// </summary>
    private static double MeasureRegionPhaseErrorDeg(
        IReadOnlyList<double> freqs,
        IReadOnlyList<double> phaseDeg,
        PhaseZeroFirPhaseReference.PreparedReference reference,
        PhaseRegionBounds region,
        double strength)
    {
        var errors = new List<double>();
        for (var i = 0; i < freqs.Count && i < phaseDeg.Count; i++)
        {
            var f = freqs[i];
            if (f < region.LowHz || f > region.HighHz)
                continue;
            var fade = PhaseFirCorrectionBuilder.CosineBandFadeWeight(f, region.LowHz, region.HighHz, 1.0 / 6.0);
            var desired = -strength * PhaseZeroFirPhaseReference.ResidualRadAtFrequency(reference, f, region, fade);
            var actual = phaseDeg[i] * Math.PI / 180;
            var diff = WrapDeg((actual - desired) * (180.0 / Math.PI));
            errors.Add(diff);
        }

        if (errors.Count == 0)
            return double.NaN;
        return Math.Sqrt(errors.Sum(v => v * v) / errors.Count);
    }

    /// <summary>
    /// Zero-pads the taps to nFft. Taps beyond nFft are ignored.
    /// </summary>
    private static Complex[] ForwardSpectrum(IReadOnlyList<double> taps, int nFft)
    {
        var buf = new Complex[nFft];
        for (var i = 0; i < taps.Count && i < nFft; i++)
            buf[i] = new Complex(taps[i], 0);
        Fourier.Forward(buf, FourierOptions.AsymmetricScaling);
        return buf;
    }

    private static double[] InverseRealTaps(Complex[] spectrum, int nTaps)
    {
        // The clone leaves the caller's spectrum untouched.
        var work = (Complex[])spectrum.Clone();
        Fourier.Inverse(work, FourierOptions.AsymmetricScaling);
        var taps = new double[nTaps];
        for (var i = 0; i < nTaps; i++)
            taps[i] = work[i].Real;
        return taps;
    }

    private static void ApplyRegularization(double[] taps, int centerIndex)
    {
        for (var i = 0; i < taps.Length; i++)
        {
            if (i == centerIndex)
                continue;
            taps[i] *= (1.0 - RegularizationLambda);
        }
    }

    /// <summary>
    /// With strength 0.12 the centre becomes 0.982 × its value plus 0.018 × 0.994, a small pull
    /// toward 0.994.
    /// </summary>
    private static void EnforceCenterIdentityAnchor(double[] taps, int centerIndex, double strength)
    {
        var identityCenter = 1.0 - strength * 0.05;
        taps[centerIndex] = taps[centerIndex] * (1.0 - strength * 0.15)
                            + identityCenter * (strength * 0.15);
    }

    /// <summary>
    /// Scales all taps by one factor so the largest magnitude equals the limit, for example a peak
    /// of 1.25 gives a scale of 0.8. Shapes are kept, and small overshoots within 1e-12 are
    /// ignored.
    /// </summary>
    private static void LimitCoefficientsInPlace(double[] taps, double limit)
    {
        var max = taps.Max(v => Math.Abs(v));
        if (max <= limit + 1e-12)
            return;
        var scale = limit / max;
        for (var i = 0; i < taps.Length; i++)
            taps[i] *= scale;
    }

    /// <summary>
    /// Rewards difference from Identity (double weight) and correction RMS, and subtracts the phase
    /// error and three times the in-region ripple. Fewer than two in-band points count as 10 dB
    /// ripple, a 30-point penalty. A non-finite phase error scores negative infinity.
    /// </summary>
    private static double ScoreIteration(
        IReadOnlyList<double> tapsCentered,
        PhaseZeroFirPhaseReference.PreparedReference reference,
        PhaseRegionBounds region,
        double sampleRateHz,
        double strength)
    {
        var response = FirFrequencyResponse.Compute(FirDalvevoTapLayout.ToCausalLayout(tapsCentered), sampleRateHz, pointCount: 256);
        var phaseErr = MeasureRegionPhaseErrorDeg(
            response.FrequenciesHz, response.PhaseDegrees, reference, region, strength);
        var eff = ExportedFirEffectAnalyzer.Analyze(tapsCentered.ToArray(), sampleRateHz, region.LowHz, region.HighHz);
        var regionMag = CollectInBand(response.FrequenciesHz, response.MagnitudeDb, region.LowHz, region.HighHz);
        var magRipple = regionMag.Count > 1 ? regionMag.Max() - regionMag.Min() : 10.0;

        if (!double.IsFinite(phaseErr))
            return double.NegativeInfinity;

        return (eff.PhaseDiffVsIdentityRmsDegInRegion * 2.0)
               + eff.PhaseCorrectionRmsDegInRegion
               - phaseErr
               - magRipple * 3.0;
    }

    /// <summary>
    /// Band limits are inclusive, and non-finite values are dropped.
    /// </summary>
    private static List<double> CollectInBand(
        IReadOnlyList<double> freqs,
        IReadOnlyList<double> values,
        double lowHz,
        double highHz)
    {
        var outList = new List<double>();
        for (var i = 0; i < freqs.Count && i < values.Count; i++)
        {
            var f = freqs[i];
            if (f < lowHz || f > highHz)
                continue;
            var v = values[i];
            if (double.IsFinite(v))
                outList.Add(v);
        }

        return outList;
    }

    /// <summary>
    /// Moves along the shorter arc. From 170° toward −170° the wrapped difference is +20°, so t =
    /// 0.5 gives 180°. The result itself is not re-wrapped.
    /// </summary>
    private static double LerpAngle(double fromRad, double toRad, double t)
    {
        var diff = WrapRad(toRad - fromRad);
        return fromRad + diff * t;
    }

    private static double WrapRad(double rad)
    {
        while (rad > Math.PI)
            rad -= 2 * Math.PI;
        while (rad < -Math.PI)
            rad += 2 * Math.PI;
        return rad;
    }

    /// <summary>
    /// C# % keeps the sign, so 370 becomes 10 and −190 becomes 170 after the correction.
    /// </summary>
    private static double WrapDeg(double deg)
    {
        var w = deg % 360.0;
        if (w > 180)
            w -= 360;
        if (w < -180)
            w += 360;
        return w;
    }

    /// <summary>
    /// Returns the smallest power of two at or above n, and 1 for n ≤ 1.
    /// </summary>
    private static int NextPow2(int n)
    {
        var p = 1;
        while (p < n)
            p <<= 1;
        return p;
    }
}
