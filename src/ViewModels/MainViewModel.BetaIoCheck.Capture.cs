/*
 * Runs the I/O check: it plays a 1 kHz tone through the routed outputs, captures mic and reference
 * levels and waveforms from the engine's capture queue, turns the outcome into per-channel display
 * statuses, and saves or clears a pass snapshot in the user settings, keyed by a routing
 * fingerprint. While _isBetaIoCheckBusy is set, the meter and waveform ticks fill buffers shared
 * under _betaIoCheckCaptureLock; ResetBetaIoCheckCaptureBuffers empties them, and
 * ApplyBetaIoCheckResult reads them when a result arrives. Tone feeding goes through one shared
 * sample index and phase, and StopBetaIoCheckToneInternal resets both. The restore methods reapply
 * saved routing and a saved pass, but only once endpoints resolve and the stored fingerprint
 * matches the current routing.
 */
using System.Timers;
using MineLix.Models;
using MineLix.Models.AutoEq;
using MineLix.Services;
using MineLix.Services.Analysis;
using MineLix.Services.Analysis.AutoEq;
using MineLix.Services.Audio;
using MineLix.Services.Audio.Backends;
using MineLix.Services.Measurement;
using MineLix.Models.Audio;
using MineLix.Services.Ui;
using MineLix.Services.Diagnostics;
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;

namespace MineLix.ViewModels;

public partial class MainViewModel
{
    /// <summary>
    /// Stores the result and derives the mic and reference display statuses. On a pass, mic is Ok
    /// and reference is Ok only when the setup needs a reference channel. Otherwise, if any mic
    /// level or waveform was captured, metrics are rebuilt from the capture buffers and judged by
    /// the preflight evaluator. If nothing was captured, the previous display statuses stay as they
    /// were.
    /// </summary>
    private void ApplyBetaIoCheckResult(BetaIoCheckResult result, BetaIoCheckState state)
    {
        _betaIoCheckResult = result;
        _betaIoCheckState = state;
        _betaIoCheckOutputOk = result.OutputOk;
        _betaIoCheckRoutingFingerprint = result.RoutingFingerprint;
        // Only the reference kind is needed here; the WASAPI reference index is discarded.
        MapSweepReferenceSelection(out SweepReferenceSourceKind refKind, out _);
        // A reference channel is required depending on whether this is the ASIO setup and whether
        // the reference comes from an external input channel.
        var requiresRef = BetaIoCheckEvaluator.RequiresRefChannel(IsSmaartAsioMeasurementSetup, refKind == SweepReferenceSourceKind.ExternalInputChannel);
        if (state == BetaIoCheckState.Pass)
        {
            _betaIoCheckMicDisplayStatus = AutoEqSignalChannelStatus.Ok;
            _betaIoCheckRefDisplayStatus = requiresRef ? AutoEqSignalChannelStatus.Ok : AutoEqSignalChannelStatus.NotTested;
        }
        else if (_betaIoCheckMicRmsSamples.Count > 0 || _betaIoCheckMicWaveform.Count > 0)
        {
            // The routing context supplies the sample rate used to build both channel metrics.
            var routing = BuildAutoEqSignalPreflightRoutingContext();
            var mic = BuildAutoEqPreflightChannelMetrics(
                _betaIoCheckMicRmsSamples,
                _betaIoCheckMicWaveform,
                routing.SampleRate,
                _betaIoCheckMicPeakDbFs,
                _betaIoCheckMicPeakAbs);
            var refm = BuildAutoEqPreflightChannelMetrics(
                _betaIoCheckRefRmsSamples,
                _betaIoCheckRefWaveform,
                routing.SampleRate,
                _betaIoCheckRefPeakDbFs,
                _betaIoCheckRefPeakAbs);
            // The evaluator's second argument is false for the mic and true for the reference; any
            // reason it returns is discarded.
            _betaIoCheckMicDisplayStatus = AutoEqSignalPreflightEvaluator.EvaluateChannel(mic, false, out _);
            _betaIoCheckRefDisplayStatus = requiresRef
                ? AutoEqSignalPreflightEvaluator.EvaluateChannel(refm, true, out _)
                : AutoEqSignalChannelStatus.NotTested;
        }

        // These calls run after the statuses are set, so readiness, the status panel and bound UI
        // all read the new values.
        SyncMicReadinessFromBetaCheck();
        RefreshIoTestCenterStatus();
        NotifyBetaIoCheckUiChanged();
        // The check outcome can change whether measuring is allowed, so the command re-queries its
        // availability.
        MeasureCommand.NotifyCanExecuteChanged();

        if (state == BetaIoCheckState.Pass)
        {
            // On a pass the current routing is committed and the pass saved, and the return skips
            // the user error below.
            CommitSavedRoutingForBetaIoCheckRestore();
            PersistBetaIoCheckPassToSettings(result);
            ClearStaleDuplicateRefMicUserErrorIfRoutingOk();
            return;
        }

        // Fail and Error drop any stored pass. Any other non-pass state leaves it on disk but
        // still reaches the user error.
        if (state is BetaIoCheckState.Fail or BetaIoCheckState.Error)
        {
            ClearBetaIoCheckPassInSettings();
        }

        EmitCheckIoResultUserError(result);
    }

