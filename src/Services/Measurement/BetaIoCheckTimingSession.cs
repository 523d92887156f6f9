/*
 * Measures one IO check run. A stopwatch started at construction gives the total elapsed time,
 * while callers fill in per-step durations through the settable millisecond properties.
 * MarkToneStart freezes the time until the tone began. EmitSummaryAndSlowSteps writes one summary
 * line with every step, then a separate line for each step over the slow threshold, so it belongs
 * after the step values are filled in. Start writes a begin line; the test constructor does not.
 */
using System.Diagnostics;
using System.Globalization;
using MineLix.Services.Diagnostics;

namespace MineLix.Services.Measurement;

/// <summary>
/// Per-run timing for Beta Check IO diagnostics (<c>[CHECK-IO-TIMING]</c>).
/// </summary>
public sealed class BetaIoCheckTimingSession
{
    /// <summary>
    /// Only durations strictly above this count as slow: 1000 ms is not reported, 1001 ms is.
    /// </summary>
    public const long SlowStepThresholdMs = 1000;

    /// <summary>
    /// Wall-clock time used only for the begin log; elapsed durations come from the stopwatch
    /// instead.
    /// </summary>
    private readonly DateTimeOffset _beginTimestamp;
    private readonly Stopwatch _wall;

    /// <summary>
    /// Step durations are set by the caller and stay 0 if never set. A 0 prints as 0 in the summary
    /// and is never reported as slow.
    /// </summary>
    public long BuildSettingsMs { get; set; }
    public long EndpointActiveCheckMs { get; set; }
    public long PreflightMs { get; set; }
    public long TeardownPreviousSessionMs { get; set; }
    public long OpenOutputMs { get; set; }
    public long InitOutputMs { get; set; }
    public long OpenInputMs { get; set; }
    public long InitInputMs { get; set; }
    public long InputProbeMs { get; set; }
    public long PrefeedMs { get; set; }
    public long StartPlaybackMs { get; set; }
    public long CaptureDurationMs { get; set; }
    public long AnalyzeMs { get; set; }

    /// <summary>Set when the capture/playback session has started (after capture init + start).</summary>
    public long? TotalUntilToneStartMs { get; set; }

    public bool RequiresPhysicalRef { get; set; }
    /// <summary>
    /// Device names are attached only to the open, init and probe slow-step lines of their own
    /// side.
    /// </summary>
    public string? OutputDeviceName { get; set; }
    public string? InputDeviceName { get; set; }

    private BetaIoCheckTimingSession(bool requiresPhysicalRef, bool logBegin)
    {
        _beginTimestamp = DateTimeOffset.Now;
        _wall = Stopwatch.StartNew();
        RequiresPhysicalRef = requiresPhysicalRef;
        if (logBegin)
        {
            // The O format gives a round-trip timestamp, and the flag is lowercased so the line
            // has stable fields.
            DiagnosticLog.Audio(
                $"[CHECK-IO-TIMING] begin timestamp={_beginTimestamp:O} " +
                $"refSource={(requiresPhysicalRef ? "ExternalInput" : "InternalPlayback")} " +
                $"requiresPhysicalRef={requiresPhysicalRef.ToString().ToLowerInvariant()}");
        }
    }

    internal static BetaIoCheckTimingSession CreateForTests(bool requiresPhysicalRef = false) =>
        new(requiresPhysicalRef, logBegin: false);

    internal IReadOnlyList<string> CollectSlowStepMessages()
    {
        var messages = new List<string>();
        CollectSlowStep(messages, "preflight", PreflightMs);
        CollectSlowStep(messages, "build_settings", BuildSettingsMs);
        CollectSlowStep(messages, "endpoint_active_check", EndpointActiveCheckMs);
        CollectSlowStep(messages, "teardown_previous_session", TeardownPreviousSessionMs);
        CollectSlowStep(messages, "open_output", OpenOutputMs, OutputDeviceName);
        CollectSlowStep(messages, "init_output", InitOutputMs, OutputDeviceName);
        CollectSlowStep(messages, "open_input", OpenInputMs, InputDeviceName);
        CollectSlowStep(messages, "init_input", InitInputMs, InputDeviceName);
        CollectSlowStep(messages, "input_probe", InputProbeMs, InputDeviceName);
        CollectSlowStep(messages, "prefeed", PrefeedMs);
        CollectSlowStep(messages, "start_playback", StartPlaybackMs);
        CollectSlowStep(messages, "capture_duration", CaptureDurationMs);
        CollectSlowStep(messages, "analyze", AnalyzeMs);
        return messages;
    }

