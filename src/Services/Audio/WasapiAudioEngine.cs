using System.Diagnostics;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using MineLix.Services.Diagnostics;

namespace MineLix.Services.Audio;

/// <summary>
/// Windows Core Audio engine: shared-mode WASAPI capture on one endpoint and shared-mode WASAPI
/// render on another, each in the endpoint's mix format. Device indices are positions in the last
/// <see cref="GetCaptureEndpoints"/> / <see cref="GetRenderEndpoints"/> lists, which the UI device
/// items are aligned with. Captured blocks are converted to interleaved floats, queued in
/// <see cref="CaptureSampleQueue"/> and raised through <see cref="CaptureDataAvailable"/>.
/// </summary>
public sealed class WasapiAudioEngine : IAudioEngine
{
    /// <summary>Same capacity as the ASIO engine: 30 s of mono or 15 s of stereo at 48 kHz.</summary>
    public const int DefaultCaptureQueueCapacity = AsioDuplexAudioEngine.DefaultCaptureQueueCapacity;

    private const int CaptureBufferMilliseconds = 20;
    private const int RenderLatencyMilliseconds = 50;
    private const int StartCaptureAttempts = 3;

    private readonly object _sync = new();
    private readonly AudioBufferQueue _captureSampleQueue;
    private MMDeviceEnumerator? _enumerator;
    private List<string> _captureEndpointIds = new();
    private List<string> _renderEndpointIds = new();

    private WasapiCapture? _capture;
    private int? _captureDeviceIndex;
    private string? _captureDeviceName;
    private WaveFormat? _captureFormat;
    private string? _captureFormatDescription;
    private float[] _captureScratch = Array.Empty<float>();
    private long _lastOverflowReported;

    private WasapiOut? _render;
    private string? _renderDeviceName;
    private BufferedWaveProvider? _playbackBuffer;
    private WaveFormat? _playbackFormat;
    private string? _playbackFormatDescription;

    private volatile string? _lastError;
    private volatile bool _capturing;
    private volatile bool _playing;
    private bool _disposed;

    public WasapiAudioEngine(int captureQueueCapacitySamples = DefaultCaptureQueueCapacity)
    {
        _captureSampleQueue = new AudioBufferQueue(captureQueueCapacitySamples);
    }

    public event EventHandler<AudioBufferEventArgs>? CaptureDataAvailable;

    /// <summary>Raised on the capture or render thread when a running stream stops with an error.</summary>
    public event EventHandler<string>? RuntimeFault;

    public string? LastError => _lastError;

    public bool IsCaptureInitialized => _capture != null;

    public bool IsOutputInitialized => _render != null && _playbackBuffer != null;

    public bool IsCapturing => _capturing;

    public bool IsPlaying => _playing;

    public WaveFormat? PlaybackWaveFormat => _playbackFormat;

    public string? PlaybackFormatDescription => _playbackFormatDescription;

    public WaveFormat? CaptureWaveFormat => _captureFormat;

    public string? CaptureFormatDescription => _captureFormatDescription;

    /// <summary>Both streams run in shared mode (the Windows mixer owns the device format).</summary>
    public string? CaptureShareModeLabel => IsCaptureInitialized ? "Shared" : null;

    public AudioBufferQueue CaptureSampleQueue => _captureSampleQueue;

    /// <summary>Milliseconds the last <see cref="InitInputAsync"/> spent opening the capture endpoint.</summary>
    public long LastCaptureProbeElapsedMs { get; private set; }

    public long PlaybackQueuedBytes => _playbackBuffer?.BufferedBytes ?? 0;

    public IReadOnlyList<AudioEndpointDescriptor> GetCaptureEndpoints()
    {
        lock (_sync)
            return ListEndpoints(DataFlow.Capture);
    }

    public IReadOnlyList<AudioEndpointDescriptor> GetRenderEndpoints()
    {
        lock (_sync)
            return ListEndpoints(DataFlow.Render);
    }

