/*
 * Enumerates audio devices from two sources, ASIO drivers listed by NAudio's AsioOut and MMDevice
 * wave endpoints, and returns them as snapshots split into inputs and outputs. DiscoverAll
 * enumerates wave endpoints for both flows and refreshes the wave cache. It then probes the ASIO
 * drivers selected by the options, sharing one helper and one per-call probe cache between the
 * input and output passes, and places ASIO entries ahead of wave entries. DiscoverWaveOnly skips
 * ASIO entirely. Wave enumeration retries on empty results and can fall back to the last non-empty
 * list kept in instance fields, so a result can depend on earlier calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using MineLix.Models.Audio;
using MineLix.Services.Diagnostics;
using MineLix.Services.Ui;

namespace MineLix.Services.Audio;

public class AudioDeviceDiscoveryService
{
    /// <summary>
    /// Stati degli endpoint MMDevice usati nell'enumerazione: Active | Unplugged | Disabled.
    /// Gli endpoint non Active sono marcati NC.
    /// </summary>
    private const DeviceState EndpointEnumerationStates =
        DeviceState.Active | DeviceState.Unplugged | DeviceState.Disabled;

    /// <summary>
    /// Retry per enumerazione wave endpoints. Backoff fisso 40 ms — solo fuori dal fast-path.
    /// </summary>
    private const int WaveDiscoveryRetryCount = 3;
    /// <summary>
    /// On the slow path, three empty attempts sleep twice, 40 + 40 = 80 ms per flow, so DiscoverAll
    /// can block for up to 160 ms before any ASIO work starts.
    /// </summary>
    private const int WaveDiscoveryRetryDelayMs = 40;

    /// <summary>
    /// Factory injectable per l'helper ASIO.
    /// </summary>
    private readonly Func<AsioChannelQueryHelper> _asioQueryFactory;

    /// <summary>
    /// Uses a factory that builds a new AsioChannelQueryHelper each time it is invoked.
    /// </summary>
    public AudioDeviceDiscoveryService()
        : this(() => new AsioChannelQueryHelper())
    {
    }

    /// <summary>
    /// The factory is invoked at most once per DiscoverAll and once per ASIO GetChannelsForDevice
    /// call, and each helper it returns is disposed by a using declaration after that call.
    /// </summary>
    internal AudioDeviceDiscoveryService(Func<AsioChannelQueryHelper> asioQueryFactory)
    {
        _asioQueryFactory = asioQueryFactory;
    }

    /// <summary>
    /// These two fields hold the last non-empty wave list per direction. They start empty, so the
    /// fallback in DiscoverWaveEndpointsWithRetry returns nothing until one enumeration has found
    /// endpoints.
    /// </summary>
    private IReadOnlyList<AudioApiDeviceInfo> _cachedWaveInputs = Array.Empty<AudioApiDeviceInfo>();
    private IReadOnlyList<AudioApiDeviceInfo> _cachedWaveOutputs = Array.Empty<AudioApiDeviceInfo>();

    public virtual AudioDeviceDiscoverySnapshot DiscoverAll()
        => DiscoverAll(AudioDeviceDiscoveryOptions.IoConfigFull);

    public virtual AudioDeviceDiscoverySnapshot DiscoverAll(AudioDeviceDiscoveryOptions options)
    {
        // Wave discovery here always takes the slow path with sleeps, unlike the fast-path default
        // of DiscoverWaveOnly.
        var waveInputs = DiscoverWaveEndpointsWithRetry(DataFlow.Capture, fastPath: false);
        var waveOutputs = DiscoverWaveEndpointsWithRetry(DataFlow.Render, fastPath: false);
        UpdateWaveCache(waveInputs, waveOutputs);
        // Keys are compared case-insensitively and the dictionary is shared by both
        // DiscoverAsioDrivers calls. A driver probed during the input pass is reused for the
        // output pass, because one probe result carries both InputChannels and OutputChannels.
        var cache = new Dictionary<string, AsioChannelQueryResult>(StringComparer.OrdinalIgnoreCase);
        // A helper is created only when at least one driver can be selected for probing. When it
        // is null, the ASIO passes add only not_probed placeholders, and only if
        // IncludeUnavailableAsioDrivers is set.
        using var query = options.ProbeAllAsioDrivers || !string.IsNullOrWhiteSpace(options.ProbeAsioDriverName) ? _asioQueryFactory() : null;
        // The extra 8 is only initial list capacity for ASIO entries; the list grows if more are
        // added.
        var inputs = new List<AudioApiDeviceInfo>(waveInputs.Count + 8);
        inputs.AddRange(DiscoverAsioDrivers(AudioDeviceDirection.Input, query, cache, options));
        inputs.AddRange(waveInputs);
        var outputs = new List<AudioApiDeviceInfo>(waveOutputs.Count + 8);
        outputs.AddRange(DiscoverAsioDrivers(AudioDeviceDirection.Output, query, cache, options));
        outputs.AddRange(waveOutputs);
        DiagnosticLog.AudioDevice($"discover_complete asioProbeAll={options.ProbeAllAsioDrivers} waveInputs={waveInputs.Count} waveOutputs={waveOutputs.Count}");
        return new AudioDeviceDiscoverySnapshot(inputs, outputs);
    }

    /// <summary>
    /// Re-enumerazione wave-only: rilegge i device MME/WASAPI senza interrogare i driver ASIO.
    /// </summary>
    /// <param name="fastPath">
    /// quando <c>true</c>, salta il backoff di <see cref="WaveDiscoveryRetryDelayMs"/> e ricade
    /// su cache se l'enumerazione restituisce 0 endpoint. Su <c>false</c>, 3 tentativi con backoff.
    /// </param>
    public virtual AudioDeviceDiscoverySnapshot DiscoverWaveOnly(bool fastPath = true)
    {
        // With fastPath true, neither flow sleeps. An empty enumeration is retried once and then
        // answered from the cache.
        var inputs = DiscoverWaveEndpointsWithRetry(DataFlow.Capture, fastPath);
        var outputs = DiscoverWaveEndpointsWithRetry(DataFlow.Render, fastPath);
        UpdateWaveCache(inputs, outputs);
        DiagnosticLog.AudioDevice($"discover_wave_only fast={fastPath} inputs={inputs.Count} outputs={outputs.Count}");
        return new AudioDeviceDiscoverySnapshot(inputs, outputs);
    }

    /// <summary>
    /// Non-OK devices get no channels. ASIO devices are re-probed on every call with no cache. Wave
    /// devices get labels rebuilt from the stored ChannelCount, capped at 8, without touching the
    /// endpoint again.
    /// </summary>
    public IReadOnlyList<AudioChannelInfo> GetChannelsForDevice(AudioApiDeviceInfo device)
    {
        if (device.Status != AudioDeviceStatus.OK)
            return Array.Empty<AudioChannelInfo>();
        if (string.Equals(device.Api, "ASIO", StringComparison.OrdinalIgnoreCase))
        {
            using var query = _asioQueryFactory();
            var result = query.ProbeDriver(device.DriverName);
            if (!result.Success)
                return Array.Empty<AudioChannelInfo>();
            return device.Direction == AudioDeviceDirection.Input ? result.InputChannelInfos : result.OutputChannelInfos;
        }
        return BuildWaveChannels(device.Direction, device.ChannelCount);
    }

    /// <summary>
    /// Builds one entry per installed ASIO driver for a single direction. If the driver list cannot
    /// be read, the exception is logged and an empty list is returned, so wave devices are still
    /// reported.
    /// </summary>
    private static IReadOnlyList<AudioApiDeviceInfo> DiscoverAsioDrivers(
        AudioDeviceDirection direction,
        AsioChannelQueryHelper? query,
        Dictionary<string, AsioChannelQueryResult> cache,
        AudioDeviceDiscoveryOptions options)
    {
        string[] driverNames;
        try
        {
            driverNames = AsioOut.GetDriverNames().ToArray();
        }
        catch (Exception ex)
        {
            DiagnosticLog.AudioDevice("api=ASIO driver=\"*\" status=N/C reason=\"" + ex.Message + "\"");
            return Array.Empty<AudioApiDeviceInfo>();
        }

        var devices = new List<AudioApiDeviceInfo>(driverNames.Length);
        foreach (var driverName in driverNames)
        {
            if (!ShouldProbeAsioDriver(driverName, options))
            {
                if (options.IncludeUnavailableAsioDrivers)
                {
                    // The Id format matches probed entries, "asio:" + lowercased direction + ":" +
                    // driver name, for example "asio:output:Foo". A driver therefore keeps the
                    // same Id whether or not it was probed.
                    devices.Add(new AudioApiDeviceInfo
                    {
                        Id = "asio:" + direction.ToString().ToLowerInvariant() + ":" + driverName,
                        Api = "ASIO",
                        DriverName = driverName,
                        FriendlyName = driverName,
                        Direction = direction,
                        Status = AudioDeviceStatus.NC,
                        ErrorMessage = "not_probed",
                        ChannelCount = 0,
                        InputChannelCount = 0,
                        OutputChannelCount = 0,
                        Channels = Array.Empty<AudioChannelInfo>()
                    });
                }

                continue;
            }

            if (query is null)
                continue;

            if (!cache.TryGetValue(driverName, out var probe))
            {
                // A throwing probe is turned into a failed result and cached, so the other
                // direction reuses the failure instead of probing the driver again.
                try { probe = query.ProbeDriver(driverName); }
                catch (Exception ex) { probe = new AsioChannelQueryResult { Success = false, ErrorMessage = ex.Message }; }
                cache[driverName] = probe;
            }
            var count = direction == AudioDeviceDirection.Input ? probe.InputChannels : probe.OutputChannels;
            // OK needs both a successful probe and at least one channel in this direction. For
            // example, a driver with 2 inputs and 0 outputs is OK as an input, but NC as an
            // output, logged as no_channels unless the probe set an error message.
            var status = probe.Success && count > 0 ? AudioDeviceStatus.OK : AudioDeviceStatus.NC;
            if (status == AudioDeviceStatus.OK)
                DiagnosticLog.AudioDevice("api=ASIO driver=\"" + driverName + "\" status=OK");
            else
                DiagnosticLog.AudioDevice($"api=ASIO driver=\"{driverName}\" status=N/C reason=\"{probe.ErrorMessage ?? "no_channels"}\"");

            // NC entries reach the list only when IncludeUnavailableAsioDrivers is set; otherwise
            // they appear only in the log.
            if (status == AudioDeviceStatus.OK || options.IncludeUnavailableAsioDrivers)
            {
                // A failed probe yields no channel infos. A successful probe passes through
                // whatever info list it holds for this direction.
                var channels = !probe.Success
                    ? Array.Empty<AudioChannelInfo>()
                    : (direction == AudioDeviceDirection.Input ? probe.InputChannelInfos : probe.OutputChannelInfos);
                devices.Add(new AudioApiDeviceInfo
                {
                    Id = "asio:" + direction.ToString().ToLowerInvariant() + ":" + driverName,
                    Api = "ASIO",
                    DriverName = driverName,
                    FriendlyName = driverName,
                    Direction = direction,
                    Status = status,
                    ErrorMessage = probe.ErrorMessage,
                    ChannelCount = count,
                    InputChannelCount = probe.InputChannels,
                    OutputChannelCount = probe.OutputChannels,
                    Channels = channels
                });
            }
        }
        return devices;
    }

    /// <summary>
    /// ProbeAllAsioDrivers overrides the single-name selection. Otherwise a driver is selected only
    /// on a case-insensitive exact match, and a blank name selects none.
    /// </summary>
    private static bool ShouldProbeAsioDriver(string driverName, AudioDeviceDiscoveryOptions options)
    {
        if (options.ProbeAllAsioDrivers)
            return true;
        if (string.IsNullOrWhiteSpace(options.ProbeAsioDriverName))
            return false;
        return string.Equals(driverName, options.ProbeAsioDriverName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Aggiorna la cache wave solo quando la nuova enumerazione restituisce endpoint.
    /// In caso contrario conserva la lista precedente.
    /// </summary>
    private void UpdateWaveCache(IReadOnlyList<AudioApiDeviceInfo> inputs, IReadOnlyList<AudioApiDeviceInfo> outputs)
    {
        // An empty result leaves the previous list in place, so a transient empty enumeration does
        // not erase the fallback.
        if (inputs.Count > 0)  _cachedWaveInputs  = inputs;
        if (outputs.Count > 0) _cachedWaveOutputs = outputs;
    }

    /// <summary>
    /// Returns the first non-empty enumeration. The fast path allows 2 attempts with only a
    /// 32-iteration spin between them; the slow path allows 3 attempts with 40 ms sleeps. A list
    /// holding only Unplugged or Disabled endpoints counts as non-empty and ends the retries.
    /// </summary>
    private IReadOnlyList<AudioApiDeviceInfo> DiscoverWaveEndpointsWithRetry(DataFlow flow, bool fastPath)
    {
        var dir = flow == DataFlow.Capture ? "input" : "output";
        // fast path: 2 tentativi al volo, niente Thread.Sleep (UI non si blocca)
        // slow path: 3 tentativi con backoff fisso 40 ms
        var maxAttempts = fastPath ? 2 : WaveDiscoveryRetryCount;
        IReadOnlyList<AudioApiDeviceInfo>? lastResult = null;

        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            lastResult = DiscoverWaveEndpoints(flow);
            if (lastResult.Count > 0)
            {
                // A retry is logged only when success came after the first attempt; a first-try
                // success is logged inside DiscoverWaveEndpoints.
                if (attempt > 1)
                    DiagnosticLog.AudioDevice($"api=Wave direction={dir} status=OK retry={attempt} count={lastResult.Count}");
                return lastResult;
            }

            if (attempt < maxAttempts && !fastPath)
            {
                DiagnosticLog.AudioDevice($"api=Wave direction={dir} status=EMPTY retry={attempt} next_in_ms={WaveDiscoveryRetryDelayMs}");
                Thread.Sleep(WaveDiscoveryRetryDelayMs);
            }
            else if (attempt < maxAttempts)
            {
                DiagnosticLog.AudioDevice($"api=Wave direction={dir} status=EMPTY retry={attempt} fast=true");
                Thread.SpinWait(32);
            }
        }

        // Example: three empty slow-path attempts followed by a cache holding 4 inputs returns
        // those 4 cached entries, marked transient_empty in the log.
        var cached = flow == DataFlow.Capture ? _cachedWaveInputs : _cachedWaveOutputs;
        if (cached.Count > 0)
        {
            DiagnosticLog.AudioDevice($"api=Wave direction={dir} status=CACHED count={cached.Count} reason=transient_empty");
            return cached;
        }

        DiagnosticLog.AudioDevice("api=Wave direction=" + dir + " status=EMPTY count=0 reason=no_cache");
        // The loop runs at least twice, so lastResult is already set here; the fallback to an
        // empty array only satisfies nullability.
        return lastResult ?? Array.Empty<AudioApiDeviceInfo>();
    }

    /// <summary>
    /// Any exception during enumeration is logged and becomes an empty list, which the retry loop
    /// treats the same as finding no endpoints.
    /// </summary>
    private static IReadOnlyList<AudioApiDeviceInfo> DiscoverWaveEndpoints(DataFlow flow)
    {
        var direction = flow == DataFlow.Capture ? AudioDeviceDirection.Input : AudioDeviceDirection.Output;
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            // Stati inclusi: Active | Unplugged | Disabled — marcati
            // NC con messaggio "Device state: X" in caso non Active.
            var endpoints = enumerator.EnumerateAudioEndPoints(flow, EndpointEnumerationStates).ToList();
            var devices = new List<AudioApiDeviceInfo>(endpoints.Count);
            foreach (var endpoint in endpoints)
            {
                var friendlyName = endpoint.FriendlyName;
                var driverName = BuildWaveDriverName(endpoint, direction);
                var isActive = endpoint.State == DeviceState.Active;
                var status = isActive ? AudioDeviceStatus.OK : AudioDeviceStatus.NC;
                // The count is never below 2. A mono mix format becomes 2, and a failed read also
                // gives 2.
                var channelCount = Math.Max(2, GuessWaveChannelCount(endpoint));
                devices.Add(new AudioApiDeviceInfo
                {
                    Id = endpoint.ID,
                    Api = "Wave",
                    DriverName = driverName,
                    FriendlyName = friendlyName,
                    Direction = direction,
                    Status = status,
                    ErrorMessage = isActive ? null : $"Device state: {endpoint.State}",
                    ChannelCount = channelCount,
                    Channels = BuildWaveChannels(direction, channelCount)
                });
            }
            var activeCount = devices.Count(d => d.Status == AudioDeviceStatus.OK);
            DiagnosticLog.AudioDevice($"api=Wave direction={direction} status=OK count={devices.Count} active={activeCount}");
            return devices;
        }
        catch (Exception ex)
        {
            DiagnosticLog.AudioDevice("api=Wave driver=\"*\" status=N/C reason=\"" + ex.Message + "\"");
            return Array.Empty<AudioApiDeviceInfo>();
        }
    }

    /// <summary>
    /// Returns the endpoint's friendly name unchanged for either direction.
    /// </summary>
    private static string BuildWaveDriverName(MMDevice device, AudioDeviceDirection direction)
    {
        var baseName = device.FriendlyName;
        if (direction != AudioDeviceDirection.Input)
            return baseName;
        return baseName;
    }

    private static int GuessWaveChannelCount(MMDevice device)
    {
        try
        {
            // Any exception, for example while activating the audio client, falls back to 2
            // channels.
            return device.AudioClient.MixFormat.Channels;
        }
        catch
        {
            return 2;
        }
    }

    /// <summary>
    /// A count of zero or less becomes 1, and the list is capped at clampMax. For example, 12 gives
    /// 8 entries indexed 0 to 7, and 0 gives one entry. Math.Clamp throws if clampMax is below 1.
    /// </summary>
    internal static IReadOnlyList<AudioChannelInfo> BuildWaveChannels(AudioDeviceDirection direction, int channelCount, int clampMax = 8)
    {
        int actualChannels = Math.Max(channelCount, 1);
        var channelCountToMaterialize = Math.Clamp(actualChannels, 1, clampMax);
        var channels = new List<AudioChannelInfo>(channelCountToMaterialize);
        for (var i = 0; i < channelCountToMaterialize; i++)
        {
            string label;
            if (direction == AudioDeviceDirection.Input)
            {
                // The layout flag depends on the materialized count. Devices from wave discovery
                // always have at least 2 channels, so only a stored ChannelCount of 1 or less
                // produces mono input labels.
                var isStereoLayout = channelCountToMaterialize >= 2;
                label = IoChannelLabelHelper.FormatWasapiInputLabel(i, isStereoLayout);
            }
            else
            {
                label = IoChannelLabelHelper.FormatWasapiOutputLabel(i);
            }
            channels.Add(new AudioChannelInfo
            {
                ChannelIndex = i,
                Direction = direction,
                ChannelName = label,
                FriendlyName = label
            });
        }
        return channels;
    }
}
