/*
 * Analyzes a cable test sweep. It aligns a captured mono recording to the reference sweep that was
 * played, then measures level, noise, SNR, signed correlation and per-band gain. It combines these
 * into one CableSweepTestResult with an overall verdict. Analyze picks a delay, either from
 * FindBestDelay or, in ExternalDsp mode, from one of the DSP delay helpers. It then cuts the
 * aligned window with ExtractAligned and runs the RMS, peak and noise helpers, the external
 * transfer and quality analyzers, and the status resolvers in that order. The class holds no
 * state; every method is static and reads only its arguments.
 */
using MineLix.Models;
using MineLix.Services.Diagnostics;

namespace MineLix.Services.CableTest;

public static class CableSweepTestService
{
    /// <summary>
    /// Every plan built by ResolvePlan uses this level and the default duration. Analyze passes
    /// LevelDbFs on to the out/in meter checks and the weak-level gate.
    /// </summary>
    public const double DefaultSweepLevelDbFs = -12.0;
    public const double DefaultDurationSeconds = 2.5;
    public const double CaptureTailSeconds = 0.65;
    private const double NoSignalRmsDbFs = -60.0;
    private const double WeakMarginBelowPlaybackDb = 20.0;
    /// <summary>
    /// A captured peak above this level, for example -2 dBFS, marks the level Hot, and Hot takes
    /// precedence over Weak.
    /// </summary>
    private const double HotPeakDbFs = -3.0;
    private const double MinCorrelation = 0.12;
    /// <summary>
    /// Correlation strictly below -0.25 sets the phase to Reverse; a weaker negative value such as
    /// -0.2 still counts as Normal.
    /// </summary>
    private const double ReverseCorrelation = -0.25;
    private const double MinSnrDb = 15.0;
    /// <summary>
    /// This is a linear capture-to-reference amplitude ratio, about -12 dB. A raw FFT band whose
    /// ratio falls below it counts as lost.
    /// </summary>
    private const double BandLossRatio = 0.25;

    /// <summary>
    /// Analyze reads StartHz and EndHz as the band for the transfer analysis, and LevelDbFs for the
    /// level gates.
    /// </summary>
    public sealed record SweepPlan(double StartHz, double EndHz, double DurationSeconds, double LevelDbFs);

    /// <summary>
    /// Speaker12 sweeps 50 Hz to 18 kHz, while ExternalDsp and every other mode sweep 20 Hz to 20
    /// kHz. Only the frequency range differs between modes.
    /// </summary>
    public static SweepPlan ResolvePlan(CableTestMode mode) =>
        mode switch
        {
            CableTestMode.Speaker12 => new SweepPlan(50, 18000, DefaultDurationSeconds, DefaultSweepLevelDbFs),
            CableTestMode.ExternalDsp => new SweepPlan(20, 20000, DefaultDurationSeconds, DefaultSweepLevelDbFs),
            _ => new SweepPlan(20, 20000, DefaultDurationSeconds, DefaultSweepLevelDbFs),
        };

    /// <summary>
    /// Rescales the buffer in place so that its largest absolute sample across all channels lands
    /// on the target peak. One shared scale factor keeps the level ratios between channels
    /// unchanged.
    /// </summary>
    public static void ScaleInterleavedToPeakDbFs(float[] interleaved, double targetPeakDbFs)
    {
        if (interleaved.Length == 0)
        {
            return;
        }

        double peak = 0;
        foreach (float s in interleaved)
        {
            peak = Math.Max(peak, Math.Abs(s));
        }

        // An empty or effectively silent buffer (peak below 1e-9) is left untouched, since
        // dividing by such a peak would produce a huge gain.
        if (peak < 1e-9)
        {
            return;
        }

        // With the constant equal to 20, this is the dB-to-amplitude conversion 10^(dB/20). For
        // -12 dBFS it gives about 0.251, so a buffer peaking at 0.5 gets a scale of about 0.502.
        double target = Math.Pow(10.0, targetPeakDbFs / WeakMarginBelowPlaybackDb);
        double scale = target / peak;
        for (int i = 0; i < interleaved.Length; i++)
        {
            interleaved[i] *= (float)scale;
        }
    }