    public bool IsCaptureEndpointActive(int deviceIndex)
    {
        lock (_sync)
            return IsEndpointActive(DataFlow.Capture, deviceIndex);
    }

    public bool IsRenderEndpointActive(int deviceIndex)
    {
        lock (_sync)
            return IsEndpointActive(DataFlow.Render, deviceIndex);
    }

    /// <summary>
    /// Opens the capture endpoint at <paramref name="deviceIndex"/> (null: the default recording
    /// device) in its shared mix format. The preferred rate is only logged against the actual one:
    /// in shared mode the Windows mixer decides the rate. The output arguments are for the log.
    /// </summary>
    public Task InitInputAsync(
        int? deviceIndex = null,
        int preferredSampleRateHz = 0,
        string? outputFriendlyNameForLog = null,
        string? outputDeviceIdForLog = null,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_sync)
        {
            ThrowIfDisposed();
            var sw = Stopwatch.StartNew();
            try
            {
                OpenCapture_NoLock(deviceIndex);
            }
            catch (Exception ex)
            {
                _lastError = "WASAPI input init failed: " + ex.Message;
                DiagnosticLog.AudioException(ex, "WasapiAudioEngine.InitInputAsync");
                throw new InvalidOperationException(_lastError, ex);
            }
            finally
            {
                LastCaptureProbeElapsedMs = sw.ElapsedMilliseconds;
            }

            var actualHz = _captureFormat!.SampleRate;
            DiagnosticLog.SampleRate(
                $"wasapi_open preferredHz={preferredSampleRateHz} actual={actualHz} " +
                $"mismatch={(preferredSampleRateHz > 0 && preferredSampleRateHz != actualHz).ToString().ToLowerInvariant()} " +
                $"input=\"{_captureDeviceName}\" output=\"{outputFriendlyNameForLog ?? "—"}\" outputId=\"{outputDeviceIdForLog ?? "—"}\"");
            BeginPerformanceSession_NoLock();
        }

