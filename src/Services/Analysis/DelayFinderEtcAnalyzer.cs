/*
 * Turns one sweep measurement into a DelayFinderState for display, holding the measured and
 * current delay, their difference, the equivalent air distance, polarity, trust text and an
 * energy-time curve. Build uses the gated impulse response when it is non-empty and the raw one
 * otherwise, and only derives ETC points and peak and noise figures when that buffer has more than
 * four samples. Trust passed in by the caller is used when given; otherwise it is evaluated from
 * the measurement. Filter-shape detection on the measured spectrum only changes the fallback
 * wording of the trust reason.
 */
using MineLix.Models;
using MineLix.Services.Ui;
using MineLix.Services.Measurement;

namespace MineLix.Services.Analysis;

public static class DelayFinderEtcAnalyzer
{
    /// <summary>
    /// Target ETC point count. BuildEtcPoints uses an integer-division stride, so the result can
    /// run to almost twice this: 1023 samples give stride 1 and all 1023 points.
    /// </summary>
    public const int MaxEtcPoints = 512;

    /// <summary>
    /// Spectra with more bins than this go through the display pipeline before filter-shape
    /// analysis, and smaller ones are copied unchanged.
    /// </summary>
    private const int MaxBinsForFilterShapeAnalysis = 8192;

    public sealed record BuildInput(
        SweepMeasurementResult? Measurement,
        double CurrentDelaySettingMs,
        bool IsDelayInserted,
        MeasuredDelayLockTrust InsertedTrust,
        DspElectronicLoopbackDiagnosticHelper.DelayCandidateTrust? CandidateTrust = null,
        DelayInsertSource InsertSource = DelayInsertSource.None);

    public static DelayFinderState Build(BuildInput input)
    {
        var result = input.Measurement;
        if (result == null)
            return DelayFinderState.Empty;

        var trust = input.CandidateTrust
            ?? DspElectronicLoopbackDiagnosticHelper.EvaluateDelayCandidateTrust(result);

        var measuredMs = result.TotalMeasuredDelayMs;
        // Current delay stays NaN unless a delay is inserted and its setting is finite, and that
        // NaN makes the delta NaN as well.
        var currentMs = input.IsDelayInserted && double.IsFinite(input.CurrentDelaySettingMs)
            ? input.CurrentDelaySettingMs
            : double.NaN;

        var deltaMs = input.IsDelayInserted && double.IsFinite(currentMs) && double.IsFinite(measuredMs)
            ? measuredMs - currentMs
            : double.NaN;

        double[]? impulse = result.GatedImpulseResponse is { Length: > 0 } gated
            ? gated
            : result.ImpulseResponse;
        // With four or fewer samples there is no ETC, and peak time, level and noise floor are all
        // reported as NaN.
        var hasIr = impulse is { Length: > 4 };
        IReadOnlyList<DelayFinderEtcPoint> etc = hasIr
            ? BuildEtcPoints(impulse!, result.SampleRate, MaxEtcPoints)
            : Array.Empty<DelayFinderEtcPoint>();

        double peakTimeMs;
        double peakLevelDb;
        double noiseFloorDb;
        string sourceNote;
        if (!hasIr)
        {
            peakTimeMs = double.NaN;
            peakLevelDb = double.NaN;
            noiseFloorDb = double.NaN;
            sourceNote = "No IR — using correlation delay only.";
        }
        else
        {
            (peakTimeMs, peakLevelDb, noiseFloorDb, sourceNote) =
                AnalyzePeak(impulse!, result.SampleRate, result.ImpulsePeakSampleIndex);
        }

        var polarity = MeasuredPolarityEvaluator.FormatDelayFinderPolarity(
            MeasuredPolarityEvaluator.Evaluate(result, result.AlignmentCorrelation));

        var distance = double.IsFinite(measuredMs)
            ? DelayFinderAcoustics.EquivalentAirDistanceMetersFromTotalDelayMs(measuredMs)
            : double.NaN;

        var (freqs, mags) = ResolveFilterAnalysisSpectrum(result);
        var shape = DspFilterShapeDetector.Analyze(freqs, mags);
        // A high-pass-like or a low-pass-like shape counts as an active filter for the trust
        // wording.
        var trustReason = BuildTrustReason(result, trust, input.InsertedTrust, shape.HpfLike || shape.LpfLike);
        var rejectReason = trust.IsTrustedCandidate ? string.Empty : trust.BlockReason;

        // DataSourceNote compares array references, so it names the gated IR only when the gated
        // buffer was the one chosen above.
        return new DelayFinderState
        {
            MeasuredDelayMs = measuredMs,
            CurrentDelaySettingMs = currentMs,
            DeltaDelayMs = deltaMs,
            EstimatedDistanceMeters = distance,
            Correlation = result.AlignmentCorrelation,
            Polarity = polarity,
            IsDelayCandidateTrusted = trust.IsTrustedCandidate,
            IsDelayInserted = input.IsDelayInserted,
            InsertedTrust = input.InsertedTrust,
            InsertSource = input.InsertSource,
            TrustReason = trustReason,
            RejectReason = rejectReason,
            PeakTimeMs = peakTimeMs,
            PeakLevelDb = peakLevelDb,
            NoiseFloorDb = noiseFloorDb,
            HasRealImpulseData = hasIr,
            DataSourceNote = hasIr
                ? $"ETC from {(impulse == result.GatedImpulseResponse ? "gated IR" : "IR")}. {sourceNote}"
                : "TODO: no IR buffer — MeasuredDelayMs from cross-correlation only.",
            EtcPoints = etc
        };
    }

