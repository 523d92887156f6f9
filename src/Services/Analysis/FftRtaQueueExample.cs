/*
 * Connects an AudioBufferQueue of interleaved float samples to FftAnalyzer and reports the outcome
 * as a status plus an optional spectrum. The queue helpers either copy the newest frame
 * (TryCopyLatest) or read the next one (Read) into a pooled buffer. They then run the same
 * sequence as TryAnalyzeInterleaved: a length check, a CaptureSignalGate silence check, then
 * AnalyzeInterleaved. TryAnalyzeMicChannelInterleaved instead extracts one channel before that
 * sequence. Cancellation is checked only between steps, so an FFT that has started runs to
 * completion.
 */
using System.Buffers;
using MineLix.Services.Audio;

namespace MineLix.Services.Analysis;

/// <summary>
/// Spectrum is never assigned for NotEnoughSamples or Silent, so it stays null for those statuses.
/// </summary>
public readonly struct RtaAnalyzeResult
{
    public RtaAnalyzeStatus Status { get; init; }

    /// <summary>Chỉ có khi <see cref="Status"/> là <see cref="RtaAnalyzeStatus.Ok"/>.</summary>
    public FftSpectrumResult Spectrum { get; init; }
}

public static class FftRtaQueueExample
{
    /// <summary>Số mẫu float interleaved cần có trong hàng đợi trước khi chạy FFT.</summary>
    public static int RequiredSampleCount(FftAnalyzer analyzer, int channels)
    {
        if (channels < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(channels));
        }

