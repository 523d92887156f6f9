/*
 * Collects ASIO capture diagnostics and turns them into a verdict with a user-facing message.
 * BeginCheckSession turns on a check session and resets all stored levels and throttles. The audio
 * path then sends each raw interleaved buffer to OnRawCaptureBuffer, and sends the MIC/REF levels
 * after channel mapping to LogMappedCapture. UpdateEngineCallbackState flags engine callbacks that
 * never run or never feed the queue. All shared static state is guarded by Gate; flag reads
 * outside the lock are only cheap early exits that are repeated under it. The FormatPending
 * methods build log bodies from the last stored levels, and CurrentState exposes the latest
 * verdict record.
 */
using System.Globalization;
using MineLix.Services.Diagnostics;

namespace MineLix.Services.Audio;

/// <summary>
/// Chuẩn đoán ASIO capture — debug bật / check phase. Không spam khi idle.
/// </summary>
public static class AsioCaptureDiagnostics
{
    /// <summary>
    /// Upper bound on per-channel level slots; buffers with more channels have only their first 32
    /// channels measured, stored and logged.
    /// </summary>
    public const int MaxProbeChannels = 32;

    /// <summary>Tick log RAW.</summary>
    private const int RawLogIntervalMs = 250;

    /// <summary>Tick log MAP.</summary>
    private const int MapLogIntervalMs = 400;

    private static readonly object Gate = new();

    private static bool _enabled;
    private static bool _debugEnabled;
    private static int _generation;
    private static int _captureChannels;
    private static string _driver = string.Empty;
    private static int _micIn = -1;
    private static int _refIn = -1;
    /// <summary>
    /// Last measured peak and RMS per raw capture channel, in dBFS. Unmeasured slots hold negative
    /// infinity, which FmtDb prints as -inf and the verdict scan skips.
    /// </summary>
    private static readonly double[] _lastRawPeakDb = new double[MaxProbeChannels];
    private static readonly double[] _lastRawRmsDb = new double[MaxProbeChannels];
    /// <summary>
    /// Tick timestamps of the last RAW, MAP and PEAKS log entries, compared against the interval
    /// constants; a value of zero lets the next check log at once.
    /// </summary>
    private static long _lastRawLogTicks;
    private static long _lastMapLogTicks;
    private static long _lastPeaksLogTicks;
    /// <summary>
    /// Probe count, buffer frames and channel count from the most recent raw buffer; the
    /// FormatPending methods use them when callers pass zero.
    /// </summary>
    private static int _lastProbeCount;
    private static int _lastBufferFrames;
    private static int _lastCaptureChannels;

    /// <summary>
    /// Starts as Unknown with no message and channel indices of -1 until a session supplies real
    /// ones.
    /// </summary>
    private static AsioCaptureDiagnosticState _state = new(
        AsioCaptureDiagnosticVerdict.Unknown,
        string.Empty,
        null,
        null,
        -1,
        -1);

    /// <summary>
    /// Reflects only a check session; debug-only mode leaves this false.
    /// </summary>
    public static bool IsEnabled => _enabled;

    public static AsioCaptureDiagnosticState CurrentState
    {
        get { lock (Gate) return _state; }
    }

    /// <summary>
    /// Debug mode makes OnRawCaptureBuffer measure and log RAW levels outside a check session, but
    /// it does not enable PEAKS logging, mapped logging or verdict updates.
    /// </summary>
    public static void SetDebugEnabled(bool enabled) => _debugEnabled = enabled;

    public static void BeginCheckSession(
        int generation,
        string driver,
        int micInputChannelIndex,
        int refInputChannelIndex,
        int captureChannels)
    {
        // Everything is reset in one locked block so a concurrent capture callback never sees a
        // half-reset session. Refilling the level arrays keeps the previous session's levels out
        // of the new verdict.
        lock (Gate)
        {
            _enabled = true;
            _generation = generation;
            _driver = driver ?? string.Empty;
            _micIn = micInputChannelIndex;
            _refIn = refInputChannelIndex;
            // Zero or negative counts are stored as 1.
            _captureChannels = Math.Max(1, captureChannels);
            _lastRawLogTicks = 0;
            _lastMapLogTicks = 0;
            _lastPeaksLogTicks = 0;
            _lastProbeCount = 0;
            _lastBufferFrames = 0;
            _lastCaptureChannels = 0;
            Array.Fill(_lastRawPeakDb, double.NegativeInfinity);
            Array.Fill(_lastRawRmsDb, double.NegativeInfinity);
            _state = new AsioCaptureDiagnosticState(
                AsioCaptureDiagnosticVerdict.Unknown,
                string.Empty,
                null,
                null,
                micInputChannelIndex,
                refInputChannelIndex);
        }
    }

