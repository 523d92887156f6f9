/*
 * Every method forwards one message to ZenveTecDiag, mostly through Log and once through
 * LogException, after prepending a fixed category tag. The class holds no state and no call
 * depends on another, so callers may log from anywhere in any order; any buffering, threading or
 * output handling is left to ZenveTecDiag. Tags are plain literals with mixed casing and
 * hyphenation, so anything that filters the log must match each tag's exact text. Most families
 * share a prefix: every ASIO method writes a tag beginning "[ASIO-", so a prefix search collects
 * all of them at once.
 */
using MineLix.Services.Audio;

namespace MineLix.Services.Diagnostics;

/// <summary>
/// Thin façade over ZenveTecDiag: each method adds its fixed bracketed tag, then one space,
/// before the message. For example, Audio("open") logs "[Audio] open". The tag text is the only
/// thing that sets categories apart, so renaming a tag changes every matching log line. A null
/// message still logs the bare tag, because string concatenation treats null as empty.
/// </summary>
public static class DiagnosticLog
{
    /// <summary>
    /// Shares its "[Audio] " prefix with AudioException further down, so one search for "[Audio]"
    /// finds both plain audio messages and the audio exception context lines.
    /// </summary>
    public static void Audio(string message) => ZenveTecDiag.Log("[Audio] " + message);
    /// <summary>
    /// "[Measure]" and "[MeasureGate]" are separate tags; a search for "[Measure]" with its closing
    /// bracket matches only this method.
    /// </summary>
    public static void Measure(string message) => ZenveTecDiag.Log("[Measure] " + message);
    public static void MeasureGate(string message) => ZenveTecDiag.Log("[MeasureGate] " + message);
    public static void SweepTiming(string message) => ZenveTecDiag.Log("[SweepTiming] " + message);
    /// <summary>
    /// Three distinct RTA tags exist: "[RTA]" here, "[RTA-LIVE]" from RtaLive and "[LiveRTA]" from
    /// LiveRta, so a search for "[RTA" misses the LiveRta lines.
    /// </summary>
    public static void Rta(string message) => ZenveTecDiag.Log("[RTA] " + message);
    public static void RtaLive(string message) => ZenveTecDiag.Log("[RTA-LIVE] " + message);
    public static void RtaCap(string message) => ZenveTecDiag.Log("[RTA-CAP] " + message);
    public static void RtaCapRaw(string message) => ZenveTecDiag.Log("[RTA-CAP-RAW] " + message);
    public static void RtaFft(string message) => ZenveTecDiag.Log("[RTA-FFT] " + message);
    public static void RtaChart(string message) => ZenveTecDiag.Log("[RTA-CHART] " + message);
    public static void Locked(string message) => ZenveTecDiag.Log("[Locked] " + message);
    public static void Ui(string message) => ZenveTecDiag.Log("[UI] " + message);
    public static void AppBuild(string message) => ZenveTecDiag.Log("[APP-BUILD] " + message);
    public static void UiLayout(string message) => ZenveTecDiag.Log("[UI-LAYOUT] " + message);
    public static void Export(string message) => ZenveTecDiag.Log("[Export] " + message);
    public static void TraceExport(string message) => ZenveTecDiag.Log("[TraceExport] " + message);
    public static void TraceImport(string message) => ZenveTecDiag.Log("[TraceImport] " + message);
    public static void TraceOverlay(string message) => ZenveTecDiag.Log("[TraceOverlay] " + message);
    public static void CableTest(string message) => ZenveTecDiag.Log("[CableTest] " + message);
    /// <summary>
    /// The capture-diagnostic tags are upper-case and hyphenated, unlike the mixed-case
    /// "[CableTest]" just above, so a search for "[Cable" does not match "[CABLE-LOOPBACK-DIAG]".
    /// </summary>
    public static void CableLoopbackDiag(string message) => ZenveTecDiag.Log("[CABLE-LOOPBACK-DIAG] " + message);
    public static void CaptureDiag(string message) => ZenveTecDiag.Log("[CAPTURE-DIAG] " + message);
    /// <summary>
    /// This group of ASIO capture and callback tags, plus the panel, discovery, enumeration,
    /// filter, channel and routing tags below, all begin "[ASIO-".
    /// </summary>
    public static void AsioCapRaw(string message) => ZenveTecDiag.Log("[ASIO-CAP-RAW] " + message);
    public static void AsioCapMap(string message) => ZenveTecDiag.Log("[ASIO-CAP-MAP] " + message);
    public static void AsioCapPeaks(string message) => ZenveTecDiag.Log("[ASIO-CAP-PEAKS] " + message);
    public static void AsioOpen(string message) => ZenveTecDiag.Log("[ASIO-OPEN] " + message);
    public static void AsioDriverCheck(string message) => ZenveTecDiag.Log("[ASIO-DRIVER-CHECK] " + message);
    public static void AsioRawTest(string message) => ZenveTecDiag.Log("[ASIO-RAW-TEST] " + message);
    public static void AsioCallback(string message) => ZenveTecDiag.Log("[ASIO-CALLBACK] " + message);
    public static void AsioCallbackCount(string message) => ZenveTecDiag.Log("[ASIO-CALLBACK-COUNT] " + message);
    public static void AsioCapFeed(string message) => ZenveTecDiag.Log("[ASIO-CAP-FEED] " + message);
    public static void StartupRta(string message) => ZenveTecDiag.Log("[StartupRTA] " + message);
    public static void LiveRta(string message) => ZenveTecDiag.Log("[LiveRTA] " + message);
    public static void RtaButton(string message) => ZenveTecDiag.Log("[RTA-BUTTON] " + message);
    public static void PinkButton(string message) => ZenveTecDiag.Log("[PINK-BUTTON] " + message);
    /// <summary>
    /// Pink-noise tags are spelled out separately: "[PINK]" matches only this method, while "[PINK"
    /// also catches the button, ambient, stop-state and watchdog tags.
    /// </summary>
    public static void Pink(string message) => ZenveTecDiag.Log("[PINK] " + message);
    public static void PinkAmbient(string message) => ZenveTecDiag.Log("[PINK-AMBIENT] " + message);
    public static void PinkStopState(string message) => ZenveTecDiag.Log("[PINK-STOP-STATE] " + message);
    public static void InputMonitor(string message) => ZenveTecDiag.Log("[INPUT-MONITOR] " + message);
    public static void IoRefreshGate(string message) => ZenveTecDiag.Log("[IO-REFRESH-GATE] " + message);
    public static void RtaTimer(string message) => ZenveTecDiag.Log("[RTA-TIMER] " + message);
    public static void MicLed(string message) => ZenveTecDiag.Log("[MIC-LED] " + message);
    public static void PinkWatchdog(string message) => ZenveTecDiag.Log("[PINK-WATCHDOG] " + message);
    public static void NoiseWatchdog(string message) => ZenveTecDiag.Log("[NOISE-WATCHDOG] " + message);
    public static void Noise(string message) => ZenveTecDiag.Log("[NOISE] " + message);
    public static void MicConsumer(string message) => ZenveTecDiag.Log("[MIC-CONSUMER] " + message);
    public static void MainAudioRouting(string message) => ZenveTecDiag.Log("[MAIN-AUDIO-ROUTING] " + message);
    /// <summary>
    /// Unlike the other methods, this one takes two values and writes key=value pairs. For example,
    /// feature "Pink" with reason "busy" logs "[AUDIO-SESSION-CONFLICT] feature=Pink reason=busy".
    /// A null argument formats as empty text, which gives "feature= reason=busy".
    /// </summary>
    public static void AudioSessionConflict(string feature, string reason)
        => ZenveTecDiag.Log($"[AUDIO-SESSION-CONFLICT] feature={feature} reason={reason}");
    public static void MainMeter(string message) => ZenveTecDiag.Log("[MAIN-METER] " + message);
    public static void MainMicRawTest(string message) => ZenveTecDiag.Log("[MAIN-MIC-RAW-TEST] " + message);
    public static void SplLive(string message) => ZenveTecDiag.Log("[SPL-LIVE] " + message);
    public static void SplCapRaw(string message) => ZenveTecDiag.Log("[SPL-CAP-RAW] " + message);
    /// <summary>
    /// "[MicCal]" here and "[MIC-CAL]" from MicCalDiag are different tags despite the similar
    /// names, so a log filter must list both.
    /// </summary>
    public static void MicCal(string message) => ZenveTecDiag.Log("[MicCal] " + message);
    public static void MicCalButton(string message) => ZenveTecDiag.Log("[MIC-CAL-BUTTON] " + message);
    public static void MicCalCapRaw(string message) => ZenveTecDiag.Log("[MIC-CAL-CAP-RAW] " + message);
    public static void MicCalDiag(string message) => ZenveTecDiag.Log("[MIC-CAL] " + message);
    /// <summary>
    /// "[SPL]" with its bracket matches only this method, while a search for "[SPL" also catches
    /// "[SPL-LIVE]" and "[SPL-CAP-RAW]".
    /// </summary>
    public static void Spl(string message) => ZenveTecDiag.Log("[SPL] " + message);
    public static void SampleRate(string message) => ZenveTecDiag.Log("[SAMPLE-RATE] " + message);
    public static void SampleRatePolicy(string message) => ZenveTecDiag.Log("[SAMPLE-RATE-POLICY] " + message);
    public static void Buffer(string message) => ZenveTecDiag.Log("[BUFFER] " + message);
    public static void AsioPanel(string message) => ZenveTecDiag.Log("[ASIO-PANEL] " + message);
    public static void FeedbackWatch(string message) => ZenveTecDiag.Log("[FeedbackWatch] " + message);
    public static void Update(string message) => ZenveTecDiag.Log("[UPDATE] " + message);
    public static void AudioDevice(string message) => ZenveTecDiag.Log("[AUDIO-DEVICE] " + message);
    public static void AsioDiscovery(string message) => ZenveTecDiag.Log("[ASIO-DISCOVERY] " + message);
    public static void AsioEnum(string message) => ZenveTecDiag.Log("[ASIO-ENUM] " + message);
    public static void AsioFilter(string message) => ZenveTecDiag.Log("[ASIO-FILTER] " + message);
    public static void AsioChannels(string message) => ZenveTecDiag.Log("[ASIO-CHANNELS] " + message);
    public static void AsioRouting(string message) => ZenveTecDiag.Log("[ASIO-ROUTING] " + message);
    public static void IoConfigMeter(string message) => ZenveTecDiag.Log("[IO-CONFIG-METER] " + message);
    public static void IoConfig(string message) => ZenveTecDiag.Log("[IO-CONFIG] " + message);
    public static void IoTestCenter(string message) => ZenveTecDiag.Log("[IO-TEST-CENTER] " + message);
    public static void OperatorIo(string message) => ZenveTecDiag.Log("[OPERATOR-IO] " + message);
    /// <summary>
    /// Perf, CheckIoRouting and MeasureRouting pass the message through unchanged with no tag, so
    /// any category marker must already be in the caller's text. A null message reaches
    /// ZenveTecDiag.Log as null rather than as a bare tag.
    /// </summary>
    public static void Perf(string message) => ZenveTecDiag.Log(message);
    public static void CheckIoRouting(string message) => ZenveTecDiag.Log(message);
    public static void MeasureRouting(string message) => ZenveTecDiag.Log(message);
    /// <summary>
    /// The exception goes to LogException with the context prefixed "[Audio] ". A context of "open"
    /// gives "[Audio] open" alongside the exception.
    /// </summary>
    public static void AudioException(System.Exception ex, string context) => ZenveTecDiag.LogException(ex, "[Audio] " + context);
    public static void Startup(string message) => ZenveTecDiag.Log("[STARTUP] " + message);
    public static void SessionSave(string message) => ZenveTecDiag.Log("[SESSION-SAVE] " + message);
    public static void SessionRestore(string message) => ZenveTecDiag.Log("[SESSION-RESTORE] " + message);
    public static void AudioShutdown(string message) => ZenveTecDiag.Log("[AUDIO-SHUTDOWN] " + message);
}
