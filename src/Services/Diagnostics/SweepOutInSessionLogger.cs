/*
 * Appends timestamped entries for OUT-IN sweep sessions to one log file under LocalApplicationData
 * and echoes each entry to ZenveTecDiag with an "[OUT-IN-SESSION]" prefix. Public methods build
 * either a block (a title plus space-separated key=value fields on one line) or a single line, and
 * both kinds go through WriteRaw. WriteRaw serializes the file append under a lock and ignores
 * write and echo failures. Numbers use invariant culture, with "na" for null or non-finite values.
 * Sanitize flattens line breaks so that every entry stays on one line. SessionResult and
 * PolarityResult also send a shorter summary to ZenveTecDiag, so those events appear twice there.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using MineLix.Models;

namespace MineLix.Services.Diagnostics;

/// <summary>
/// Dedicated log for one OUT-IN sweep session (grep "OUT-IN-SESSION" or open sweep-out-in-session.log).
/// </summary>
public static class SweepOutInSessionLogger
{
    private static readonly object Gate = new();

    private static string? _path;

    /// <summary>
    /// The first read creates the directory and caches the path. When the read happens inside
    /// WriteRaw, a failure to create the directory is swallowed by its catch.
    /// </summary>
    public static string LogFilePath
    {
        get
        {
            if (_path != null)
            {
                return _path;
            }

            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "MineLix");
            Directory.CreateDirectory(dir);
            _path = Path.Combine(dir, "sweep-out-in-session.log");
            return _path;
        }
    }

    public static void SessionStart(
        string reason,
        SweepQuality quality,
        double startHz,
        double endHz,
        SweepReferenceSourceKind refKind,
        int refChannel,
        int micChannel,
        int playbackChannels,
        int captureChannels,
        string outputDevice,
        string inputDevice,
        string? backend,
        int sampleRateHz,
        long captureQueueSamplesBeforeClear)
    {
        // Null backend or device names are written as "—". diagDropped is the counter value at the
        // moment this line is built.
        WriteBlock(
            "SESSION_START",
            "reason=" + reason,
            $"quality={quality}",
            $"emitHz={startHz:0.##}-{endHz:0.##}",
            $"refKind={refKind}",
            $"refCh={refChannel}",
            $"micCh={micChannel}",
            $"playCh={playbackChannels}",
            $"capCh={captureChannels}",
            $"sr={sampleRateHz}",
            "backend=" + (backend ?? "—"),
            "out='" + (outputDevice ?? "—") + "'",
            "in='" + (inputDevice ?? "—") + "'",
            $"queueBeforeClear={captureQueueSamplesBeforeClear}",
            $"diagDropped={MineLix.Services.Audio.ZenveTecDiag.DroppedDiagEventCount}");
    }

    public static void PlaybackStarted(bool ok, string? detail = null)
    {
        // TrimEnd drops the trailing space when detail is null or empty.
        WriteLine($"PLAYBACK ok={ok} {detail ?? string.Empty}".TrimEnd());
    }

    public static void PlaybackFailedAbort(string error)
    {
        WriteLine("PLAYBACK_FAIL_ABORT " + error);
    }

    public static void SessionResult(
        bool valid,
        string errorSummary,
        double delayMs,
        double correlation,
        double? forcedCorr,
        double refRmsDbfs,
        double micRmsDbfs,
        double? refVsGenerated,
        double? micVsGenerated,
        double? refVsMic,
        string analysisMode,
        long captureFloats,
        long wallMs,
        bool usedExternalTf,
        double? bestDelayMs = null,
        bool usedAcousticTf = false)
    {
        // The verdict uses |correlation|, so polarity does not matter. Thresholds are 0.7, 0.45
        // and 0.2, and an invalid result is always FAIL. Example: valid with corr -0.5 gives
        // PASS_OK_ACOUSTIC. A NaN correlation fails every comparison and gives FAIL.
        WriteBlock(
            "SESSION_RESULT",
            $"valid={valid}",
            "error='" + Sanitize(errorSummary) + "'",
            "delayMs=" + Fmt(delayMs),
            "bestDelayMs=" + Fmt(bestDelayMs),
            "corr=" + Fmt(correlation),
            "forcedCorr=" + Fmt(forcedCorr),
            "refRmsDbfs=" + Fmt(refRmsDbfs),
            "micRmsDbfs=" + Fmt(micRmsDbfs),
            "refVsGen=" + Fmt(refVsGenerated),
            "micVsGen=" + Fmt(micVsGenerated),
            "refVsMic=" + Fmt(refVsMic),
            "mode=" + analysisMode,
            $"externalTf={usedExternalTf}",
            $"acousticTf={usedAcousticTf}",
            $"captureFloats={captureFloats}",
            $"wallMs={wallMs}",
            $"diagDropped={MineLix.Services.Audio.ZenveTecDiag.DroppedDiagEventCount}",
            valid && Math.Abs(correlation) >= 0.7
                ? "verdict=PASS_STRONG"
                : valid && Math.Abs(correlation) >= 0.45
                    ? "verdict=PASS_OK_ACOUSTIC"
                    : valid && Math.Abs(correlation) >= 0.2
                        ? "verdict=PASS_WEAK"
                        : "verdict=FAIL");

        // This summary is logged in addition to the block, because WriteRaw already echoes the
        // block to ZenveTecDiag.
        MineLix.Services.Audio.ZenveTecDiag.Log(
            MineLix.Services.Audio.AudioDiagSeverity.Info,
            $"[OUT-IN-SESSION] valid={valid} corr={Fmt(correlation)} delayMs={Fmt(delayMs)} " +
            $"bestDelayMs={Fmt(bestDelayMs)} ref={Fmt(refRmsDbfs)}dBFS mic={Fmt(micRmsDbfs)}dBFS " +
            $"mode={analysisMode} acoustic={usedAcousticTf} err='{Sanitize(errorSummary)}'");
    }

    public static void Note(string message) => WriteLine("NOTE " + message);

    public static void PolarityResult(
        MeasuredPolarityKind polarity,
        string decisionReason,
        double bestScore,
        double scoreMargin,
        double primarySignedPeak,
        bool hasIrPreview,
        SweepPolaritySourceKind source)
    {
        // The file line carries the score margin and the IR-preview flag, which the shorter
        // ZenveTecDiag summary below leaves out.
        WriteLine(
            $"POLARITY kind={polarity} reason='{Sanitize(decisionReason)}' " +
            $"best={Fmt(bestScore)} margin={Fmt(scoreMargin)} peak={FmtPeak(primarySignedPeak)} " +
            $"irPreview={hasIrPreview} source={source}");

        MineLix.Services.Audio.ZenveTecDiag.Log(
            MineLix.Services.Audio.AudioDiagSeverity.Info,
            $"[Polarity] kind={polarity} reason='{Sanitize(decisionReason)}' " +
            $"best={Fmt(bestScore)} peak={FmtPeak(primarySignedPeak)} source={source}");
    }

    private static void WriteBlock(string title, params string[] fields)
    {
        var sb = new StringBuilder(256);
        // Timestamps are local time with milliseconds and use the same format as WriteLine, so
        // block lines and single lines sort together.
        sb.Append('[').Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture))
            .Append("] === ").Append(title).Append(" === ");
        sb.Append(string.Join(" ", fields));
        WriteRaw(sb.ToString());
    }

    private static void WriteLine(string message)
    {
        WriteRaw("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + "] " + message);
    }

    private static void WriteRaw(string line)
    {
        // The lock covers only the file append. The ZenveTecDiag echo runs outside it.
        lock (Gate)
        {
            // A failed append is ignored. The line is then missing from the file but is still
            // echoed below.
            try
            {
                File.AppendAllText(LogFilePath, line + Environment.NewLine, Encoding.UTF8);
            }
            catch
            {
                // ignore
            }
        }

        try
        {
            MineLix.Services.Audio.ZenveTecDiag.Log(
                MineLix.Services.Audio.AudioDiagSeverity.Info,
                "[OUT-IN-SESSION] " + line);
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Null or non-finite values print as "na". Otherwise the value keeps up to three decimals, for
    /// example 12.34567 gives "12.346".
    /// </summary>
    private static string Fmt(double? v) =>
        v is { } x && double.IsFinite(x) ? x.ToString("0.###", CultureInfo.InvariantCulture) : "na";

    private static string Fmt(double v) => double.IsFinite(v) ? v.ToString("0.###", CultureInfo.InvariantCulture) : "na";

    /// <summary>
    /// Magnitudes below 0.001 switch to scientific form, so they do not round to "0". Example:
    /// 0.00012 gives "1.2E-4".
    /// </summary>
    private static string FmtPeak(double v) =>
        double.IsFinite(v)
            ? (Math.Abs(v) < 0.001 ? v.ToString("0.###E+0", CultureInfo.InvariantCulture) : v.ToString("0.###", CultureInfo.InvariantCulture))
            : "na";

    /// <summary>
    /// Null or whitespace becomes an empty string. CR and LF become spaces, so a message cannot
    /// break a log entry across lines.
    /// </summary>
    private static string Sanitize(string? s) => string.IsNullOrWhiteSpace(s) ? string.Empty : s.Replace('\r', ' ').Replace('\n', ' ').Trim();
}