    /// <summary>
    /// Clears only the flag; _state is kept, so CurrentState and ResolveUserMessageVi still report
    /// the last verdict after the session ends.
    /// </summary>
    public static void EndCheckSession()
    {
        lock (Gate)
        {
            _enabled = false;
        }
    }

    /// <summary>
    /// Cập nhật verdict khi ASIO chạy >1s nhưng không có callback / không feed queue.
    /// </summary>
    public static void UpdateEngineCallbackState(
        long totalCallbacks,
        long captureCallbacks,
        long checkStartedTickCount,
        bool physicalOutputStarted)
    {
        // Unlocked fast exit; the check is repeated under Gate because EndCheckSession may clear
        // the flag in between.
        if (!_enabled)
            return;

        lock (Gate)
        {
            if (!_enabled)
                return;

            // Nothing is judged until physical output has started and at least 1000 ms have passed
            // since checkStartedTickCount, which must come from the same Environment.TickCount64
            // clock.
            var elapsed = Environment.TickCount64 - checkStartedTickCount;
            if (!physicalOutputStarted || elapsed < 1000)
                return;

            if (totalCallbacks <= 0)
            {
                // The with expression replaces only the verdict and message; level and channel
                // fields from the previous state are kept.
                _state = _state with
                {
                    Verdict = AsioCaptureDiagnosticVerdict.CallbackNotRunning,
                    UserMessageVi = "ASIO playback OK, nhưng capture callback chưa chạy.",
                };
                return;
            }

            // When callbacks run but no capture callbacks do, the verdict becomes
            // CaptureNotFeeding; when both counts are positive the state is left unchanged.
            if (captureCallbacks <= 0 && totalCallbacks > 0)
            {
                _state = _state with
                {
                    Verdict = AsioCaptureDiagnosticVerdict.CaptureNotFeeding,
                    UserMessageVi = "ASIO capture callback có chạy nhưng không đẩy data vào queue.",
                };
            }
        }
    }

    public static void LogOpen(
        string driver,
        int inputCount,
        int outputCount,
        int recordChannels,
        int playbackChannels,
        int sampleRateHz,
        int? bufferSizeSamples,
        string sampleFormat)
    {
        var inputMap = BuildIdentityChannelMap(recordChannels);
        var outputMap = BuildIdentityChannelMap(playbackChannels);
        // With zero channels the range still prints as 0..0 because of Math.Max.
        DiagnosticLog.AsioOpen(
            $"driver={Quote(driver)} inputCount={inputCount} outputCount={outputCount} " +
            $"selectedInputs=0..{Math.Max(0, recordChannels - 1)} " +
            $"selectedOutputs=0..{Math.Max(0, playbackChannels - 1)}");
        DiagnosticLog.AsioOpen($"recordChannels={recordChannels} playbackChannels={playbackChannels}");
        DiagnosticLog.AsioOpen($"inputChannelMap rawIndexToAsioChannel={inputMap}");
        DiagnosticLog.AsioOpen($"outputChannelMap rawIndexToAsioChannel={outputMap}");
        // A null buffer size is logged as unknown.
        DiagnosticLog.AsioOpen(
            $"sampleRate={sampleRateHz} bufferSize={bufferSizeSamples?.ToString(CultureInfo.InvariantCulture) ?? "unknown"} sampleFormat={sampleFormat}");
    }

    public static void LogDriverCheck(string? inputDriver, string? outputDriver, bool same)
    {
        DiagnosticLog.AsioDriverCheck(
            $"inputDriver={Quote(inputDriver)} outputDriver={Quote(outputDriver)} same={same}");
    }

