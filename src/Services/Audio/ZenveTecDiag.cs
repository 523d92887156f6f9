/*
 * Audio diagnostics are kept in two places: a memory ring of the most recent 1000 lines, and a log
 * file that a single background writer appends to in batches. Free-text messages are formatted and
 * added to the ring on the caller's thread. Structured events carry four longs and are formatted
 * only on the writer thread. Both kinds pass through one bounded channel that the writer drains,
 * then flushes to disk on a 250 ms tick, at 32K buffered characters, or when a flush sentinel asks
 * for it. FlushPendingFileLines and Shutdown hand off to that writer and wait on a shared reset
 * event.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using NAudio.Wave;

namespace MineLix.Services.Audio;

/// <summary>
/// Central audio diagnostics: capped memory ring for UI/tests + batched file flush.
/// String-only public API preserved; use TryEnqueue for structured events.
/// </summary>
public static class ZenveTecDiag
{
    /// <summary>
    /// Ring capacity; AppendToMemoryRing trims the oldest lines once the count passes this value.
    /// </summary>
    public const int MaxLines = 1000;

    private const int ChannelCapacity = 4096;
    private const int FileFlushIntervalMs = 250;
    private const int FileFlushMinChars = 32 * 1024;
    private const int DumpChangedMinIntervalMs = 500;
    private const long MaxLogFileBytes = 8 * 1024 * 1024;
    private const int WriterShutdownWaitMs = 2000;
    /// <summary>
    /// A0 value that marks the flush sentinel; IsFlushSentinel also requires Template None and an
    /// empty, non-null Message, so an ordinary empty log line (A0 = 0) is never mistaken for it.
    /// </summary>
    private const long FlushSentinelA0 = long.MinValue;

    /// <summary>
    /// Guards Lines only; the writer's file buffer is touched by the writer task alone and needs no
    /// lock.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly List<string> Lines = new(512);
    private static readonly Channel<AudioDiagEvent> EventChannel;
    private static readonly CancellationTokenSource WriterCts = new();
    private static readonly Task WriterTask;
    /// <summary>
    /// Signalled by the writer after it handles a sentinel, and again when the loop exits, so a
    /// waiting FlushPendingFileLines is released either way.
    /// </summary>
    private static readonly ManualResetEventSlim FlushAck = new(false);

    private static long _droppedDiagEvents;
    private static long _lastDumpChangedTicks;
    private static string? _logFilePath;
    private static int _minimumFileSeverity;
    /// <summary>
    /// Starts at 1 and is set to 0 in the writer's finally block; after that, flush requests return
    /// at once instead of waiting on an ack that will never come.
    /// </summary>
    private static int _writerAlive = 1;

    static ZenveTecDiag()
    {
        // Sets the default severity before the environment can override it; both run before the
        // writer starts, so its first filter sees the final value.
        _minimumFileSeverity = (int)ResolveDefaultMinimumFileSeverity();
        ApplyEnvironmentGate();

        EventChannel = Channel.CreateBounded<AudioDiagEvent>(new BoundedChannelOptions(ChannelCapacity)
        {
            SingleReader = true,
            SingleWriter = false,
            FullMode = BoundedChannelFullMode.DropWrite,
            AllowSynchronousContinuations = false
        });

        // LongRunning plus Unwrap makes WriterTask represent the whole async loop rather than only
        // the delegate's first synchronous step, so Shutdown can wait on it.
        WriterTask = Task.Factory.StartNew(
            () => WriterLoopAsync(WriterCts.Token),
            CancellationToken.None,
            TaskCreationOptions.LongRunning,
            TaskScheduler.Default).Unwrap();
    }

    /// <summary>Monotonic count of TryWrite failures (queue full / complete).</summary>
    public static long DroppedDiagEventCount =>
        Interlocked.Read(ref _droppedDiagEvents);

    public static event Action? DumpChanged;

    /// <summary>
    /// Files receive lines at or above this severity.
    /// Default Warning; set ZENVETEC_DIAG_VERBOSE=1 for Verbose+ file capture.
    /// </summary>
    public static AudioDiagSeverity MinimumFileSeverity
    {
        // Stored as an int so Volatile can be used; producers and the writer read it without the
        // lock, and a change takes effect on the next event each side checks.
        get => (AudioDiagSeverity)Volatile.Read(ref _minimumFileSeverity);
        set => Volatile.Write(ref _minimumFileSeverity, (int)value);
    }

    /// <summary>Legacy toggle: Verbose file lines when true, Warning+ when false.</summary>
    public static bool VerboseFileLoggingEnabled
    {
        get => MinimumFileSeverity <= AudioDiagSeverity.Verbose;
        // Setting false restores the Warning default and discards any level chosen through
        // ZENVETEC_DIAG_LEVEL or the MinimumFileSeverity setter.
        set => MinimumFileSeverity = value ? AudioDiagSeverity.Verbose : ResolveDefaultMinimumFileSeverity();
    }

    public static void Log(string message) => EnqueueFormatted(AudioDiagSeverity.Info, message);

    public static void Log(AudioDiagSeverity severity, string message) => EnqueueFormatted(severity, message);

    /// <summary>
    /// Structured hot-path log; message body assembled on writer thread.
    /// Returns false when the bounded channel is full (increments DroppedDiagEventCount).
    /// </summary>
    public static bool TryEnqueue(
        AudioDiagSeverity severity,
        AudioDiagTemplate template,
        long a0 = 0,
        long a1 = 0,
        long a2 = 0,
        long a3 = 0) =>
        TryEnqueue(new AudioDiagEvent(
            severity,
            DateTime.UtcNow.Ticks,
            Environment.CurrentManagedThreadId,
            template,
            a0, a1, a2, a3,
            Message: null));

    /// <summary>
    /// Also the path for free-text logging (EnqueueFormatted), so the same filtering applies
    /// whether a caller passes a message or a template.
    /// </summary>
    public static bool TryEnqueue(AudioDiagEvent evt)
    {
        // The sentinel is checked first so that it skips the severity filter and is never added to
        // the ring as a visible line.
        if (IsFlushSentinel(evt))
            return EventChannel.Writer.TryWrite(evt);

        // Structured events below the file threshold are dropped here entirely; they never reach
        // the ring, because only the writer formats them.
        if (evt.Template != AudioDiagTemplate.None && evt.Severity < MinimumFileSeverity)
            return true;

        // Free-text lines always enter the ring, whatever their severity; they travel on to the
        // file channel only if they meet the threshold. Example: with Warning as the minimum, an
        // Info line shows in GetDump but not in the file.
        if (evt.Template == AudioDiagTemplate.None && evt.Message != null)
        {
            AppendToMemoryRing(FormatLineCore(evt.TimestampUtcTicks, evt.ManagedThreadId, evt.Message));
            if (evt.Severity < MinimumFileSeverity)
                return true;
        }

        if (EventChannel.Writer.TryWrite(evt))
            return true;

        Interlocked.Increment(ref _droppedDiagEvents);
        return false;
    }

    public static void LogException(Exception ex, string context)
    {
        // The first line gives a short type tag that is easy to search for. The second carries
        // ex.ToString(), which includes the message, any inner exceptions and the stack trace.
        Log(AudioDiagSeverity.Error, $"{context}: exception type={ex.GetType().FullName}");
        Log(AudioDiagSeverity.Error, $"{context}: {ex}");
    }

    public static string GetDump()
    {
        lock (Gate)
            return string.Join(Environment.NewLine, Lines);
    }

    /// <summary>Last <paramref name="lineCount"/> captured lines (for StartCapture failure diagnostics).</summary>
    public static string GetTailLines(int lineCount)
    {
        lock (Gate)
        {
            if (Lines.Count == 0)
                return string.Empty;
            // A request larger than the ring returns every line; a lineCount of 0 yields an empty
            // string.
            int take = Math.Min(lineCount, Lines.Count);
            int skip = Lines.Count - take;
            return string.Join(Environment.NewLine, Lines.GetRange(skip, take));
        }
    }

    public static void AppendStartCaptureFailureSnapshot(
        string? selectedInputName,
        string? selectedInputId,
        string? selectedOutputName,
        string? selectedOutputId,
        int appPreferredSampleRateHz,
        Exception ex)
    {
        // Every line here is written with Error severity, so it reaches both the ring and the file
        // under the default Warning threshold.
        Log(AudioDiagSeverity.Error, "===== STARTCAPTURE FAILURE SNAPSHOT =====");
        Log(AudioDiagSeverity.Error, $"SelectedInput='{selectedInputName ?? "—"}' Id='{selectedInputId ?? "—"}'");
        Log(AudioDiagSeverity.Error, $"SelectedOutput='{selectedOutputName ?? "—"}' Id='{selectedOutputId ?? "—"}'");
        Log(AudioDiagSeverity.Error, $"AppPreferredSampleRateHz={appPreferredSampleRateHz}");
        LogException(ex, "StartCapture / RTA failure");
        Log(AudioDiagSeverity.Error, "--- Recent ZenveTecDiag tail (40 lines) ---");
        // Free-text lines enter the ring synchronously, so this tail of 40 lines already includes
        // the snapshot header, device and rate lines, and exception lines logged just above. The
        // whole tail is logged as one multi-line entry.
        Log(AudioDiagSeverity.Error, GetTailLines(40));
        Log(AudioDiagSeverity.Error, "===== END SNAPSHOT =====");
    }

    /// <summary>
    /// Single-line WaveFormat snapshot.
    /// </summary>
    public static string FormatWaveFormatLine(WaveFormat wf) =>
        $"SR={wf.SampleRate} Hz, Ch={wf.Channels}, Bits={wf.BitsPerSample}, Enc={wf.Encoding}";

    /// <summary>Blocks until writer drains pending lines to file (on-demand dump).</summary>
    public static void FlushPendingFileLines()
    {
        if (Volatile.Read(ref _writerAlive) == 0)
            return;

        // Reset happens before the sentinel is written, so an ack left over from an earlier flush
        // cannot release this wait early.
        FlushAck.Reset();
        var sentinel = new AudioDiagEvent(
            AudioDiagSeverity.Warning,
            DateTime.UtcNow.Ticks,
            Environment.CurrentManagedThreadId,
            AudioDiagTemplate.None,
            FlushSentinelA0,
            0,
            0,
            0,
            string.Empty);

        // A failed write means the channel no longer accepts items. The ack is set so that the
        // state matches "nothing pending", and the method returns without waiting.
        if (!EventChannel.Writer.TryWrite(sentinel))
        {
            FlushAck.Set();
            return;
        }

        // Waits up to 2000 ms; if the writer is slow, the method returns anyway rather than
        // blocking the caller indefinitely.
        FlushAck.Wait(WriterShutdownWaitMs);
    }

    public static void Shutdown()
    {
        try
        {
            // Flushing first gets buffered lines onto disk before the channel is completed and the
            // writer's token is cancelled, which would end the loop.
            FlushPendingFileLines();
            EventChannel.Writer.TryComplete();
            WriterCts.Cancel();
            WriterTask.Wait(WriterShutdownWaitMs);
        }
        catch
        {
            // Best-effort at exit.
        }
    }

    private static void EnqueueFormatted(AudioDiagSeverity severity, string message) =>
        TryEnqueue(new AudioDiagEvent(
            severity,
            DateTime.UtcNow.Ticks,
            Environment.CurrentManagedThreadId,
            AudioDiagTemplate.None,
            0, 0, 0, 0,
            Message: message));

    /// <summary>
    /// Matches only the exact shape that FlushPendingFileLines builds.
    /// </summary>
    private static bool IsFlushSentinel(AudioDiagEvent evt) =>
        evt.Template == AudioDiagTemplate.None
        && evt.A0 == FlushSentinelA0
        && evt.Message != null
        && evt.Message.Length == 0;

    private static void AppendToMemoryRing(string line)
    {
        lock (Gate)
        {
            Lines.Add(line);
            // Removes from index 0 so that the oldest lines go first; in normal use at most one
            // line is removed per add, since the ring is kept at the cap.
            while (Lines.Count > MaxLines)
                Lines.RemoveAt(0);
        }

        // Trace output and the change notification run outside the lock, so slow listeners or
        // subscribers never hold up other threads' appends.
        Trace.WriteLine(line);
        NotifyDumpChangedThrottled();
    }

    private static void NotifyDumpChangedThrottled()
    {
        var handler = DumpChanged;
        if (handler == null)
            return;

        long now = Environment.TickCount64;
        // The first notification always fires, because the stored ticks start at 0. After that, at
        // most one event is raised per 500 ms. A line added inside that window raises no event of
        // its own; it becomes visible on the next event or through GetDump.
        if (_lastDumpChangedTicks > 0 && now - _lastDumpChangedTicks < DumpChangedMinIntervalMs)
            return;

        _lastDumpChangedTicks = now;
        try
        {
            handler();
        }
        catch
        {
            // Subscribers must not break logging.
        }
    }

    private static async Task WriterLoopAsync(CancellationToken token)
    {
        var fileBuffer = new StringBuilder(FileFlushMinChars);
        long lastFlushTicks = Environment.TickCount64;

        try
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // A fresh linked source per pass acts as a 250 ms timer while still reacting
                    // to the shutdown token.
                    using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(token);
                    timeoutCts.CancelAfter(FileFlushIntervalMs);
                    try
                    {
                        // This pass always continues to draining: either data has arrived or the
                        // timer has expired; only cancellation of the real token ends the loop.
                        await EventChannel.Reader.WaitToReadAsync(timeoutCts.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (!token.IsCancellationRequested)
                    {
                        // Timer tick — still drain and flush batch.
                    }
                }
                catch (OperationCanceledException)
                {
                    // Exiting here still runs the finally block, which drains and flushes whatever
                    // remains.
                    return;
                }

                bool flushRequested = false;

                while (EventChannel.Reader.TryRead(out var evt))
                {
                    if (IsFlushSentinel(evt))
                    {
                        flushRequested = true;
                        continue;
                    }

                    // The threshold is checked again because it may have been raised after the
                    // event was queued.
                    if (evt.Severity < MinimumFileSeverity)
                        continue;

                    string? body = evt.Template == AudioDiagTemplate.None
                        ? evt.Message
                        : FormatStructuredBody(evt);

                    if (string.IsNullOrEmpty(body))
                        continue;

                    string line = FormatLineCore(evt.TimestampUtcTicks, evt.ManagedThreadId, body);
                    // Free-text lines were already added to the ring by TryEnqueue; only
                    // structured lines are added here, once their text exists.
                    if (evt.Template != AudioDiagTemplate.None)
                        AppendToMemoryRing(line);

                    // Lines are joined by separators, not terminated; FlushFileBuffer adds the
                    // final newline when it writes.
                    if (fileBuffer.Length > 0)
                        fileBuffer.AppendLine();
                    fileBuffer.Append(line);
                }

                long now = Environment.TickCount64;
                // lastFlushTicks advances only on an actual write, so after an idle stretch the
                // first new batch is written on the same pass.
                bool timeFlush = (now - lastFlushTicks) >= FileFlushIntervalMs;
                bool sizeFlush = fileBuffer.Length >= FileFlushMinChars;
                if ((flushRequested || timeFlush || sizeFlush) && fileBuffer.Length > 0)
                {
                    FlushFileBuffer(fileBuffer);
                    lastFlushTicks = Environment.TickCount64;
                }

                // The ack is set after the write, so FlushPendingFileLines returns only once the
                // lines queued before its sentinel are on disk, or once the write attempt has
                // failed.
                if (flushRequested)
                    FlushAck.Set();
            }
        }
        catch (OperationCanceledException)
        {
            // Orderly shutdown.
        }
        finally
        {
            // The same drain and filter as the main loop, without batching: everything still
            // queued is written in one final flush.
            while (EventChannel.Reader.TryRead(out var evt))
            {
                if (IsFlushSentinel(evt))
                    continue;
                if (evt.Severity < MinimumFileSeverity)
                    continue;

                string? body = evt.Template == AudioDiagTemplate.None
                    ? evt.Message
                    : FormatStructuredBody(evt);
                if (string.IsNullOrEmpty(body))
                    continue;

                string line = FormatLineCore(evt.TimestampUtcTicks, evt.ManagedThreadId, body);
                if (evt.Template != AudioDiagTemplate.None)
                    AppendToMemoryRing(line);
                if (fileBuffer.Length > 0)
                    fileBuffer.AppendLine();
                fileBuffer.Append(line);
            }

            if (fileBuffer.Length > 0)
                FlushFileBuffer(fileBuffer);

            FlushAck.Set();
            Volatile.Write(ref _writerAlive, 0);
        }
    }

    private static void FlushFileBuffer(StringBuilder fileBuffer)
    {
        try
        {
            string path = ResolveLogFilePath();
            RotateLogFileIfNeeded(path);
            // The joined batch gets one trailing newline, so the next batch starts on a new line
            // in the file.
            File.AppendAllText(path, fileBuffer + Environment.NewLine);
            fileBuffer.Clear();
        }
        catch
        {
            // On failure the batch is discarded instead of retried, which keeps the buffer from
            // growing while the file cannot be written.
            fileBuffer.Clear();
        }
    }

    private static string ResolveLogFilePath()
    {
        // Cached after the first call; only the writer task calls this, so no lock is needed.
        if (_logFilePath != null)
            return _logFilePath;

        string dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MineLix");
        Directory.CreateDirectory(dir);
        _logFilePath = Path.Combine(dir, "measure-diag.log");
        return _logFilePath;
    }

    private static void RotateLogFileIfNeeded(string path)
    {
        try
        {
            if (!File.Exists(path))
                return;
            var info = new FileInfo(path);
            // Rotation keeps a single previous file: once the log reaches 8 MiB it replaces any
            // existing ".old" copy, and writing starts in a new, empty log file.
            if (info.Length < MaxLogFileBytes)
                return;
            string old = path + ".old";
            if (File.Exists(old))
                File.Delete(old);
            File.Move(path, old);
        }
        catch
        {
            // Best-effort rotation; never block audio writer.
        }
    }

    private static string FormatLineCore(long utcTicks, int threadId, string body)
    {
        // The timestamp is taken on the producing thread in UTC ticks and converted to local time
        // only at format time, with millisecond precision.
        var ts = new DateTime(utcTicks, DateTimeKind.Utc).ToLocalTime()
            .ToString("yyyy-MM-dd HH:mm:ss.fff");
        return $"[ZenveTecDiag][{ts}][T{threadId}] {body}";
    }

    /// <summary>
    /// Rebuild the message bodies of structured events on the writer thread.
    /// </summary>
    private static string FormatStructuredBody(AudioDiagEvent evt)
    {
        switch (evt.Template)
        {
            case AudioDiagTemplate.AsioCallbackHeartbeat:
            {
                // Bit 62 of A3 carries the capturing flag and the other bits carry the output
                // sample count. Example: A3 = (1L << 62) | 480 gives capturing=true and
                // outputSamples=480.
                const long capturingFlag = 1L << 62;
                bool capturing = (evt.A3 & capturingFlag) != 0;
                long outputSamples = evt.A3 & ~capturingFlag;
                return $"[ASIO-CALLBACK] gen={evt.A0} callbackCount={evt.A1} hasInput={(evt.A2 != 0).ToString().ToLowerInvariant()} "
                    + $"inputSamples={evt.A2} outputSamples={outputSamples} capturing={capturing.ToString().ToLowerInvariant()}";
            }
            case AudioDiagTemplate.AsioCallbackCount:
                return $"[ASIO-CALLBACK-COUNT] gen={evt.A0} totalCallbacks={evt.A1} captureCallbacks={evt.A2} playbackCallbacks={evt.A3}";
            case AudioDiagTemplate.AsioCapFeed:
            {
                // A3 packs two 32-bit counts: the high half is queueBefore and the low half is
                // queueAfter. Example: (5L << 32) | 3 gives before=5 and after=3.
                int queueBefore = (int)(evt.A3 >> 32);
                int queueAfter = (int)(evt.A3 & 0xFFFFFFFFL);
                return $"[ASIO-CAP-FEED] gen={evt.A0} frames={evt.A1} channels={evt.A2} queueBefore={queueBefore} queueAfter={queueAfter}";
            }
            case AudioDiagTemplate.AsioQueuePressure:
                return $"[Audio] [ASIO-QUEUE-PRESSURE] gen={evt.A0} avail={evt.A1} capacity={evt.A2} hint=ui_not_draining_rta_or_frozen";
            case AudioDiagTemplate.AudioIoDrop:
                return $"[AudioIo] drop count+={evt.A0} total={evt.A1}";
            case AudioDiagTemplate.AudioIoState:
                return "[AudioIo] " + evt.Message;
            case AudioDiagTemplate.AsioCapRaw:
                // The text comes from AsioCaptureDiagnostics rather than from the event's fields;
                // an empty result becomes an empty body, which the writer loop skips.
                return AsioCaptureDiagnostics.FormatPendingRawLogLine((int)evt.A0, (int)evt.A1, (int)evt.A2) is { Length: > 0 } rawLine
                    ? "[ASIO-CAP-RAW] " + rawLine
                    : string.Empty;
            case AudioDiagTemplate.AsioCapPeaks:
                return AsioCaptureDiagnostics.FormatPendingPeaksLogBody() is { Length: > 0 } peaksLine
                    ? "[ASIO-CAP-PEAKS] " + peaksLine
                    : string.Empty;
            default:
                // Unknown templates fall back to the free-text message, or to an empty body that
                // is dropped.
                return evt.Message ?? string.Empty;
        }
    }

    private static AudioDiagSeverity ResolveDefaultMinimumFileSeverity() =>
        AudioDiagSeverity.Warning;

    private static void ApplyEnvironmentGate()
    {
        try
        {
            var verbose = Environment.GetEnvironmentVariable("ZENVETEC_DIAG_VERBOSE");
            // The verbose switch accepts "1" or "true" in any case and takes priority over
            // ZENVETEC_DIAG_LEVEL.
            if (string.Equals(verbose, "1", StringComparison.OrdinalIgnoreCase)
                || string.Equals(verbose, "true", StringComparison.OrdinalIgnoreCase))
            {
                _minimumFileSeverity = (int)AudioDiagSeverity.Verbose;
                return;
            }

            var level = Environment.GetEnvironmentVariable("ZENVETEC_DIAG_LEVEL");
            if (string.IsNullOrWhiteSpace(level))
                return;

            // The level is matched by enum name, ignoring case and surrounding whitespace;
            // Enum.TryParse also accepts numeric text. An unparsable value leaves the default in
            // place.
            if (Enum.TryParse<AudioDiagSeverity>(level.Trim(), ignoreCase: true, out var parsed))
                _minimumFileSeverity = (int)parsed;
        }
        catch
        {
            // Diagnostics must not break startup.
        }
    }
}
