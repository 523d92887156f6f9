/*
 * Grades a finished sweep measurement as Valid, Warning or Invalid for magnitude, phase and
 * overall. It uses levels frozen during capture and the deconvolved transfer function, not meters
 * read after the sweep stops. Evaluate first resolves the during-sweep levels and classifies every
 * frequency bin into a reason mask with counts and band percentiles. It then runs ordered gates:
 * capture level, IR peak, spectral evidence, alignment correlation and preferred lab level. Build
 * packs all counts and verdicts into a snapshot, and IsInvariantToLivePostSweepMeters runs
 * Evaluate twice to confirm that live meters cannot change that verdict.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using MineLix.Models;
using MineLix.Services.Ui;

namespace MineLix.Services.Measurement;

/// <summary>
/// v1.3.4: decides validity from CAPTURED buffers and deconvolution — NOT from post-sweep live meters.
/// REF floor is internal white noise (~-160 dBFS) — never block solely because internal REF live meter is low.
/// </summary>
public static class SweepPostAnalysisQualityEvaluator
{
    /// <summary>
    /// Default analysis band of 50 Hz to 20 kHz, used when EvaluateInput does not override
    /// SweepStartHz or SweepEndHz.
    /// </summary>
    public const double DefaultSweepStartHz = 50.0;
    public const double DefaultSweepEndHz = 20000.0;
    public const double FullBandSweepStartHz = 20.0;

    /// <summary>Below this in the analysis band, bins are NOT used as evidence for analysis/Target.</summary>
    public const double AbsoluteFloorDb = -120.0;

    public const double NearFloorEpsilonDb = 1.5;
    /// <summary>
    /// A bin inside the clamped 200 Hz to 16 kHz evidence band counts as absolute evidence only
    /// when its finite magnitude is strictly above -110 dB.
    /// </summary>
    public const double MinAbsoluteEvidenceDb = -110.0;
    /// <summary>
    /// With fewer than 16 evidence bins, magnitude drops to Warning. It drops to Invalid when the
    /// valid-bin ratio is also below 0.12.
    /// </summary>
    public const int MinEvidenceBins = 16;
    public const double MinValidBinRatio = 0.12;

    /// <summary>IR totally dead → magnitude invalid.</summary>
    public const double MinIrPeakLinear = 1e-9;

    /// <summary>
    /// Phase grading by alignment correlation: NaN or below 0.058 is Invalid, 0.058 up to just
    /// under 0.20 is Warning, and 0.20 or more stays Valid. For example, 0.10 gives Warning.
    /// </summary>
    public const double PhaseTrustedCorrelation = 0.20;
    public const double PhasePublishCorrelation = 0.058;
    /// <summary>
    /// A UsedSampleCount of zero skips this check. Only counts from 1 to 1023 end evaluation early
    /// as too short.
    /// </summary>
    public const int MinUsedSampleCount = 1024;

    /// <summary>MIC lab peak soft warn (dBFS). v1.3.2: permissive.</summary>
    public const double MicLabPeakMinDbfs = -55.0;

    public const double MicHardFailPeakDbfs = -70.0;

    /// <summary>Captured REF in External mode must not be floor-heavy/missing.</summary>
    public const double ExternalRefHardFailPeakDbfs = -70.0;

    /// <summary>
    /// Immutable input record, so the invariant probe can copy it with changed live-meter fields.
    /// The live meters default to NaN, which makes the internal-REF live-meter warning condition
    /// false.
    /// </summary>
    public sealed record EvaluateInput(
        SweepMeasurementResult Result,
        bool ReferenceIsInternal,
        SweepCaptureLevelSnapshot? CaptureSnapshot = null,
        SweepCorrelationDiagnostics? Diagnostics = null,
        double SweepStartHz = DefaultSweepStartHz,
        double SweepEndHz = DefaultSweepEndHz,
        double MicLiveRmsAfterSweepDbfs = double.NaN,
        double RefLiveRmsAfterSweepDbfs = double.NaN,
        string SessionId = "",
        bool IgnoreLiveMetersForValidity = true);

    /// <summary>v1.6.3: analysis start Hz (capped DC-safe floor when LF protection on).</summary>
    public static double ResolveSweepStartHz(SweepQuality quality) =>
        SweepFrequencyRangePolicy.ResolveAnalysisStartHz(quality);

    /// <summary>
    /// Returns a snapshot from EmptyInvalid when Result is null. That snapshot carries only
    /// session, reference mode, live meters and Invalid verdicts, with no levels or bin counts.
    /// </summary>
    public static SweepPostAnalysisQualitySnapshot Evaluate(EvaluateInput input)
    {
        if (input.Result is null)
        {
            return EmptyInvalid(input, SweepPostAnalysisFailureReason.NoAnalysisResult, "No analysis result.");
        }

        var result = input.Result;
        // Levels come from the first source reporting success: correlation diagnostics, then the
        // capture snapshot, then the result itself. They are never taken from the live meters.
        var (micRms, micPeak, refRms, refPeak) = ResolveFrozenLevels(input);
        var liveMic = input.MicLiveRmsAfterSweepDbfs;
        var liveRef = input.RefLiveRmsAfterSweepDbfs;

        var warnings = new List<string>();
        var reason = SweepPostAnalysisFailureReason.None;
        var msg = string.Empty;

        // This early exit returns an empty bin mask, zero counts and NaN percentiles, and marks
        // all three validities Invalid.
        if (result.UsedSampleCount > 0 && result.UsedSampleCount < MinUsedSampleCount)
        {
            return Build(
                input,
                result,
                micRms,
                micPeak,
                refRms,
                refPeak,
                liveMic,
                liveRef,
                Array.Empty<SweepBinInvalidReason>(),
                0,
                0,
                0,
                0,
                0,
                0,
                0,
                double.NaN,
                double.NaN,
                double.NaN,
                SweepValidityKind.Invalid,
                SweepValidityKind.Invalid,
                SweepValidityKind.Invalid,
                SweepPostAnalysisFailureReason.CaptureTooShort,
                "Capture too short.",
                warnings);
        }

        // Classifies each bin once. The counters fill the snapshot, and the mask is published as
        // BinReasons.
        var mask = BuildBinMask(result, input.SweepStartHz, input.SweepEndHz, out var total, out var evaluated, out var valid, out var nonFinite, out var outsideBandBins, out var snrLow, out var micPowerLow, out var refPowerLow);
        // Share of in-band bins judged valid, for example 30 valid of 300 evaluated gives 0.10. It
        // is 0 when no bin falls in the band.
        var validRatio = evaluated > 0 ? valid / (double)evaluated : 0.0;
        // Percentiles cover every finite in-band magnitude, including bins the mask marks as
        // SnrTooLow or MeasurementPowerTooLow.
        var (p10, median, p90) = PercentilesInBand(result, input.SweepStartHz, input.SweepEndHz);

        var magValidity = SweepValidityKind.Valid;
        var phaseValidity = SweepValidityKind.Valid;

        // v1.3.4: Internal REF path — REF = generated sweep copy; captured REF RMS ~-160 dBFS is EXPECTED.
        // Do NOT use LooksFloorHeavyNormalizedStyle() for internal REF validity — it cannot distinguish
        // floor noise from a correct mic-only response on a quiet room.

        // MIC must be audible IN THE SWEEP — live Analyze meter AFTER sweep is not used for validity.
        if (!double.IsFinite(micPeak) || micPeak < -70.0)
        {
            // A NaN peak means no positive linear level was found in any source. It fails here
            // just like a quiet mic below -70 dBFS.
            magValidity = SweepValidityKind.Invalid;
            reason = SweepPostAnalysisFailureReason.MicCaptureMissingOrLow;
            msg = "MIC trong thời gian sweep quá yếu — kiểm tra gain mic / routing (không dùng meter sau khi sweep tắt).";
        }
        else if (!input.ReferenceIsInternal && (!double.IsFinite(refPeak) || refPeak < -70.0))
        {
            // Reached only in External mode. For an internal reference refPeak is NaN by
            // construction, so this branch could not apply to it.
            magValidity = SweepValidityKind.Invalid;
            reason = SweepPostAnalysisFailureReason.ExternalReferenceMissingOrLow;
            msg = "Captured REF trong thời gian sweep quá yếu hoặc thiếu (External mode).";
        }
        else if (input.ReferenceIsInternal && double.IsFinite(liveRef) && liveRef < -100.0 && magValidity == SweepValidityKind.Valid)
        {
            // Informational only: a very low live REF reading in internal mode never changes
            // validity.
            warnings.Add("Internal REF live meter ignored (generated reference).");
        }

        // Runs only if the capture gates passed, so an earlier reason and message are never
        // overwritten by the IR check.
        if (magValidity != SweepValidityKind.Invalid && result.DeconvolvedIrPeak < MinIrPeakLinear)
        {
            magValidity = SweepValidityKind.Invalid;
            reason = SweepPostAnalysisFailureReason.IrPeakTooWeak;
            msg = "IR peak quá yếu sau deconvolution.";
        }

        if (magValidity != SweepValidityKind.Invalid)
        {
            // Evidence is counted over the analysis band clamped to 200 Hz to 16 kHz,
            // independently of the bin mask.
            var evidenceAnalysis = CountAbsoluteEvidenceBins(result, input.SweepStartHz, input.SweepEndHz);
            const double minCoverageRatio = 0.12;
            if (evidenceAnalysis < MinEvidenceBins && validRatio < minCoverageRatio)
            {
                // v1.3.2: low coverage in analysis band — do NOT use TF dB floor as synonym for invalid magnitude.
                magValidity = SweepValidityKind.Invalid;
                // The majority of non-finite bins points to the MIC. For example, 101 NaN bins out
                // of 200 evaluated gives MicSpectralCoverageLow, while 100 gives
                // StimulusCoverageLow.
                reason = nonFinite > evaluated * 0.5
                    ? SweepPostAnalysisFailureReason.MicSpectralCoverageLow
                    : SweepPostAnalysisFailureReason.StimulusCoverageLow;
                msg = "Phổ trong dải sweep không đủ bin tin cậy (SNR/coverage) — không phải vì TF absolute lệch 0 dB.";
            }
            else if (evidenceAnalysis < MinEvidenceBins)
            {
                // Thin evidence alone, while coverage is still at least 0.12, only degrades
                // magnitude and keeps it publishable.
                magValidity = SweepValidityKind.Warning;
                warnings.Add("Spectral evidence thin in analysis band.");
                if (reason == SweepPostAnalysisFailureReason.None)
                {
                    reason = SweepPostAnalysisFailureReason.MicSpectralCoverageLow;
                    msg = "Độ phủ phổ MIC trong dải sweep thấp — preview.";
                }
            }
        }

        // This check only adds a warning and never changes validity. It runs only for the
        // ramp-compensated absolute transfer-function display mode.
        if (result.MagnitudeDisplayMode == SweepMagnitudeDisplayMode.AbsoluteTransferFunctionRampCompensated &&
            AcousticResponseQualityGateHelperProxy.LooksFloorHeavyNormalizedStyle(result.MagnitudeDb))
        {
            // Legacy DSP gate: many deep bins — OK only if captures/SNR say otherwise above.
            warnings.Add("Absolute TF has many deep bins — not SoftRMS floor; magnitude kept when capture/SNR OK.");
        }

        // Phase is judged solely on the alignment correlation stored in the result.
        var corr = result.AlignmentCorrelation;
        if (!double.IsFinite(corr) || corr < PhasePublishCorrelation)
        {
            phaseValidity = SweepValidityKind.Invalid;
            // The phase reason is recorded only when magnitude survived. If magnitude is already
            // Invalid, its reason stays primary and no phase warning is added.
            if (magValidity != SweepValidityKind.Invalid)
            {
                if (reason == SweepPostAnalysisFailureReason.None)
                {
                    reason = SweepPostAnalysisFailureReason.AlignmentConfidenceLow;
                    msg = "Magnitude đã đo được; alignment chưa đủ tin cậy để hiển thị phase.";
                }

                warnings.Add("Phase confidence low — magnitude still published.");
            }
        }
        else if (corr < PhaseTrustedCorrelation)
        {
            // Moderate correlation keeps phase visible but flagged. The reason is set only if no
            // earlier gate chose one.
            phaseValidity = SweepValidityKind.Warning;
            warnings.Add("Độ tin cậy phase thấp.");
            if (reason == SweepPostAnalysisFailureReason.None)
            {
                reason = SweepPostAnalysisFailureReason.PhaseConfidenceLow;
                msg = "Magnitude đã đo được; phase chưa đủ độ tin cậy.";
            }
        }

        // Soft gate for a mic peak between -70 and -55 dBFS. A NaN peak fails the comparison, but
        // such a capture is already Invalid above.
        if (micPeak < MicLabPeakMinDbfs && magValidity == SweepValidityKind.Valid)
        {
            magValidity = SweepValidityKind.Warning;
            warnings.Add("MIC during-sweep level below preferred lab range.");
        }

        // Magnitude Invalid makes the whole result Invalid, while any phase problem only yields an
        // overall Warning.
        var overall = CombineOverall(magValidity, phaseValidity);
        if (overall == SweepValidityKind.Valid)
        {
            // Ensures a Valid snapshot never carries a failure reason or message left by an
            // intermediate gate.
            reason = SweepPostAnalysisFailureReason.None;
            msg = string.Empty;
        }
        else if (string.IsNullOrWhiteSpace(msg) && reason != SweepPostAnalysisFailureReason.None)
        {
            // The enum name serves as the message when a reason was set without its own text.
            msg = reason.ToString();
        }

        return Build(
            input,
            result,
            micRms,
            micPeak,
            refRms,
            refPeak,
            liveMic,
            liveRef,
            mask,
            total,
            evaluated,
            valid,
            refPowerLow,
            micPowerLow,
            snrLow,
            nonFinite,
            p10,
            median,
            p90,
            magValidity,
            phaseValidity,
            overall,
            reason,
            msg,
            warnings,
            outsideBandBins);
    }

    /// <summary>
    /// Mapping: magnitude Invalid gives Invalid whatever the phase. Magnitude Warning, or phase
    /// Warning or Invalid, gives Warning. Only Valid with Valid gives Valid.
    /// </summary>
    private static SweepValidityKind CombineOverall(SweepValidityKind mag, SweepValidityKind phase)
    {
        if (mag == SweepValidityKind.Invalid)
        {
            return SweepValidityKind.Invalid;
        }

        if (mag == SweepValidityKind.Warning || phase == SweepValidityKind.Invalid || phase == SweepValidityKind.Warning)
        {
            return SweepValidityKind.Warning;
        }

        return SweepValidityKind.Valid;
    }

    private static (double MicRms, double MicPeak, double RefRms, double RefPeak) ResolveFrozenLevels(EvaluateInput input)
    {
        var diag = input.Diagnostics;
        // Diagnostics already hold dBFS values, so no conversion is needed. The REF values are
        // passed through even in internal mode.
        if (diag is { Success: true })
        {
            return (diag.MicRmsDbfs, diag.MicPeakDbfs, diag.RefRmsDbfs, diag.RefPeakDbfs);
        }

        var cap = input.CaptureSnapshot;
        if (cap is { Success: true })
        {
            // In internal mode the REF levels become NaN, because the captured reference is not
            // meaningful evidence there.
            return (
                LinearToDbfs(cap.MicRmsLinear),
                LinearToDbfs(cap.MicPeakLinear),
                input.ReferenceIsInternal ? double.NaN : LinearToDbfs(cap.RefRmsLinear),
                input.ReferenceIsInternal ? double.NaN : LinearToDbfs(cap.RefPeakLinear));
        }

        var r = input.Result;
        if (r is not null)
        {
            return (
                LinearToDbfs(r.MicRmsLinear),
                LinearToDbfs(r.MicPeakLinear),
                input.ReferenceIsInternal ? double.NaN : LinearToDbfs(r.RefRmsLinear),
                input.ReferenceIsInternal ? double.NaN : LinearToDbfs(r.RefPeakLinear));
        }

        // With no source at all, micPeak is NaN and Evaluate's first capture gate marks magnitude
        // Invalid.
        return (double.NaN, double.NaN, double.NaN, double.NaN);
    }

    private static double LinearToDbfs(double linear)
    {
        // Zero, negative, NaN and infinite inputs all yield NaN rather than minus infinity. For
        // example, 0.01 gives -40 dBFS.
        if (!(linear > 0.0) || !double.IsFinite(linear))
        {
            return double.NaN;
        }

        return 20.0 * Math.Log10(linear);
    }

    private static SweepBinInvalidReason[] BuildBinMask(
        SweepMeasurementResult result,
        double sweepStartHz,
        double sweepEndHz,
        out int total,
        out int evaluated,
        out int valid,
        out int nonFinite,
        out int outside,
        out int snrLow,
        out int micPowerLow,
        out int refPowerLow)
    {
        // Only the paired prefix of frequencies and magnitudes is examined, and extra entries in
        // the longer array are ignored.
        var bins = Math.Min(result.FrequenciesHz.Length, result.MagnitudeDb.Length);
        total = bins;
        evaluated = 0;
        valid = 0;
        nonFinite = 0;
        outside = 0;
        snrLow = 0;
        micPowerLow = 0;
        refPowerLow = 0;

        var mask = new SweepBinInvalidReason[bins];
        // Coherence is consulted only when its length equals the paired bin count. Otherwise every
        // deep bin is labelled MeasurementPowerTooLow.
        var hasCoherence = result.MagnitudeCoherenceGamma2.Length == bins;

        for (var i = 0; i < bins; i++)
        {
            var hz = result.FrequenciesHz[i];
            // Both band edges are inclusive, and a non-finite frequency is treated as outside the
            // band.
            if (!double.IsFinite(hz) || hz < sweepStartHz || hz > sweepEndHz)
            {
                mask[i] = SweepBinInvalidReason.FrequencyOutsideAnalysisBand;
                outside++;
                continue;
            }

            // Evaluated counts every in-band bin, including non-finite ones, so it is the
            // denominator of the valid ratio.
            evaluated++;
            var db = result.MagnitudeDb[i];
            if (!double.IsFinite(db))
            {
                mask[i] = SweepBinInvalidReason.NonFiniteTransfer;
                nonFinite++;
                continue;
            }

            // Deep bins at or below -118.5 dB are split by coherence. For example, -119 dB with
            // gamma² 0.10 is SnrTooLow, and with gamma² 0.40 it is MeasurementPowerTooLow.
            if (db <= -118.5)
            {
                // v1.4.0: distinguish SNR-dead from MIC-power-dead using coherence.
                // H1 noise-floor bins: low gamma², heavily negative TF → SnrTooLow.
                // Room noise at extreme HF: high gamma² + extreme MIC RMS boost → MeasurementPowerTooLow.
                if (hasCoherence && result.MagnitudeCoherenceGamma2[i] < 0.15)
                {
                    mask[i] = SweepBinInvalidReason.SnrTooLow;
                    snrLow++;
                }
                else
                {
                    mask[i] = SweepBinInvalidReason.MeasurementPowerTooLow;
                    micPowerLow++;
                }

                continue;
            }

            // A shallower bin is still rejected when coherence is nearly absent. For example, -90
            // dB with gamma² 0.03 is SnrTooLow, while -70 dB with the same coherence stays valid.
            if (hasCoherence && result.MagnitudeCoherenceGamma2[i] < 0.05 && db < -80.0)
            {
                mask[i] = SweepBinInvalidReason.SnrTooLow;
                snrLow++;
                continue;
            }

            // Only bins that pass every test count toward ValidBins.
            mask[i] = SweepBinInvalidReason.Valid;
            valid++;
        }

        return mask;
    }

    private static int CountAbsoluteEvidenceBins(SweepMeasurementResult result, double sweepStartHz, double sweepEndHz)
    {
        // With the default band of 50 Hz to 20 kHz, evidence is taken from 200 Hz to 16 kHz. If
        // the sweep band is narrower, the narrower edges apply.
        var lo = Math.Max(200.0, sweepStartHz);
        var hi = Math.Min(16000.0, sweepEndHz);
        var count = 0;
        var n = Math.Min(result.FrequenciesHz.Length, result.MagnitudeDb.Length);
        for (var i = 0; i < n; i++)
        {
            var f = result.FrequenciesHz[i];
            if (f < lo || f > hi)
            {
                continue;
            }

            var db = result.MagnitudeDb[i];
            // Only finite magnitudes above -110 dB count, and a bin at exactly -110 dB does not.
            if (double.IsFinite(db) && db > MinAbsoluteEvidenceDb)
            {
                count++;
            }
        }

        return count;
    }

    private static (double P10, double Median, double P90) PercentilesInBand(
        SweepMeasurementResult result,
        double sweepStartHz,
        double sweepEndHz)
    {
        var samples = new List<double>();
        var n = Math.Min(result.FrequenciesHz.Length, result.MagnitudeDb.Length);
        for (var i = 0; i < n; i++)
        {
            var f = result.FrequenciesHz[i];
            var db = result.MagnitudeDb[i];
            if (!double.IsFinite(db) || f < sweepStartHz || f > sweepEndHz)
            {
                continue;
            }

            samples.Add(db);
        }

        if (samples.Count == 0)
        {
            return (double.NaN, double.NaN, double.NaN);
        }

        // Sorting is required because Percentile indexes directly into an ascending list.
        samples.Sort();
        return (
            Percentile(samples, 0.10),
            Percentile(samples, 0.50),
            Percentile(samples, 0.90));
    }

    private static double Percentile(IReadOnlyList<double> sorted, double p)
    {
        if (sorted.Count == 0)
        {
            return double.NaN;
        }

        // Nearest-rank index with the default rounding to even. For 11 samples, p=0.10 gives index
        // 1. For 6 samples, the median position 2.5 rounds to index 2.
        var idx = (int)Math.Clamp(Math.Round(p * (sorted.Count - 1)), 0, sorted.Count - 1);
        return sorted[idx];
    }

    private static SweepPostAnalysisQualitySnapshot EmptyInvalid(
        EvaluateInput input,
        SweepPostAnalysisFailureReason reason,
        string message)
    {
        // Level, bin and percentile fields are left at their initializer defaults, since no
        // analysis data existed.
        return new SweepPostAnalysisQualitySnapshot
        {
            SessionId = input.SessionId,
            ReferenceIsInternal = input.ReferenceIsInternal,
            MicLiveRmsAfterSweepDbfs = input.MicLiveRmsAfterSweepDbfs,
            RefLiveRmsAfterSweepDbfs = input.RefLiveRmsAfterSweepDbfs,
            MagnitudeValidity = SweepValidityKind.Invalid,
            PhaseValidity = SweepValidityKind.Invalid,
            OverallValidity = SweepValidityKind.Invalid,
            PrimaryFailureReason = reason,
            PrimaryFailureMessage = message
        };
    }

    private static SweepPostAnalysisQualitySnapshot Build(
        EvaluateInput input,
        SweepMeasurementResult result,
        double micRms,
        double micPeak,
        double refRms,
        double refPeak,
        double liveMic,
        double liveRef,
        SweepBinInvalidReason[] mask,
        int total,
        int evaluated,
        int valid,
        int refPowerLow,
        int micPowerLow,
        int snrLow,
        int nonFinite,
        double p10,
        double median,
        double p90,
        SweepValidityKind mag,
        SweepValidityKind phase,
        SweepValidityKind overall,
        SweepPostAnalysisFailureReason primary,
        string primaryMessage,
        List<string> warnings,
        int outsideBandBins = 0)
    {
        // ValidBinRatio is recomputed from the counts, so the too-short path with zero evaluated
        // bins reports 0.
        return new SweepPostAnalysisQualitySnapshot
        {
            SessionId = input.SessionId,
            ReferenceIsInternal = input.ReferenceIsInternal,
            MicRmsDuringSweepDbfs = micRms,
            MicPeakDuringSweepDbfs = micPeak,
            RefRmsDuringSweepDbfs = refRms,
            RefPeakDuringSweepDbfs = refPeak,
            MicLiveRmsAfterSweepDbfs = liveMic,
            RefLiveRmsAfterSweepDbfs = liveRef,
            AlignmentConfidence = result.AlignmentCorrelation,
            AlignmentDelaySamples = result.AlignmentDelaySamplesRefined,
            TotalBins = total,
            EvaluatedBins = evaluated,
            ValidBins = valid,
            ValidBinRatio = evaluated > 0 ? valid / (double)evaluated : 0.0,
            RefPowerLowBins = refPowerLow,
            MicPowerLowBins = micPowerLow,
            SnrLowBins = snrLow,
            NonFiniteBins = nonFinite,
            OutsideBandBins = outsideBandBins,
            MagnitudeMedianDb = median,
            MagnitudePercentile10Db = p10,
            MagnitudePercentile90Db = p90,
            MagnitudeValidity = mag,
            PhaseValidity = phase,
            OverallValidity = overall,
            PrimaryFailureReason = primary,
            PrimaryFailureMessage = primaryMessage,
            Warnings = warnings.ToArray(),
            BinReasons = mask
        };
    }

    /// <summary>
    /// Invariant probe for v1.3.4+: identical captures must not change POSTSWEEP verdict
    /// when only post-sweep live REF/MIC meters change.
    /// </summary>
    public static bool IsInvariantToLivePostSweepMeters(EvaluateInput baseInput)
    {
        // Two extreme sets of live meters are applied to an otherwise identical input, one near
        // silence and one loud.
        var a = Evaluate(baseInput with
        {
            MicLiveRmsAfterSweepDbfs = -120.0,
            RefLiveRmsAfterSweepDbfs = -120.0
        });

        var b = Evaluate(baseInput with
        {
            MicLiveRmsAfterSweepDbfs = -28.0,
            RefLiveRmsAfterSweepDbfs = -20.0
        });

        // Compares only verdicts, valid-bin count and reason. Messages and warnings may
        // legitimately differ, for example the internal-REF live-meter warning.
        return a.OverallValidity == b.OverallValidity
               && a.MagnitudeValidity == b.MagnitudeValidity
               && a.PhaseValidity == b.PhaseValidity
               && a.ValidBins == b.ValidBins
               && a.PrimaryFailureReason == b.PrimaryFailureReason;
    }

    /// <summary>
    /// Private helper used only for the warning in Evaluate.
    /// </summary>
    private static class AcousticResponseQualityGateHelperProxy
    {
        /// <summary>
        /// Legacy / Flatness DSP floor detector. Only used for QA warnings,
        /// NOT for SweepPostAnalysis magnitude validity.
        /// </summary>
        public static bool LooksFloorHeavyNormalizedStyle(IReadOnlyList<double> db)
        {
            // Fewer than 16 values are treated as floor-heavy outright.
            if (db.Count < 16)
            {
                return true;
            }

            var finite = 0;
            var deep = 0;
            for (var i = 0; i < db.Count; i++)
            {
                var v = db[i];
                if (!double.IsFinite(v))
                {
                    continue;
                }

                finite++;
                if (v <= -118.0)
                {
                    deep++;
                }
            }

            // The response is floor-heavy when more than 10% of its values are non-finite.
            if (finite < db.Count * 0.9)
            {
                return true;
            }

            // The deep share is measured against all values, not only finite ones. For example, 90
            // deep values out of 100 returns true.
            return deep >= db.Count * 0.9;
        }
    }
}