    /// <param name="interfaceBaselineDelayMs">From REF↔REF bench (RMS/2ch capture): REF↔MIC minus BENCH = RAW − actual interface.</param>
    /// <param name="capturedRefMono">Matching REF↔REF roundtrip channel (REF out → REF ADC); optional alternative baseline when bench column unavailable.</param>
    public static CableSweepTestResult Analyze(
        CableTestMode mode,
        ReadOnlySpan<float> referenceMono,
        ReadOnlySpan<float> capturedMono,
        int sampleRate,
        SweepPlan plan,
        bool smoothResponse = false,
        bool includeRawDebug = false,
        double? interfaceBaselineDelayMs = null,
        ReadOnlySpan<float> capturedRefMono = default)
    {
        // Fewer than 256 samples in either signal, or a rate under 4000 Hz, ends the analysis with
        // a Fail result before any correlation or FFT work runs.
        if (referenceMono.Length < 256 || capturedMono.Length < 256 || sampleRate < 4000)
        {
            return EmptyFail(mode, "Insufficient capture data.");
        }

        int delaySamples;
        double correlation;
        CableTestDspDelayEstimator.Estimate? dspDelay = null;
        // ExternalDsp mode has three delay sources. A positive, finite bench baseline goes to the
        // delay estimator. Otherwise the REF↔MIC helper is tried on the REF roundtrip channel. If
        // that also fails, the estimator runs with a zero baseline.
        if (mode == CableTestMode.ExternalDsp)
        {
            // The raw roundtrip delay is computed on every ExternalDsp path, because it serves
            // both as the fallback alignment and as the roundtripMs input. For example, 2400
            // samples at 48000 Hz gives 50 ms.
            int roundtripDelay = FindBestDelay(referenceMono, capturedMono, sampleRate, out correlation);
            double roundtripMs = roundtripDelay * 1000.0 / sampleRate;
            delaySamples = roundtripDelay;
            if (interfaceBaselineDelayMs is double baseline && double.IsFinite(baseline) && baseline > 0)
            {
                dspDelay = CableTestDspDelayEstimator.Compute(referenceMono, capturedMono, sampleRate, baseline, roundtripMs);
                // A negative total from the estimator means it found no usable delay, so alignment
                // falls back to the raw roundtrip. The correlation is replaced only when the
                // estimator's correlation is positive.
                delaySamples = dspDelay.TotalDelaySamples >= 0 ? dspDelay.TotalDelaySamples : roundtripDelay;
                correlation = dspDelay.Correlation > 0 ? dspDelay.Correlation : correlation;
            }
            else if (CableTestDspRefMicDelayHelper.TryMeasure(
                         capturedRefMono, capturedMono, sampleRate, out double refMs, out double gccCorr, out string refNote))
            {
                // On this path the capture stays aligned at the raw roundtrip delay; only the
                // reported DSP delay comes from the REF↔MIC measurement. Correlation keeps
                // whichever value has the larger magnitude, sign included, so a strong negative
                // GCC value can still trigger the Reverse phase check.
                dspDelay = CableTestDspRefMicDelayHelper.ToEstimate(refMs, roundtripMs, gccCorr, refNote);
                if (Math.Abs(gccCorr) > Math.Abs(correlation))
                {
                    correlation = gccCorr;
                }

                DiagnosticLog.CableTest(
                    $"dsp_delay_source=ref_mic ms={refMs:F3} rawRoundtripMs={roundtripMs:F2}");
            }
            else
            {
                DiagnosticLog.CableTest(
                    $"dsp_delay_source=unavailable rawRoundtripMs={roundtripMs:F2} hint=need_ref_or_baseline");
                dspDelay = CableTestDspDelayEstimator.Compute(referenceMono, capturedMono, sampleRate, 0, roundtripMs);
                // Without a baseline, a selected delay above 50 ms is treated as interface latency
                // rather than DSP delay. It is replaced with NaN and flagged as a low-confidence
                // zero suspect.
                if (dspDelay.SelectedDelayMs > 50)
                {
                    dspDelay = dspDelay with
                    {
                        SelectedDelayMs = double.NaN,
                        SelectedMethod = "Unavailable",
                        ConfidenceLabel = "Low",
                        ZeroSuspect = true,
                        ZeroSuspectReason = "roundtrip_is_interface_not_dsp",
                    };
                }
            }
        }
        else
        {
            // All modes other than ExternalDsp use only the cross-correlation search.
            delaySamples = FindBestDelay(referenceMono, capturedMono, sampleRate, out correlation);
        }

        // The aligned window starts at the chosen delay and is at most as long as the reference.
        // It is shorter when the capture ends early.
        float[] aligned = ExtractAligned(capturedMono, delaySamples, referenceMono.Length);
        if (aligned.Length < 256)
        {
            return EmptyFail(mode, "Could not align capture to sweep.");
        }

        double refRmsDbFs = ComputeRmsDbFs(referenceMono);
        double refPeakDbFs = ComputePeakDbFs(referenceMono);
        double rmsDbFs = ComputeRmsDbFs(aligned);
        double peakDbFs = ComputePeakDbFs(aligned);
        // SNR and noise floor both read the same final window of the full capture: 100 ms, clamped
        // to 256–8192 samples (4800 at 48000 Hz, 8192 at 192000 Hz). Both therefore depend on the
        // capture ending with a quiet tail after the sweep.
        double snrDb = EstimateSnrDb(aligned, capturedMono, sampleRate);
        double noiseFloorDbFs = EstimateNoiseFloorDbFs(capturedMono, sampleRate);
        // The residual is taken against the reference with no gain matching, so a pure level
        // change also adds to it.
        double residualNoiseDbFs = EstimateResidualNoiseDbFs(referenceMono, aligned);

        CableTestSignalChannelStatus outChannel =
            CableTestSignalMeterHelper.EvaluateOut(refRmsDbFs, refPeakDbFs, plan.LevelDbFs);
        CableTestSignalChannelStatus inChannel =
            CableTestSignalMeterHelper.EvaluateIn(rmsDbFs, peakDbFs, refRmsDbFs, plan.LevelDbFs, snrDb, correlation);
        CableTestSignalMeterHelper.LogChannelStatus("out", outChannel, refRmsDbFs, refPeakDbFs);
        CableTestSignalMeterHelper.LogChannelStatus("in", inChannel, rmsDbFs, peakDbFs);
        DiagnosticLog.CableTest(
            $"noise_floor dbfs={(double.IsFinite(noiseFloorDbFs) ? noiseFloorDbFs : double.NaN):F1} snr={(double.IsFinite(snrDb) ? snrDb : double.NaN):F1}");

        // The transfer frequencies and magnitudes feed the quality metrics, the band-loss check
        // and the response arrays of the result.
        CableSweepTransferAnalyzer.TransferResult transfer = CableSweepTransferAnalyzer.AnalyzeTransfer(
            referenceMono,
            aligned,
            sampleRate,
            plan.StartHz,
            plan.EndHz,
            smoothResponse,
            includeRawDebug);

        CableTestResponseQualityAnalyzer.Metrics quality = CableTestResponseQualityAnalyzer.Analyze(
            transfer.FrequencyHz,
            transfer.MagnitudeDb,
            snrDb,
            noiseFloorDbFs);
        DiagnosticLog.CableTest(
            $"verdict_uses_result_response ripple={(double.IsFinite(quality.ResponseRippleDb) ? quality.ResponseRippleDb : double.NaN):F1} " +
            $"hfRipple={(double.IsFinite(quality.HighFreqRippleDb) ? quality.HighFreqRippleDb : double.NaN):F1}");
        // A severe response turns a Good input into Noisy. Noisy is not Missing, so the signal
        // status stays Ok.
        if (inChannel == CableTestSignalChannelStatus.Good
            && quality.ResponseQuality == CableResponseQuality.Severe)
        {
            inChannel = CableTestSignalChannelStatus.Noisy;
        }

        (double low, double mid, double high, bool rawBandLoss) = AnalyzeBands(referenceMono, aligned, sampleRate);
        // When the transfer curve has at least 32 points it decides band loss, and the raw FFT
        // flag is used only when the curve is shorter. The raw low, mid and high dB values are
        // reported either way.
        bool bandwidthLoss = transfer.FrequencyHz.Length >= 32
            ? DetectBandLossFromTransfer(transfer.FrequencyHz, transfer.MagnitudeDb)
            : rawBandLoss;
        if (!bandwidthLoss && rawBandLoss && transfer.FrequencyHz.Length >= 32)
        {
            DiagnosticLog.CableTest(
                "bandwidth trust=transfer flat; raw_fft_band_loss ignored");
        }

        string summary = CableTestDisplayHelper.BuildResponseSummary(
            bandwidthLoss ? CableBandwidthStatus.Loss : CableBandwidthStatus.Ok,
            low,
            mid,
            high,
            CableTestResponseQualityAnalyzer.ResolveNoiseStatus(quality),
            quality.ResponseQuality);

        // Only a Missing input channel yields NoSignal; every other input status, including Noisy,
        // keeps Ok.
        CableSignalStatus signal = CableSignalStatus.Ok;
        if (inChannel is CableTestSignalChannelStatus.Missing)
        {
            signal = CableSignalStatus.NoSignal;
        }

        CableLevelStatus level = CableLevelStatus.Ok;
        // This threshold feeds only the log line below. The gate itself calls IsInWeak with the
        // same inputs.
        double weakThreshold = CableTestLevelHelper.ResolveWeakThresholdDbFs(plan.LevelDbFs, refRmsDbFs);
        // Hot is checked before Weak, so a capture that both clips and has low RMS reports Hot.
        if (peakDbFs > HotPeakDbFs)
        {
            level = CableLevelStatus.Hot;
        }
        else if (CableTestLevelHelper.IsInWeak(rmsDbFs, refRmsDbFs, plan.LevelDbFs))
        {
            level = CableLevelStatus.Weak;
        }

        DiagnosticLog.CableTest(
            $"level_gate inRms={rmsDbFs:F1} outRms={refRmsDbFs:F1} weakBelow={weakThreshold:F1} level={level}");

        // FindBestDelay and the DSP paths keep the signed correlation, so an inverting cable shows
        // up here as a strongly negative value.
        CablePhaseStatus phase = correlation < ReverseCorrelation
            ? CablePhaseStatus.Reverse
            : CablePhaseStatus.Normal;

        if (phase == CablePhaseStatus.Normal
            && !string.IsNullOrWhiteSpace(transfer.PhaseReliabilityNote)
            && quality.ResponseQuality != CableResponseQuality.Unknown)
        {
            phase = CablePhaseStatus.Normal;
        }

        CableNoiseStatus noise = CableTestResponseQualityAnalyzer.ResolveNoiseStatus(quality);

        CableBandwidthStatus bandwidth = bandwidthLoss
            ? CableBandwidthStatus.Loss
            : CableBandwidthStatus.Ok;

        // The short check reads the final signal, level, noise and bandwidth values, so it must
        // run after all of them are resolved.
        CableShortStatus shortStatus = ResolveShortStatus(mode, signal, level, noise, bandwidth, correlation, rmsDbFs);
        // The verdict is computed from a provisional record that holds only the statuses and
        // quality figures, with Result set to Idle. Only its Overall value is kept, and it goes
        // into the full record below.
        CableOverallResult overall = CableTestVerdict.ComputeOverallVerdict(new CableSweepTestResult
        {
            Mode = mode,
            SignalStatus = signal,
            LevelStatus = level,
            PhaseStatus = phase,
            NoiseStatus = noise,
            BandwidthStatus = bandwidth,
            ShortStatus = shortStatus,
            Result = CableOverallResult.Idle,
            OutSignalStatus = outChannel,
            InSignalStatus = inChannel,
            ResponseQuality = quality.ResponseQuality,
            ResponseRippleDb = quality.ResponseRippleDb,
            HighFreqRippleDb = quality.HighFreqRippleDb,
            CableSnrDb = quality.SnrDb,
            SnrDb = snrDb,
            HighBandDb = high,
        }).Overall;

        string notes = BuildResultNotes(
            quality,
            transfer.PhaseReliabilityNote,
            noise);

        // The full record goes through WithPresentation together with the delay in samples, the
        // rate and the noise floor. The result-reason line and LogResult both read the record this
        // returns.
        var preliminary = CableTestDisplayHelper.WithPresentation(
            new CableSweepTestResult
            {
                Mode = mode,
                SignalStatus = signal,
                LevelStatus = level,
                PhaseStatus = phase,
                NoiseStatus = noise,
                BandwidthStatus = bandwidth,
                ShortStatus = shortStatus,
                Result = overall,
                RmsDbFs = rmsDbFs,
                PeakDbFs = peakDbFs,
                SnrDb = snrDb,
                Correlation = correlation,
                LowBandDb = low,
                MidBandDb = mid,
                HighBandDb = high,
                ResponseFrequencyHz = transfer.FrequencyHz,
                ResponseMagnitudeDb = transfer.MagnitudeDb,
                ResponsePhaseDeg = transfer.PhaseDeg,
                ResponseCoherence = transfer.CoherenceOrConfidence,
                RawResponseFrequencyHz = transfer.RawFrequencyHz ?? Array.Empty<double>(),
                RawResponseMagnitudeDb = transfer.RawMagnitudeDb ?? Array.Empty<double>(),
                RawResponsePhaseDeg = transfer.RawPhaseDeg ?? Array.Empty<double>(),
                ResponseSummary = summary,
                ResponseIsReal = true,
                OutSignalStatus = outChannel,
                InSignalStatus = inChannel,
                OutRmsDbFs = refRmsDbFs,
                OutPeakDbFs = refPeakDbFs,
                InRmsDbFs = rmsDbFs,
                InPeakDbFs = peakDbFs,
                ResidualNoiseDbFs = residualNoiseDbFs,
                ResponseRippleDb = quality.ResponseRippleDb,
                ResponseMaxDeviationDb = quality.ResponseMaxDeviationDb,
                HighFreqRippleDb = quality.HighFreqRippleDb,
                CableNoiseFloorDbFs = quality.NoiseFloorDbFs,
                CableSnrDb = quality.SnrDb,
                UsableHighFreqHz = quality.UsableHighFreqHz,
                ResponseQuality = quality.ResponseQuality,
                NoiseVerdictReason = quality.NoiseVerdictReason,
                PhaseReliableUpToHz = transfer.PhaseReliableUpToHz,
                PhaseReliabilityNote = transfer.PhaseReliabilityNote,
                Notes = notes,
            },
            delaySamples,
            sampleRate,
            noiseFloorDbFs);

        DiagnosticLog.CableTest(
            "result reason=" + CableTestDisplayHelper.BuildResultReason(preliminary));

        // Logging runs before the DSP fields are attached, so these log lines carry none of the
        // ExternalDsp delay breakdown.
        LogResult(mode, plan, preliminary, delaySamples, sampleRate, noiseFloorDbFs);

        // DSP fields are attached only in ExternalDsp mode and only when a delay estimate exists.
        // Each `with` makes a copy, and other modes keep the record defaults for these fields.
        if (mode == CableTestMode.ExternalDsp && dspDelay is not null)
        {
            double selectedDsp = dspDelay.SelectedDelayMs;
            // A NaN selected delay, which marks the unavailable case, becomes null rather than a
            // number.
            preliminary = preliminary with
            {
                IncrementalDspDelayMs = double.IsFinite(selectedDsp) ? selectedDsp : null,
            };
            // A missing baseline is reported as 0. The baseline counts as matched when a positive
            // baseline was supplied, or when the selected method equals REF↔MIC (compared
            // case-insensitively).
            preliminary = preliminary with
            {
                InterfaceBaselineMs = interfaceBaselineDelayMs is double ib2 && double.IsFinite(ib2) && ib2 > 0
                    ? ib2
                    : 0,
                InterfaceBaselineRequired = false,
                InterfaceBaselineMatched = (interfaceBaselineDelayMs is double ib3 && double.IsFinite(ib3) && ib3 > 0)
                                             || string.Equals(dspDelay.SelectedMethod, "REF↔MIC", StringComparison.OrdinalIgnoreCase),
                DspRawDeltaMs = dspDelay.RawDeltaMs,
                DspGccIncrementalMs = dspDelay.GccIncrementalMs,
                DspGccScore = dspDelay.GccScore,
                DspPhaseSlopeDelayMs = dspDelay.PhaseSlopeDelayMs,
                DspPhaseSlopeConfidence = dspDelay.PhaseSlopeConfidence,
                DspImpulseDeltaMs = dspDelay.ImpulseDeltaMs,
                DspImpulseScore = dspDelay.ImpulseScore,
                DspDelayMethod = dspDelay.SelectedMethod,
                DspDelayConfidence = dspDelay.ConfidenceLabel,
                DspDelayZeroSuspect = dspDelay.ZeroSuspect,
                DspDelayZeroSuspectReason = dspDelay.ZeroSuspectReason ?? string.Empty,
            };
        }

        return preliminary;
    }

