/*
 * Drives live level meters for the channels of an IO configuration request. TryStart resets all
 * state, then either marks every channel as paused, unavailable or standby, or starts a 50 ms
 * DispatcherTimer that polls levels. Each tick first asks the request's host-levels provider for
 * per-role RMS and peak values. When no channel can be resolved from that provider, one master
 * peak is applied to all channels instead, read from a WASAPI endpoint or from an injected test
 * reader. Readings pass through one smart-meter processor per channel index before they are
 * written into the channel objects, and LevelsUpdated tells listeners to refresh; Stop and Dispose
 * release the device and clear the per-request state.
 */
using System;
using System.Collections.Generic;
using System.Windows.Threading;
using NAudio.CoreAudioApi;
using MineLix.Models.Audio;
using MineLix.Services.Diagnostics;
using MineLix.Services.Ui;

namespace MineLix.Services.Audio;

public sealed class IoConfigLevelMeterSession : IDisposable
{
    /// <summary>
    /// Ticks are raised on the dispatcher of the thread that constructed the session, at Background
    /// priority.
    /// </summary>
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// When set, this replaces the real endpoint: TryAttachWaveDevice succeeds without opening a
    /// device, and ReadMasterPeak asks this reader instead.
    /// </summary>
    private readonly IIoConfigWasapiPeakReader? _testPeakReader;
    /// <summary>
    /// Keyed by channel index, so channels that share an index share one processor; it is rebuilt
    /// on every TryStart and emptied by Stop.
    /// </summary>
    private readonly Dictionary<int, IoConfigSmartMeterProcessor> _processors = new();
    private IoConfigMeterRequest? _request;
    private MMDevice? _waveDevice;
    private bool _running;
    /// <summary>
    /// Holds -1 when no request is active; otherwise it holds the generation of the request passed
    /// to TryStart.
    /// </summary>
    private int _activeSessionGeneration = -1;
    /// <summary>
    /// Starts at DateTime.MinValue, so the first host-level log line is written at once; later
    /// lines are limited to one per 500 ms.
    /// </summary>
    private DateTime _lastRoleMeterLogUtc;
    private bool _disposed;

    public IoConfigLevelMeterSession()
        : this(null)
    {
    }