    /// <summary>
    /// Đo peak/RMS từng kênh của buffer capture thô.
    /// Debug bật riêng cũng log RAW peak/RMS.
    /// </summary>
    public static void OnRawCaptureBuffer(
        ReadOnlySpan<float> interleaved,
        int channels,
        int bufferFrames,
        string driver)
    {
        // Returns before any measurement when neither a check session nor debug mode is active, so
        // idle capture costs only this check.
        if (!_enabled && !_debugEnabled)
            return;

        // Levels are computed before taking Gate, so the lock is held only for copying. The
        // scratch spans are stack-allocated at the full 32 slots, so no heap allocation happens
        // per buffer.
        var ch = Math.Max(1, channels);
        var probeCount = Math.Min(MaxProbeChannels, ch);
        Span<double> peaks = stackalloc double[MaxProbeChannels];
        Span<double> rmss = stackalloc double[MaxProbeChannels];

        for (var i = 0; i < probeCount; i++)
        {
            var peak = InputChannelLevelHelper.ComputePeakAbs(interleaved, ch, i);
            var rms = InputChannelLevelHelper.ComputeRmsLinear(interleaved, ch, i);
            peaks[i] = InputChannelLevelHelper.LinearToDbfs(peak);
            rmss[i] = InputChannelLevelHelper.LinearToDbfs(rms);
        }

        lock (Gate)
        {
            if (!_enabled && !_debugEnabled)
                return;

            // An empty driver argument keeps the name from BeginCheckSession.
            if (!string.IsNullOrEmpty(driver))
                _driver = driver;

            for (var i = 0; i < probeCount; i++)
            {
                _lastRawPeakDb[i] = peaks[i];
                _lastRawRmsDb[i] = rmss[i];
            }

            // Slots past probeCount are reset so a wider earlier buffer cannot leave levels behind
            // for UpdateVerdict, which scans all 32 slots.
            for (var i = probeCount; i < MaxProbeChannels; i++)
            {
                _lastRawPeakDb[i] = double.NegativeInfinity;
                _lastRawRmsDb[i] = double.NegativeInfinity;
            }

            _lastProbeCount = probeCount;
            _lastBufferFrames = bufferFrames;
            _lastCaptureChannels = ch;

            var now = Environment.TickCount64;
            // RAW entries are throttled to one per 250 ms and are allowed in debug-only mode. The
            // enqueued values match FormatPendingRawLogLine's parameters.
            if (now - _lastRawLogTicks >= RawLogIntervalMs)
            {
                _lastRawLogTicks = now;
                ZenveTecDiag.TryEnqueue(
                    AudioDiagSeverity.Info,
                    AudioDiagTemplate.AsioCapRaw,
                    _generation,
                    bufferFrames,
                    ch,
                    0);
            }

            // PEAKS entries share the 250 ms interval but are sent only during a check session.
            // All arguments are zero, so FormatPendingPeaksLogBody supplies the contents from
            // stored levels.
            if (_enabled && now - _lastPeaksLogTicks >= RawLogIntervalMs)
            {
                _lastPeaksLogTicks = now;
                ZenveTecDiag.TryEnqueue(
                    AudioDiagSeverity.Info,
                    AudioDiagTemplate.AsioCapPeaks,
                    0,
                    0,
                    0,
                    0);
            }
        }
    }

    /// <summary>Format CAP_RAW body.</summary>
    public static string FormatPendingRawLogLine(
        int generation,
        int bufferFrames,
        int channels)
    {
        lock (Gate)
        {
            // Zero or negative arguments fall back to values stored from the last raw buffer, and
            // generation 0 falls back to the session generation. If no buffer has been seen yet,
            // probeCount comes from the channel count; for example, channels 0 with nothing stored
            // gives min(32, max(1, 0)) = 1.
            var bf = bufferFrames > 0 ? bufferFrames : _lastBufferFrames;
            var ch = channels > 0 ? channels : _lastCaptureChannels;
            var probeCount = _lastProbeCount > 0 ? _lastProbeCount : Math.Min(MaxProbeChannels, Math.Max(1, ch));
            return BuildRawLogLine(generation != 0 ? generation : _generation, _driver, bf, ch, probeCount);
        }
    }

    /// <summary>Format CAP_PEAKS body.</summary>
    public static string FormatPendingPeaksLogBody()
    {
        lock (Gate)
        {
            // Before any buffer has been seen, all 32 slots are printed.
            var count = _lastProbeCount > 0 ? _lastProbeCount : MaxProbeChannels;
            return BuildPeaksLogBody(count);
        }
    }