    /// <summary>
    /// Signal2Wire and ExternalDsp never report shorts, and any other mode with no signal is
    /// Suspect. The remaining checks apply to one mode each, in order.
    /// </summary>
    private static CableShortStatus ResolveShortStatus(
        CableTestMode mode,
        CableSignalStatus signal,
        CableLevelStatus level,
        CableNoiseStatus noise,
        CableBandwidthStatus bandwidth,
        double corr,
        double rmsDbFs)
    {
        if (mode is CableTestMode.Signal2Wire or CableTestMode.ExternalDsp)
        {
            return CableShortStatus.NotApplicable;
        }

        if (signal == CableSignalStatus.NoSignal)
        {
            return CableShortStatus.Suspect;
        }

        // Xlr123 (a 2-3 short) needs all three conditions together: weak or noisy, band loss,
        // and a correlation magnitude below 0.35.
        if (mode == CableTestMode.Xlr123
            && (level == CableLevelStatus.Weak || noise == CableNoiseStatus.Noisy)
            && bandwidth == CableBandwidthStatus.Loss
            && Math.Abs(corr) < 0.35)
        {
            return CableShortStatus.Suspect;
        }

        // Speaker12 also flags a short on RMS below -38 dBFS even when the weak gate passed. For
        // example, -40 dBFS with level Ok still gives Suspect.
        if (mode == CableTestMode.Speaker12 && (level == CableLevelStatus.Weak || rmsDbFs < -38.0))
        {
            return CableShortStatus.Suspect;
        }

        // Modes without a rule of their own, and Xlr123 cases that miss any of the three
        // conditions, end as Ok.
        return CableShortStatus.Ok;
    }

