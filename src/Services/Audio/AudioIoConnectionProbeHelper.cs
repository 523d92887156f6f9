/*
 * Decides whether an audio session's devices are still connected. Probe runs up to two checks in
 * order and returns the first unhealthy result. Stream checks run only when continuous monitor
 * capture is expected. A driver-list check runs only when scanning is allowed and the setup is
 * ASIO. Stream checks use the engine's error and state flags, then a stall test comparing
 * Environment.TickCount64 with the caller's last-activity tick and grace deadline. The driver
 * check looks up the selected name in a fresh NAudio ASIO driver enumeration, using the caller's
 * cached list only when enumeration throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NAudio.Wave;
using MineLix.Services.Audio.Backends;

namespace MineLix.Services.Audio;

/// <summary>
/// Outcome of an audio I/O connectivity probe (ASIO ↔ PC).
/// </summary>
public readonly record struct AudioIoConnectionProbeResult(bool IsHealthy, string? FaultReason, AudioIoFaultKind FaultKind)
{
    /// <summary>
    /// Shared passing result with no reason and fault kind None, returned when no check finds a
    /// fault.
    /// </summary>
    public static AudioIoConnectionProbeResult Healthy { get; } = new(true, null, AudioIoFaultKind.None);
}

/// <summary>
/// Detects USB audio device loss (unplug, driver gone, stream stopped) during session monitoring.
/// </summary>
public static class AudioIoConnectionProbeHelper
{
    /// <summary>Continuous monitor capture must produce device data within this window.</summary>
    public const long CaptureStallThresholdMs = 650;

    /// <summary>Grace after a subscribed stream reopen before declaring a stall.</summary>
    public const long CaptureStallGraceMs = 1200;

    public const long CableTestCaptureGraceMs = 4500;

    /// <summary>
    /// Passing 0 for lastCaptureActivityTickMs disables the stall test. A grace deadline of 0 is
    /// already in the past, so no grace applies.
    /// </summary>
    public static AudioIoConnectionProbeResult Probe(
        AudioBackendKind backendKind,
        bool isSmaartAsioSetup,
        string? selectedAsioDriverName,
        IReadOnlyList<string>? cachedAsioDrivers,
        IAudioEngine engine,
        bool expectsContinuousMonitorCapture,
        int? selectedMicDeviceIndex,
        bool scanDriverList = true,
        long lastCaptureActivityTickMs = 0,
        long captureWatchGraceUntilTickMs = 0)
    {
        // Stream faults take priority, so a stalled or stopped stream is reported even when the
        // driver also vanished.
        if (expectsContinuousMonitorCapture)
        {
            AudioIoConnectionProbeResult streamFault =
                ProbeContinuousMonitorStreamFault(
                    backendKind,
                    isSmaartAsioSetup,
                    engine,
                    selectedMicDeviceIndex,
                    lastCaptureActivityTickMs,
                    captureWatchGraceUntilTickMs);
            if (!streamFault.IsHealthy)
                return streamFault;
        }

        // The ASIO driver list is only consulted for the Smaart ASIO setup or the experimental
        // ASIO backend.
        if (scanDriverList && (isSmaartAsioSetup || backendKind == AudioBackendKind.AsioExperimental))
        {
            AudioIoConnectionProbeResult driverFault = ProbeAsioDriverPresent(selectedAsioDriverName, cachedAsioDrivers);
            if (!driverFault.IsHealthy)
                return driverFault;
        }

        return AudioIoConnectionProbeResult.Healthy;
    }

    internal static AudioIoConnectionProbeResult ProbeContinuousMonitorStreamFault(
        AudioBackendKind backendKind,
        bool isSmaartAsioSetup,
        IAudioEngine engine,
        int? selectedMicDeviceIndex,
        long lastCaptureActivityTickMs,
        long captureWatchGraceUntilTickMs)
    {
        // Any non-blank engine error wins over every other check and is reported verbatim.
        if (!string.IsNullOrWhiteSpace(engine.LastError))
        {
            return new AudioIoConnectionProbeResult(false, engine.LastError, AudioIoFaultKind.EngineError);
        }

        if (engine is AsioDuplexAudioEngine asioEngine &&
            !asioEngine.IsCaptureInitialized)
        {
            // A non-blank LastError would already have returned above, so the fixed message covers
            // a null one.
            string reason = asioEngine.LastError ?? "ASIO engine chưa khởi tạo — có thể soundcard bị ngắt.";
            return new AudioIoConnectionProbeResult(false, reason, AudioIoFaultKind.EngineError);
        }

        // Capture was set up but is no longer running, which is treated as the stream stopping.
        if (engine.IsCaptureInitialized && !engine.IsCapturing)
        {
            return new AudioIoConnectionProbeResult(
                false,
                "Luồng thu âm thanh đã dừng — có thể soundcard bị ngắt.",
                AudioIoFaultKind.StreamStopped);
        }

        // The endpoint check applies only to non-ASIO capture with a selected mic index. An
        // inactive endpoint is classed as DriverMissing.
        if (backendKind != AudioBackendKind.AsioExperimental &&
            !isSmaartAsioSetup &&
            selectedMicDeviceIndex is { } micIndex &&
            engine.IsCaptureInitialized &&
            !engine.IsCaptureEndpointActive(micIndex))
        {
            return new AudioIoConnectionProbeResult(
                false,
                "Mic / input không còn hoạt động — kiểm tra cáp hoặc driver.",
                AudioIoFaultKind.DriverMissing);
        }

        // Example: now 10000, last activity 9300, grace until 9000. The gap is 700 ms, which is at
        // least 650, and grace has passed, so this reports a stall. With grace until 10500 it
        // stays healthy.
        if (engine.IsCapturing &&
            lastCaptureActivityTickMs > 0 &&
            Environment.TickCount64 >= captureWatchGraceUntilTickMs &&
            Environment.TickCount64 - lastCaptureActivityTickMs >= CaptureStallThresholdMs)
        {
            return new AudioIoConnectionProbeResult(
                false,
                "Soundcard ngừng gửi audio — có thể bị rút ra.",
                AudioIoFaultKind.CaptureStalled);
        }

        return AudioIoConnectionProbeResult.Healthy;
    }

    internal static AudioIoConnectionProbeResult ProbeAsioDriverPresent(
        string? selectedAsioDriverName,
        IReadOnlyList<string>? cachedAsioDrivers)
    {
        // The name is trimmed first. Null, empty or whitespace-only input counts as no driver
        // selected.
        string? driver = selectedAsioDriverName?.Trim();
        if (string.IsNullOrEmpty(driver))
        {
            return new AudioIoConnectionProbeResult(false, "Chưa chọn ASIO driver.", AudioIoFaultKind.DriverMissing);
        }

        (IReadOnlyList<string> freshNames, bool enumerationSucceeded) = TryGetFreshAsioDriverNames();
        return ResolveAsioDriverPresence(driver, freshNames, enumerationSucceeded, cachedAsioDrivers);
    }

    internal static AudioIoConnectionProbeResult ResolveAsioDriverPresence(
        string driver,
        IReadOnlyList<string> freshNames,
        bool enumerationSucceeded,
        IReadOnlyList<string>? cachedAsioDrivers)
    {
        IReadOnlyList<string> names = freshNames;
        // The cache replaces the fresh list only when enumeration threw and the cache is
        // non-empty. A successful but empty enumeration is trusted as is.
        if (!enumerationSucceeded && cachedAsioDrivers is { Count: > 0 })
            names = cachedAsioDrivers;

        // An empty list always means missing. For example, failed enumeration with an empty cache
        // reports the driver as disconnected.
        if (names.Count == 0 || !ContainsDriverName(names, driver))
        {
            return new AudioIoConnectionProbeResult(
                false,
                "Soundcard / ASIO driver mất kết nối: " + driver,
                AudioIoFaultKind.DriverMissing);
        }

        return AudioIoConnectionProbeResult.Healthy;
    }

    internal static (IReadOnlyList<string> Names, bool Success) TryGetFreshAsioDriverNames()
    {
        try
        {
            // Any exception from enumeration is caught and reported as failure with an empty list,
            // never thrown to the caller.
            return (AsioOut.GetDriverNames().ToArray(), true);
        }
        catch
        {
            return (Array.Empty<string>(), false);
        }
    }

    /// <summary>
    /// Matching is ordinal and case-insensitive, so "Driver X" matches "DRIVER X". Surrounding
    /// spaces in listed names are not trimmed.
    /// </summary>
    private static bool ContainsDriverName(IReadOnlyList<string> names, string driver) =>
        names.Any(n => string.Equals(n, driver, StringComparison.OrdinalIgnoreCase));
}