        // Counts floats, not frames: 4096 points with 2 channels need 8192 samples.
        return analyzer.FftSize * channels;
    }

    public static bool HasEnoughSamples(AudioBufferQueue queue, FftAnalyzer analyzer, int channels)
    {
        return queue.AvailableSamples >= RequiredSampleCount(analyzer, channels);
    }

    /// <summary>Dùng khi FFT size đã biết (không cần tạo <see cref="FftAnalyzer"/>).</summary>
    public static bool HasEnoughSamples(AudioBufferQueue queue, int fftSize, int channels)
    {
        // Returns false instead of throwing for bad arguments; this overload does not check that
        // fftSize is a power of two.
        if (fftSize < 64 || channels < 1)
        {
            return false;
        }

        return queue.AvailableSamples >= fftSize * channels;
    }

    /// <summary>Alias của <see cref="HasEnoughSamples(AudioBufferQueue,int,int)"/> để call-site đọc rõ intent.</summary>
    public static bool HasEnoughLatestSamples(AudioBufferQueue queue, int fftSize, int channels)
    {
        return HasEnoughSamples(queue, fftSize, channels);
    }

    /// <summary>
    /// Peek khung FFT mới nhất mà không consume dữ liệu trong hàng đợi.
    /// </summary>
    public static RtaAnalyzeResult TryAnalyzeLatestFromQueue(
        AudioBufferQueue queue,
        FftAnalyzer analyzer,
        int channels,
        FftSmoothingMode smoothing,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (channels < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(channels));
        }

        var need = analyzer.FftSize * channels;
        // Rent may return a larger array, so every use is sliced to exactly need samples. The
        // analyzer builds the spectrum in new arrays, so returning the buffer in finally leaves
        // the result intact.
        var buffer = ArrayPool<float>.Shared.Rent(need);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            var copied = queue.TryCopyLatest(need, buffer.AsSpan(0, need));
            // A short copy means a full frame was not available, and nothing is analysed.
            if (copied < need)
            {
                return new RtaAnalyzeResult { Status = RtaAnalyzeStatus.NotEnoughSamples };
            }

            return TryAnalyzeInterleaved(buffer.AsSpan(0, need), analyzer, channels, smoothing, cancellationToken);
        }
        finally
        {
            ArrayPool<float>.Shared.Return(buffer);
        }
    }

    /// <summary>Đọc (consume) một khung từ queue rồi phân tích.</summary>
    public static RtaAnalyzeResult TryAnalyzeFromQueue(
        AudioBufferQueue queue,
        FftAnalyzer analyzer,
        int channels,
        FftSmoothingMode smoothing,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (channels < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(channels));
        }

        var need = analyzer.FftSize * channels;
        var buffer = ArrayPool<float>.Shared.Rent(need);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            var read = queue.Read(buffer.AsSpan(0, need));
            if (read < need)
            {
                return new RtaAnalyzeResult { Status = RtaAnalyzeStatus.NotEnoughSamples };
            }

            cancellationToken.ThrowIfCancellationRequested();

            // Same silence and analysis steps as TryAnalyzeInterleaved, written inline on the
            // rented span.
            var effective = buffer.AsSpan(0, need);
            if (CaptureSignalGate.IsEffectivelySilent(effective))
            {
                return new RtaAnalyzeResult { Status = RtaAnalyzeStatus.Silent };
            }

            cancellationToken.ThrowIfCancellationRequested();
            var sp = analyzer.AnalyzeInterleaved(effective, channels, smoothing);
            return new RtaAnalyzeResult { Status = RtaAnalyzeStatus.Ok, Spectrum = sp };
        }
        finally
        {
            ArrayPool<float>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// Một khung interleaved FFT size mẫu — chỉ phân tích kênh mic (mono).
    /// </summary>
    public static RtaAnalyzeResult TryAnalyzeMicChannelInterleaved(
        ReadOnlySpan<float> interleaved,
        FftAnalyzer analyzer,
        int channels,
        int micChannelIndex,
        FftSmoothingMode smoothing,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        if (channels < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(channels));
        }

        // With one channel the frame already is the mic signal, so micChannelIndex is ignored.
        if (channels == 1)
        {
            return TryAnalyzeInterleaved(interleaved, analyzer, 1, smoothing, cancellationToken);
        }

        var frames = InterleavedAudioDownmix.FrameCount(interleaved.Length, channels);
        if (frames < analyzer.FftSize)
        {
            return new RtaAnalyzeResult { Status = RtaAnalyzeStatus.NotEnoughSamples };
        }

        // An out-of-range index is clamped rather than rejected: with 2 channels, 5 becomes 1 and
        // -1 becomes 0.
        var mic = Math.Clamp(micChannelIndex, 0, channels - 1);
        var micMono = ArrayPool<float>.Shared.Rent(analyzer.FftSize);
        try
        {
            // Takes the mic sample from each of the first FftSize frames. The result is analysed
            // as mono, so the silence gate sees only that channel.
            for (var f = 0; f < analyzer.FftSize; f++)
            {
                micMono[f] = interleaved[f * channels + mic];
            }

            return TryAnalyzeInterleaved(micMono.AsSpan(0, analyzer.FftSize), analyzer, 1, smoothing, cancellationToken);
        }
        finally
        {
            ArrayPool<float>.Shared.Return(micMono);
        }
    }

    /// <summary>Một khung interleaved FFT size mẫu.</summary>
    public static RtaAnalyzeResult TryAnalyzeInterleaved(
        ReadOnlySpan<float> interleaved,
        FftAnalyzer analyzer,
        int channels,
        FftSmoothingMode smoothing,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (channels < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(channels));
        }

        // Short input yields NotEnoughSamples here, whereas FftAnalyzer.AnalyzeInterleaved would
        // throw for it.
        if (interleaved.Length < analyzer.FftSize * channels)
        {
            return new RtaAnalyzeResult { Status = RtaAnalyzeStatus.NotEnoughSamples };
        }

        cancellationToken.ThrowIfCancellationRequested();
        if (CaptureSignalGate.IsEffectivelySilent(interleaved))
        {
            return new RtaAnalyzeResult { Status = RtaAnalyzeStatus.Silent };
        }

        cancellationToken.ThrowIfCancellationRequested();
        var result = analyzer.AnalyzeInterleaved(interleaved, channels, smoothing);
        return new RtaAnalyzeResult { Status = RtaAnalyzeStatus.Ok, Spectrum = result };
    }
}