    /// <summary>
    /// Joins up to two notes with a space and returns an empty string when neither applies. The
    /// noisy hint is skipped when response quality is Unknown.
    /// </summary>
    private static string BuildResultNotes(
        CableTestResponseQualityAnalyzer.Metrics quality,
        string phaseReliabilityNote,
        CableNoiseStatus noise)
    {
        var parts = new System.Collections.Generic.List<string>();

        if (noise == CableNoiseStatus.Noisy && quality.ResponseQuality != CableResponseQuality.Unknown)
        {
            parts.Add("Signal passes, but response is noisy. Check connector/gain/shield.");
        }

        if (!string.IsNullOrWhiteSpace(phaseReliabilityNote))
        {
            parts.Add(phaseReliabilityNote);
        }

        return string.Join(" ", parts);
    }

    /// <summary>
    /// Computes the RMS of the sample-by-sample difference over the shorter length, in dBFS. It
    /// returns NaN below 256 samples and negative infinity for an exact match. Example: a capture
    /// equal to half the reference gives an error RMS of half the reference RMS, about 6 dB below
    /// it.
    /// </summary>
    private static double EstimateResidualNoiseDbFs(ReadOnlySpan<float> reference, ReadOnlySpan<float> aligned)
    {
        int n = Math.Min(reference.Length, aligned.Length);
        if (n < 256)
        {
            return double.NaN;
        }

        double err = 0;
        for (int i = 0; i < n; i++)
        {
            float d = aligned[i] - reference[i];
            err += d * d;
        }

        double rms = Math.Sqrt(err / n);
        if (!(rms > 1e-12))
        {
            return double.NegativeInfinity;
        }

        return 20.0 * Math.Log10(rms);
    }