    /// <summary>Sau map CAP_RAW → MIC/REF (rate-limited).</summary>
    public static void LogMappedCapture(
        int micIn,
        int refIn,
        int captureChannels,
        double micPeakDb,
        double micRmsDb,
        double refPeakDb,
        double refRmsDb)
    {
        if (!_enabled)
            return;

        lock (Gate)
        {
            if (!_enabled)
                return;

            var now = Environment.TickCount64;
            // Within 400 ms of the last MAP line, only the verdict is refreshed. Verdicts
            // therefore track every mapped buffer while the log stays throttled.
            if (now - _lastMapLogTicks < MapLogIntervalMs)
            {
                UpdateVerdict(micIn, refIn, micPeakDb, micRmsDb, refPeakDb, refRmsDb);
                return;
            }

            _lastMapLogTicks = now;
            DiagnosticLog.AsioCapMap(
                $"micIn={micIn} refIn={refIn} captureChannels={captureChannels} " +
                $"micFromRawCh={micIn} refFromRawCh={refIn} " +
                $"micPeak={FmtDb(micPeakDb)} micRms={FmtDb(micRmsDb)} " +
                $"refPeak={FmtDb(refPeakDb)} refRms={FmtDb(refRmsDb)}");

            UpdateVerdict(micIn, refIn, micPeakDb, micRmsDb, refPeakDb, refRmsDb);
        }
    }

    /// <summary>
    /// Takes Gate through CurrentState; returns empty for Unknown and SignalOk.
    /// </summary>
    public static string ResolveUserMessageVi() => CurrentState.UserMessageVi;

    /// <summary>
    /// Called only from LogMappedCapture with Gate held. Finds the strongest raw channel using the
    /// larger of its peak and RMS. If there is no raw signal, an earlier CallbackNotRunning or
    /// CaptureNotFeeding verdict is kept; otherwise the verdict is SilentCapture. If there is raw
    /// signal but neither MIC nor REF passes the threshold, the verdict is MappingMismatch.
    /// </summary>
    private static void UpdateVerdict(
        int micIn,
        int refIn,
        double micPeakDb,
        double micRmsDb,
        double refPeakDb,
        double refRmsDb)
    {
        var maxRaw = double.NegativeInfinity;
        var signalCh = -1;
        for (var i = 0; i < MaxProbeChannels; i++)
        {
            var combined = Math.Max(_lastRawPeakDb[i], _lastRawRmsDb[i]);
            // The strict comparison keeps the lowest index on ties. For example, ch0 at -70 and
            // ch2 at -20 give maxRaw -20 and signalCh 2.
            if (!double.IsFinite(combined) || combined <= maxRaw)
                continue;

            maxRaw = combined;
            signalCh = i;
        }

        // The -60 dBFS threshold is inclusive: -60.0 counts as signal and -60.1 does not.
        var anySignal = double.IsFinite(maxRaw) && maxRaw >= SignalAboveDbfs;
        var micOk = ChannelHasSignal(micRmsDb, micPeakDb);
        var refOk = ChannelHasSignal(refRmsDb, refPeakDb);

        AsioCaptureDiagnosticVerdict verdict;
        string? userMessage;
        if (!anySignal && _state.Verdict == AsioCaptureDiagnosticVerdict.CallbackNotRunning)
        {
            verdict = AsioCaptureDiagnosticVerdict.CallbackNotRunning;
            userMessage = "ASIO callback không chạy capture — kiểm tra duplex start/lifecycle.";
        }
        else if (!anySignal && _state.Verdict == AsioCaptureDiagnosticVerdict.CaptureNotFeeding)
        {
            verdict = AsioCaptureDiagnosticVerdict.CaptureNotFeeding;
            userMessage = "ASIO capture callback có chạy nhưng không đẩy data vào queue.";
        }
        else if (!anySignal)
        {
            verdict = AsioCaptureDiagnosticVerdict.SilentCapture;
            var driver = string.IsNullOrWhiteSpace(_driver) ? "thiết bị hiện tại" : _driver;
            userMessage =
                $"ASIO capture đang im lặng — kiểm tra patch/gain/input routing: {driver}";
        }
        else if (anySignal && !micOk && !refOk)
        {
            // Example: raw ch3 at -20 dBFS while MIC reads -80 and REF reads -inf means neither
            // mapped channel passes, so the mapping is blamed.
            verdict = AsioCaptureDiagnosticVerdict.MappingMismatch;
            userMessage = "ASIO mapping lỗi — raw input có tín hiệu nhưng MIC/REF map sai.";
        }
        else
        {
            // One passing mapped channel is enough for SignalOk.
            verdict = AsioCaptureDiagnosticVerdict.SignalOk;
            userMessage = string.Empty;
        }

        // A fresh record replaces the whole state, so the verdict set by UpdateEngineCallbackState
        // is overwritten. RawMaxPeakDbfs holds the strongest peak-or-RMS value, and both nullable
        // fields are null when no slot was finite.
        _state = new AsioCaptureDiagnosticState(
            verdict,
            userMessage,
            double.IsFinite(maxRaw) ? maxRaw : null,
            signalCh >= 0 ? signalCh : null,
            micIn,
            refIn);
    }

