/*
 * Probes an ASIO driver for its input and output channel counts by opening it on a single STA
 * worker thread, then builds labelled channel lists. Results are cached process-wide per driver
 * name, ignoring case, for 30 seconds; probe timeouts are cached for only 5 seconds. Every
 * successful result, fresh or cached, is also pushed into the duplex engine's channel count cache.
 * Each instance owns its own STA host, which Dispose releases, while the static cache outlives
 * instances.
 */
using System.Linq;
using NAudio.Wave;
using MineLix.Models.Audio;
using MineLix.Services.Diagnostics;
using MineLix.Services.Ui;

namespace MineLix.Services.Audio;

/// <summary>
/// Query ASIO — 1 AsioOut/STA worker, no WPF dispatcher (capability probe only).
/// </summary>
public class AsioChannelQueryHelper : IDisposable
{
    // Probe cache: capability-only, keyed by driver name.
    private const int ProbeCacheTtlMs = 30000;
    private static readonly object ProbeCacheLock = new();
    /// <summary>
    /// Each value pairs a result with an absolute Environment.TickCount64 deadline in ms. Expired
    /// entries are ignored but remain until overwritten or invalidated.
    /// </summary>
    private static readonly Dictionary<string, (AsioChannelQueryResult Result, long Expires)> ProbeCache
        = new(StringComparer.OrdinalIgnoreCase);
    private readonly AsioStaThreadHost _staHost = new();
    public const int ProbeTimeoutMs = 3000;

    /// <summary>
    /// A null or whitespace name clears every entry; otherwise only that name is removed, ignoring
    /// case.
    /// </summary>
    public static void InvalidateProbeCache(string? driverName = null)
    {
        lock (ProbeCacheLock)
        {
            if (string.IsNullOrWhiteSpace(driverName))
                ProbeCache.Clear();
            else
                ProbeCache.Remove(driverName);
        }
    }

    /// <summary>
    /// Empty names fail without touching the cache. The lock is held only for the lookup and the
    /// store, not while the driver is probed.
    /// </summary>
    public virtual AsioChannelQueryResult ProbeDriver(string driverName)
    {
        if (string.IsNullOrWhiteSpace(driverName))
            return Fail("empty_driver_name");

        var now = Environment.TickCount64;

        lock (ProbeCacheLock)
        {
            if (ProbeCache.TryGetValue(driverName, out var cached) && now < cached.Expires)
            {
                // A cache hit still seeds the engine cache, so callers get the same side effect as
                // from a fresh probe.
                SeedEngineChannelCache(driverName, cached.Result);
                return cached.Result;
            }
        }

        AsioChannelQueryResult result;
        try
        {
            result = _staHost.Invoke(() => ProbeDriverOnSta(driverName), ProbeTimeoutMs);
        }
        catch (TimeoutException ex)
        {
            DiagnosticLog.AudioDevice($"api=ASIO driver=\"{driverName}\" status=N/C reason=\"probe_timeout\"");
            DiagnosticLog.AsioEnum($"driver=\"{driverName}\" status=N/C reason=\"probe_timeout\"");
            result = Fail(ex.Message);
            // Timeouts are cached for 5 s instead of the full TTL, so a slow driver is retried
            // sooner. This path returns early and skips engine seeding.
            lock (ProbeCacheLock)
                ProbeCache[driverName] = (result, now + 5000);
            return result;
        }
        catch (Exception ex)
        {
            DiagnosticLog.AudioDevice($"api=ASIO driver=\"{driverName}\" status=N/C reason=\"{ex.Message}\"");
            // Other failures are cached below for the full 30 s TTL.
            result = Fail(ex.Message);
        }

        lock (ProbeCacheLock)
            ProbeCache[driverName] = (result, now + ProbeCacheTtlMs);

        SeedEngineChannelCache(driverName, result);
        return result;
    }

    private static void SeedEngineChannelCache(string driverName, AsioChannelQueryResult result)
    {
        if (!result.Success)
            return;
        AsioDuplexAudioEngine.SeedDriverChannelCountCache(
            driverName, result.InputChannels, result.OutputChannels);
    }

    // background probe policy — logged once per process
    private static int _backgroundProbePolicyLogged;