    /// <summary>
    /// No delay was measured, so -1 samples and a fixed 48000 Hz rate are passed for presentation.
    /// The view model also commits it when a run fails before analysis.
    /// </summary>
    public static CableSweepTestResult EmptyFail(CableTestMode mode, string note) =>
        CableTestDisplayHelper.WithPresentation(
            new CableSweepTestResult
        {
            Mode = mode,
            SignalStatus = CableSignalStatus.NoSignal,
            LevelStatus = CableLevelStatus.Weak,
            PhaseStatus = mode == CableTestMode.Speaker12 ? CablePhaseStatus.Unknown : CablePhaseStatus.Normal,
            NoiseStatus = CableNoiseStatus.Unknown,
            BandwidthStatus = CableBandwidthStatus.Unknown,
            ShortStatus = mode == CableTestMode.Signal2Wire ? CableShortStatus.Unknown : CableShortStatus.NotApplicable,
            Result = CableOverallResult.Fail,
            Notes = note,
        },
            -1,
            48000,
            double.NaN);

    /// <summary>
    /// Searches non-negative shifts for the largest absolute normalized correlation in three
    /// passes. A coarse pass steps every 4 or 8 samples, and a one-sample refine covers one coarse
    /// step on either side of the winner. For winners at or beyond 50 ms, a final one-sample scan
    /// reaches up to 20 ms later.
    /// </summary>
    private static int FindBestDelay(
        ReadOnlySpan<float> reference,
        ReadOnlySpan<float> captured,
        int sampleRate,
        out double bestCorr)
    {
        // The shift limit is the smallest of a quarter second of samples, the capture's extra
        // length beyond the reference, and 12000. At 48000 Hz with a capture 1 s longer than the
        // reference, the limit is 12000, so the coarse step is 8.
        int maxShift = Math.Min(sampleRate / 4, Math.Max(0, captured.Length - reference.Length));
        maxShift = Math.Clamp(maxShift, 0, 12000);
        // When no shift scores above zero, the method returns delay 0 with correlation 0.
        bestCorr = 0;
        int best = 0;
        double bestAbs = 0;
        int coarseStep = maxShift > 8000 ? 8 : 4;

        for (int shift = 0; shift <= maxShift; shift += coarseStep)
        {
            double corr = NormalizedCorrelation(reference, captured, shift);
            double absCorr = Math.Abs(corr);
            // The comparison is strict, so among equal magnitudes the earliest shift wins.
            if (absCorr > bestAbs)
            {
                bestAbs = absCorr;
                bestCorr = corr;
                best = shift;
            }
        }

        int start = Math.Max(0, best - coarseStep);
        int end = Math.Min(maxShift, best + coarseStep);
        for (int shift = start; shift <= end; shift++)
        {
            double corr = NormalizedCorrelation(reference, captured, shift);
            double absCorr = Math.Abs(corr);
            if (absCorr > bestAbs)
            {
                bestAbs = absCorr;
                bestCorr = corr;
                best = shift;
            }
        }

        // At 48000 Hz this scan starts once best reaches 2400 samples (50 ms) and runs up to 960
        // samples (20 ms) past it, clipped to maxShift.
        if (best >= sampleRate / 20)
        {
            int extend = (int)Math.Round(sampleRate * 20.0 / 1000.0);
            int extEnd = Math.Min(maxShift, best + extend);
            for (int shift = best + 1; shift <= extEnd; shift++)
            {
                double corr = NormalizedCorrelation(reference, captured, shift);
                double absCorr = Math.Abs(corr);
                if (absCorr > bestAbs)
                {
                    bestAbs = absCorr;
                    bestCorr = corr;
                    best = shift;
                }
            }
        }

        return best;
    }