    private const double SignalAboveDbfs = -60.0;

    /// <summary>
    /// Either level passing the threshold counts; NaN and infinities never pass.
    /// </summary>
    private static bool ChannelHasSignal(double rmsDb, double peakDb) =>
        (double.IsFinite(rmsDb) && rmsDb >= SignalAboveDbfs) ||
        (double.IsFinite(peakDb) && peakDb >= SignalAboveDbfs);

    private static string BuildRawLogLine(
        int generation,
        string driver,
        int bufferFrames,
        int channels,
        int probeCount)
    {
        // Four header fields followed by a peak and RMS pair per probed channel, joined with
        // spaces. It reads the level arrays, so callers hold Gate.
        var parts = new List<string>(12)
        {
            $"gen={generation}",
            "driver=" + Quote(driver),
            $"bufferFrames={bufferFrames}",
            $"captureChannels={channels}",
        };

        for (var i = 0; i < probeCount; i++)
        {
            parts.Add($"ch{i}Peak={FmtDb(_lastRawPeakDb[i])}");
            parts.Add($"ch{i}Rms={FmtDb(_lastRawRmsDb[i])}");
        }

        return string.Join(' ', parts);
    }

    /// <summary>
    /// Always emits all 32 channels, each as the larger of peak and RMS; slots at or beyond
    /// probeCount print -inf whatever is stored.
    /// </summary>
    private static string BuildPeaksLogBody(int probeCount)
    {
        var parts = new List<string>(MaxProbeChannels);
        for (var i = 0; i < MaxProbeChannels; i++)
        {
            double db;
            if (i < probeCount)
                db = Math.Max(_lastRawPeakDb[i], _lastRawRmsDb[i]);
            else
                db = double.NegativeInfinity;

            parts.Add($"ch{i}={FmtDb(db)}");
        }

        return string.Join(' ', parts);
    }

    /// <summary>
    /// Maps each zero-based raw index to a one-based ASIO channel number; for example, 3 gives
    /// [0-&gt;1,1-&gt;2,2-&gt;3], and zero or fewer gives [].
    /// </summary>
    private static string BuildIdentityChannelMap(int channelCount)
    {
        if (channelCount <= 0)
            return "[]";

        var ids = new string[channelCount];
        for (var i = 0; i < channelCount; i++)
            ids[i] = $"{i}->{i + 1}";

        return "[" + string.Join(',', ids) + "]";
    }

    /// <summary>
    /// Invariant culture keeps a dot as the decimal point in every locale; NaN and both infinities
    /// print -inf.
    /// </summary>
    private static string FmtDb(double db) =>
        double.IsFinite(db) ? db.ToString("0.0", CultureInfo.InvariantCulture) : "-inf";

    /// <summary>
    /// Null, empty or whitespace values print as a pair of empty quotes.
    /// </summary>
    private static string Quote(string? value) =>
        string.IsNullOrWhiteSpace(value) ? "\"\"" : $"\"{value}\"";
}

/// <summary>
/// Snapshot returned by CurrentState; it is immutable, so readers get a consistent set of fields
/// without holding Gate.
/// </summary>
public sealed record AsioCaptureDiagnosticState(
    AsioCaptureDiagnosticVerdict Verdict,
    string UserMessageVi,
    double? RawMaxPeakDbfs,
    int? SignalRawChannelIndex,
    int MicInputChannelIndex,
    int RefInputChannelIndex);