    public static BetaIoCheckTimingSession Start(bool requiresPhysicalRef) =>
        new(requiresPhysicalRef, logBegin: true);

    public void MarkToneStart()
    {
        // The ??= operator keeps the first mark, so repeated calls after tone start don't move it.
        TotalUntilToneStartMs ??= _wall.ElapsedMilliseconds;
    }

    /// <summary>
    /// Read live on every access, so the value keeps growing while the stopwatch runs.
    /// </summary>
    public long TotalCheckIoMs => _wall.ElapsedMilliseconds;

    public void EmitSummaryAndSlowSteps()
    {
        // If the tone was never marked, the time until tone start is reported as the total at this
        // moment.
        var untilToneStart = TotalUntilToneStartMs ?? TotalCheckIoMs;
        DiagnosticLog.Audio(BuildSummaryLine(untilToneStart));
        EmitSlowSteps();
    }

    /// <summary>
    /// TotalCheckIoMs is read again here, so total_ms can be slightly above a fallback
    /// untilToneStart value taken just before.
    /// </summary>
    internal string BuildSummaryLine(long untilToneStartMs) =>
        "[CHECK-IO-TIMING] " +
        $"total_ms={FormatMs(TotalCheckIoMs)} " +
        $"untilToneStart_ms={FormatMs(untilToneStartMs)} " +
        $"preflight_ms={FormatMs(PreflightMs)} " +
        $"buildSettings_ms={FormatMs(BuildSettingsMs)} " +
        $"endpointActiveCheck_ms={FormatMs(EndpointActiveCheckMs)} " +
        $"teardownPreviousSession_ms={FormatMs(TeardownPreviousSessionMs)} " +
        $"openOutput_ms={FormatMs(OpenOutputMs)} " +
        $"initOutput_ms={FormatMs(InitOutputMs)} " +
        $"openInput_ms={FormatMs(OpenInputMs)} " +
        $"initInput_ms={FormatMs(InitInputMs)} " +
        $"inputProbe_ms={FormatMs(InputProbeMs)} " +
        $"prefeed_ms={FormatMs(PrefeedMs)} " +
        $"startPlayback_ms={FormatMs(StartPlaybackMs)} " +
        $"captureDuration_ms={FormatMs(CaptureDurationMs)} " +
        $"analyze_ms={FormatMs(AnalyzeMs)} " +
        $"refSource={(RequiresPhysicalRef ? "ExternalInput" : "InternalPlayback")} " +
        $"requiresPhysicalRef={RequiresPhysicalRef.ToString().ToLowerInvariant()}";

    internal void EmitSlowSteps()
    {
        foreach (var line in CollectSlowStepMessages())
            DiagnosticLog.Audio(line);
    }

    private void CollectSlowStep(List<string> messages, string step, long ms, string? device = null)
    {
        if (ms <= SlowStepThresholdMs)
            return;

        // A null or blank device adds nothing; otherwise a quoted device field follows, for
        // example slow_step=open_input ms=1500 device="Mic".
        var devicePart = string.IsNullOrWhiteSpace(device)
            ? string.Empty
            : $" device=\"{device}\"";
        messages.Add($"[CHECK-IO-TIMING] slow_step={step} ms={FormatMs(ms)}{devicePart}");
    }

    /// <summary>
    /// Invariant culture keeps the number text independent of the machine's regional settings.
    /// </summary>
    private static string FormatMs(long ms) =>
        ms.ToString(CultureInfo.InvariantCulture);
}