    /// <summary>
    /// Returns the cosine similarity of the reference against the capture shifted by delay, using
    /// every second sample. The result lies between -1 and 1 and keeps its sign, so inverted
    /// polarity comes out negative.
    /// </summary>
    private static double NormalizedCorrelation(ReadOnlySpan<float> reference, ReadOnlySpan<float> captured, int delay)
    {
        int n = Math.Min(reference.Length, captured.Length - delay);
        // An overlap under 128 samples scores 0, so that lag can never win the search.
        if (n < 128)
        {
            return 0;
        }

        double dot = 0;
        double refEnergy = 0;
        double capEnergy = 0;
        for (int i = 0; i < n; i += 2)
        {
            float a = reference[i];
            float b = captured[i + delay];
            dot += a * b;
            refEnergy += a * a;
            capEnergy += b * b;
        }

        // The tiny addend keeps a silent input from dividing by zero; in that case the result is
        // 0.
        return dot / (Math.Sqrt(refEnergy * capEnergy) + 1e-30);
    }

    private static float[] ExtractAligned(ReadOnlySpan<float> captured, int delay, int length)
    {
        // If the delay leaves no samples, the empty array makes Analyze fail with the alignment
        // note.
        int n = Math.Min(length, captured.Length - delay);
        if (n <= 0)
        {
            return Array.Empty<float>();
        }

        float[] aligned = new float[n];
        captured.Slice(delay, n).CopyTo(aligned);
        return aligned;
    }

    public static double ComputeRmsDbFsPublic(ReadOnlySpan<float> mono) => ComputeRmsDbFs(mono);

    public static double ComputePeakDbFsPublic(ReadOnlySpan<float> mono) => ComputePeakDbFs(mono);

    /// <summary>
    /// Returns the RMS level in dBFS, with 1.0 as full scale. Empty, near-silent or NaN input gives
    /// negative infinity. Example: a full-scale sine has RMS 0.707, about -3 dBFS.
    /// </summary>
    private static double ComputeRmsDbFs(ReadOnlySpan<float> mono)
    {
        if (mono.Length == 0)
        {
            return double.NegativeInfinity;
        }

        double sum = 0;
        foreach (float s in mono)
        {
            sum += s * s;
        }

        double rms = Math.Sqrt(sum / mono.Length);
        if (!(rms > 1e-12))
        {
            return double.NegativeInfinity;
        }

        return 20.0 * Math.Log10(rms);
    }

    /// <summary>
    /// Takes the largest absolute sample in dBFS. Empty input leaves the peak at 0 and returns
    /// negative infinity.
    /// </summary>
    private static double ComputePeakDbFs(ReadOnlySpan<float> mono)
    {
        double peak = 0;
        foreach (float s in mono)
        {
            peak = Math.Max(peak, Math.Abs(s));
        }

        if (!(peak > 1e-12))
        {
            return double.NegativeInfinity;
        }

        return 20.0 * Math.Log10(peak);
    }

