/*
 * Drives one NAudio AsioOut opened with InitRecordAndPlayback, so a single driver feeds a playback
 * buffer and delivers capture input in the same callback. Public calls hand their work to
 * _staHost, and the _NoLock methods running there open, start, stop and tear down the driver. Init
 * tries each sample rate from IoSampleRatePolicy in turn and tears down after every failed
 * attempt. Playback bytes are copied and committed to a BufferedWaveProvider that the driver
 * drains. While capturing, each callback copies interleaved float input into a reused scratch
 * array, pushes it into the capture queue and raises CaptureDataAvailable. Init must succeed
 * before any Start call, which otherwise throws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;
using MineLix.Services.Audio.Backends;
using MineLix.Services.Diagnostics;

namespace MineLix.Services.Audio;

/// <summary>
/// Single ASIO driver instance for duplex playback + capture.
/// Capture uses InitRecordAndPlayback.
/// </summary>
public sealed class AsioDuplexAudioEngine : IAudioEngine
{
    /// <summary>
    /// 48000 × 30 = 1,440,000 samples: 30 seconds of mono or 15 seconds of interleaved stereo at 48
    /// kHz.
    /// </summary>
    public const int DefaultCaptureQueueCapacity = 48000 * 30;

    /// <summary>Last-known ASIO driver channel counts (in, out) — survives full teardown.</summary>
    private static readonly Dictionary<string, (int Inputs, int Outputs)> DriverChannelCountCache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Written only from the driver callback while capturing; consumers read it through
    /// CaptureSampleQueue.
    /// </summary>
    private readonly AudioBufferQueue _captureSampleQueue;
    private readonly AsioStaThreadHost _staHost = new();
    /// <summary>
    /// Filled once in the constructor and never refreshed, so endpoint ids and driver indexes
    /// always refer to positions in this array.
    /// </summary>
    private readonly string[] _driverNames;

    /// <summary>
    /// -1 while no driver is open; Teardown_NoLock restores it.
    /// </summary>
    private int _driverIndex = -1;
    private AsioOut? _asio;
    private BufferedWaveProvider? _playbackBuffer;
    private WaveFormat? _waveFormat;
    /// <summary>
    /// These three are written on the host thread and read from the driver callback, hence
    /// volatile.
    /// </summary>
    private volatile string? _lastError;
    private volatile bool _capturing;
    private volatile bool _playing;
    private string? _driverName;
    private int _sampleRateHz = 48000;
    /// <summary>Record channels reported by the driver after init (≥1).</summary>
    private int _recordChannels = 2;
    private int _playbackChannels = 2;
    /// <summary>Channels read from <see cref="AsioAudioAvailableEventArgs.InputBuffers"/> per callback.</summary>
    private int _captureCallbackChannels = 2;
    /// <summary>
    /// Remembered only from InitInputAsync calls that ask for 44100 or 48000, and reused by
    /// InitOutputAsync.
    /// </summary>
    private int _preferredSampleRateHzForInit = 48000;
    /// <summary>Last known callback buffer frames (after init).</summary>
    private int? _asioBufferSizeSamples;
    private string? _playbackFormatDescription;
    private string? _captureFormatDescription;
    /// <summary>
    /// Both counters are zeroed by StartDuplexIoCheckSession_NoLock and by teardown.
    /// </summary>
    private long _asioCaptureCallbackCount;
    private long _asioTotalCallbackCount;
    private int _duplexSessionGeneration;
    /// <summary>
    /// Tick stamps that throttle the diagnostic logs written from the callback.
    /// </summary>
    private long _lastCallbackHeartbeatTicks;
    private long _lastCallbackCountLogTicks;
    private long _lastCapFeedLogTicks;
    private long _lastQueuePressureLogTicks;
    /// <summary>Playback bytes queued, cached to avoid cross-thread <see cref="BufferedWaveProvider.BufferedBytes"/> reads.</summary>
    private long _playbackQueuedBytesCached;
    /// <summary>
    /// Capture format matching _captureCallbackChannels, rebuilt at init so the callback does not
    /// allocate one.
    /// </summary>
    private WaveFormat? _cachedCaptureWaveFormat;
    /// <summary>
    /// Grows on demand and is never shrunk; it is reused across callbacks.
    /// </summary>
    private float[]? _captureScratch;
    /// <summary>
    /// Overflow baseline passed by ref to RecordQueueOverflow and reset to 0 at each init.
    /// </summary>
    private long _lastOverflowReported;

    /// <summary>
    /// Process-wide 0/1 flag, set once by CompareExchange.
    /// </summary>
    private static int _asioPerfLogOnce;

    public AsioDuplexAudioEngine(int captureQueueCapacitySamples = DefaultCaptureQueueCapacity)
    {
        _captureSampleQueue = new AudioBufferQueue(captureQueueCapacitySamples);
        // Enumeration runs through _staHost; any failure yields an empty list, so later index
        // checks report that no drivers are installed.
        _driverNames = _staHost.Invoke(() =>
        {
            try
            {
                return AsioOut.GetDriverNames().ToArray();
            }
            catch
            {
                return Array.Empty<string>();
            }
        }, 3000);
    }

    /// <summary>
    /// Raised on the driver callback thread with the shared scratch array, which the next callback
    /// overwrites, so handlers that keep samples must copy them.
    /// </summary>
    public event EventHandler<AudioBufferEventArgs>? CaptureDataAvailable;
    /// <summary>
    /// Raised from the callback's catch block after _lastError is set.
    /// </summary>
    public event EventHandler<string>? RuntimeFault;

    public string? LastError => _lastError;

    /// <summary>
    /// True as soon as an AsioOut exists, since one driver object serves both directions.
    /// </summary>
    public bool IsCaptureInitialized => _asio != null;

    public bool IsOutputInitialized => _asio != null && _playbackBuffer != null;

    public bool IsCapturing => _capturing;

    public bool IsPlaying => _playing;

    public AudioBufferQueue CaptureSampleQueue => _captureSampleQueue;

    public WaveFormat? PlaybackWaveFormat => _waveFormat;

    public string? PlaybackFormatDescription => _playbackFormatDescription;

    public WaveFormat? CaptureWaveFormat => _cachedCaptureWaveFormat;

    public string? CaptureFormatDescription => _captureFormatDescription;

    public string? CaptureShareModeLabel => IsCaptureInitialized ? "ASIO" : null;

    public string? ActiveDriverName => _driverName;
    public int? AsioBufferSizeSamples => _asioBufferSizeSamples;
    public int PlaybackChannelCount => _playbackChannels;
    public int CaptureChannelCount => _recordChannels;
    /// <summary>Increments on each <see cref="StartDuplexIoCheckSession"/>; 0 if no session started.</summary>
    public int DuplexSessionGeneration => _duplexSessionGeneration;
    /// <summary>Total ASIO callbacks since last <see cref="StartDuplexIoCheckSession"/> (playback-only + capture).</summary>
    public long TotalAsioCallbackCount => Interlocked.Read(ref _asioTotalCallbackCount);
    /// <summary>ASIO callbacks with input buffers when capturing (capture path only).</summary>
    public long CaptureAsioCallbackCount => Interlocked.Read(ref _asioCaptureCallbackCount);

    /// <summary>
    /// Lists every driver as a capture endpoint; GetRenderEndpoints lists the same drivers under a
    /// different prefix.
    /// </summary>
    public IReadOnlyList<AudioEndpointDescriptor> GetCaptureEndpoints()
    {
        return BuildEndpointList("asio-in:");
    }

    public IReadOnlyList<AudioEndpointDescriptor> GetRenderEndpoints()
    {
        return BuildEndpointList("asio-out:");
    }

    public Task InitInputAsync(
        int? deviceIndex = null,
        int preferredSampleRateHz = 0,
        string? outputFriendlyNameForLog = null,
        string? outputDeviceIdForLog = null,
        CancellationToken cancellationToken = default)
    {
        // Other values, including 0, still go to InitDuplexAsync but are not remembered for later
        // output init.
        if (preferredSampleRateHz is 44100 or 48000)
            _preferredSampleRateHzForInit = preferredSampleRateHz;
        return InitDuplexAsync(deviceIndex, preferredSampleRateHz, outputDeviceIdForLog, cancellationToken);
    }

    /// <summary>
    /// Using the remembered rate lets InitDuplexAtSampleRate_NoLock reuse an already open driver
    /// instead of reopening it.
    /// </summary>
    public Task InitOutputAsync(int? deviceIndex = null, CancellationToken cancellationToken = default)
    {
        return InitDuplexAsync(deviceIndex, _preferredSampleRateHzForInit, null, cancellationToken);
    }

    /// <summary>
    /// Checks only that the index is in range, not whether that driver is open.
    /// </summary>
    public bool IsCaptureEndpointActive(int deviceIndex)
    {
        return deviceIndex >= 0 && deviceIndex < _driverNames.Length;
    }

    public void StartCapture()
    {
        // Playback and capture share one AsioOut, so starting capture also starts the driver,
        // which then drains the playback buffer.
        _staHost.Invoke(() =>
        {
            EnsureDuplexReady_NoLock();
            if (_asio == null)
                throw new InvalidOperationException(_lastError ?? "ASIO not initialized.");
            if (!_playing)
            {
                DiagnosticLog.Audio("[ASIO-LIFECYCLE] Play begin (StartCapture)");
                try
                {
                    _asio.Play();
                    _playing = true;
                    DiagnosticLog.Audio("[ASIO-LIFECYCLE] Play end (StartCapture)");
                }
                catch (Exception ex)
                {
                    DiagnosticLog.Audio("[ASIO-LIFECYCLE] Play failed (StartCapture): " + ex.Message);
                    throw;
                }
            }

            _capturing = true;
        }, 3000);
    }

    public Task StartCaptureWithRetryAsync(CancellationToken cancellationToken = default)
    {
        // Runs the same steps as StartCapture, but asynchronously, with the token passed to
        // InvokeAsync.
        return _staHost.InvokeAsync(() =>
        {
            EnsureDuplexReady_NoLock();
            if (_asio == null)
                throw new InvalidOperationException(_lastError ?? "ASIO not initialized.");
            if (!_playing)
            {
                DiagnosticLog.Audio("[ASIO-LIFECYCLE] Play begin (StartCaptureWithRetry)");
                try
                {
                    _asio.Play();
                    _playing = true;
                    DiagnosticLog.Audio("[ASIO-LIFECYCLE] Play end (StartCaptureWithRetry)");
                }
                catch (Exception ex)
                {
                    DiagnosticLog.Audio("[ASIO-LIFECYCLE] Play failed (StartCaptureWithRetry): " + ex.Message);
                    throw;
                }
            }

            _capturing = true;
        }, cancellationToken);
    }
    public void ResetDuplexForMeasure()
    {
        // Full teardown; any later start needs a fresh init.
        _staHost.Invoke(Teardown_NoLock, 3000);
    }

    public void StartPlayback()
    {
        _staHost.Invoke(StartPlayback_NoLock, 3000);
    }

    /// <summary>Like <see cref="StartPlayback"/> but bumps <see cref="DuplexSessionGeneration"/> and resets callback counters.</summary>
    public void StartDuplexIoCheckSession()
    {
        _staHost.Invoke(StartDuplexIoCheckSession_NoLock, 3000);
    }

    public Task StartPlaybackAsync(CancellationToken cancellationToken = default)
    {
        return _staHost.InvokeAsync(StartPlayback_NoLock, cancellationToken);
    }

    /// <summary>
    /// Same start steps as StartPlayback_NoLock, plus a new session generation; counters are zeroed
    /// after Play, so callbacks arriving in between are not counted.
    /// </summary>
    private void StartDuplexIoCheckSession_NoLock()
    {
        EnsureDuplexReady_NoLock();
        if (_asio == null)
            throw new InvalidOperationException(_lastError ?? "ASIO not initialized.");
        if (!_playing)
        {
            DiagnosticLog.Audio("[ASIO-LIFECYCLE] Play begin (StartDuplexIoCheck)");
            try
            {
                _asio.Play();
                _playing = true;
                DiagnosticLog.Audio("[ASIO-LIFECYCLE] Play end (StartDuplexIoCheck)");
            }
            catch (Exception ex)
            {
                DiagnosticLog.Audio("[ASIO-LIFECYCLE] Play failed (StartDuplexIoCheck): " + ex.Message);
                throw;
            }
        }

        // After init _recordChannels is at least 1, so this enables capture.
        _capturing = _recordChannels > 0;
        _duplexSessionGeneration++;
        Interlocked.Exchange(ref _asioTotalCallbackCount, 0);
        Interlocked.Exchange(ref _asioCaptureCallbackCount, 0);
        DiagnosticLog.Audio(
            $"[ASIO-LIFECYCLE] duplex_check_session gen={_duplexSessionGeneration} playing={_playing.ToString().ToLowerInvariant()} capturing={_capturing.ToString().ToLowerInvariant()}");
    }

    /// <summary>
    /// Starting playback also enables the capture path whenever record channels exist.
    /// </summary>
    private void StartPlayback_NoLock()
    {
        EnsureDuplexReady_NoLock();
        if (_asio == null)
            throw new InvalidOperationException(_lastError ?? "ASIO not initialized.");

        if (!_playing)
        {
            DiagnosticLog.Audio("[ASIO-LIFECYCLE] Play begin (StartPlayback)");
            try
            {
                _asio.Play();
                _playing = true;
                DiagnosticLog.Audio("[ASIO-LIFECYCLE] Play end (StartPlayback)");
            }
            catch (Exception ex)
            {
                DiagnosticLog.Audio("[ASIO-LIFECYCLE] Play failed (StartPlayback): " + ex.Message);
                throw;
            }
        }

        if (_recordChannels > 0)
            _capturing = true;
    }

    public void StopPlayback()
    {
        _staHost.Invoke(StopPlayback_NoLock, 3000);
    }

    private void StopPlayback_NoLock()
    {
        // Clearing first drops any queued audio, even when the driver keeps running below.
        _playbackBuffer?.ClearBuffer();
        Interlocked.Exchange(ref _playbackQueuedBytesCached, 0);
        // Nothing is running, so only the flag is brought into line.
        if (_asio == null || !_playing)
        {
            _playing = false;
            return;
        }

        // The driver must keep running for input, so it stays on and plays the now empty buffer.
        if (_capturing)
        {
            DiagnosticLog.Audio("[ASIO-LIFECYCLE] StopPlayback mute_only keep_capture=true");
            return;
        }

        try
        {
            DiagnosticLog.Audio("[ASIO-LIFECYCLE] Stop begin");
            _asio.Stop();
            DiagnosticLog.Audio("[ASIO-LIFECYCLE] Stop end");
        }
        catch (Exception ex)
        {
            DiagnosticLog.Audio("[ASIO-LIFECYCLE] Stop failed: " + ex.Message);
        }

        // Cleared even when Stop threw, so a later start calls Play again.
        _playing = false;
    }

    public void ClearPlaybackQueue()
    {
        _staHost.Invoke(() =>
        {
            _playbackBuffer?.ClearBuffer();
            Interlocked.Exchange(ref _playbackQueuedBytesCached, 0);
        }, 3000);
    }

    public long PlaybackQueuedBytes => Interlocked.Read(ref _playbackQueuedBytesCached);

    public void StopCapture()
    {
        // Only the flag changes; the driver keeps running and callbacks simply stop queuing input.
        _staHost.Invoke(() => _capturing = false, 3000);
    }

    public void Stop()
    {
        // With capture active this leaves the driver running, as StopPlayback_NoLock does.
        StopPlayback();
    }

    public void EnqueuePlayback(ReadOnlySpan<byte> pcmBytes)
    {
        EnqueuePlayback(pcmBytes, commitSynchronously: false);
    }

    /// <summary>
    /// When <paramref name="commitSynchronously"/> is set, commits to <see cref="BufferedWaveProvider"/> before returning.
    /// </summary>
    public void EnqueuePlayback(ReadOnlySpan<byte> pcmBytes, bool commitSynchronously)
    {
        if (pcmBytes.IsEmpty)
            return;
        // The span cannot be captured by the posted closure, so the bytes are copied before the
        // call returns.
        byte[] copy = pcmBytes.ToArray();
        // Runs on the host thread; if no buffer exists, because init has not run or teardown has,
        // the bytes are dropped.
        void Commit()
        {
            if (_playbackBuffer == null)
                return;
            try
            {
                _playbackBuffer.AddSamples(copy, 0, copy.Length);
                Interlocked.Exchange(ref _playbackQueuedBytesCached, _playbackBuffer.BufferedBytes);
            }
            catch (InvalidOperationException)
            {
                // With DiscardOnBufferOverflow off, AddSamples throws when the chunk does not fit,
                // and the whole chunk is skipped rather than partly written.
                Interlocked.Exchange(ref _playbackQueuedBytesCached, _playbackBuffer.BufferedBytes);
                DiagnosticLog.Audio(
                    $"[ASIO-PLAYBACK] enqueue_full skipBytes={copy.Length} queuedBytes={_playbackBuffer.BufferedBytes}");
            }
        }

        // Synchronous commit waits on the host; otherwise the commit is queued and the caller
        // returns at once.
        if (commitSynchronously)
            _staHost.Invoke(Commit, 3000);
        else
            _staHost.Post(Commit);
    }

    public void Dispose()
    {
        // Teardown must run on the host before the host itself is disposed.
        _staHost.Invoke(Teardown_NoLock, 3000);
        _staHost.Dispose();
    }

    private Task InitDuplexAsync(int? deviceIndex, int preferredSampleRateHz, string? outputDeviceIdForLog, CancellationToken cancellationToken)
    {
        return _staHost.InvokeAsync(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            Exception? lastInitException = null;
            // Candidates are tried in order; the first successful open returns.
            int[] attempts = IoSampleRatePolicy.ResolveAsioInitCandidates(preferredSampleRateHz).ToArray();
            for (int ai = 0; ai < attempts.Length; ai++)
            {
                int tryRate = attempts[ai];
                try
                {
                    InitDuplexAtSampleRate_NoLock(deviceIndex, tryRate, outputDeviceIdForLog);
                    // Marks fallback only when a later candidate at 44100 succeeded; for example,
                    // if 48000 failed and 44100 then opened, fallback=true.
                    bool usedFallbackPreferred = ai > 0 && tryRate == 44100;
                    DiagnosticLog.SampleRate(
                        $"asio_open preferredHz={preferredSampleRateHz} actual={_sampleRateHz} fallback={usedFallbackPreferred.ToString().ToLowerInvariant()} driver=\"{_driverName}\"");
                    return;
                }
                catch (Exception ex)
                {
                    lastInitException = ex;
                    DiagnosticLog.Audio($"AsioDuplexAudioEngine: init failed SR={tryRate}: {ex.Message}");
                    // Leaves no half-open driver behind before the next rate is tried.
                    Teardown_NoLock();
                }
            }

            // Reached when every candidate failed, or when the list was empty, which gives the
            // generic message.
            _lastError = lastInitException?.Message ?? "ASIO init failed.";
            if (lastInitException != null)
                DiagnosticLog.AudioException(lastInitException, "AsioDuplexAudioEngine.InitDuplexAsync");
            throw new InvalidOperationException(_lastError, lastInitException);
        }, cancellationToken);
    }

    private void InitDuplexAtSampleRate_NoLock(int? deviceIndex, int sampleRateHz, string? outputDeviceIdForLog)
    {
        // A parsable device id wins over deviceIndex, so the id passed from InitInputAsync picks
        // the driver.
        int idx = ResolveDriverIndex(deviceIndex, outputDeviceIdForLog);
        if (idx < 0 || idx >= _driverNames.Length)
        {
            _lastError = _driverNames.Length > 0
                ? $"ASIO driver index invalid ({deviceIndex?.ToString() ?? "null"})."
                : "ASIO driver not available — no ASIO drivers installed.";
            throw new InvalidOperationException(_lastError);
        }

        string name = _driverNames[idx];
        // Same driver, rate and name with both objects alive: keep the running driver, leaving
        // flags and counters untouched.
        if (_asio != null && _playbackBuffer != null && _driverIndex == idx && _sampleRateHz == sampleRateHz
            && string.Equals(_driverName, name, StringComparison.OrdinalIgnoreCase))
        {
            _lastError = null;
            DiagnosticLog.Audio(
                $"AsioDuplexAudioEngine: reuse duplex driver='{_driverName}' SR={_sampleRateHz} rec={_recordChannels} play={_playbackChannels}");
            return;
        }

        // Releases any previous driver before a new one is opened.
        Teardown_NoLock();
        _driverIndex = idx;
        _driverName = name;
        _sampleRateHz = sampleRateHz;

        // The cached input count from an earlier init or seed, or 2 when none is cached.
        int recChannels = ResolveInitRecordChannels_NoLock(name);
        // The buffer is built as stereo before the driver reports its outputs and is not rebuilt
        // later; only _waveFormat is replaced at the channel check below.
        _waveFormat = WaveFormat.CreateIeeeFloatWaveFormat(_sampleRateHz, 2);
        // 12 seconds of 32-bit float stereo at 48 kHz is 48000 × 2 × 4 × 12 = 4,608,000 bytes.
        _playbackBuffer = new BufferedWaveProvider(_waveFormat)
        {
            BufferDuration = TimeSpan.FromSeconds(12),
            DiscardOnBufferOverflow = false
        };
        Interlocked.Exchange(ref _playbackQueuedBytesCached, 0);
        _asio = new AsioOut(_driverName);
        // Attached before init so no early callback is missed.
        _asio.AudioAvailable += OnAsioAudioAvailable;
        _asio.InitRecordAndPlayback(_playbackBuffer, recChannels, _sampleRateHz);
        // Learned from the first capture callback of this open.
        _asioBufferSizeSamples = null;
        // Clamped to at least 1 and cached, so the next init asks for this many input channels.
        _recordChannels = Math.Max(1, _asio.NumberOfInputChannels);
        _playbackChannels = Math.Max(1, _asio.NumberOfOutputChannels);
        _captureCallbackChannels = _recordChannels;
        CacheDriverChannelCounts_NoLock(_driverName, _recordChannels, _playbackChannels);
        if (_playbackChannels != _waveFormat.Channels)
            _waveFormat = WaveFormat.CreateIeeeFloatWaveFormat(_sampleRateHz, _playbackChannels);

        // Must follow the channel updates, since it reads _captureCallbackChannels and
        // _waveFormat.
        RefreshCachedCaptureWaveFormat_NoLock();

        // Recomputed from the driver with the same clamp as _recordChannels and _playbackChannels.
        int rawDriverIn = Math.Max(1, _asio.NumberOfInputChannels);
        int rawDriverOut = Math.Max(1, _asio.NumberOfOutputChannels);
        DiagnosticLog.AsioEnum(
            $"driver=\"{_driverName}\" inputCount={rawDriverIn} outputCount={rawDriverOut} duplex=true");
        AsioCaptureDiagnostics.LogOpen(
            _driverName,
            rawDriverIn,
            rawDriverOut,
            _recordChannels,
            _playbackChannels,
            _sampleRateHz,
            null,
            "IEEE_FLOAT32");
        _playbackFormatDescription =
            $"ASIO playback {_sampleRateHz} Hz · {_playbackChannels} ch · driver '{_driverName}'";
        _captureFormatDescription =
            $"ASIO capture {_sampleRateHz} Hz · {_recordChannels} ch · driver '{_driverName}'";
        _lastError = null;
        DiagnosticLog.Audio(
            $"AsioDuplexAudioEngine: init OK driver='{_driverName}' SR={_sampleRateHz} rec={_recordChannels} play={_playbackChannels}");
        LogAsioCallbackPerfSettingsOnce();
        AudioIoPerformanceCounters.Shared.BeginSession(
            "ASIO",
            _driverName,
            _sampleRateHz,
            _sampleRateHz,
            CaptureFormatDescription,
            PlaybackFormatDescription,
            false,
            1.0);
        // Resetting queue counters and the overflow baseline starts overflow reporting fresh for
        // this driver open.
        _captureSampleQueue.ResetIoCounters();
        _lastOverflowReported = 0;
    }

    /// <summary>
    /// Both objects exist only after a successful init and are cleared together by teardown.
    /// </summary>
    private void EnsureDuplexReady_NoLock()
    {
        if (_asio == null || _playbackBuffer == null)
            throw new InvalidOperationException(_lastError ?? "ASIO duplex not initialized.");
    }

    /// <summary>
    /// Order: parsed id, then a non-negative index, then driver 0, else -1 when no drivers exist.
    /// </summary>
    private int ResolveDriverIndex(int? deviceIndex, string? deviceId)
    {
        if (AsioEndpointIds.TryParseDriverIndex(deviceId, out int parsed))
            return parsed;
        if (deviceIndex is >= 0)
            return deviceIndex.Value;
        return _driverNames.Length > 0 ? 0 : -1;
    }

    /// <summary>
    /// Ids are prefix plus array index, for example "asio-in:0".
    /// </summary>
    private IReadOnlyList<AudioEndpointDescriptor> BuildEndpointList(string prefix)
    {
        var list = new List<AudioEndpointDescriptor>(_driverNames.Length);
        for (int i = 0; i < _driverNames.Length; i++)
            list.Add(new AudioEndpointDescriptor($"{prefix}{i}", _driverNames[i]));
        return list;
    }

    private void OnAsioAudioAvailable(object? sender, AsioAudioAvailableEventArgs e)
    {
        // Counts every callback, playback-only ones included.
        long total = Interlocked.Increment(ref _asioTotalCallbackCount);
        int frames = e.SamplesPerBuffer;
        bool hasInput = frames > 0 && _recordChannels > 0;
        // Refreshing here lets PlaybackQueuedBytes follow the driver's draining without other
        // threads reading the buffer.
        if (_playbackBuffer != null)
            Interlocked.Exchange(ref _playbackQueuedBytesCached, _playbackBuffer.BufferedBytes);
        LogCallbackHeartbeatThrottled(total, frames, hasInput, _capturing);
        // Returns before the try block, so non-capturing callbacks skip the perf counters in
        // finally.
        if (!_capturing)
            return;

        long cbStart = Stopwatch.GetTimestamp();
        System.Diagnostics.Stopwatch? cbWatch = PerformanceMonitorService.IsProfilingActive
            ? System.Diagnostics.Stopwatch.StartNew()
            : null;
        try
        {
            if (frames <= 0)
                return;

            int channels = Math.Max(1, _captureCallbackChannels);
            // For example, 256 frames × 2 channels = 512 floats.
            int sampleCount = frames * channels;
            // Only the first sampleCount entries are read after GetAsInterleavedSamples fills
            // them, so uninitialized memory beyond them is never used.
            float[] scratch = EnsureCaptureScratch(sampleCount);
            e.GetAsInterleavedSamples(scratch);
            // Records the first buffer size seen after init.
            if (_asioBufferSizeSamples == null && frames > 0)
            {
                _asioBufferSizeSamples = frames;
                AudioIoPerformanceCounters.Shared.SetBufferFrames(frames, _sampleRateHz);
            }

            AsioCaptureDiagnostics.OnRawCaptureBuffer(
                scratch.AsSpan(0, sampleCount),
                channels,
                frames,
                _driverName ?? string.Empty);
            // Depths before and after feed the throttled feed and pressure logs.
            int queueBefore = _captureSampleQueue.AvailableSamples;
            _captureSampleQueue.AddSamples(scratch.AsSpan(0, sampleCount));
            int queueAfter = _captureSampleQueue.AvailableSamples;
            ReportQueueOverflowIfNeeded();
            AudioIoPerformanceCounters.Shared.SetQueueDepth(queueAfter, _captureSampleQueue.Capacity);
            LogCaptureFeedThrottled(frames, channels, queueBefore, queueAfter);
            LogQueuePressureIfNeeded(queueAfter);
            Interlocked.Increment(ref _asioCaptureCallbackCount);

            EventHandler<AudioBufferEventArgs>? handler = CaptureDataAvailable;
            if (handler != null && _waveFormat != null)
            {
                // Samples travel as floats in scratch; the byte count is sampleCount × 4 for
                // 32-bit floats, for example 512 → 2048, and the byte array is empty.
                handler(this, new AudioBufferEventArgs(
                    Array.Empty<byte>(),
                    sampleCount * 4,
                    _cachedCaptureWaveFormat ?? _waveFormat,
                    scratch,
                    sampleCount));
            }
        }
        catch (Exception ex)
        {
            // Exceptions are not rethrown into the driver; they surface through RuntimeFault.
            RaiseRuntimeFault(ex.Message, nameof(AsioDuplexAudioEngine) + ".OnAsioAudioAvailable");
        }
        finally
        {
            long cbEnd = Stopwatch.GetTimestamp();
            // Expected callback period in Stopwatch ticks; for example, 256 frames at 48000 Hz
            // with a frequency of 10,000,000 gives 53,333.
            long sinceLastNs = _waveFormat is { SampleRate: > 0 } && frames > 0
                ? (long)(frames * (double)Stopwatch.Frequency / _waveFormat.SampleRate)
                : 0L;
            AudioIoPerformanceCounters.Shared.OnCallback(cbEnd, cbEnd - cbStart, sinceLastNs);
            if (cbWatch != null && PerformanceMonitorService.IsProfilingActive)
            {
                cbWatch.Stop();
                // Time the callback's audio covers; for example, 256 × 1000 / 48000 ≈ 5.33 ms.
                double budgetMs = _waveFormat is { SampleRate: > 0 } && frames > 0
                    ? frames * 1000.0 / _waveFormat.SampleRate
                    : 0;
                PerformanceMonitorService.Instance.RecordAudioCallback(cbWatch.Elapsed.TotalMilliseconds, budgetMs);
            }
        }
    }

    private float[] EnsureCaptureScratch(int sampleCount)
    {
        float[]? scratch = _captureScratch;
        if (scratch == null || scratch.Length < sampleCount)
        {
            scratch = GC.AllocateUninitializedArray<float>(sampleCount);
            _captureScratch = scratch;
        }

        return scratch;
    }

    private void ReportQueueOverflowIfNeeded() =>
        AudioIoPerformanceCounters.Shared.RecordQueueOverflow(_captureSampleQueue, ref _lastOverflowReported);

    /// <summary>
    /// Heartbeats go out at most every 250 ms and the count record at most every 1000 ms, both
    /// keyed on the tick stamps.
    /// </summary>
    private void LogCallbackHeartbeatThrottled(long callbackCount, int frames, bool hasInput, bool capturing)
    {
        long now = Environment.TickCount64;
        if (now - _lastCallbackHeartbeatTicks < 250)
            return;
        _lastCallbackHeartbeatTicks = now;
        int callbackChannels = hasInput ? frames * Math.Max(1, _captureCallbackChannels) : 0;
        // Low bits hold frames × playback channels and bit 62 flags capturing; for example, 256 ×
        // 2 while capturing gives 0x4000_0000_0000_0200.
        long payload = (long)frames * Math.Max(1, _playbackChannels) | (capturing ? 0x4000_0000_0000_0000L : 0L);
        ZenveTecDiag.TryEnqueue(AudioDiagSeverity.Info, AudioDiagTemplate.AsioCallbackHeartbeat,
            _duplexSessionGeneration, callbackCount, callbackChannels, payload);
        if (now - _lastCallbackCountLogTicks >= 1000)
        {
            _lastCallbackCountLogTicks = now;
            ZenveTecDiag.TryEnqueue(AudioDiagSeverity.Info, AudioDiagTemplate.AsioCallbackCount,
                _duplexSessionGeneration, callbackCount, CaptureAsioCallbackCount, callbackCount);
        }
    }

    private void LogCaptureFeedThrottled(int frames, int channels, int queueBefore, int queueAfter)
    {
        long now = Environment.TickCount64;
        // At the default capacity, pressure starts at 1,296,000 queued samples, and logging then
        // slows to every 2000 ms.
        bool pressure = queueBefore >= (int)(_captureSampleQueue.Capacity * 0.9);
        int interval = pressure ? 2000 : 250;
        if (now - _lastCapFeedLogTicks < interval)
            return;
        _lastCapFeedLogTicks = now;
        // queueBefore goes in the high 32 bits; the uint cast keeps queueAfter from sign-extending
        // into them.
        long packed = ((long)queueBefore << 32) | (uint)queueAfter;
        ZenveTecDiag.TryEnqueue(AudioDiagSeverity.Info, AudioDiagTemplate.AsioCapFeed,
            _duplexSessionGeneration, frames, channels, packed);
    }

    private void LogQueuePressureIfNeeded(int queueAfter)
    {
        int cap = _captureSampleQueue.Capacity;
        // Warns from 85% full, which is 1,224,000 samples at the default capacity, at most every
        // 2000 ms.
        if (cap <= 0 || queueAfter < (int)(cap * 0.85))
            return;
        long now = Environment.TickCount64;
        if (now - _lastQueuePressureLogTicks < 2000)
            return;
        _lastQueuePressureLogTicks = now;
        ZenveTecDiag.TryEnqueue(AudioDiagSeverity.Warning, AudioDiagTemplate.AsioQueuePressure,
            _duplexSessionGeneration, queueAfter, cap, 0);
    }

    private void RefreshCachedCaptureWaveFormat_NoLock()
    {
        if (_waveFormat == null)
        {
            _cachedCaptureWaveFormat = null;
            return;
        }

        int ch = Math.Max(1, _captureCallbackChannels);
        // Reuses the playback format when channel counts match; for example, 8 inputs with 2
        // outputs gives a new 8-channel float format.
        _cachedCaptureWaveFormat = ch == _waveFormat.Channels
            ? _waveFormat
            : WaveFormat.CreateIeeeFloatWaveFormat(_sampleRateHz, ch);
    }

    private static void LogAsioCallbackPerfSettingsOnce()
    {
        // Only the first caller in the process logs these settings.
        if (Interlocked.CompareExchange(ref _asioPerfLogOnce, 1, 0) != 0)
            return;
        DiagnosticLog.Audio("[ASIO-PERF] callback_optimization enabled");
        DiagnosticLog.Audio("[ASIO-PERF] pooled_temp_buffer=false");
        DiagnosticLog.Audio("[ASIO-PERF] per_callback_allocation_reduced=true");
    }

    private void RaiseRuntimeFault(string message, string logContext)
    {
        // Stored so later init or start errors can report it through LastError.
        _lastError = message;
        DiagnosticLog.Audio(logContext + ": " + message);
        RuntimeFault?.Invoke(this, message);
    }

    /// <summary>
    /// Drop cached ASIO channel counts when <paramref name="driverName"/> is set; otherwise clear all cache entries.
    /// </summary>
    internal static void InvalidateDriverChannelCountCache(string? driverName = null)
    {
        // A null or blank name clears every entry.
        if (string.IsNullOrWhiteSpace(driverName))
        {
            DriverChannelCountCache.Clear();
            return;
        }

        DriverChannelCountCache.Remove(driverName);
    }

    /// <summary>
    /// Merge probed ASIO channel counts for a driver.
    /// </summary>
    public static void SeedDriverChannelCountCache(string driverName, int inputs, int outputs)
    {
        // Blank names and counts that are both below 1 are ignored.
        if (string.IsNullOrWhiteSpace(driverName))
            return;
        if (inputs < 1 && outputs < 1)
            return;
        lock (DriverChannelCountCache)
        {
            // Merging keeps the larger of the old and new values, each raised to at least 1; for
            // example, (2,2) seeded with (8,0) becomes (8,2).
            var prev = DriverChannelCountCache.TryGetValue(driverName, out var p) ? p : default;
            DriverChannelCountCache[driverName] = (
                Math.Max(prev.Inputs, Math.Max(1, inputs)),
                Math.Max(prev.Outputs, Math.Max(1, outputs)));
        }
    }

    /// <summary>
    /// Record channel count passed to <see cref="AsioOut.InitRecordAndPlayback"/>: the cached input count
    /// clamped to 1..32, or 2 when nothing is cached.
    /// </summary>
    private static int ResolveInitRecordChannels_NoLock(string driverName)
    {
        lock (DriverChannelCountCache)
        {
            if (DriverChannelCountCache.TryGetValue(driverName, out var cached) && cached.Inputs > 0)
                return Math.Clamp(cached.Inputs, 1, 32);
        }

        return 2;
    }

    /// <summary>Stores the channel counts reported by AsioOut after init.</summary>
    private static void CacheDriverChannelCounts_NoLock(string driverName, int inputs, int outputs)
    {
        lock (DriverChannelCountCache)
        {
            // Overwrites rather than merges, so counts from a real open replace larger seeded
            // values.
            DriverChannelCountCache[driverName] = (Math.Max(1, inputs), Math.Max(1, outputs));
        }
    }

    private void Teardown_NoLock()
    {
        // Flags drop first so a callback arriving during stop skips the capture path.
        _capturing = false;
        _playing = false;
        Interlocked.Exchange(ref _asioTotalCallbackCount, 0);
        Interlocked.Exchange(ref _asioCaptureCallbackCount, 0);
        if (_asio != null)
        {
            try
            {
                DiagnosticLog.Audio("[ASIO-LIFECYCLE] Teardown begin");
                // Detached before Stop so no further callbacks reach this instance.
                _asio.AudioAvailable -= OnAsioAudioAvailable;
                try
                {
                    _asio.Stop();
                }
                catch (Exception ex)
                {
                    DiagnosticLog.Audio("[ASIO-LIFECYCLE] Teardown Stop failed: " + ex.Message);
                }

                _asio.Dispose();
                DiagnosticLog.Audio("[ASIO-LIFECYCLE] Teardown end");
            }
            catch (Exception ex)
            {
                // A failing Stop or Dispose is only logged; the fields below are cleared
                // regardless.
                DiagnosticLog.Audio("[ASIO-LIFECYCLE] Teardown failed: " + ex.Message);
            }
        }

        // Sample rate, channel counts and format descriptions keep their last values after
        // teardown.
        _asio = null;
        _playbackBuffer = null;
        _waveFormat = null;
        _cachedCaptureWaveFormat = null;
        _driverIndex = -1;
        _driverName = null;
    }
}
