/*
 * Runs correlation checks after a sweep to explain poor results without changing the inputs. The
 * reference sweep settings and duration are resolved first, then the mic channel, and for an
 * external reference the reference channel, are extracted. Next comes the generated sweep, either
 * the one passed in or a new one, and all three are trimmed to a delay-dependent analysis length.
 * Levels come from an optional capture snapshot or are computed here. Delay searches then
 * correlate ref with generated, mic with generated and ref with mic, and for an external reference
 * the acoustic delay finder may replace the bulk ref-to-mic result. The correlations and levels
 * drive the suspicion flags and the list of hint strings. In internal mode the generated sweep
 * also stands in as the reference signal.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using MineLix.Models;
using MineLix.Services.Audio;
using MineLix.Services.Diagnostics;

namespace MineLix.Services.Measurement;

/// <summary>Post-sweep CPU diagnostics — does not modify measurement inputs.</summary>
public static class SweepCorrelationDiagnosticsService
{
    /// <summary>
    /// Minimum correlation counted as good, used by the channel-swap flag and the hint about both
    /// signals matching the sweep.
    /// </summary>
    private const double GoodCorrelation = 0.35;
    /// <summary>
    /// Below this, a correlation counts as low. The same value also serves as the margin a refined
    /// candidate must beat the bulk correlation by, and as the skip threshold for room-mic and
    /// loopback modes.
    /// </summary>
    private const double LowCorrelation = 0.15;
    /// <summary>
    /// For a swap to be suspected, mic-versus-generated must exceed ref-versus-generated by more
    /// than this margin.
    /// </summary>
    private const double ChannelSwapMargin = 0.08;
    /// <summary>
    /// A reference with a good level whose match to the generated sweep is below 0.90 is flagged as
    /// a possibly wrong source. A value of 0.90 or more also counts as a correct loopback in the
    /// hints.
    /// </summary>
    private const double WrongRefSuspectMaxRefVsGen = 0.90;

    /// <summary>
    /// Convenience overload that passes no precomputed sweep and no options, so the sweep is
    /// regenerated and the default options apply.
    /// </summary>
    public static SweepCorrelationDiagnostics TryCompute(
        IReadOnlyList<float> captureInterleaved,
        int captureChannels,
        int playbackChannels,
        int sampleRate,
        double sweepDurationSeconds,
        SweepReferenceSourceKind referenceSource,
        int refChannelIndex,
        int micChannelIndex,
        SignalGeneratorService signalGenerator,
        SweepCaptureLevelSnapshot? captureLevels = null,
        SweepQuality? sweepQualityForReference = null)
        => TryCompute(captureInterleaved, captureChannels, playbackChannels, sampleRate, sweepDurationSeconds,
            referenceSource, refChannelIndex, micChannelIndex, signalGenerator, captureLevels,
            sweepQualityForReference, null, null);

    /// <summary>
    /// Post-sweep diagnostic cross-correlation (CPU). Optional <paramref name="precomputedGeneratedSweepMono"/> avoids a second
    /// <see cref="SweepPlaybackReferenceGenerator.GenerateMonoReference"/> when sweep analysis already generated it.
    /// </summary>
    public static SweepCorrelationDiagnostics TryCompute(
        IReadOnlyList<float> captureInterleaved,
        int captureChannels,
        int playbackChannels,
        int sampleRate,
        double sweepDurationSeconds,
        SweepReferenceSourceKind referenceSource,
        int refChannelIndex,
        int micChannelIndex,
        SignalGeneratorService signalGenerator,
        SweepCaptureLevelSnapshot? captureLevels,
        SweepQuality? sweepQualityForReference,
        float[]? precomputedGeneratedSweepMono,
        SweepCorrelationDiagnosticsOptions? options)
    {
        // Timing is measured only while profiling is active, so the stopwatch stays null
        // otherwise.
        var sw = MineLix.Services.Diagnostics.PerformanceMonitorService.IsProfilingActive
            ? System.Diagnostics.Stopwatch.StartNew()
            : null;
        var isInternal = referenceSource == SweepReferenceSourceKind.InternalSoftware;
        var diagOptions = options ?? SweepCorrelationDiagnosticsOptions.Default;

        // When the resolved reference lasts longer than 10 ms, its duration replaces the caller's
        // value in all later window sizing.
        var reference = SweepPlaybackReferenceGenerator.ResolveSettings(sweepQualityForReference, sweepDurationSeconds,
            sampleRate);
        var refSec = SweepPlaybackReferenceGenerator.DurationSeconds(reference, sampleRate);
        if (refSec > 0.01)
            sweepDurationSeconds = refSec;

        // Needs at least 256 frames per channel and never fewer than 512 samples, so 2 channels
        // need 512 and 4 need 1024.
        if (captureInterleaved.Count < Math.Max(captureChannels * 256, 512) || sampleRate <= 0)
            return Fail(isInternal, "Diagnostics unavailable: capture buffer too short");

        var captureSpan = MaterializeSpan(captureInterleaved);
        var cc = Math.Max(1, captureChannels);
        float[] refMono;
        float[] micMono;
        float[] refGen;
        try
        {
            if (referenceSource == SweepReferenceSourceKind.ExternalInputChannel)
            {
                // Any exception from extraction or generation inside this try block turns into the
                // same failure result.
                if (cc < 2 || refChannelIndex == micChannelIndex)
                    return Fail(isInternal, "Diagnostics unavailable: invalid external ref/mic channels");
                refMono = InterleavedAudioDownmix.ExtractChannel(captureSpan, cc, refChannelIndex);
                micMono = InterleavedAudioDownmix.ExtractChannel(captureSpan, cc, micChannelIndex);
            }
            else
            {
                // In internal mode a bad mic index is clamped into range instead of failing.
                var mic = Math.Clamp(micChannelIndex, 0, cc - 1);
                micMono = InterleavedAudioDownmix.ExtractChannel(captureSpan, cc, mic);
                refMono = Array.Empty<float>();
            }

            refGen = precomputedGeneratedSweepMono
                     ?? SweepPlaybackReferenceGenerator.GenerateMonoReference(signalGenerator, reference, sampleRate);
        }
        catch
        {
            return Fail(isInternal, "Diagnostics unavailable: channel extraction failed");
        }

        // The generated sweep becomes the reference, so every ref comparison below is made against
        // the sweep itself.
        if (isInternal)
            refMono = refGen;

        var n = Math.Min(Math.Min(refMono.Length, micMono.Length), refGen.Length);
        if (n < 512)
            return Fail(isInternal, "Diagnostics unavailable: mono segment too short");

        // External references may sit much further behind the generated sweep, so their delay
        // search reaches 2.15 s against 0.12 s internally.
        var maxDelaySeconds = referenceSource == SweepReferenceSourceKind.ExternalInputChannel
            ? 2.15
            : 0.12;
        // For example, at 48 kHz with a 1 s external sweep, 48000 × (1 + 2.15 + 0.06) = 154080,
        // which is then clamped to no more than n.
        var analysisLimit = (int)Math.Ceiling(sampleRate * (sweepDurationSeconds + maxDelaySeconds + 0.06));
        analysisLimit = Math.Clamp(analysisLimit, 512, n);
        refMono = refMono.AsSpan(0, analysisLimit).ToArray();
        micMono = micMono.AsSpan(0, analysisLimit).ToArray();
        refGen = refGen.AsSpan(0, Math.Min(analysisLimit, refGen.Length)).ToArray();
        n = Math.Min(Math.Min(refMono.Length, micMono.Length), refGen.Length);

        // Snapshot values take precedence over the trimmed buffers. The snapshot measures its
        // active window, and for an internal reference its ref values are 0, which gives -120
        // dBFS.
        var refRms = captureLevels?.RefRmsLinear ?? SweepCaptureLevelSnapshotService.Rms(refMono);
        var micRms = captureLevels?.MicRmsLinear ?? SweepCaptureLevelSnapshotService.Rms(micMono);
        var refDb = LinearToDbfs(refRms);
        var micDb = LinearToDbfs(micRms);
        var refPeakLin = captureLevels?.RefPeakLinear ?? SweepCaptureLevelSnapshotService.PeakAbs(refMono);
        var micPeakLin = captureLevels?.MicPeakLinear ?? SweepCaptureLevelSnapshotService.PeakAbs(micMono);
        var refPeakDb = LinearToDbfs(refPeakLin);
        var micPeakDb = LinearToDbfs(micPeakLin);

        // An internal reference always counts as level-OK, while an external one must classify as
        // Good or High.
        var refLevelOk = isInternal || LiveSignalClassifier.ClassifyCold((float)refDb, (float)refPeakLin) is
            LiveSignalBand.Good or LiveSignalBand.High;
        var micBand = LiveSignalClassifier.ClassifyCold((float)micDb, (float)micPeakLin);
        var micLevelOk = micBand is LiveSignalBand.Good or LiveSignalBand.High;

        // The lag is capped so at least 256 samples still overlap. For example, 48000 × 2.15 =
        // 103200, limited by n - 256 and then kept between 64 and 200000.
        var maxLag = (int)Math.Min(sampleRate * maxDelaySeconds, n - 256);
        maxLag = Math.Clamp(maxLag, 64, 200000);

        // The delegate returns the best delay in samples and gives that delay's correlation
        // through its out parameter.
        var findDelay = SweepMeasurementService.FindBestAlignmentDelaySamplesDiagnostics;

        double? refVsGen = null;
        if (!isInternal)
        {
            findDelay(
                refGen.AsSpan(0, n),
                refMono.AsSpan(0, n),
                sampleRate,
                maxLag,
                out var refVsGenBest);
            refVsGen = refVsGenBest;
        }

        findDelay(
            refGen.AsSpan(0, n),
            micMono.AsSpan(0, n),
            sampleRate,
            maxLag,
            out var micVsGen);

        // Ref-to-mic correlation at zero delay, kept separately from the best-delay value.
        var refVsMicRaw = SweepMeasurementService.ComputeNormalizedCorrelationAtDelayForDiagnostics(
            refMono.AsSpan(0, n), micMono.AsSpan(0, n), 0);

        var delayPeak = findDelay(
            refMono.AsSpan(0, n),
            micMono.AsSpan(0, n),
            sampleRate,
            maxLag,
            out var refVsMicBest);

        // Refinement runs only for external references, and only when the options do not skip it
        // because the bulk correlation is already strong.
        if (!isInternal && !ShouldSkipDiagnosticGccRefinement(diagOptions, refVsMicBest))
        {
            var acoustic = AcousticTfDelayFinder.FindDelay(
                refMono.AsSpan(0, n),
                micMono.AsSpan(0, n),
                sampleRate,
                null,
                2100.0);

            // A strong top candidate replaces the bulk delay if its correlation, measured again at
            // its own delay, passes 0.55. The bulk result must also be weak, or differ by more
            // than 2 ms and trail the candidate by more than 0.15. The stored correlation is the
            // candidate's own value, not the re-measured one.
            if (acoustic.TopCandidates.Count > 0 &&
                acoustic.TopCandidates[0].Correlation >= 0.75)
            {
                var g = acoustic.TopCandidates[0];
                // Converts milliseconds to samples and clamps at 0. For example, 12.5 ms at 48 kHz
                // is 600 samples.
                var gSamples = Math.Max(0, (int)Math.Round(g.DelayMs * 0.001 * sampleRate));
                var gCorr = SweepMeasurementService.ComputeNormalizedCorrelationAtDelayForDiagnostics(
                    refMono.AsSpan(0, n), micMono.AsSpan(0, n), gSamples);
                var bestMs = delayPeak / (double)sampleRate * 1000.0;
                var deltaMs = Math.Abs(g.DelayMs - bestMs);
                if (AlignmentCorrelationSemantics.IsDelayStrengthPass(gCorr, 0.55) &&
                    (AlignmentCorrelationSemantics.IsDelayStrengthBelow(refVsMicBest, 0.75) ||
                     (deltaMs > 2.0 && g.Correlation > AlignmentCorrelationSemantics.Abs(refVsMicBest) + LowCorrelation)))
                {
                    delayPeak = gSamples;
                    refVsMicBest = g.Correlation;
                }
            }
            else
            {
                // Without a strong top candidate, the finder's chosen delay must pass 0.55. It is
                // then used if it differs by more than 2 ms and beats the bulk correlation by more
                // than 0.15, or if it passes 0.75 while the bulk correlation is below 0.75.
                var bulkMs = delayPeak / (double)sampleRate * 1000.0;
                var chosenDeltaMs = Math.Abs(acoustic.ChosenDelayMs - bulkMs);
                var chosenCorr = acoustic.ChosenPeakCorrelation;
                if (AlignmentCorrelationSemantics.IsDelayStrengthPass(chosenCorr, 0.55))
                {
                    if ((chosenDeltaMs > 2.0 && chosenCorr > AlignmentCorrelationSemantics.Abs(refVsMicBest) + LowCorrelation) ||
                        (AlignmentCorrelationSemantics.IsDelayStrengthBelow(refVsMicBest, 0.55) &&
                         AlignmentCorrelationSemantics.IsDelayStrengthPass(chosenCorr, 0.75)) ||
                        (AlignmentCorrelationSemantics.IsDelayStrengthPass(chosenCorr, 0.75) &&
                         AlignmentCorrelationSemantics.IsDelayStrengthBelow(refVsMicBest, 0.75)))
                    {
                        delayPeak = acoustic.ChosenDelaySamples;
                        refVsMicBest = chosenCorr;
                    }
                }
            }
        }

        var delayMs = delayPeak / (double)sampleRate * 1000.0;

        var possibleWrongRef = !isInternal &&
                               refLevelOk &&
                               refVsGen.HasValue &&
                               refVsGen.Value < WrongRefSuspectMaxRefVsGen;

        var possibleLowMic = micBand is LiveSignalBand.NoSignal or LiveSignalBand.Low;

        var micSweepCorrelationLow = micLevelOk && AlignmentCorrelationSemantics.IsDelayStrengthBelow(micVsGen, LowCorrelation);

        // A swap is suspected when both levels are fine, the mic matches the sweep clearly better
        // than the reference, and ref-to-mic stays below the good threshold after alignment.
        var possibleChannelSwap = !isInternal && refLevelOk && micLevelOk &&
                                  refVsGen.HasValue &&
                                  micVsGen > refVsGen.Value + ChannelSwapMargin &&
                                  AlignmentCorrelationSemantics.IsDelayStrengthBelow(refVsMicBest, GoodCorrelation);

        var corrHints = BuildHints(isInternal, refLevelOk, micLevelOk, refVsGen, micVsGen, refVsMicRaw, refVsMicBest,
            possibleWrongRef, possibleLowMic, micSweepCorrelationLow, possibleChannelSwap);

        // Slow runs of 250 ms or more are logged, and every profiled run is recorded.
        if (sw != null)
        {
            sw.Stop();
            if (sw.ElapsedMilliseconds >= 250)
                DiagnosticLog.SweepTiming(
                    $"corr_diag_ms={sw.ElapsedMilliseconds} n={n} maxDelay={maxLag} gccSkipped={!isInternal && ShouldSkipDiagnosticGccRefinement(diagOptions, refVsMicBest)}");
            PerformanceModuleProfiler.Record(PerformanceMonitorModule.SweepAnalysis, sw.Elapsed.TotalMilliseconds);
        }

        // The ref-versus-generated correlation is reported as null for internal references, since
        // there it would compare the sweep with itself.
        return new SweepCorrelationDiagnostics
        {
            Success = true,
            IsInternalReference = isInternal,
            RefVsGeneratedSweepCorrelation = isInternal ? null : refVsGen,
            MicVsGeneratedSweepCorrelation = micVsGen,
            RefVsMicCorrelationRaw = refVsMicRaw,
            RefVsMicCorrelationAfterBestDelay = refVsMicBest,
            BestDelaySamples = delayPeak,
            BestDelayMs = delayMs,
            RefRmsDbfs = refDb,
            MicRmsDbfs = micDb,
            RefPeakDbfs = refPeakDb,
            MicPeakDbfs = micPeakDb,
            PossibleWrongRefSource = possibleWrongRef,
            PossibleLowMic = possibleLowMic,
            MicSweepCorrelationLow = micSweepCorrelationLow,
            PossibleChannelSwap = possibleChannelSwap,
            Hints = corrHints
        };
    }

    /// <summary>
    /// Skipping is off unless SkipGccWhenBulkStrong is set. Room-mic and electrical loopback skip
    /// once bulk reaches 0.15. Other modes need 0.75.
    /// </summary>
    private static bool ShouldSkipDiagnosticGccRefinement(SweepCorrelationDiagnosticsOptions options, double refVsMicBest)
    {
        if (!options.SkipGccWhenBulkStrong)
            return false;
        if (options.ProfileHint is SweepTestMeasurementMode.NormalRoomMic
            or SweepTestMeasurementMode.ElectricalLoopback)
            return AlignmentCorrelationSemantics.IsDelayStrengthPass(refVsMicBest, LowCorrelation);
        return AlignmentCorrelationSemantics.IsDelayStrengthPass(refVsMicBest, 0.75);
    }

    /// <summary>
    /// Adds the hints in a fixed order, so several can appear together. Each is gated by the flags
    /// and correlations computed in TryCompute.
    /// </summary>
    private static List<string> BuildHints(bool isInternal, bool refLevelOk, bool micLevelOk, double? refVsGen, double micVsGen,
        double refVsMicRaw, double refVsMicBest, bool possibleWrongRef, bool possibleLowMic, bool micSweepCorrelationLow,
        bool possibleSwap)
    {
        var hints = new List<string>();
        if (!isInternal && possibleWrongRef && refVsGen.HasValue)
        {
            hints.Add(
                "REF Input có tín hiệu nhưng không khớp generated sweep (diagnostic). Với External TF / Smaart-style, captured REF vẫn được dùng làm tham chiếu TF nếu REF↔MIC hợp lệ.");
        }

        if (micSweepCorrelationLow)
        {
            // When the reference matches the generated sweep at 0.90 or better, the hint points at
            // the mic path. Otherwise a general routing hint is used.
            if (!isInternal && refVsGen.HasValue &&
                refVsGen.Value >= WrongRefSuspectMaxRefVsGen)
            {
                hints.Add(
                    "REF loopback đúng. MIC/Input 2 có mức tín hiệu nhưng không thu rõ sweep. Kiểm loa có phát đúng output, mic có đang nghe loa không, routing input 2, direct monitor/AGC/noise gate.");
            }
            else
            {
                hints.Add(
                    "MIC level OK but sweep correlation low — kiểm mic input đúng kênh, loa phát sweep thật, tắt AGC/noise suppression, test Electrical loopback.");
            }
        }

        if (possibleSwap)
            hints.Add(
                "Mic giống generated sweep hơn REF — có thể đảo kênh REF/MIC.");

        // Both signals match the sweep but not each other, even after alignment.
        if (!isInternal && refLevelOk && micLevelOk &&
            refVsGen.HasValue && refVsGen.Value >= GoodCorrelation &&
            micVsGen >= GoodCorrelation && refVsMicBest < LowCorrelation)
        {
            hints.Add(
                "REF và MIC đều giống generated sweep nhưng ref↔mic corr thấp — nếu đo qua DSP/filter, chọn Test mode: External TF / DSP / Smaart-style.");
        }

        if (possibleLowMic)
            hints.Add(
                "MIC active RMS thấp — tăng gain mic hoặc đưa mic gần nguồn hơn, tránh clip.");

        if (isInternal && micLevelOk && micVsGen < LowCorrelation)
            hints.Add(
                "Internal sweep: mic capture không khớp sweep phần mềm — kiểm mic routing/gain/phát loa.");

        return hints;
    }

    private static SweepCorrelationDiagnostics Fail(bool isInternal, string reason) =>
        new() { IsInternalReference = isInternal, UnavailableReason = reason };

    /// <summary>
    /// Lists and arrays are wrapped without copying, and any other list is copied element by
    /// element.
    /// </summary>
    private static ReadOnlySpan<float> MaterializeSpan(IReadOnlyList<float> captureInterleaved)
    {
        if (captureInterleaved is List<float> cl)
            return CollectionsMarshal.AsSpan(cl);
        if (captureInterleaved is float[] arr)
            return arr.AsSpan();
        var start = new float[captureInterleaved.Count];
        for (var i = 0; i < start.Length; i++)
            start[i] = captureInterleaved[i];
        return start;
    }

    /// <summary>
    /// Zero, negative and non-finite values map to a floor of -120 dBFS instead of negative
    /// infinity.
    /// </summary>
    private static double LinearToDbfs(double linear)
    {
        if (linear <= 0 || !double.IsFinite(linear))
            return -120.0;
        return 20.0 * Math.Log10(linear);
    }
}