    /// <summary>
    /// Divides the signal RMS by the RMS of the capture's final window. Example at 48000 Hz: the
    /// window is 4800 samples, and a signal at -20 dBFS over a tail at -70 dBFS gives 50 dB.
    /// </summary>
    private static double EstimateSnrDb(ReadOnlySpan<float> signalWindow, ReadOnlySpan<float> fullCapture, int sampleRate)
    {
        // A signal at negative infinity dBFS converts back to 0 amplitude, which makes the SNR
        // negative infinity.
        double signalRms = Math.Pow(10.0, ComputeRmsDbFs(signalWindow) / 20.0);
        int tailSamples = Math.Clamp(sampleRate / 10, 256, 8192);
        int start = Math.Max(0, fullCapture.Length - tailSamples);
        // Captures of 64 samples or fewer have no tail to measure and get a fixed 40 dB.
        if (start >= fullCapture.Length - 64)
        {
            return 40.0;
        }

        double noiseSum = 0;
        int noiseCount = 0;
        for (int i = start; i < fullCapture.Length; i++)
        {
            noiseSum += fullCapture[i] * fullCapture[i];
            noiseCount++;
        }

        if (noiseCount == 0)
        {
            return 40.0;
        }

        double noiseRms = Math.Sqrt(noiseSum / noiseCount);
        // A digitally silent tail gives a fixed 60 dB instead of infinity.
        if (noiseRms < 1e-12)
        {
            return 60.0;
        }

        return 20.0 * Math.Log10(signalRms / noiseRms);
    }