    /// <summary>
    /// Peaks reset to 0 linear and negative infinity dBFS, so the first nonzero sample captured
    /// always raises them. The reset takes the same lock as the capture ticks, so it cannot
    /// interleave with a tick appending samples.
    /// </summary>
    private void ResetBetaIoCheckCaptureBuffers()
    {
        lock (_betaIoCheckCaptureLock)
        {
            _betaIoCheckMicRmsSamples.Clear();
            _betaIoCheckRefRmsSamples.Clear();
            _betaIoCheckMicWaveform.Clear();
            _betaIoCheckRefWaveform.Clear();
            _betaIoCheckStereoCh0Waveform.Clear();
            _betaIoCheckStereoCh1Waveform.Clear();
            _betaIoCheckStereoCh0PeakAbs = 0f;
            _betaIoCheckStereoCh1PeakAbs = 0f;
            _betaIoCheckMicPeakDbFs = double.NegativeInfinity;
            _betaIoCheckRefPeakDbFs = double.NegativeInfinity;
            _betaIoCheckMicPeakAbs = 0f;
            _betaIoCheckRefPeakAbs = 0f;
        }
    }

    /// <summary>
    /// Feeds the live meter from the newest capture samples while a check runs, using the same tail
    /// sizing as CaptureBetaIoCheckWaveformTick.
    /// </summary>
    private void RefreshBetaIoCheckLiveMeterUiFromCapture()
    {
        if (!_isBetaIoCheckBusy)
            return;
        if (_audioEngine.CaptureWaveFormat is not { } cf)
            return;
        var channels = AsioEngineChannelHelper.ResolveCaptureChannels(_audioEngine);
        var queue = _audioEngine.CaptureSampleQueue;
        var available = queue.AvailableSamples;
        // At least 256 frames are required. For example, with 2 channels the minimum is 512
        // samples and the tail is capped at 4096 samples (2048 frames).
        var minSamples = channels * 256;
        if (available < minSamples)
            return;
        var tail = Math.Min(available, channels * 2048);
        // Rounds down to whole frames so channel offsets stay aligned. With 3 channels and 1000
        // available samples, the tail is 999.
        tail = tail / channels * channels;
        if (tail < minSamples)
            return;
        // Rent can return a larger array, so every use is cut to a span of exactly tail samples.
        var buffer = System.Buffers.ArrayPool<float>.Shared.Rent(tail);
        try
        {
            // A short copy skips this tick rather than metering a partial block.
            if (queue.TryCopyLatest(tail, buffer.AsSpan(0, tail)) < tail)
                return;
            var snapshot = ComputeLiveMeterSnapshot(buffer.AsSpan(0, tail), channels, "rta");
            RequestCoalescedMeterUiUpdate(_coalescedSplLine, snapshot, SplOffsetDb);
        }
        finally
        {
            // Runs on every path, including the early return after a short copy, so the pooled
            // array always goes back.
            System.Buffers.ArrayPool<float>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// Records one level sample per meter tick for each channel. It prefers the smoothed UI value
    /// and falls back to the snapshot's raw dBFS, and adds nothing when neither is finite.
    /// Reference values are skipped when the snapshot reports an internal reference. Peaks are
    /// running maxima, and their dBFS value is recomputed only when the linear peak grows.
    /// </summary>
    private void CaptureBetaIoCheckMeterTick()
    {
        // The snapshot is read once so mic and reference values come from the same snapshot.
        var snapshot = _lastLiveMeterSnapshot;
        lock (_betaIoCheckCaptureLock)
        {
            if (double.IsFinite(_micDbfsEmaUi))
                _betaIoCheckMicRmsSamples.Add(_micDbfsEmaUi);
            else if (double.IsFinite(snapshot.MicDbfs))
                _betaIoCheckMicRmsSamples.Add(snapshot.MicDbfs);
            if (!snapshot.RefInternal)
            {
                if (double.IsFinite(_refDbfsEmaUi))
                    _betaIoCheckRefRmsSamples.Add(_refDbfsEmaUi);
                else if (double.IsFinite(snapshot.RefDbfs))
                    _betaIoCheckRefRmsSamples.Add(snapshot.RefDbfs);
            }

            // Taking the max and then comparing means the stored peak changes only when the
            // snapshot's peak is strictly larger.
            var micPeakLin = MathF.Max(snapshot.MicPeak, _betaIoCheckMicPeakAbs);
            if (micPeakLin > _betaIoCheckMicPeakAbs)
            {
                _betaIoCheckMicPeakAbs = micPeakLin;
                _betaIoCheckMicPeakDbFs = AutoEqLevelTelemetryHelper.PeakLinearToDbFs(micPeakLin);
            }

            if (!snapshot.RefInternal)
            {
                var refPeakLin = MathF.Max(snapshot.RefPeak, _betaIoCheckRefPeakAbs);
                if (refPeakLin > _betaIoCheckRefPeakAbs)
                {
                    _betaIoCheckRefPeakAbs = refPeakLin;
                    _betaIoCheckRefPeakDbFs = AutoEqLevelTelemetryHelper.PeakLinearToDbFs(refPeakLin);
                }
            }
        }
    }

    /// <summary>
    /// Pulls the newest capture tail each tick and passes it to the de-interleaver. The gating and
    /// sizing match RefreshBetaIoCheckLiveMeterUiFromCapture.
    /// </summary>
    private void CaptureBetaIoCheckWaveformTick()
    {
        if (!_isBetaIoCheckBusy)
            return;
        if (_audioEngine.CaptureWaveFormat is not { } cf)
            return;

        var channels = AsioEngineChannelHelper.ResolveCaptureChannels(_audioEngine);
        var queue = _audioEngine.CaptureSampleQueue;
        var available = queue.AvailableSamples;
        var minSamples = channels * 256;
        if (available < minSamples)
            return;

        var tail = Math.Min(available, channels * 2048);
        tail = tail / channels * channels;
        if (tail < minSamples)
            return;

        var buffer = System.Buffers.ArrayPool<float>.Shared.Rent(tail);
        try
        {
            if (queue.TryCopyLatest(tail, buffer.AsSpan(0, tail)) < tail)
                return;

            CaptureBetaIoCheckWaveformFromBuffer(buffer.AsSpan(0, tail), channels);
        }
        finally
        {
            System.Buffers.ArrayPool<float>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// Splits an interleaved block into the mic, reference and first-two-channel waveforms, updates
    /// running peaks, and appends one RMS level per block for mic and reference. All writes happen
    /// under the capture lock.
    /// </summary>
    private void CaptureBetaIoCheckWaveformFromBuffer(ReadOnlySpan<float> interleaved, int channels)
    {
        if (!_isBetaIoCheckBusy || interleaved.IsEmpty)
            return;
        // Forcing at least one channel keeps the frame division and the index clamps valid when
        // zero or fewer channels are reported.
        var ch = Math.Max(1, channels);
        // Selected indices are clamped into the block's channel range. With 2 channels, a mic
        // index of 5 reads channel 1.
        var micIdx = IsSmaartAsioMeasurementSetup
            ? Math.Clamp(AsioMicInputChannelIndex, 0, ch - 1)
            : Math.Clamp(SweepMicInputChannelIndex, 0, ch - 1);
        MapSweepReferenceSelection(out _, out var wasapiRefIdx);
        var refIdx = IsSmaartAsioMeasurementSetup
            ? Math.Clamp(AsioRefInputChannelIndex, 0, ch - 1)
            : Math.Clamp(wasapiRefIdx, 0, ch - 1);
        // The reference is captured in the ASIO setup, or in WASAPI when the reference selection
        // is not the first option.
        var wantsRef = IsSmaartAsioMeasurementSetup || SweepReferenceSelectionIndex != 0;
        double micSq = 0;
        double refSq = 0;
        var frames = interleaved.Length / ch;
        lock (_betaIoCheckCaptureLock)
        {
            for (var f = 0; f < frames; f++)
            {
                // After 144000 mic samples the loop stops, so remaining frames of this block and
                // of later ticks add no waveform or peak data. The reference waveform gains at
                // most one sample per frame, so it is bounded by the same limit.
                if (_betaIoCheckMicWaveform.Count >= 144000)
                    break;
                var o = f * ch;
                var mic = interleaved[o + micIdx];
                _betaIoCheckMicWaveform.Add(mic);
                micSq += mic * mic;
                // Raw channels 0 and 1 are kept for a stereo view, regardless of which channels
                // are mapped to mic and reference.
                if (ch >= 2)
                {
                    var ch0 = interleaved[o];
                    var ch1 = interleaved[o + 1];
                    // Both stereo lists are appended together, so they always keep equal length.
                    if (_betaIoCheckStereoCh0Waveform.Count < 144000)
                    {
                        _betaIoCheckStereoCh0Waveform.Add(ch0);
                        _betaIoCheckStereoCh1Waveform.Add(ch1);
                    }

                    var abs0 = MathF.Abs(ch0);
                    if (abs0 > _betaIoCheckStereoCh0PeakAbs)
                        _betaIoCheckStereoCh0PeakAbs = abs0;
                    var abs1 = MathF.Abs(ch1);
                    if (abs1 > _betaIoCheckStereoCh1PeakAbs)
                        _betaIoCheckStereoCh1PeakAbs = abs1;
                }

                // The reference sample is read from its own clamped index, which may equal the mic
                // index.
                if (wantsRef)
                {
                    var r = interleaved[o + refIdx];
                    _betaIoCheckRefWaveform.Add(r);
                    refSq += r * r;
                }

                var micPeak = MathF.Abs(mic);
                if (micPeak > _betaIoCheckMicPeakAbs)
                {
                    _betaIoCheckMicPeakAbs = micPeak;
                    _betaIoCheckMicPeakDbFs = AutoEqLevelTelemetryHelper.PeakLinearToDbFs(micPeak);
                }

                if (wantsRef)
                {
                    var refPeak = MathF.Abs(interleaved[o + refIdx]);
                    if (refPeak > _betaIoCheckRefPeakAbs)
                    {
                        _betaIoCheckRefPeakAbs = refPeak;
                        _betaIoCheckRefPeakDbFs = AutoEqLevelTelemetryHelper.PeakLinearToDbFs(refPeak);
                    }
                }
            }

            // One RMS value per block, computed as the square root of the mean square. A block
            // below 1e-12 linear is treated as silence and skipped, so a zero never reaches the
            // dBFS conversion.
            if (frames > 0)
            {
                var micRms = Math.Sqrt(micSq / frames);
                if (micRms > 1e-12)
                    _betaIoCheckMicRmsSamples.Add(AutoEqLevelTelemetryHelper.PeakLinearToDbFs((float)micRms));
                if (wantsRef)
                {
                    var refRms = Math.Sqrt(refSq / frames);
                    if (refRms > 1e-12)
                        _betaIoCheckRefRmsSamples.Add(AutoEqLevelTelemetryHelper.PeakLinearToDbFs((float)refRms));
                }
            }
        }
    }

    /// <summary>
    /// Primes playback before capture starts. At 48000 Hz each 80 ms chunk is 3840 frames and the
    /// target is 14400. The chunks from PreFeedChunkCount are queued back to back, then more are
    /// added with 1 ms yields until the shared index reaches 0.3 s. If the first batch already
    /// covers the target, the loop does not run.
    /// </summary>
    private async Task BetaIoCheckPreFeedToneAsync(WaveFormat wf, CancellationToken token)
    {
        var sampleRate = wf.SampleRate;
        var chunkFrames = Math.Max(1, (int)(sampleRate * 80L / 1000L));
        var targetSamples = (long)(sampleRate * 0.3);
        var preFeedChunks = BetaIoCheckToneSpec.PreFeedChunkCount(sampleRate, 80);
        for (var p = 0; p < preFeedChunks && !token.IsCancellationRequested; p++)
            BetaIoCheckEnqueueToneChunk(wf, chunkFrames, ref _betaIoCheckTonePhase);

        while (_betaIoCheckToneSampleIndex < targetSamples && !token.IsCancellationRequested)
        {
            BetaIoCheckEnqueueToneChunk(wf, chunkFrames, ref _betaIoCheckTonePhase);
            // ConfigureAwait(true) resumes on the captured context between chunks.
            await Task.Delay(1, token).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Feeds the rest of the tone in real time. Each chunk moves a stopwatch schedule forward 80
    /// ms, and the loop waits only until wall-clock time catches up, capped at 320 ms. When it
    /// falls behind it queues the next chunk without waiting. It ends at the total playback length
    /// or on cancellation, which is swallowed.
    /// </summary>
    private async Task BetaIoCheckToneFeedLoopAsync(WaveFormat wf, CancellationToken token)
    {
        var sampleRate = wf.SampleRate;
        var chunkFrames = Math.Max(1, (int)(sampleRate * 80L / 1000L));
        var totalSamples = (long)(sampleRate * BetaIoCheckToneSpec.TotalPlaybackSeconds);
        try
        {
            var sw = Stopwatch.StartNew();
            long nextMs = 0;
            while (!token.IsCancellationRequested && _betaIoCheckToneSampleIndex < totalSamples)
            {
                BetaIoCheckEnqueueToneChunk(wf, chunkFrames, ref _betaIoCheckTonePhase);
                nextMs += 80;
                var wait = nextMs - sw.ElapsedMilliseconds;
                if (wait > 0)
                    await Task.Delay((int)Math.Min(wait, 320), token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Adds one chunk of the 1 kHz test sine unless the total length is already reached. A whole
    /// chunk is always written, so the last one can run past the total. The phase is carried by
    /// reference so consecutive chunks join without a jump.
    /// </summary>
    private void BetaIoCheckEnqueueToneChunk(WaveFormat wf, int chunkFrames, ref double phase)
    {
        var sampleRate = wf.SampleRate;
        var totalSamples = (long)(sampleRate * BetaIoCheckToneSpec.TotalPlaybackSeconds);
        if (_betaIoCheckToneSampleIndex >= totalSamples)
            return;

        // Linear amplitude 10^-0.9, about 0.126, which is 18 dB below full scale.
        var amp = (float)Math.Pow(10.0, -0.9);
        var mono = new float[chunkFrames];
        SignalGeneratorService.FillSineMonoSegment(1000.0, sampleRate, ref phase, amp, mono);
        var routed = BetaIoCheckRouteToneInterleaved(mono, wf);
        var bytes = SignalGeneratorService.InterleavedFloatToPlaybackBytes(routed, wf, out var err);
        _audioEngine.EnqueuePlayback(bytes);
        // The shared index advances atomically by frames, not interleaved samples, and only after
        // the chunk is queued.
        Interlocked.Add(ref _betaIoCheckToneSampleIndex, chunkFrames);
    }

    /// <summary>
    /// Spreads the mono tone across the output format's channels, using the active channel mapping
    /// and the setup type.
    /// </summary>
    private float[] BetaIoCheckRouteToneInterleaved(float[] mono, WaveFormat wf)
    {
        var outCh = wf.Channels;
        var mapping = ResolveActiveChannelMapping();
        return BetaIoCheckSessionHelper.RouteCheckIoToneToOutputs(
            mono,
            outCh,
            IsSmaartAsioMeasurementSetup,
            mapping);
    }

    /// <summary>
    /// Cancels the tone feed and waits up to 600 ms for it; errors from the wait, including
    /// cancellation, are swallowed. Index and phase reset to zero so the next check starts a fresh
    /// tone. Playback stops only when no measurement is running, so an active measurement keeps its
    /// output.
    /// </summary>
    private void StopBetaIoCheckToneInternal()
    {
        _betaIoCheckCts?.Cancel();
        if (_betaIoCheckToneTask != null)
        {
            try
            {
                _betaIoCheckToneTask.Wait(TimeSpan.FromMilliseconds(600));
            }
            catch
            {
            }

            _betaIoCheckToneTask = null;
        }

        _betaIoCheckCts?.Dispose();
        _betaIoCheckCts = null;
        _betaIoCheckToneSampleIndex = 0;
        _betaIoCheckTonePhase = 0;

        if (!IsMeasuring)
            TryStopPlaybackSafe();
    }

    /// <summary>
    /// Internal reference playback applies only to the WASAPI setup with the internal software
    /// reference kind.
    /// </summary>
    private bool BetaIoCheckUsesInternalRefPlayback()
    {
        if (IsSmaartAsioMeasurementSetup)
            return false;
        MapSweepReferenceSelection(out var refKind, out _);
        return refKind == SweepReferenceSourceKind.InternalSoftware;
    }

    /// <summary>
    /// ASIO labels come from the raw channel index; WASAPI labels are looked up in the device's
    /// channel label list.
    /// </summary>
    private string ResolveBetaIoCheckMicChannelLabel()
    {
        if (IsSmaartAsioMeasurementSetup)
            return IoChannelLabelHelper.FormatAsioChannelLabel("IN", AsioMicInputChannelIndex);
        return OperatorCompactIoDisplayHelper.FormatChannelLabel(WasapiMicChannelLabels, SweepMicInputChannelIndex);
    }

    private string ResolveBetaIoCheckInputChannelLabel(int channelIndex)
    {
        if (IsSmaartAsioMeasurementSetup)
            return IoChannelLabelHelper.FormatAsioChannelLabel("IN", channelIndex);
        return OperatorCompactIoDisplayHelper.FormatChannelLabel(WasapiMicChannelLabels, channelIndex);
    }

    private string ResolveBetaIoCheckOutChannelLabel()
    {
        if (IsSmaartAsioMeasurementSetup)
            return IoChannelLabelHelper.FormatAsioChannelLabel("OUT", AsioExcitationOutputChannelIndex);
        return OperatorCompactIoDisplayHelper.FormatChannelLabel(WasapiOutputChannelLabels, WasapiOutputChannelIndex);
    }

    /// <summary>
    /// Raises change notifications for every check-related bound property, then refreshes the
    /// routing display and the primary action.
    /// </summary>
    private void NotifyBetaIoCheckUiChanged()
    {
        OnPropertyChanged(nameof(IsBetaIoCheckBusy));
        OnPropertyChanged(nameof(BetaIoCheckState));
        OnPropertyChanged(nameof(BetaIoCheckStatusLine));
        OnPropertyChanged(nameof(BetaIoCheckToneDisplayLine));
        OnPropertyChanged(nameof(BetaIoCheckOutResultLine));
        OnPropertyChanged(nameof(BetaIoCheckRefResultLine));
        OnPropertyChanged(nameof(BetaIoCheckMicResultLine));
        OnPropertyChanged(nameof(BetaIoCheckGuidanceLine));
        OnPropertyChanged(nameof(BetaIoCheckGuidanceLine));
        OnPropertyChanged(nameof(BetaIoCheckMicPillText));
        OnPropertyChanged(nameof(BetaIoCheckMicPillKind));
        OnPropertyChanged(nameof(BetaIoCheckRefPillText));
        OnPropertyChanged(nameof(BetaIoCheckRefPillKind));
        OnPropertyChanged(nameof(BetaIoCheckOutPillText));
        OnPropertyChanged(nameof(BetaIoCheckOutPillKind));
        OnPropertyChanged(nameof(ShowOperatorBetaIoCheckPanel));
        OnPropertyChanged(nameof(ShowOperatorBetaIoCheckDetailLine));
        RefreshIoRoutingDisplay();
        NotifyOperatorPrimaryActionUi();
    }

    /// <summary>
    /// Caches a pass read from already-loaded settings, or null when none can be read, for a later
    /// restore.
    /// </summary>
    private void StageBetaIoCheckPassFromSettings(UserAppSettings settings)
    {
        _pendingBetaIoCheckPassFromDisk = BetaIoCheckPersistence.TryReadPassFromSettings(settings, out var snap)
            ? snap
            : null;
    }

    /// <summary>
    /// Saves a pass keyed by its routing fingerprint; a blank fingerprint saves nothing. A default
    /// CheckedAt is replaced with the current UTC time.
    /// </summary>
    private void PersistBetaIoCheckPassToSettings(BetaIoCheckResult result)
    {
        if (string.IsNullOrWhiteSpace(result.RoutingFingerprint))
            return;

        var snap = new BetaIoCheckPersistence.PassSnapshot
        {
            RoutingFingerprint = result.RoutingFingerprint,
            PassedAtUtc = result.CheckedAt == default ? DateTime.UtcNow : result.CheckedAt,
            OutputOk = result.OutputOk,
            MicOk = result.MicOk,
            RefOk = result.RefOk
        };
        // Cached in memory first, so a later restore in this session finds the pass even if the
        // disk write fails.
        _pendingBetaIoCheckPassFromDisk = snap;
        try
        {
            // Merges into the settings file as stored, and captures the current settings only when
            // no file exists.
            var merged = AppSettingsStore.LoadIfExists() ?? CaptureUserAppSettings();
            BetaIoCheckPersistence.CapturePassToSettings(merged, snap);
            AppSettingsStore.TrySave(merged);
        }
        catch
        {
            // Any failure falls back to scheduling a full settings save.
            SchedulePersistUserAppSettings();
        }
    }

    /// <summary>
    /// Forgets the cached pass and removes the stored one. It does nothing on disk when there is no
    /// settings file or no stored pass JSON.
    /// </summary>
    private void ClearBetaIoCheckPassInSettings()
    {
        _pendingBetaIoCheckPassFromDisk = null;
        try
        {
            var merged = AppSettingsStore.LoadIfExists();
            if (merged is null || string.IsNullOrWhiteSpace(merged.BetaIoCheckPassJson))
                return;
            BetaIoCheckPersistence.ClearFromSettings(merged);
            AppSettingsStore.TrySave(merged);
        }
        catch
        {
            SchedulePersistUserAppSettings();
        }
    }

    /// <summary>
    /// Reapplies saved routing once per session. Unresolved endpoints stop it only when a retry is
    /// advised; otherwise it goes on to the routing validity check.
    /// </summary>
    internal void TryRestoreSavedRoutingFromSettings()
    {
        if (_ioTestCenterRoutingApplied)
            return;
        if (!TryResolveBetaIoCheckRestoreEndpoints(out var deferRestore))
        {
            if (deferRestore)
                return;
        }

        if (!IsOperatorIoRoutingValidForAction())
            return;

        CommitSavedRoutingForBetaIoCheckRestore();
        RefreshIoTestCenterStatus();
        NotifyOperatorPrimaryActionUi();
        MeasureCommand.NotifyCanExecuteChanged();
        DiagnosticLog.CheckIoRouting("[ROUTING-RESTORE] applied routing from saved settings");
    }

    /// <summary>
    /// Restores a saved pass at most once. The attempted flag is set on every final outcome but not
    /// when the restore is deferred, so a later call can retry once endpoints resolve.
    /// </summary>
    internal void TryRestorePersistedBetaIoCheckPass()
    {
        if (_betaIoCheckPassRestoreAttempted)
            return;
        if (_betaIoCheckState == BetaIoCheckState.Pass)
        {
            _betaIoCheckPassRestoreAttempted = true;
            return;
        }

        if (!TryResolveBetaIoCheckRestoreEndpoints(out var deferRestore))
        {
            if (deferRestore)
                return;
            _betaIoCheckPassRestoreAttempted = true;
            return;
        }
        if (!TryGetPersistedBetaIoCheckPassSnapshot(out var snap))
        {
            _betaIoCheckPassRestoreAttempted = true;
            return;
        }

        // The current fingerprint is built only for the mismatch log message.
        var currentFingerprint = BuildBetaIoCheckRoutingFingerprint();
        var routing = BuildAutoEqSignalPreflightRoutingContext();
        // A mismatch is deferred while mic or output is still unresolved, because the fingerprint
        // may not be final yet. Once both resolve, a mismatch ends the attempt.
        if (!AutoEqSignalPreflightEvaluator.RoutingFingerprintsMatch(snap.RoutingFingerprint, routing))
        {
            if (ShouldDeferBetaIoCheckRestoreRetry())
            {
                DiagnosticLog.CheckIoRouting("[CHECK-IO-RESTORE] defer reason=endpoints_not_ready_for_fingerprint");
                return;
            }

            _betaIoCheckPassRestoreAttempted = true;
            DiagnosticLog.CheckIoRouting($"[CHECK-IO-RESTORE] skip reason=fingerprint_mismatch stored=\"{snap.RoutingFingerprint}\" current=\"{currentFingerprint}\"");
            return;
        }

        _betaIoCheckPassRestoreAttempted = true;
        MapSweepReferenceSelection(out var refKind, out _);
        var requiresRef = BetaIoCheckEvaluator.RequiresRefChannel(IsSmaartAsioMeasurementSetup, refKind == SweepReferenceSourceKind.ExternalInputChannel);
        // The interface cast reaches that property through the view model's IIoConfigRoutingSink
        // implementation.
        var usesInternalRef = ((IIoConfigRoutingSink)this).UsesInternalRefPlayback;

        _betaIoCheckState = BetaIoCheckState.Pass;
        _betaIoCheckRoutingFingerprint = snap.RoutingFingerprint;
        _betaIoCheckOutputOk = snap.OutputOk;
        _betaIoCheckMicDisplayStatus = AutoEqSignalChannelStatus.Ok;
        // The reference shows Ok only if it is required now and was Ok when the pass was saved.
        _betaIoCheckRefDisplayStatus = requiresRef && snap.RefOk
            ? AutoEqSignalChannelStatus.Ok
            : AutoEqSignalChannelStatus.NotTested;
        _betaIoCheckResult = new BetaIoCheckResult
        {
            State = BetaIoCheckState.Pass,
            RoutingFingerprint = snap.RoutingFingerprint,
            OutputOk = snap.OutputOk,
            MicOk = snap.MicOk,
            RefOk = snap.RefOk,
            CheckedAt = snap.PassedAtUtc
        };

        // Routing is committed before the probe states and readiness are synced, matching the
        // order used by a live pass.
        CommitSavedRoutingForBetaIoCheckRestore();
        ApplyBetaIoCheckRestoredProbeStates(snap, requiresRef, usesInternalRef);
        SyncMicReadinessFromBetaCheck();
        RefreshIoTestCenterStatus();
        NotifyBetaIoCheckUiChanged();
        NotifyOperatorPrimaryActionUi();
        MeasureCommand.NotifyCanExecuteChanged();
        DiagnosticLog.CheckIoRouting(
            "[CHECK-IO-RESTORE] pass restored fingerprint=\"" + snap.RoutingFingerprint
            + "\" routingApplied=" + _ioTestCenterRoutingApplied.ToString().ToLowerInvariant());
    }

    /// <summary>
    /// Prefers the in-memory cached pass, then the settings file. A load failure or missing pass
    /// returns false with an empty snapshot.
    /// </summary>
    private bool TryGetPersistedBetaIoCheckPassSnapshot(out BetaIoCheckPersistence.PassSnapshot snap)
    {
        if (_pendingBetaIoCheckPassFromDisk is not null)
        {
            snap = _pendingBetaIoCheckPassFromDisk;
            return true;
        }

        UserAppSettings? disk;
        try
        {
            disk = AppSettingsStore.LoadIfExists();
        }
        catch
        {
            snap = new BetaIoCheckPersistence.PassSnapshot();
            return false;
        }

        if (disk is not null && BetaIoCheckPersistence.TryReadPassFromSettings(disk, out var fromDisk))
        {
            snap = fromDisk;
            return true;
        }

        snap = new BetaIoCheckPersistence.PassSnapshot();
        return false;
    }

    /// <summary>
    /// Reports whether the endpoints needed for a restore are resolved, and sets deferRestore to
    /// ask for a retry whenever they are not. ASIO needs a valid driver selection plus mic and
    /// output device IDs; WASAPI needs both device objects.
    /// </summary>
    private bool TryResolveBetaIoCheckRestoreEndpoints(out bool deferRestore)
    {
        deferRestore = false;
        EnsureOperatorIoEndpointItemsResolved();
        if (IsSmaartAsioMeasurementSetup)
        {
            if (!OperatorIoDeviceCatalog.HasValidAsioDriverSelection(AsioDriverNames, SelectedAsioDriverName))
            {
                deferRestore = true;
                return false;
            }

            ResolveAsioCheckIoEndpointItems();
            if (string.IsNullOrWhiteSpace(SelectedMicDeviceId) || string.IsNullOrWhiteSpace(SelectedOutputDeviceId))
            {
                deferRestore = true;
                return false;
            }

            return true;
        }

        if (SelectedMic is null || SelectedOutput is null)
        {
            deferRestore = true;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Uses the same endpoint test as TryResolveBetaIoCheckRestoreEndpoints, but without resolving
    /// anything first.
    /// </summary>
    private bool ShouldDeferBetaIoCheckRestoreRetry()
    {
        if (IsSmaartAsioMeasurementSetup)
            return string.IsNullOrWhiteSpace(SelectedMicDeviceId) || string.IsNullOrWhiteSpace(SelectedOutputDeviceId);
        return SelectedMic is null || SelectedOutput is null;
    }

    /// <summary>
    /// Marks routing as applied and, when any channels exist, stores a committed routing snapshot
    /// with a new generation. The flag is set before the empty check, so routing counts as applied
    /// even when both lists are empty.
    /// </summary>
    private void CommitSavedRoutingForBetaIoCheckRestore()
    {
        _ioTestCenterRoutingApplied = true;
        var micChannels = BuildIoConfigChannelListForValidation(isInput: true);
        var outChannels = BuildIoConfigChannelListForValidation(isInput: false);
        if (micChannels.Count == 0 && outChannels.Count == 0)
            return;

        var sampleRate = (int)ParseSampleRateHz(SelectedSampleRate);
        var pending = IoConfigChannelRoutingHelper.BuildCommittedRoutingSnapshot(
            this,
            micChannels,
            outChannels,
            applyGeneration: 0,
            sampleRateHz: sampleRate);
        // The helper's generation is used when positive; otherwise the counter goes up by one. For
        // example, a returned 0 with the counter at 3 gives 4.
        _ioRoutingApplyGeneration = pending.ApplyGeneration > 0 ? pending.ApplyGeneration : _ioRoutingApplyGeneration + 1;
        _committedIoRoutingSnapshot = pending with { ApplyGeneration = _ioRoutingApplyGeneration };
        IoConfigChannelRoutingHelper.LogCommittedRoutingSnapshot(_committedIoRoutingSnapshot);
    }
}
