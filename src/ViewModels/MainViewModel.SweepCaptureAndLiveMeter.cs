/*
 * Captures sweep audio and drives live level metering for the main view model. Capture blocks from
 * the audio engine are turned into interleaved floats, appended under a lock to a bounded sweep
 * buffer, and passed through the SPL meter, whose results reach the UI through a throttled,
 * coalesced update. Test signals (a log sweep or pink noise) are generated, converted to the
 * playback format and queued on the engine, and ASIO duplex engines take their own start and
 * enqueue calls. A second path copies the newest block from a capture queue on a worker task,
 * guarded by an interlocked busy flag, so SPL and meters update without consuming the queue. Meter
 * snapshots are smoothed and mapped to level text, signal bands, lamp tags and workflow status
 * strings.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO.Compression;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using MineLix.Models;
using Microsoft.Win32;
using MineLix.Services;
using MineLix.Services.Analysis;
using MineLix.Services.Audio;
using MineLix.Services.Diagnostics;
using MineLix.Services.Export;
using MineLix.Services.Measurement;
using MineLix.Services.Ui;

namespace MineLix.ViewModels;

public partial class MainViewModel
{
    /// <summary>
    /// An ASIO duplex engine starts asynchronously and is awaited; any other engine starts
    /// synchronously. ConfigureAwait(true) resumes on the captured synchronization context.
    /// </summary>
    private async Task TryStartPlaybackForMeasureAsync()
    {
        if (_audioEngine is AsioDuplexAudioEngine duplex)
        {
            DiagnosticLog.Audio("StartMeasureAsync: StartPlaybackAsync (ASIO)");
            await duplex.StartPlaybackAsync().ConfigureAwait(true);
        }
        else
        {
            _audioEngine.StartPlayback();
        }
    }

    /// <summary>Ngừng tích lũy sweep synchronous capture (idempotent).</summary>
    private void StopSweepCaptureListener()
    {
        // The flag is cleared before unsubscribing. A capture callback already running then
        // returns at its first check, and so does PumpSplMeterFromSweepCaptureBlock.
        _sweepCaptureActive = false;
        // Any exception from removing the handler is swallowed, so stopping can be called
        // repeatedly without throwing from here.
        try
        {
            _audioEngine.CaptureDataAvailable -= OnCaptureForSweepRecording;
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Runs once per capture block while sweep capture is active. It gets a float view of the
    /// block, appends it under _sweepCaptureLock, then feeds the SPL meter outside the lock.
    /// </summary>
    private void OnCaptureForSweepRecording(object? sender, AudioBufferEventArgs e)
    {
        // Blocks are ignored when capture is inactive or when no bytes were recorded.
        if (!_sweepCaptureActive || e.BytesRecorded < 1)
            return;

        // Ưu tiên InterleavedFloat có sẵn (zero-copy, đã chuẩn hoá bởi engine pump).
        float[]? rentedForConvert = null;
        ReadOnlySpan<float> span;
        var srcFloats = e.InterleavedFloat;
        // Only the first FloatSampleCount entries of the engine's float array are used, so
        // anything after them never reaches the buffer.
        if (srcFloats != null && e.FloatSampleCount > 0)
        {
            span = srcFloats.AsSpan(0, e.FloatSampleCount);
        }
        else
        {
            // Otherwise the raw bytes are converted into a pooled array. An unknown format or a
            // byte count that does not fit the sample width drops the block without error.
            if (!TryConvertCaptureBlockToFloat(e, out rentedForConvert, out var floatCount) || floatCount <= 0)
                return;
            span = rentedForConvert.AsSpan(0, floatCount);
        }

        // The finally block returns the rented array even if appending or metering throws.
        try
        {
            lock (_sweepCaptureLock)
            {
                // Hard ceiling of 24,960,000 floats.
                // ReserveSweepCaptureListCapacity_NoLock clamps to the same figure, so the two
                // must change together.
                AppendCaptureBlockCapped_NoLock(_sweepCaptureBuffer, span, 24960000);
            }

            // Metering runs after the lock is released, so SPL processing never holds the sweep
            // buffer lock.
            PumpSplMeterFromSweepCaptureBlock(span);
        }
        finally
        {
            if (rentedForConvert != null)
            {
                // The span points into this array, so nothing may use the span after it is
                // returned.
                ArrayPool<float>.Shared.Return(rentedForConvert);
            }
        }
    }

    /// <summary>
    /// Appends a capture block to a capture list whose lock the caller holds. Once the list
    /// exceeds maxFloats the oldest samples are dropped from the front, so it keeps only the
    /// newest audio.
    /// </summary>
    private static void AppendCaptureBlockCapped_NoLock(List<float> buf, ReadOnlySpan<float> span, int maxFloats)
    {
        // Example: with maxFloats 10, a buffer of 8 and a 5-float block, Count becomes 13, excess
        // is 3, and the 3 oldest floats are removed, leaving the newest 10.
        var appendCount = span.Length;
        if (appendCount > 0)
        {
            // Ghi trực tiếp vào List<float> qua AsSpan(start,length) — tránh AddRange() scalar loop
            // (framework generic giả định chưa biết type cụ thể). SetCount chỉ grow/xoá đuôi O(delta).
            var oldLen = buf.Count;
            // SetCount grows Count and reallocates only when capacity is too small.
            // ReserveSweepCaptureListCapacity_NoLock pre-sizes the list so that usually does not
            // happen.
            CollectionsMarshal.SetCount(buf, oldLen + appendCount);
            var targetSpan = CollectionsMarshal.AsSpan(buf).Slice(oldLen, appendCount);
            span.CopyTo(targetSpan);
        }

        // Trimming happens after the append, so the list briefly holds more than maxFloats.
        // RemoveRange(0, n) shifts every kept element, so each block past the ceiling costs a copy
        // of the whole list.
        var excess = buf.Count - maxFloats;
        if (excess > 0)
            buf.RemoveRange(0, excess);
    }

    /// <summary>
    /// Pre-sizes the sweep list for the expected capture length. The rate is floored at 4000 and
    /// channels at 1. Example: 48000 Hz, 2 channels and 10 s (duration plus
    /// SweepUnreliableCorrelationThreshold) give 960000 + 8192 = 968192 floats. Capacity only ever
    /// grows here.
    /// </summary>
    private void ReserveSweepCaptureListCapacity_NoLock()
    {
        var rate = Math.Max(4000, _measureCaptureSampleRate);
        var ch = Math.Max(1, _measureCaptureChannels);
        var dur = GetMeasureCaptureDurationSeconds() + SweepUnreliableCorrelationThreshold;
        // The extra 8192 floats leave slack beyond the computed duration.
        var cap = (int)(rate * ch * dur) + 8192;
        if (cap > 24960000)
            cap = 24960000;

        if (cap > 0 && _sweepCaptureBuffer.Capacity < cap)
            _sweepCaptureBuffer.Capacity = cap;
    }

    /// <summary>
    /// Takes a snapshot into a new array so the caller gets data detached from the live list.
    /// Zeroing is skipped because the copy overwrites every element. An empty list gives an empty
    /// array.
    /// </summary>
    private static float[] CopySweepBufferToArray_NoLock(List<float> buffer)
    {
        var n = buffer.Count;
        var o = GC.AllocateUninitializedArray<float>(n, pinned: false);
        if (n == 0)
            return o;
        var src = CollectionsMarshal.AsSpan(buffer);
        src.CopyTo(o);
        return o;
    }

    /// <summary>
    /// Both the sweep capture flag and IsMeasuring must be set. A block shorter than one frame
    /// (fewer floats than channels) is skipped.
    /// </summary>
    private void PumpSplMeterFromSweepCaptureBlock(ReadOnlySpan<float> span)
    {
        if (!_sweepCaptureActive || !IsMeasuring)
            return;

        var ch = Math.Max(1, _measureCaptureChannels);
        if (span.Length < ch)
            return;

        // The sample rate falls back in this order: the measurement rate, then the engine's
        // capture format, then 48000.
        var fs = _measureCaptureSampleRate > 0
            ? _measureCaptureSampleRate
            : _audioEngine.CaptureWaveFormat?.SampleRate > 0
                ? _audioEngine.CaptureWaveFormat!.SampleRate
                : 48000;

        // Weighting, calibration offset and time weighting are reapplied on every block, so
        // changes made during a measurement take effect on the next block.
        EnsureSplConfigured(fs, ParseSplWeighting(SelectedWeighting));
        _splMeter.CalibrationOffsetDb = SplOffsetDb;
        _splMeter.TimeWeighting = string.Equals(SelectedTimeWeighting, "Slow", StringComparison.OrdinalIgnoreCase)
            ? SplTimeWeightingKind.Slow
            : SplTimeWeightingKind.Fast;
        // Every block advances the meter. Only the UI publication below is throttled.
        _splMeter.ProcessInterleaved(span, ch);

        // Throttle cập nhật UI theo EffectiveMeterUiThrottleMs.
        var now = DateTime.UtcNow;
        // Example: with a 50 ms throttle and the last publish 30 ms ago, this returns without
        // publishing, but the meter state has already been updated. The timestamp moves only when
        // a publish happens.
        if ((now - _lastSweepCaptureSplUiUtc).TotalMilliseconds < EffectiveMeterUiThrottleMs)
            return;
        _lastSweepCaptureSplUiUtc = now;

        var splLine = FormatSplMeterSummary(_splMeter, SelectedWeighting, SelectedTimeWeighting, SplOffsetDb);
        // The snapshot is computed from the current block alone.
        var snap = ComputeLiveMeterSnapshot(span, ch, "rta");
        RequestCoalescedMeterUiUpdate(splLine, snap, SplOffsetDb);
    }

    /// <summary>
    /// Converts raw bytes to floats in a pooled array that the caller must return. floatCount
    /// carries the valid length because Rent can hand back a larger array. Example: 4800 bytes of
    /// PCM16 give 2400 floats, while 4801 bytes are rejected.
    /// </summary>
    private static bool TryConvertCaptureBlockToFloat(AudioBufferEventArgs e, out float[]? converted, out int floatCount)
    {
        converted = null;
        floatCount = 0;

        var f = e.WaveFormat;
        var n = e.BytesRecorded;
        if (n <= 0)
            return false;

        if (WaveFormatHelpers.IsFloat32WaveFormat(f))
        {
            if (n % 4 != 0)
                return false;
            floatCount = n / 4;
            converted = ArrayPool<float>.Shared.Rent(floatCount);
            // For float32 data, BlockCopy copies the bytes directly. Its offsets and count are in
            // bytes, so n is the byte length.
            Buffer.BlockCopy(e.RawBytes, 0, converted, 0, n);
            return true;
        }

        if (WaveFormatHelpers.IsPcm16WaveFormat(f))
        {
            if (n % 2 != 0)
                return false;
            floatCount = n / 2;
            converted = ArrayPool<float>.Shared.Rent(floatCount);
            PcmFloatConverters.ConvertPcm16InterleavedToFloat(e.RawBytes.AsSpan(0, n), converted.AsSpan(0, floatCount));
            return true;
        }

        if (WaveFormatHelpers.IsPcm24PackedWaveFormat(f))
        {
            // Packed 24-bit samples take 3 bytes each, so 9000 bytes give 3000 floats.
            if (n % 3 != 0)
                return false;
            floatCount = n / 3;
            converted = ArrayPool<float>.Shared.Rent(floatCount);
            PcmFloatConverters.ConvertPcm24PackedInterleavedToFloat(e.RawBytes.AsSpan(0, n), converted.AsSpan(0, floatCount));
            return true;
        }

        if (WaveFormatHelpers.IsPcm32IntegerWaveFormat(f))
        {
            if (n % 4 != 0)
                return false;
            floatCount = n / 4;
            converted = ArrayPool<float>.Shared.Rent(floatCount);
            PcmFloatConverters.ConvertPcm32InterleavedToFloat(e.RawBytes.AsSpan(0, n), converted.AsSpan(0, floatCount));
            return true;
        }

        // Any other format returns false without renting, so converted stays null.
        return false;
    }

    /// <summary>
    /// Builds and queues a sweep or pink-noise test signal and always returns a status line.
    /// Exceptions become a toast plus a returned message. The pink branch queues its own audio and
    /// returns early, so the code after the if runs only for the sweep.
    /// </summary>
    private string TryEnqueueTestTone()
    {
        var fmt = _audioEngine.PlaybackWaveFormat;
        if (fmt == null)
        {
            return "Chưa có PlaybackWaveFormat — không enqueue tín hiệu thử.";
        }

        var sampleRate = fmt.SampleRate;
        if (sampleRate < 1)
        {
            return "Sample rate output không hợp lệ — không enqueue.";
        }

        var outCh = Math.Max(1, fmt.Channels);
        var outName = _audioEngine.PlaybackFormatDescription
                      ?? $"{fmt.SampleRate} Hz · {fmt.Channels}ch · {fmt.Encoding} · {fmt.BitsPerSample}-bit";
        var signalLabel = "Pink noise";

        try
        {
            float[] interleaved;
            if (string.Equals(SelectedSignalType, "Sweep", StringComparison.OrdinalIgnoreCase))
            {
                // The queue depth is logged before and after clearing, so the log shows whether
                // older audio was discarded ahead of the new sweep.
                var playQueuedBefore = _audioEngine.PlaybackQueuedBytes;
                _audioEngine.ClearPlaybackQueue();
                DiagnosticLog.Measure(
                    $"[REPEAT-SWEEP] enqueue_clear playbackQueueBefore={playQueuedBefore} " +
                    $"playbackQueueAfter={_audioEngine.PlaybackQueuedBytes}");

                var durS = SweepQualityProfile.GetDurationSeconds(SelectedSweepQuality, sampleRate);
                // The sweep duration and quality used for this run are stored in fields.
                _lastMeasureSweepDurationSeconds = durS;
                _lastMeasureSweepQuality = SelectedSweepQuality;
                var qShort = SweepQualityProfile.FormatCompactDisplayLabel(SelectedSweepQuality, sampleRate);
                signalLabel = "Log sweep (20 Hz–20 kHz, " + qShort + ")";
                StatusMessage = "Đang tạo sweep…";
                LogActiveSweepQuality(sampleRate);
                // Sweep generation is bracketed by the startup timing marks. The null-conditional
                // skips timing when no tracker is set.
                _measureStartupTiming?.MarkSweepGenerationStart();
                interleaved = GenerateMeasureSweepInterleaved();
                _measureStartupTiming?.MarkSweepGenerationEnd();
            }
            else
            {
                var unlockSeconds = PinkRtaCaptureModeHelper.GetPlaybackDurationSeconds(_activePinkCaptureMode);
                // Example: at 48000 Hz and 10 s this gives 480000 frames. The clamp keeps the
                // length between 96000 and 2160000 frames, that is, 2 s to 45 s of audio.
                var frames = (int)Math.Round(sampleRate * unlockSeconds, MidpointRounding.AwayFromZero);
                frames = Math.Clamp(frames, sampleRate * 2, sampleRate * 45);
                var pinkMode = ResolveEffectivePinkNoiseMode();
                var pinkOptions = BuildPinkNoiseOptions(pinkMode);
                interleaved = _signalGenerator.GeneratePinkNoise(
                    frames,
                    outCh,
                    sampleRate,
                    pinkOptions,
                    pinkMode,
                    out var pinkMetrics);
                // Generation metrics are logged with the clamped length in seconds.
                LogPinkNoiseGeneration(pinkMetrics, sampleRate, frames / (double)sampleRate);
                var pinkPcm = SignalGeneratorService.InterleavedFloatToPlaybackBytes(interleaved, fmt, out var pinkSummary);
                EnqueuePlaybackCommitted(pinkPcm);

                DiagnosticLog.Measure(
                    $"enqueue sweep/pink playback {signalLabel} samples={interleaved.Length} ch={outCh} mode={pinkMode} → {pinkSummary} queuedBytes={_audioEngine.PlaybackQueuedBytes}");
                // The loop receives the same options, mode and frame count used for the first
                // buffer.
                StartPinkPlaybackLoopIfNeeded(sampleRate, outCh, pinkOptions, pinkMode, frames);
                // The displayed duration is the mode's configured seconds, not the clamped frame
                // length, so the two differ when the clamp applied.
                var pinkDisp = PinkRtaCaptureModeHelper.GetPlaybackDurationSeconds(_activePinkCaptureMode);
                return
                    $"Tín hiệu: {signalLabel} ~{pinkDisp:0.#}s, float[{interleaved.Length}] → {pinkSummary}. Output: {outName}.";
            }

            // Conversion runs inside the try, so conversion errors reach the catch blocks below.
            var pcm = SignalGeneratorService.InterleavedFloatToPlaybackBytes(interleaved, fmt, out var summary);
            EnqueuePlaybackCommitted(pcm);
            DiagnosticLog.Measure(
                $"enqueue sweep/pink playback {signalLabel} samples={interleaved.Length} ch={outCh} → {summary}");

            var durDisplay = GetMeasureSweepDurationSeconds();
            return
                $"Tín hiệu: {signalLabel} ~{durDisplay:0.#}s, float[{interleaved.Length}] → {summary}. Output: {outName}.";
        }
        catch (NotSupportedException ex)
        {
            var msg = outName + ". " + ex.Message;
            PushToast("Output mix không hỗ trợ float32/PCM16 — không phát nội bộ.");
            return "Không convert được sang buffer phát: " + msg;
        }
        catch (Exception ex)
        {
            PushToast("Enqueue tín hiệu thử: " + ShortError(ex));
            return $"Lỗi enqueue ({signalLabel}): {ShortError(ex)} · Output: {outName}.";
        }
    }

    /// <summary>ASIO: enqueue kèm prime hai pha; engine khác enqueue thường.</summary>
    private void EnqueuePlaybackCommitted(ReadOnlySpan<byte> pcmBytes)
    {
        if (_audioEngine is AsioDuplexAudioEngine duplex)
        {
            duplex.EnqueuePlayback(pcmBytes, true);
        }
        else
        {
            _audioEngine.EnqueuePlayback(pcmBytes);
        }
    }

    /// <summary>
    /// Refreshes the input and output badges and the device status line. Nothing happens during
    /// view-model initialization. Badges update even while measuring, but AudioDeviceStatus is left
    /// alone during a measurement.
    /// </summary>
    private void SyncAudioHardwareStatus()
    {
        if (_mainViewModelInitializing)
            return;

        // Badge rule: no devices gives Error, devices but none selected gives Warning, and a
        // selection gives Ok.
        _ioBadgeInput.Label = MicInputs.Count == 0
            ? "Input: không có thiết bị"
            : SelectedMic == null
                ? "Input: chưa chọn"
                : "Input: " + TrimDevName(SelectedMic.DisplayName);
        _ioBadgeInput.Kind = MicInputs.Count == 0
            ? StatusBadgeKind.Error
            : SelectedMic == null
                ? StatusBadgeKind.Warning
                : StatusBadgeKind.Ok;
        _ioBadgeOutput.Label = Outputs.Count == 0
            ? "Output: không có thiết bị"
            : SelectedOutput == null
                ? "Output: chưa chọn"
                : "Output: " + TrimDevName(SelectedOutput.DisplayName);
        _ioBadgeOutput.Kind = Outputs.Count == 0
            ? StatusBadgeKind.Error
            : SelectedOutput == null
                ? StatusBadgeKind.Warning
                : StatusBadgeKind.Ok;

        if (IsMeasuring)
            return;

        if (_inputMonitorActive && SelectedMic != null)
        {
            // Format details are appended only when an actual sample rate is known.
            var liveMeta = ActualSampleRate > 0
                ? $" · {_audioEngine.CaptureShareModeLabel ?? "—"} · {ActualSampleRate} Hz"
                : string.Empty;
            AudioDeviceStatus = SelectedOutput != null
                ? $"I/O · đang chạy · {TrimDevName(SelectedMic.DisplayName)} → {TrimDevName(SelectedOutput.DisplayName)}{liveMeta}"
                : "I/O · đang chạy · " + TrimDevName(SelectedMic.DisplayName) + " — chọn Output trước khi Measure" + liveMeta;
        }
        else if (MicInputs.Count == 0 || Outputs.Count == 0)
            AudioDeviceStatus = "I/O · thiếu thiết bị";
        else if (SelectedMic == null)
            AudioDeviceStatus = "I/O · chọn Input (mic / line)";
        else if (SelectedOutput == null)
            AudioDeviceStatus = "I/O · " + TrimDevName(SelectedMic.DisplayName) + " — chọn Output trước khi Measure";
        else
        {
            AudioDeviceStatus = "I/O · " + TrimDevName(SelectedMic.DisplayName) + " · " + TrimDevName(SelectedOutput.DisplayName);
        }
    }

    /// <summary>
    /// Blank names become a dash. Example: a 40-character name becomes its first 35 characters plus
    /// an ellipsis (36 characters).
    /// </summary>
    private static string TrimDevName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return "—";
        var t = name.Trim();
        return t.Length <= 36 ? t : t[..35] + "…";
    }

    /// <summary>
    /// Uses the innermost exception's message. A message longer than 96 characters becomes its
    /// first 93 characters plus an ellipsis.
    /// </summary>
    private static string ShortError(Exception ex)
    {
        var m = ex.GetBaseException().Message;
        if (string.IsNullOrWhiteSpace(m))
            return "lỗi không xác định";
        return m.Length <= 96 ? m : m[..93] + "…";
    }

    /// <summary>
    /// reason must not be null. A blank string gives a fixed short word, and anything over 52
    /// characters becomes its first 49 characters plus an ellipsis.
    /// </summary>
    private static string ShortGalbevelReasonForPassLine(string reason)
    {
        var t = reason.Trim();
        if (t.Length == 0)
            return "lỗi";
        return t.Length <= 52 ? t : t[..49] + "…";
    }

    /// <summary>Gợi ý thân thiện khi NAudio ném lỗi thô (WASAPI / ACM / device).</summary>
    private static string FriendlyAudioError(Exception ex)
    {
        // Messages that mention "device", contain a localized failure word, or contain a
        // case-sensitive "0x" get a generic device hint. Anything else falls back to the shortened
        // raw message.
        var m = ex.GetBaseException().Message;
        if (m.Contains("device", StringComparison.OrdinalIgnoreCase)
            || m.Contains("thất bại", StringComparison.OrdinalIgnoreCase)
            || m.Contains("0x", StringComparison.Ordinal))
            return "Không mở được thiết bị âm thanh — kiểm tra cáp, driver, quyền mic, hoặc thử thiết bị khác.";

        return "Âm thanh: " + ShortError(ex);
    }

    /// <summary>
    /// SPL live peek non-destructive: đọc block mới nhất không <c>Advance</c> ring capture (RTA vẫn dùng đường cũ).
    /// </summary>
    private bool TryScheduleSplMeterPeekFromQueue(
        AudioBufferQueue queue,
        int channels,
        int fftWindowFloats,
        double sampleRateHz,
        CancellationToken token)
    {
        // Returns true only when a worker peek was scheduled. It returns false when there are too
        // few samples, another peek is running, or there is no WPF Application.
        if (channels < 1 || fftWindowFloats < channels)
            return false;

        var avail = queue.AvailableSamples;
        var minInt = channels * 256;
        if (avail < minInt)
            return false;

        // CompareExchange claims the busy flag by moving it from 0 to 1. Every early return after
        // this point must reset it, and the worker's finally releases it.
        if (Interlocked.CompareExchange(ref _rtaSplPeekBusy, 1, 0) != 0)
            return false;

        // Example: with 2 channels, a 16384-float FFT window and 10000 floats available, want is
        // max(512, 8192) = 8192, readCount is 8192, and because avail is below the window the
        // count is capped to 4096. Rounding down keeps whole frames.
        var want = Math.Max(channels * 256, fftWindowFloats / 2);
        want = want / channels * channels;
        var readCount = Math.Min(avail, want);
        readCount = readCount / channels * channels;
        if (readCount < minInt)
        {
            Interlocked.Exchange(ref _rtaSplPeekBusy, 0);
            return false;
        }

        if (avail < fftWindowFloats)
            readCount = Math.Min(readCount, channels * 2048);

        // UI-bound settings are snapshotted here so the worker never reads view-model properties.
        var splWeightSnap = SelectedWeighting;
        var splTimeSnap = SelectedTimeWeighting;
        var splOffsetSnap = SplOffsetDb;

        if (Application.Current == null)
        {
            Interlocked.Exchange(ref _rtaSplPeekBusy, 0);
            return false;
        }

        var capturedRead = readCount;

        // Fire-and-forget: exceptions are logged inside the task and never reach the caller.
        _ = Task.Run(() =>
        {
            var rented = ArrayPool<float>.Shared.Rent(capturedRead);
            try
            {
                if (token.IsCancellationRequested)
                    return;
                // TryCopyLatest copies without advancing the queue. If fewer floats than requested
                // come back, this peek is dropped, and the finally block still returns the array
                // and clears the flag.
                var copied = queue.TryCopyLatest(readCount, rented.AsSpan(0, readCount));
                if (copied < readCount)
                    return;

                // This uses the same _splMeter instance that PumpSplMeterFromSweepCaptureBlock
                // feeds.
                EnsureSplConfigured(sampleRateHz, ParseSplWeighting(splWeightSnap));
                _splMeter.CalibrationOffsetDb = splOffsetSnap;
                _splMeter.TimeWeighting = string.Equals(splTimeSnap, "Slow", StringComparison.OrdinalIgnoreCase)
                    ? SplTimeWeightingKind.Slow
                    : SplTimeWeightingKind.Fast;
                _splMeter.ProcessInterleaved(rented.AsSpan(0, capturedRead), channels);
                ProcessMultiSplFromInterleaved(rented.AsSpan(0, capturedRead), channels, sampleRateHz);

                var splLine = FormatSplMeterSummary(_splMeter, splWeightSnap, splTimeSnap, splOffsetSnap);
                var snap = ComputeLiveMeterSnapshot(rented.AsSpan(0, capturedRead), channels, "rta");
                // While an AutoEQ preflight runs, the same samples are also handed to the
                // preflight waveform capture.
                if (_isAutoEqSignalPreflightBusy)
                {
                    CaptureAutoEqPreflightWaveformFromBuffer(rented.AsSpan(0, capturedRead), channels);
                }

                var splOffSnapForThrottle = splOffsetSnap;
                RequestCoalescedMeterUiUpdate(splLine, snap, splOffSnapForThrottle);
            }
            catch (Exception ex)
            {
                ZenveTecDiag.LogException(ex, "[RTA] TryScheduleSplMeterPeekFromQueue");
            }
            finally
            {
                ArrayPool<float>.Shared.Return(rented);
                Interlocked.Exchange(ref _rtaSplPeekBusy, 0);
            }
        });

        return true;
    }

    /// <summary>
    /// The reference counts as internal when the setup is not the Smaart ASIO one and the clamped
    /// SweepReferenceSelectionIndex is 0. An out-of-range index such as -1 clamps to 0 and so
    /// counts as internal.
    /// </summary>
    private LiveMeterSnapshot ComputeLiveMeterSnapshot(ReadOnlySpan<float> interleaved, int channels, string source = "rta")
    {
        var ch = Math.Max(1, channels);
        ResolveAppliedRoutingSnapshot();
        var refInternal = !IsSmaartAsioMeasurementSetup && Math.Clamp(SweepReferenceSelectionIndex, 0, 2) == 0;
        return ComputeLiveMeterSnapshotFromMonitor(interleaved, ch, source, refInternal);
    }

    /// <summary>
    /// Averages in linear amplitude, not in dB. Example: prev -20 dBFS (0.1) and sample 0 dBFS
    /// (1.0) mix to 0.82*0.1 + 0.18*1.0 = 0.262, about -11.6 dBFS. A non-finite sample keeps prev,
    /// and a non-finite prev is seeded with the sample.
    /// </summary>
    private static double EmaDbfs(double prevEma, double sampleDbfs)
    {
        if (!double.IsFinite(sampleDbfs))
            return prevEma;
        if (!double.IsFinite(prevEma))
            return sampleDbfs;
        var prevLin = Math.Pow(10.0, prevEma / 20.0);
        var sampLin = Math.Pow(10.0, sampleDbfs / 20.0);
        const double a = 0.18;
        var mixed = (1.0 - a) * prevLin + a * sampLin;
        // The 1e-15 floor caps the output at -300 dB instead of negative infinity.
        return 20.0 * Math.Log10(Math.Max(mixed, 1e-15));
    }

    private static double[] ApplySplOffsetForRtaChartDisplay(double[] smoothedDb, double splOffsetDb)
        => RtaChartSplDisplayHelper.ApplySplOffsetForChartDisplay(smoothedDb, splOffsetDb);

    private static string FormatDbfsMeterText(double dbfs)
    {
        if (!double.IsFinite(dbfs))
            return "—";
        return $"{dbfs:0.0} dBFS";
    }

    /// <summary>
    /// Example: 0.5 gives -6.0 dBFS pk. Non-finite values, values at or below 1e-12, and anything
    /// under -120 dB show a dash.
    /// </summary>
    private static string FormatMicPeakHoldDisplay(float peakAbsLinear)
    {
        if (!float.IsFinite(peakAbsLinear) || peakAbsLinear <= 1e-12f)
            return "—";
        var db = 20.0 * Math.Log10(Math.Max(peakAbsLinear, 1e-12f));
        if (db < -120)
            return "—";
        return $"{db:0.0} dBFS pk";
    }

    private static string BandToStatusLabel(LiveSignalBand b) => b switch
    {
        LiveSignalBand.NoSignal => "No signal",
        LiveSignalBand.Low => "Signal low",
        LiveSignalBand.Good => "Ready",
        LiveSignalBand.High => "Near clip",
        LiveSignalBand.Clip => "Clipping",
        _ => "—"
    };

    /// <summary>
    /// Checks in precedence order: not triple-sweep mode, then the completed flag, then an active
    /// measurement, then the step value.
    /// </summary>
    public GalbevelLockedPassWorkflowState GalbevelLockedPassWorkflowState
    {
        get
        {
            if (!IsGalbevelTripleSweepMode)
                return GalbevelLockedPassWorkflowState.NotApplicable;
            if (GalbevelLockedTripleCompleted)
                return GalbevelLockedPassWorkflowState.Completed;
            if (IsMeasuring)
                return GalbevelLockedPassWorkflowState.PassActive;
            return GalbevelLockedMeasureStep == GalbevelLockedMeasureStep.Completed
                ? GalbevelLockedPassWorkflowState.Completed
                : GalbevelLockedPassWorkflowState.Idle;
        }
    }

    /// <summary>
    /// MeasurementFlowState is assigned only when it changes. The display text and the Galbevel
    /// status line are reassigned on every call.
    /// </summary>
    private void SyncMeasurementFlowState()
    {
        var mapped = _measurementFlowTracker.ComputePublicState(IsMeasuring);
        if (MeasurementFlowState != mapped)
            MeasurementFlowState = mapped;
        MeasurementFlowStateDisplay = FormatMeasurementFlowStateDisplay(mapped);
        GalbevelWorkflowStatusLine = BuildGalbevelWorkflowStatusLine();

        RefreshStatusBarSummaries();
        // GalbevelLockedPassWorkflowState is computed, so change notification has to be raised
        // explicitly after the inputs it reads are updated.
        OnPropertyChanged(nameof(GalbevelLockedPassWorkflowState));
    }

    private static string FormatMeasurementFlowStateDisplay(MeasurementFlowState s) => s switch
    {
        MeasurementFlowState.Idle => "Sẵn sàng",
        MeasurementFlowState.Preparing => "Chuẩn bị I/O",
        MeasurementFlowState.Measuring => "Đang thu sweep",
        MeasurementFlowState.Finalizing => "Đang phân tích",
        MeasurementFlowState.Success => "Phân tích xong",
        MeasurementFlowState.Failed => "Phân tích lỗi",
        _ => "—",
    };

    /// <summary>
    /// Uses the same first three checks as GalbevelLockedPassWorkflowState. The final case shows
    /// the step's enum name.
    /// </summary>
    private string BuildGalbevelWorkflowStatusLine()
    {
        if (!IsGalbevelTripleSweepMode)
            return "—";
        if (GalbevelLockedTripleCompleted)
            return "Galbevel · complete";
        if (IsMeasuring)
            return $"Galbevel · pass {GalbevelLockedPassDisplay}/3";
        return $"Galbevel · {GalbevelLockedMeasureStep}";
    }

    /// <summary>
    /// An internal reference always shows INT, whatever its band.
    /// </summary>
    private static string FormatRefLampTag(bool refInternal, LiveSignalBand band) => refInternal
        ? "INT"
        : band switch
        {
            LiveSignalBand.NoSignal => "MISS",
            LiveSignalBand.Low => "LOW",
            LiveSignalBand.Good => "OK",
            LiveSignalBand.High => "HOT",
            LiveSignalBand.Clip => "CLIP",
            _ => "—"
        };

    private static string FormatMicLampTag(LiveSignalBand band) => band switch
    {
        LiveSignalBand.NoSignal => "OFF",
        LiveSignalBand.Low => "LOW",
        LiveSignalBand.Good => "OK",
        LiveSignalBand.High => "HOT",
        LiveSignalBand.Clip => "CLIP",
        _ => "—"
    };

    /// <summary>
    /// max must be at least 1. Unlike TrimDevName, nothing is trimmed and only a null or empty
    /// string gives a dash. Example: with max 20, a 25-character name becomes 19 characters plus an
    /// ellipsis.
    /// </summary>
    private static string EllipsizeDeviceName(string s, int max)
    {
        if (string.IsNullOrEmpty(s))
            return "—";
        return s.Length <= max ? s : s[..(max - 1)] + "…";
    }

    private void ClearMeasurementFlowOutcome() => _measurementFlowTracker.ClearOutcome();

    /// <summary>
    /// Pushes one meter snapshot to the UI. An internal reference shows fixed placeholder values.
    /// An external reference and the mic are smoothed with EmaDbfs, whose state lives in fields
    /// across snapshots. The peak-hold text uses the raw peak.
    /// </summary>
    private void ApplyLiveMeterSnapshot(LiveMeterSnapshot s)
    {
        RefMeterIsInternal = s.RefInternal;

        if (s.RefInternal)
        {
            RefLevelDbText = "—";
            RefMeterNormalized = 0.14;
            RefLiveBand = LiveSignalBand.Good;
            RefStatusLabel = "Ready";
            RefHintLine = "Reference: internal (no loopback meter)";
        }
        else
        {
            // Band trackers receive the smoothed level, the raw peak and the measuring flag.
            _refDbfsEmaUi = EmaDbfs(_refDbfsEmaUi, s.RefDbfs);
            RefLevelDbText = FormatDbfsMeterText(_refDbfsEmaUi);
            RefMeterNormalized = InputChannelLevelHelper.NormalizeDbfsMeter(_refDbfsEmaUi, -72.0);
            RefLiveBand = _refLiveBandTracker.Update(_refDbfsEmaUi, s.RefPeak, IsMeasuring);
            RefStatusLabel = BandToStatusLabel(RefLiveBand);
            RefHintLine = BuildRefExternalHint(RefLiveBand);
        }

        _micDbfsEmaUi = EmaDbfs(_micDbfsEmaUi, s.MicDbfs);
        MicLevelDbText = FormatDbfsMeterText(_micDbfsEmaUi);
        MicPeakHoldText = FormatMicPeakHoldDisplay(s.MicPeak);
        MicMeterNormalized = InputChannelLevelHelper.NormalizeDbfsMeter(_micDbfsEmaUi, -72.0);
        MicLiveBand = _micLiveBandTracker.Update(_micDbfsEmaUi, s.MicPeak, IsMeasuring);
        MicStatusLabel = BandToStatusLabel(MicLiveBand);
        MicHintLine = BuildMicHint(MicLiveBand, s.MicPeak);

        // The snapshot is stored before the dependent refresh calls below run.
        _lastLiveMeterSnapshot = s;

        SyncOperatorMetersFromLiveMicMonitor();

        // Mic 94 dB calibration processing runs only while its session is active.
        if (_micCal94SessionActive)
            TryProcessMicCal94FromLiveRtaCoalescedMeter(s);

        SyncLiveMeterLampUi(refreshOperatorClean: !IsMeasuring);
        RefreshOperatorSmartMeterDisplay();
        OnPropertyChanged(nameof(OperatorSidebarRefDbText));
        OnPropertyChanged(nameof(OperatorSidebarMicDbText));
        TrackLiveSplLevelsFromMeter();
        RefreshLiveSplMonitorDisplay();
        MirrorMainMetersToCableTestIfNeeded();
        RefreshStatusBarMeterSummariesThrottled();

        if (_isAutoEqSignalPreflightBusy)
        {
            CaptureAutoEqPreflightFromMeter(s);
        }
    }

    /// <summary>
    /// NoSignal and Low share one routing hint. Any other band gives an empty string.
    /// </summary>
    private static string BuildRefExternalHint(LiveSignalBand b) => b switch
    {
        LiveSignalBand.NoSignal or LiveSignalBand.Low =>
            "Loopback not active or level low — check routing",
        LiveSignalBand.Good =>
            "Loopback OK (mức). Khi đo sweep: In1 phải là bản sao điện đúng cổng đang phát sweep — đèn OK không đảm bảo tương quan.",
        LiveSignalBand.High => "Reference hot — reduce gain",
        LiveSignalBand.Clip => "Reference clipping — reduce input",
        _ => string.Empty
    };
}