    /// <summary>
    /// Reports loss when the 200–2000 Hz median is missing, or when the 40–200 Hz or 5000–16000 Hz
    /// median sits more than 12 dB below it. Example: mid 0 dB with high -13 dB is a loss, while
    /// high -11 dB is not. A missing low or high band is ignored.
    /// </summary>
    private static bool DetectBandLossFromTransfer(double[] frequencyHz, double[] magnitudeDb)
    {
        double gain1k = MedianBandDb(frequencyHz, magnitudeDb, 200, 2000);
        if (!double.IsFinite(gain1k))
        {
            return true;
        }

        double low = MedianBandDb(frequencyHz, magnitudeDb, 40, 200);
        double high = MedianBandDb(frequencyHz, magnitudeDb, 5000, 16000);
        if (double.IsFinite(low) && low < gain1k - 12.0)
        {
            return true;
        }

        if (double.IsFinite(high) && high < gain1k - 12.0)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns the median of the finite magnitudes whose frequency lies within fLo..fHi inclusive,
    /// so 200 Hz counts in both adjacent bands. An even count takes the upper middle value, and an
    /// empty band gives NaN.
    /// </summary>
    private static double MedianBandDb(double[] frequencyHz, double[] magnitudeDb, double fLo, double fHi)
    {
        var vals = new System.Collections.Generic.List<double>();
        for (int i = 0; i < frequencyHz.Length && i < magnitudeDb.Length; i++)
        {
            if (!double.IsFinite(frequencyHz[i]) || !double.IsFinite(magnitudeDb[i]))
            {
                continue;
            }

            if (frequencyHz[i] < fLo || frequencyHz[i] > fHi)
            {
                continue;
            }

            vals.Add(magnitudeDb[i]);
        }

        if (vals.Count == 0)
        {
            return double.NaN;
        }

        vals.Sort();
        return vals[vals.Count / 2];
    }

    /// <summary>
    /// Compares spectral energy between capture and reference in three bands and reports each as
    /// dB. Loss is flagged when any linear ratio falls below 0.25.
    /// </summary>
    private static (double low, double mid, double high, bool bandwidthLoss) AnalyzeBands(
        ReadOnlySpan<float> reference,
        ReadOnlySpan<float> captured,
        int sampleRate)
    {
        int n = Math.Min(reference.Length, captured.Length);
        // For n from 512 to 524288, NextPow2(n) is at least n, so this only caps n at 524288
        // samples, enough for the whole 2.5 s sweep up to 192 kHz (a shorter window would end
        // before the sweep reaches the high band). Below the cap n is left as is, so the FFT
        // length need not be a power of two. Below 512 the method reports a band loss.
        n = Math.Min(n, NextPow2(Math.Clamp(n, 512, 524288)));
        if (n < 512)
        {
            return (double.NaN, double.NaN, double.NaN, true);
        }

        double[] refSpec = MagnitudeSpectrum(reference.Slice(0, n));
        double[] capSpec = MagnitudeSpectrum(captured.Slice(0, n));
        // At 48000 Hz with n = 120000 samples (2.5 s), each bin is 0.4 Hz wide.
        double binHz = sampleRate / (double)n;

        double lowRatio = BandRatioDb(refSpec, capSpec, binHz, 40, 200);
        double midRatio = BandRatioDb(refSpec, capSpec, binHz, 500, 2000);
        // The high band is capped at 45% of the rate, so at 22050 Hz it ends near 9922 Hz.
        double highRatio = BandRatioDb(refSpec, capSpec, binHz, 5000, Math.Min(16000, sampleRate * 0.45));

        // A band whose ratio is 0, from having no bins or a silent reference, counts as lost and
        // reports negative infinity dB.
        bool loss = lowRatio < BandLossRatio || midRatio < BandLossRatio || highRatio < BandLossRatio;
        return (RatioToDb(lowRatio), RatioToDb(midRatio), RatioToDb(highRatio), loss);
    }

    /// <summary>
    /// Returns the smallest power of two that is at least n, and 1 for n ≤ 1.
    /// </summary>
    private static int NextPow2(int n)
    {
        int p = 1;
        while (p < n)
        {
            p <<= 1;
        }

        return p;
    }

    /// <summary>
    /// Runs a forward FFT on the real input using the Matlab convention, which applies no scaling
    /// on the forward transform. It keeps the first n/2 magnitudes, from DC up to just below
    /// Nyquist, with bin i at i × rate / n.
    /// </summary>
    private static double[] MagnitudeSpectrum(ReadOnlySpan<float> mono)
    {
        int n = mono.Length;
        var buffer = new System.Numerics.Complex[n];
        for (int i = 0; i < n; i++)
        {
            buffer[i] = new System.Numerics.Complex(mono[i], 0);
        }

        MathNet.Numerics.IntegralTransforms.Fourier.Forward(
            buffer,
            MathNet.Numerics.IntegralTransforms.FourierOptions.Matlab);

        var mag = new double[n / 2];
        for (int i = 0; i < mag.Length; i++)
        {
            mag[i] = buffer[i].Magnitude;
        }

        return mag;
    }

    /// <summary>
    /// Despite the name, this returns a linear amplitude ratio, sqrt(capE/refE), over bins lo..hi
    /// inclusive. Starting at bin 1 excludes DC, and the result is 0 when the band has no bins or
    /// the reference has no energy.
    /// </summary>
    private static double BandRatioDb(
        double[] refSpec,
        double[] capSpec,
        double binHz,
        double lowHz,
        double highHz)
    {
        int lo = Math.Max(1, (int)(lowHz / binHz));
        int hi = Math.Min(refSpec.Length - 1, (int)(highHz / binHz));
        if (hi <= lo)
        {
            return 0;
        }

        double refE = 0;
        double capE = 0;
        for (int i = lo; i <= hi; i++)
        {
            refE += refSpec[i] * refSpec[i];
            capE += capSpec[i] * capSpec[i];
        }

        if (refE < 1e-20)
        {
            return 0;
        }

        return Math.Sqrt(capE / refE);
    }

    /// <summary>
    /// Converts a linear ratio to dB; 0.25 gives about -12.04 dB. Zero, negative or NaN input gives
    /// negative infinity.
    /// </summary>
    private static double RatioToDb(double ratio)
    {
        if (!(ratio > 1e-12))
        {
            return double.NegativeInfinity;
        }

        return 20.0 * Math.Log10(ratio);
    }

    /// <summary>
    /// Reads the same tail window as EstimateSnrDb. It returns NaN when the capture is too short
    /// and negative infinity when the tail is silent.
    /// </summary>
    private static double EstimateNoiseFloorDbFs(ReadOnlySpan<float> fullCapture, int sampleRate)
    {
        int tailSamples = Math.Clamp(sampleRate / 10, 256, 8192);
        int start = Math.Max(0, fullCapture.Length - tailSamples);
        if (start >= fullCapture.Length - 64)
        {
            return double.NaN;
        }

        double sum = 0;
        int count = 0;
        for (int i = start; i < fullCapture.Length; i++)
        {
            sum += fullCapture[i] * fullCapture[i];
            count++;
        }

        if (count == 0)
        {
            return double.NaN;
        }

        double rms = Math.Sqrt(sum / count);
        if (!(rms > 1e-12))
        {
            return double.NegativeInfinity;
        }

        return 20.0 * Math.Log10(rms);
    }

    /// <summary>
    /// Writes the statuses, levels, bands, delay and noise as diagnostic lines. A non-finite delay
    /// or noise floor is printed as NaN.
    /// </summary>
    private static void LogResult(
        CableTestMode mode,
        SweepPlan plan,
        CableSweepTestResult r,
        int delaySamples,
        int sampleRate,
        double noiseFloorDbFs)
    {
        DiagnosticLog.CableTest(
            $"result mode={mode} result={r.Result} signal={r.SignalStatus} level={r.LevelStatus} " +
            $"phase={r.PhaseStatus} noise={r.NoiseStatus} bandwidth={r.BandwidthStatus} short={r.ShortStatus}");
        DiagnosticLog.CableTest(
            $"capture rms={r.RmsDbFs:F1} peak={r.PeakDbFs:F1} snr={r.SnrDb:F1} corr={r.Correlation:F3} " +
            $"weakBelow={CableTestLevelHelper.ResolveWeakThresholdDbFs(plan.LevelDbFs, r.OutRmsDbFs):F1}dBFS");
        DiagnosticLog.CableTest(
            $"bands low={r.LowBandDb:F1} mid={r.MidBandDb:F1} high={r.HighBandDb:F1} " +
            $"sweep={plan.StartHz:F0}-{plan.EndHz:F0}Hz level={plan.LevelDbFs:F0}dBFS");
        DiagnosticLog.CableTest(
            $"response_bands low={r.LowBandDb:F1} mid={r.MidBandDb:F1} high={r.HighBandDb:F1} summary={r.ResponseSummary}");
        DiagnosticLog.CableTest($"delay sample={delaySamples} ms={(double.IsFinite(r.DelayMs) ? r.DelayMs : double.NaN):F2}");
        DiagnosticLog.CableTest(
            $"noise snr={r.SnrDb:F1} floor={(double.IsFinite(noiseFloorDbFs) ? noiseFloorDbFs : double.NaN):F1}");
        // This safety line is written unconditionally at the end of every analyzed result.
        DiagnosticLog.CableTest("safety_warning phantom_off=true amplifier_off=true");
    }
}