    /// <summary>
    /// Returns copies of the raw arrays when they are small enough; otherwise it returns the arrays
    /// built by the display pipeline.
    /// </summary>
    private static (double[] FrequenciesHz, double[] MagnitudeDb) ResolveFilterAnalysisSpectrum(SweepMeasurementResult result)
    {
        if (result.FrequenciesHz.Length <= MaxBinsForFilterShapeAnalysis)
        {
            return (result.FrequenciesHz.ToArray(), result.MagnitudeDb.ToArray());
        }

        var display = SpectrumPlotDisplayPipeline.BuildDisplaySpectrum(
            result.FrequenciesHz,
            result.MagnitudeDb);
        return (display.FrequenciesHz, display.MagnitudeDb);
    }

    /// <summary>
    /// Gives each kept sample's level in dB relative to the buffer's largest absolute value, so the
    /// peak sits at 0 dB. The 1e-18 floor keeps silent samples out of Log10(0). Returns an empty
    /// list for an empty buffer, a non-positive sample rate or an all-near-zero buffer.
    /// </summary>
    internal static IReadOnlyList<DelayFinderEtcPoint> BuildEtcPoints(
        IReadOnlyList<double> impulse,
        double sampleRateHz,
        int maxPoints)
    {
        if (impulse.Count == 0 || sampleRateHz <= 0)
            return Array.Empty<DelayFinderEtcPoint>();

        var peak = 0.0;
        for (var i = 0; i < impulse.Count; i++)
            peak = Math.Max(peak, Math.Abs(impulse[i]));

        if (peak <= 1e-18)
            return Array.Empty<DelayFinderEtcPoint>();

        // For example, 4096 samples with maxPoints 512 give stride 8, so every 8th sample is kept;
        // at 48 kHz, index 480 maps to 10 ms.
        var stride = Math.Max(1, impulse.Count / maxPoints);
        var points = new List<DelayFinderEtcPoint>(Math.Min(maxPoints, impulse.Count));

        for (var i = 0; i < impulse.Count; i += stride)
        {
            var timeMs = i / sampleRateHz * 1000.0;
            var db = 20.0 * Math.Log10(Math.Max(Math.Abs(impulse[i]), 1e-18) / peak);
            points.Add(new DelayFinderEtcPoint(timeMs, db));
        }

        return points;
    }

    /// <summary>
    /// Expects a non-empty buffer, because impulse[peakIdx] is read unconditionally. The hint is
    /// used when it is in range; otherwise a scan keeps the first largest absolute value. The peak
    /// level is always 0 dB because levels are relative to the peak itself.
    /// </summary>
    internal static (double PeakTimeMs, double PeakLevelDb, double NoiseFloorDb, string Note)
        AnalyzePeak(IReadOnlyList<double> impulse, double sampleRateHz, int peakIndexHint)
    {
        var peakIdx = peakIndexHint;
        if (peakIdx < 0 || peakIdx >= impulse.Count)
        {
            peakIdx = 0;
            double v = 0;
            for (var i = 0; i < impulse.Count; i++)
            {
                var a = Math.Abs(impulse[i]);
                if (a > v)
                {
                    v = a;
                    peakIdx = i;
                }
            }
        }

        var peakAbs = Math.Abs(impulse[peakIdx]);
        var peakLevelDb = 0.0;
        // Skips max(8, Count/8) samples past the peak, clamped to the last index, so the tail
        // always holds at least one sample. With 4800 samples and the peak at 100, the tail starts
        // at 700.
        var tailStart = Math.Min(impulse.Count - 1, peakIdx + Math.Max(8, impulse.Count / 8));
        var tailVals = new List<double>();
        for (var i = tailStart; i < impulse.Count; i++)
            tailVals.Add(Math.Abs(impulse[i]));

        tailVals.Sort();
        // Takes the median absolute tail value, which is the upper middle element when the count
        // is even.
        var noiseLinear = tailVals.Count > 0 ? tailVals[tailVals.Count / 2] : 1e-12;
        var noiseFloorDb = 20.0 * Math.Log10(Math.Max(noiseLinear, 1e-18) / Math.Max(peakAbs, 1e-18));
        var peakTimeMs = peakIdx / sampleRateHz * 1000.0;

        return (peakTimeMs, peakLevelDb, noiseFloorDb, $"IR peak @ {peakTimeMs:0.##} ms in analysis window.");
    }

    /// <summary>
    /// The checks run in priority order. An inserted Trusted or ManualLab lock overrides the
    /// candidate evaluation, a blocked candidate returns its block reason, and only then do the
    /// correlation strength and the filter hint choose the message.
    /// </summary>
    private static string BuildTrustReason(
        SweepMeasurementResult result,
        DspElectronicLoopbackDiagnosticHelper.DelayCandidateTrust trust,
        MeasuredDelayLockTrust insertedTrust,
        bool filterDetected)
    {
        if (insertedTrust == MeasuredDelayLockTrust.Trusted)
        {
            return "Delay trusted.";
        }

        if (insertedTrust == MeasuredDelayLockTrust.ManualLab)
        {
            return "Delay manually locked — official FIR locked until re-measure.";
        }

        if (!trust.IsTrustedCandidate)
        {
            return trust.BlockReason;
        }

        if (AlignmentCorrelationSemantics.IsDelayStrengthPass(result.AlignmentCorrelation))
        {
            return "Candidate trusted — Insert will lock as Trusted.";
        }

        if (AcousticDelayInsertGate.IsLabCorrelation(result.AlignmentCorrelation))
        {
            return "Delay estimate usable for Lab Insert — " +
                   AlignmentCorrelationSemantics.FormatBelowThresholdMessage(result.AlignmentCorrelation);
        }

        return filterDetected
            ? "DSP filter active: phase rotation remains; delay slope removed after Insert."
            : "Measure valid — review correlation before Insert.";
    }
}