        return Task.CompletedTask;
    }

    /// <summary>Opens the render endpoint at <paramref name="deviceIndex"/> (null: the default playback device).</summary>
    public Task InitOutputAsync(int? deviceIndex = null, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_sync)
        {
            ThrowIfDisposed();
            try
            {
                OpenRender_NoLock(deviceIndex);
            }
            catch (Exception ex)
            {
                _lastError = "WASAPI output init failed: " + ex.Message;
                DiagnosticLog.AudioException(ex, "WasapiAudioEngine.InitOutputAsync");
                throw new InvalidOperationException(_lastError, ex);
            }

            BeginPerformanceSession_NoLock();
        }

        return Task.CompletedTask;
    }

    public void StartCapture()
    {
        lock (_sync)
        {
            if (_capture == null)
                throw new InvalidOperationException(_lastError ?? "WASAPI input not initialized.");
            if (_capturing)
                return;
            _capturing = true;
            try
            {
                _capture.StartRecording();
            }
            catch
            {
                _capturing = false;
                throw;
            }
        }
    }

    /// <summary>
    /// A busy endpoint (another app switching format, a driver still settling) often fails the
    /// first start. Each failure reopens the same endpoint and tries again, up to three times.
    /// </summary>
    public async Task StartCaptureWithRetryAsync(CancellationToken cancellationToken = default)
    {
        for (int attempt = 1; ; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                StartCapture();
                return;
            }
            catch (Exception ex) when (attempt < StartCaptureAttempts && ex is not ObjectDisposedException)
            {
                DiagnosticLog.Audio($"WasapiAudioEngine: start capture attempt {attempt} failed: {ex.Message}");
                await Task.Delay(150 * attempt, cancellationToken).ConfigureAwait(false);
                lock (_sync)
                {
                    try
                    {
                        if (_capture != null)
                            OpenCapture_NoLock(_captureDeviceIndex);
                    }
                    catch (Exception reopen)
                    {
                        // The next attempt then reports the missing capture.
                        _lastError = "WASAPI input reopen failed: " + reopen.Message;
                        DiagnosticLog.Audio("WasapiAudioEngine: " + _lastError);
                    }
                }
            }
        }
    }

    public void StartPlayback()
    {
        lock (_sync)
        {
            if (_render == null || _playbackBuffer == null)
                throw new InvalidOperationException(_lastError ?? "WASAPI output not initialized.");
            if (_playing)
                return;
            _render.Play();
            _playing = true;
        }
    }

    public void StopCapture()
    {
        lock (_sync)
        {
            if (!_capturing)
                return;
            _capturing = false;
            try
            {
                _capture?.StopRecording();
            }
            catch (Exception ex)
            {
                DiagnosticLog.Audio("WasapiAudioEngine: stop capture failed: " + ex.Message);
            }
        }
    }

    /// <summary>Stops the render stream and drops whatever was still queued.</summary>
    public void StopPlayback()
    {
        lock (_sync)
        {
            _playbackBuffer?.ClearBuffer();
            if (!_playing)
                return;
            _playing = false;
            try
            {
                _render?.Stop();
            }
            catch (Exception ex)
            {
                DiagnosticLog.Audio("WasapiAudioEngine: stop playback failed: " + ex.Message);
            }
        }
    }

    public void ClearPlaybackQueue()
    {
        lock (_sync)
            _playbackBuffer?.ClearBuffer();
    }

    public void Stop()
    {
        StopCapture();
        StopPlayback();
    }

    /// <summary>
    /// Bytes must already be in <see cref="PlaybackWaveFormat"/>. A chunk that does not fit the
    /// 12 s buffer is dropped whole and logged, never partly written.
    /// </summary>
    public void EnqueuePlayback(ReadOnlySpan<byte> pcmBytes)
    {
        if (pcmBytes.IsEmpty)
            return;
        var buffer = _playbackBuffer;
        if (buffer == null)
            return;
        byte[] copy = pcmBytes.ToArray();
        try
        {
            buffer.AddSamples(copy, 0, copy.Length);
        }
        catch (InvalidOperationException)
        {
            DiagnosticLog.Audio($"[WASAPI-PLAYBACK] enqueue_full skipBytes={copy.Length} queuedBytes={buffer.BufferedBytes}");
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed)
                return;
            _disposed = true;
            TeardownCapture_NoLock();
            TeardownRender_NoLock();
            _enumerator?.Dispose();
            _enumerator = null;
        }
    }

    private MMDeviceEnumerator Enumerator => _enumerator ??= new MMDeviceEnumerator();

    /// <summary>Lists the active endpoints of the flow and keeps their ids for index lookups.</summary>
    private IReadOnlyList<AudioEndpointDescriptor> ListEndpoints(DataFlow flow)
    {
        var list = new List<AudioEndpointDescriptor>();
        var ids = new List<string>();
        try
        {
            foreach (var device in Enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active))
            {
                list.Add(new AudioEndpointDescriptor(device.ID, device.FriendlyName));
                ids.Add(device.ID);
            }
        }
        catch (Exception ex)
        {
            _lastError = $"WASAPI {flow} enumeration failed: {ex.Message}";
            DiagnosticLog.Audio("WasapiAudioEngine: " + _lastError);
        }

        if (flow == DataFlow.Capture)
            _captureEndpointIds = ids;
        else
            _renderEndpointIds = ids;
        return list;
    }

    private List<string> EndpointIds(DataFlow flow) =>
        flow == DataFlow.Capture ? _captureEndpointIds : _renderEndpointIds;

    /// <summary>
    /// The id cached for the index by the last listing must still name an active endpoint. With no
    /// listing yet, a fresh one is taken.
    /// </summary>
    private bool IsEndpointActive(DataFlow flow, int deviceIndex)
    {
        if (EndpointIds(flow).Count == 0)
            ListEndpoints(flow);

        var ids = EndpointIds(flow);
        if (deviceIndex < 0 || deviceIndex >= ids.Count)
            return false;
        try
        {
            return Enumerator.GetDevice(ids[deviceIndex]).State == DeviceState.Active;
        }
        catch
        {
            return false;
        }
    }

    private MMDevice ResolveDevice(DataFlow flow, int? deviceIndex)
    {
        if (deviceIndex is null or < 0)
            return Enumerator.GetDefaultAudioEndpoint(flow, Role.Multimedia);

        if (deviceIndex.Value >= EndpointIds(flow).Count)
            ListEndpoints(flow);

        var ids = EndpointIds(flow);
        if (deviceIndex.Value >= ids.Count)
            throw new InvalidOperationException($"WASAPI {flow} device index {deviceIndex} not available ({ids.Count} active).");
        return Enumerator.GetDevice(ids[deviceIndex.Value]);
    }

    private void OpenCapture_NoLock(int? deviceIndex)
    {
        TeardownCapture_NoLock();
        var device = ResolveDevice(DataFlow.Capture, deviceIndex);
        var capture = new WasapiCapture(device, true, CaptureBufferMilliseconds)
        {
            ShareMode = AudioClientShareMode.Shared
        };
        capture.DataAvailable += OnCaptureDataAvailable;
        capture.RecordingStopped += OnRecordingStopped;
        _capture = capture;
        _captureDeviceIndex = deviceIndex;
        _captureDeviceName = device.FriendlyName;
        _captureFormat = capture.WaveFormat;
        _captureFormatDescription =
            $"WASAPI capture {WaveFormatHelpers.DescribeBrief(_captureFormat)} · shared · '{_captureDeviceName}'";
        _captureSampleQueue.Clear();
        _captureSampleQueue.ResetIoCounters();
        _lastOverflowReported = 0;
        _lastError = null;
        DiagnosticLog.Audio($"WasapiAudioEngine: input open '{_captureDeviceName}' {WaveFormatHelpers.DescribeBrief(_captureFormat)}");
    }

    private void OpenRender_NoLock(int? deviceIndex)
    {
        TeardownRender_NoLock();
        var device = ResolveDevice(DataFlow.Render, deviceIndex);
        var format = device.AudioClient.MixFormat;
        var buffer = new BufferedWaveProvider(format)
        {
            BufferDuration = TimeSpan.FromSeconds(12),
            DiscardOnBufferOverflow = false
        };
        var render = new WasapiOut(device, AudioClientShareMode.Shared, true, RenderLatencyMilliseconds);
        render.PlaybackStopped += OnPlaybackStopped;
        render.Init(buffer);
        _render = render;
        _playbackBuffer = buffer;
        _playbackFormat = format;
        _renderDeviceName = device.FriendlyName;
        _playbackFormatDescription =
            $"WASAPI playback {WaveFormatHelpers.DescribeBrief(format)} · shared · '{_renderDeviceName}'";
        _lastError = null;
        DiagnosticLog.Audio($"WasapiAudioEngine: output open '{_renderDeviceName}' {WaveFormatHelpers.DescribeBrief(format)}");
    }

    private void BeginPerformanceSession_NoLock()
    {
        int inHz = _captureFormat?.SampleRate ?? 0;
        int outHz = _playbackFormat?.SampleRate ?? 0;
        // Differing input and output rates mean the two endpoints run on separate clocks.
        bool ratesDiffer = inHz > 0 && outHz > 0 && inHz != outHz;
        AudioIoPerformanceCounters.Shared.BeginSession(
            "WASAPI",
            _captureDeviceName ?? _renderDeviceName ?? "—",
            inHz,
            outHz,
            _captureFormatDescription ?? "—",
            _playbackFormatDescription ?? "—",
            ratesDiffer,
            ratesDiffer ? (double)outHz / inHz : 1.0);
    }

    /// <summary>Runs on the WASAPI capture thread.</summary>
    private void OnCaptureDataAvailable(object? sender, WaveInEventArgs e)
    {
        if (!_capturing || e.BytesRecorded <= 0 || sender != _capture)
            return;
        var format = _captureFormat;
        if (format == null)
            return;

        long start = Stopwatch.GetTimestamp();
        try
        {
            int maxSamples = e.BytesRecorded / Math.Max(1, format.BitsPerSample / 8);
            if (_captureScratch.Length < maxSamples)
                _captureScratch = new float[maxSamples];
            float[] scratch = _captureScratch;
            int count = WaveFormatHelpers.ConvertToFloat(e.Buffer.AsSpan(0, e.BytesRecorded), format, scratch);
            if (count <= 0)
            {
                if (count < 0)
                    RaiseRuntimeFault("Unsupported WASAPI capture format: " + WaveFormatHelpers.DescribeBrief(format));
                return;
            }

            int channels = Math.Max(1, format.Channels);
            count -= count % channels;
            _captureSampleQueue.AddSamples(scratch.AsSpan(0, count));
            AudioIoPerformanceCounters.Shared.RecordQueueOverflow(_captureSampleQueue, ref _lastOverflowReported);
            AudioIoPerformanceCounters.Shared.SetQueueDepth(_captureSampleQueue.AvailableSamples, _captureSampleQueue.Capacity);
            AudioIoPerformanceCounters.Shared.SetBufferFrames(count / channels, format.SampleRate);

            // Subscribers get the device bytes and the float copy of this block; both arrays are
            // reused by the next block, so a subscriber must copy what it keeps.
            CaptureDataAvailable?.Invoke(this, new AudioBufferEventArgs(e.Buffer, e.BytesRecorded, format, scratch, count));
        }
        catch (Exception ex)
        {
            RaiseRuntimeFault(ex.Message);
        }
        finally
        {
            long end = Stopwatch.GetTimestamp();
            int frames = e.BytesRecorded / Math.Max(1, format.BlockAlign);
            long periodTicks = format.SampleRate > 0 ? (long)(frames * (double)Stopwatch.Frequency / format.SampleRate) : 0L;
            AudioIoPerformanceCounters.Shared.OnCallback(end, end - start, periodTicks);
        }
    }

    private void OnRecordingStopped(object? sender, StoppedEventArgs e)
    {
        if (sender != _capture)
            return;
        bool wasCapturing = _capturing;
        _capturing = false;
        // A stop we asked for carries no exception; an unplugged device or a stream error does.
        if (e.Exception != null)
            RaiseRuntimeFault("WASAPI capture stopped: " + e.Exception.Message);
        else if (wasCapturing)
            RaiseRuntimeFault("WASAPI capture stopped unexpectedly.");
    }

    private void OnPlaybackStopped(object? sender, StoppedEventArgs e)
    {
        if (sender != _render)
            return;
        _playing = false;
        if (e.Exception != null)
            RaiseRuntimeFault("WASAPI playback stopped: " + e.Exception.Message);
    }

    private void RaiseRuntimeFault(string message)
    {
        _lastError = message;
        DiagnosticLog.Audio("WasapiAudioEngine: " + message);
        RuntimeFault?.Invoke(this, message);
    }

    private void TeardownCapture_NoLock()
    {
        var capture = _capture;
        _capturing = false;
        _capture = null;
        _captureFormat = null;
        _captureFormatDescription = null;
        if (capture == null)
            return;
        capture.DataAvailable -= OnCaptureDataAvailable;
        capture.RecordingStopped -= OnRecordingStopped;
        try
        {
            capture.StopRecording();
        }
        catch (Exception ex)
        {
            DiagnosticLog.Audio("WasapiAudioEngine: capture teardown stop failed: " + ex.Message);
        }

        capture.Dispose();
    }

    private void TeardownRender_NoLock()
    {
        var render = _render;
        _playing = false;
        _render = null;
        _playbackBuffer = null;
        _playbackFormat = null;
        _playbackFormatDescription = null;
        if (render == null)
            return;
        render.PlaybackStopped -= OnPlaybackStopped;
        try
        {
            render.Stop();
        }
        catch (Exception ex)
        {
            DiagnosticLog.Audio("WasapiAudioEngine: render teardown stop failed: " + ex.Message);
        }

        render.Dispose();
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(WasapiAudioEngine));
    }
}
