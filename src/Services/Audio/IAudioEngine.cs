/*
 * Contract for an engine that captures and plays PCM audio through selectable endpoints. Capture
 * and output each have their own async Init call and their own start and stop methods, and Stop is
 * offered alongside them. Playback is fed by enqueuing raw byte spans, and PlaybackQueuedBytes and
 * ClearPlaybackQueue expose and empty that queue. Captured audio reaches callers through the
 * CaptureDataAvailable event and the CaptureSampleQueue. The engine is disposable.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;

namespace MineLix.Services.Audio;

public interface IAudioEngine : IDisposable
{
    event EventHandler<AudioBufferEventArgs> CaptureDataAvailable;

    string LastError { get; }

    bool IsCaptureInitialized { get; }

    bool IsOutputInitialized { get; }

    bool IsCapturing { get; }

    bool IsPlaying { get; }

    WaveFormat PlaybackWaveFormat { get; }

    string PlaybackFormatDescription { get; }

    WaveFormat CaptureWaveFormat { get; }

    string CaptureFormatDescription { get; }

    string CaptureShareModeLabel { get; }

    AudioBufferQueue CaptureSampleQueue { get; }

    IReadOnlyList<AudioEndpointDescriptor> GetCaptureEndpoints();

    IReadOnlyList<AudioEndpointDescriptor> GetRenderEndpoints();

    Task InitInputAsync(
        int? deviceIndex = null,
        int preferredSampleRateHz = 0,
        string? outputFriendlyNameForLog = null,
        string? outputDeviceIdForLog = null,
        CancellationToken cancellationToken = default);

    bool IsCaptureEndpointActive(int deviceIndex);

    Task InitOutputAsync(int? deviceIndex = null, CancellationToken cancellationToken = default);

    void StartCapture();

    Task StartCaptureWithRetryAsync(CancellationToken cancellationToken = default);

    void StartPlayback();

    void StopCapture();

    void StopPlayback();

    void ClearPlaybackQueue();

    long PlaybackQueuedBytes { get; }

    void Stop();

    /// <summary>
    /// ReadOnlySpan cannot be stored past the call, so an implementation must copy or consume the
    /// bytes before returning.
    /// </summary>
    void EnqueuePlayback(ReadOnlySpan<byte> pcmBytes);
}