    private static AsioChannelQueryResult ProbeDriverOnSta(string driverName)
    {
        // Logs the background probe policy only on the first probe in the process; CompareExchange
        // keeps this true across threads.
        if (Interlocked.CompareExchange(ref _backgroundProbePolicyLogged, 1, 0) == 0)
            IoSampleRatePolicy.LogSkipBackgroundProbe("avoid_driver_switch");

        AsioOut? asioOut = null;
        try
        {
            asioOut = new AsioOut(driverName);
            var driverIn = Math.Max(0, asioOut.DriverInputChannelCount);
            var driverOut = Math.Max(0, asioOut.DriverOutputChannelCount);

            // Falls back to the NumberOf counts only when both driver counts are zero; for
            // example, driver counts of 0/0 with NumberOf counts of 2/2 report 2/2.
            if (driverIn <= 0 && driverOut <= 0)
            {
                driverIn = Math.Max(0, asioOut.NumberOfInputChannels);
                driverOut = Math.Max(0, asioOut.NumberOfOutputChannels);
            }

            // Channel lists are capped at 32 entries, while InputChannels and OutputChannels keep
            // the full driver counts.
            var inChannels = BuildChannels(AudioDeviceDirection.Input, driverIn, 32);
            var outChannels = BuildChannels(AudioDeviceDirection.Output, driverOut, 32);

            DiagnosticLog.AsioEnum(
                $"driver=\"{driverName}\" status=OK inputCount={driverIn} outputCount={driverOut} probe=capability");
            DiagnosticLog.AsioChannels(
                $"driver=\"{driverName}\" inputs={FormatChannelList(inChannels)} outputs={FormatChannelList(outChannels)}");

            return new AsioChannelQueryResult
            {
                Success = true,
                InputChannels = driverIn,
                OutputChannels = driverOut,
                InputChannelInfos = inChannels,
                OutputChannelInfos = outChannels
            };
        }
        catch (Exception ex)
        {
            // Driver errors become a failed result here, so they reach ProbeDriver as a value
            // rather than an exception.
            DiagnosticLog.AsioEnum($"driver=\"{driverName}\" status=N/C reason=\"{ex.Message}\"");
            return Fail(ex.Message);
        }
        finally
        {
            // Dispose errors are swallowed so they never replace the probe's result.
            try { asioOut?.Dispose(); } catch { }
        }
    }

    internal static IReadOnlyList<AudioChannelInfo> BuildChannels(
        AudioDeviceDirection direction,
        int channelCount,
        int clampMax = 32)
    {
        // Negative counts clamp to zero and return an empty list; counts above clampMax are
        // truncated.
        var count = Math.Clamp(channelCount, 0, clampMax);
        if (count <= 0)
            return Array.Empty<AudioChannelInfo>();

        var tag = direction == AudioDeviceDirection.Input ? "IN" : "OUT";
        var list = new List<AudioChannelInfo>(count);
        for (var i = 0; i < count; i++)
        {
            var name = IoChannelLabelHelper.FormatAsioChannelLabel(tag, i);
            list.Add(new AudioChannelInfo
            {
                ChannelIndex = i,
                Direction = direction,
                ChannelName = name,
                FriendlyName = name
            });
        }

        return list;
    }

    private static string FormatChannelList(IReadOnlyList<AudioChannelInfo> channels)
    {
        if (channels.Count == 0)
            return "—";

        // Spaces become underscores so each label stays a single token in the space-separated log
        // line.
        return string.Join(",", channels.Select(c => c.ChannelName.Replace(" ", "_")));
    }

    private static AsioChannelQueryResult Fail(string reason) =>
        new()
        {
            Success = false,
            ErrorMessage = reason
        };

    /// <summary>
    /// Releases only this instance's STA host; cached results remain.
    /// </summary>
    public void Dispose()
    {
        _staHost.Dispose();
    }
}

/// <summary>
/// On failure only ErrorMessage is set; the counts stay 0 and the channel lists stay empty.
/// </summary>
public sealed class AsioChannelQueryResult
{
    public bool Success { get; init; }

    public int InputChannels { get; init; }

    public int OutputChannels { get; init; }

    public IReadOnlyList<AudioChannelInfo> InputChannelInfos { get; init; } = Array.Empty<AudioChannelInfo>();

    public IReadOnlyList<AudioChannelInfo> OutputChannelInfos { get; init; } = Array.Empty<AudioChannelInfo>();

    public string? ErrorMessage { get; init; }
}