    /// <summary>
    /// Internal entry that lets a test peak reader replace the audio endpoint; the public
    /// constructor passes null.
    /// </summary>
    internal IoConfigLevelMeterSession(IIoConfigWasapiPeakReader? testPeakReader)
    {
        _testPeakReader = testPeakReader;
        _timer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(50)
        };
        _timer.Tick += OnTick;
    }

    public event Action? LevelsUpdated;

    public bool IsDisposed => _disposed;

    /// <summary>
    /// Returns false only when the session is disposed. Every other outcome, including paused,
    /// unavailable and standby, returns true, so the result means the request was accepted, not
    /// that levels are live.
    /// </summary>
    public bool TryStart(IoConfigMeterRequest request)
    {
        if (_disposed)
        {
            ZenveTecDiag.Log("[IO-METER-SESSION] start_skip reason=session_disposed");
            return false;
        }

        // Stopping first drops the previous request, device and processors, so two starts in a row
        // never poll two devices or mix their state.
        Stop();
        _request = request;
        _activeSessionGeneration = request.SessionGeneration;
        _processors.Clear();
        foreach (var channel in request.Channels)
        {
            // Uses assignment rather than Add, so a duplicate channel index overwrites the entry
            // instead of throwing.
            _processors[channel.ChannelIndex] = new IoConfigSmartMeterProcessor();
        }

        // A paused request marks the channels and returns without starting the timer, so no levels
        // are polled during measurement.
        if (request.PauseForMeasurement)
        {
            ApplyPaused(request.Channels, "Meter paused while measurement is running.");
            DiagnosticLog.IoConfigMeter("paused reason=measurement_running");
            return true;
        }

        if (string.Equals(request.Api, "ASIO", StringComparison.OrdinalIgnoreCase))
        {
            if (request.RoleLiveLevelsProvider is not null)
            {
                // Takes one reading right away, so the meters show values before the first 50 ms
                // tick.
                TryUpdateFromHostLevels(request);
                _running = true;
                _timer.Start();
                DiagnosticLog.IoConfigMeter("start api=ASIO source=host_capture poll=true");
                return true;
            }

            // Without a provider the ASIO path has no other source of levels, so the timer stays
            // off.
            ApplyAsioUnavailable(request.Channels);
            DiagnosticLog.IoConfigMeter("unavailable api=ASIO reason=no_host_levels_provider");
            return true;
        }

        // Any API other than ASIO or Wave, or a Wave request with no endpoint id, ends in standby;
        // both comparisons ignore case.
        if (!string.Equals(request.Api, "Wave", StringComparison.OrdinalIgnoreCase) ||
            string.IsNullOrWhiteSpace(request.EndpointId))
        {
            ApplyStandby(request.Channels, "No live meter");
            DiagnosticLog.IoConfigMeter($"unavailable api={request.Api} reason=missing_endpoint");
            return true;
        }

        if (!TryAttachWaveDevice(request.EndpointId))
        {
            ApplyStandby(request.Channels, "No live meter");
            DiagnosticLog.IoConfigMeter("unavailable api=Wave reason=device_open_failed");
            return true;
        }

        _running = true;
        _timer.Start();
        DiagnosticLog.IoConfigMeter($"start api=Wave endpoint={request.EndpointId}");
        // The first reading is taken immediately instead of waiting for the first tick.
        UpdateLevels();
        return true;
    }

    /// <summary>
    /// Discards the result of TryStart for callers that do not need it.
    /// </summary>
    public void Start(IoConfigMeterRequest request) => TryStart(request);

    /// <summary>
    /// Can be called repeatedly. It logs only when the timer was running, but it always resets the
    /// generation, device, request and processors.
    /// </summary>
    public void Stop()
    {
        if (_running)
        {
            DiagnosticLog.IoConfigMeter("stop");
        }

        _running = false;
        _timer.Stop();
        _activeSessionGeneration = -1;
        ReleaseWaveDevice();
        _request = null;
        _processors.Clear();
    }

    /// <summary>
    /// Any device opened earlier is released before a new one is opened, and a failed open leaves
    /// _waveDevice null.
    /// </summary>
    private bool TryAttachWaveDevice(string endpointId)
    {
        ReleaseWaveDevice();
        if (_testPeakReader is not null)
        {
            return true;
        }

        try
        {
            var enumerator = new MMDeviceEnumerator();
            _waveDevice = enumerator.GetDevice(endpointId);
            return _waveDevice is not null;
        }
        catch
        {
            ReleaseWaveDevice();
            return false;
        }
    }

    /// <summary>
    /// Errors from Dispose are swallowed and the field is cleared in finally, so afterwards the
    /// device is always treated as released.
    /// </summary>
    private void ReleaseWaveDevice()
    {
        try
        {
            _waveDevice?.Dispose();
        }
        catch
        {
            // ignore
        }
        finally
        {
            _waveDevice = null;
        }
    }

    private void OnTick(object? sender, EventArgs e) => UpdateLevels();

    /// <summary>
    /// A tick does nothing without a request or channels, and it skips a request whose generation
    /// no longer matches the active one; a negative request generation turns that check off.
    /// </summary>
    private void UpdateLevels()
    {
        if (_request is null || _request.Channels.Count == 0)
        {
            return;
        }

        if (_request.SessionGeneration >= 0 &&
            _request.SessionGeneration != _activeSessionGeneration)
        {
            ZenveTecDiag.Log(
                $"[IO-METER-SESSION] ignore_old_callback generation={_request.SessionGeneration} active={_activeSessionGeneration}");
            return;
        }

        // Host levels take priority; the master-peak path below runs only when the provider
        // returned nothing or no channel matched a role.
        if (TryUpdateFromHostLevels(_request))
        {
            return;
        }

        // The endpoint meter yields a single peak here, so every channel receives the same value
        // as both peak and RMS.
        var peak = ReadMasterPeak(_request.EndpointId);
        var displayDb = IoConfigMeterMath.PeakToDb(peak);
        foreach (var channel in _request.Channels)
        {
            ApplyChannelReading(channel, displayDb, displayDb, ResolveChannelLogName(channel));
        }

        LevelsUpdated?.Invoke();
    }

    /// <summary>
    /// Returns true when at least one channel got a reading. LevelsUpdated is raised whenever the
    /// provider returned a snapshot, even if no channel matched, so the fallback in UpdateLevels
    /// can raise it a second time in the same tick.
    /// </summary>
    private bool TryUpdateFromHostLevels(IoConfigMeterRequest request)
    {
        var host = request.RoleLiveLevelsProvider?.Invoke();
        if (host is null)
        {
            return false;
        }

        var updated = false;
        var now = DateTime.UtcNow;
        foreach (var channel in request.Channels)
        {
            if (!TryResolveHostLevels(channel, host, out var rmsDb, out var peakDb))
            {
                continue;
            }

            ApplyChannelReading(channel, peakDb, rmsDb, ResolveChannelLogName(channel));
            updated = true;
        }

        // Limits the diagnostic line: with 50 ms ticks, at most one line is written per ten ticks.
        if (updated && (now - _lastRoleMeterLogUtc).TotalMilliseconds >= 500)
        {
            _lastRoleMeterLogUtc = now;
            ZenveTecDiag.Log(
                $"[IO-METER] micRmsDbfs={host.MicRmsDbfs:0.0} micPeakDbfs={host.MicPeakDbfs:0.0} " +
                $"refRmsDbfs={host.RefRmsDbfs:0.0} refPeakDbfs={host.RefPeakDbfs:0.0} outActive={host.OutActive}");
        }

        LevelsUpdated?.Invoke();
        return updated;
    }

    private void ApplyChannelReading(
        AudioChannelInfo channel,
        double peakDb,
        double rmsDb,
        string? logName)
    {
        // Processors are created on demand for channel indices that were not in the request at
        // start.
        if (!_processors.TryGetValue(channel.ChannelIndex, out var processor))
        {
            processor = new IoConfigSmartMeterProcessor();
            _processors[channel.ChannelIndex] = processor;
        }

        // The badge callback captures the channel, so the processor can label a zone without
        // knowing the channel's role.
        var reading = processor.Process(
            peakDb,
            rmsDb,
            zone => ResolveChannelBadge(channel, zone),
            logName);

        channel.ApplySmartReading(reading);
    }

    /// <summary>
    /// An input role wins over an output role. Channels with neither role are named by number, e.g.
    /// channel 3 becomes CH3.
    /// </summary>
    private string? ResolveChannelLogName(AudioChannelInfo channel)
    {
        return channel.InputRole switch
        {
            IoInputChannelRole.Mic => "MIC",
            IoInputChannelRole.Ref => "REF",
            _ => channel.OutputRole switch
            {
                IoOutputChannelRole.ExcitationOut => "OUT",
                IoOutputChannelRole.RefOut => "REF-OUT",
                _ => $"CH{channel.ChannelNumber}"
            }
        };
    }

    /// <summary>
    /// Uses the same precedence as ResolveChannelLogName. Output roles also pass whether the zone
    /// differs from the enum's default value, and channels with no known role reuse the mic badge.
    /// </summary>
    private static string ResolveChannelBadge(
        AudioChannelInfo channel,
        IoConfigSmartMeterZone zone)
    {
        return channel.InputRole switch
        {
            IoInputChannelRole.Mic => IoConfigSmartMeterHelper.ResolveMicBadge(zone),
            IoInputChannelRole.Ref => IoConfigSmartMeterHelper.ResolveRefBadge(zone, usesInternalRef: false),
            _ => channel.OutputRole switch
            {
                IoOutputChannelRole.ExcitationOut or IoOutputChannelRole.RefOut =>
                    IoConfigSmartMeterHelper.ResolveOutBadge(zone, false, false, zone != default),
                _ => IoConfigSmartMeterHelper.ResolveMicBadge(zone)
            }
        };
    }

    /// <summary>
    /// Input roles are tried first. A Mic or Ref channel whose RMS is not finite falls through to
    /// the output-role check instead of failing at once.
    /// </summary>
    private static bool TryResolveHostLevels(
        AudioChannelInfo channel,
        IoConfigRoleLiveLevels host,
        out double rmsDb,
        out double peakDb)
    {
        rmsDb = double.NaN;
        peakDb = double.NaN;

        switch (channel.InputRole)
        {
            case IoInputChannelRole.Mic:
                if (double.IsFinite(host.MicRmsDbfs))
                {
                    rmsDb = host.MicRmsDbfs;
                    // A non-finite peak falls back to RMS, e.g. MicRmsDbfs -30 with MicPeakDbfs
                    // NaN yields -30 for both.
                    peakDb = double.IsFinite(host.MicPeakDbfs) ? host.MicPeakDbfs : host.MicRmsDbfs;
                    return true;
                }

                break;
            case IoInputChannelRole.Ref:
                if (double.IsFinite(host.RefRmsDbfs))
                {
                    rmsDb = host.RefRmsDbfs;
                    peakDb = double.IsFinite(host.RefPeakDbfs) ? host.RefPeakDbfs : host.RefRmsDbfs;
                    return true;
                }

                break;
        }

        // Output-role channels always resolve: they get the measured values when these are finite,
        // and otherwise fixed levels chosen by OutActive.
        if (channel.OutputRole is IoOutputChannelRole.ExcitationOut or IoOutputChannelRole.RefOut)
        {
            if (double.IsFinite(host.OutRmsDbfs))
            {
                rmsDb = host.OutRmsDbfs;
                peakDb = double.IsFinite(host.OutPeakDbfs) ? host.OutPeakDbfs : host.OutRmsDbfs;
                return true;
            }

            if (host.OutActive)
            {
                // Fixed levels used when output is flagged active but has no finite RMS: -24 dB
                // RMS and -18 dB peak.
                rmsDb = -24;
                peakDb = -18;
                return true;
            }

            // When output is inactive and unmeasured, both values are -90 dB.
            rmsDb = -90;
            peakDb = -90;
            return true;
        }

        // Channels with neither a usable input value nor an output role get false, and the caller
        // skips them.
        return false;
    }

    /// <summary>
    /// Returns the linear master peak from the endpoint meter, in the range 0 to 1. It returns 0
    /// when there is no endpoint, when the test reader returns null, when no device is open, or
    /// when the read throws.
    /// </summary>
    private float ReadMasterPeak(string? endpointId)
    {
        if (string.IsNullOrWhiteSpace(endpointId))
        {
            return 0f;
        }

        if (_testPeakReader is not null)
        {
            return _testPeakReader.TryReadMasterPeak(endpointId) ?? 0f;
        }

        try
        {
            return _waveDevice?.AudioMeterInformation.MasterPeakValue ?? 0f;
        }
        catch
        {
            return 0f;
        }
    }

    /// <summary>
    /// Marks each channel unavailable. The timer is not started, so these values stay until the
    /// next TryStart.
    /// </summary>
    private static void ApplyAsioUnavailable(IReadOnlyList<AudioChannelInfo> channels)
    {
        foreach (var channel in channels)
        {
            channel.ApplyStandby(
                IoConfigMeterState.Unavailable,
                "Standby",
                "ASIO meter unavailable in config");
        }
    }

    private static void ApplyPaused(IReadOnlyList<AudioChannelInfo> channels, string message)
    {
        foreach (var channel in channels)
        {
            channel.ApplyStandby(IoConfigMeterState.Paused, "Paused", message);
        }
    }

    /// <summary>
    /// Marks each channel as standby with the given text and no detail message.
    /// </summary>
    private static void ApplyStandby(IReadOnlyList<AudioChannelInfo> channels, string displayText)
    {
        foreach (var channel in channels)
        {
            channel.ApplyStandby(IoConfigMeterState.Standby, displayText, null);
        }
    }

    /// <summary>
    /// Can be called more than once. The flag is set first so that later TryStart calls are
    /// refused, and the Tick handler is removed after Stop has halted the timer.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        Stop();
        _timer.Tick -= OnTick;
    }
}
