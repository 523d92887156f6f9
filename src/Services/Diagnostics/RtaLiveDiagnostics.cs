/*
 * Logs the live RTA stages (start request, capture levels, FFT summary, chart state) with a
 * throttle for each stage, and keeps one user-facing message string that those stages set and
 * clear. BeginSession resets the generation, the message and every throttle timestamp. Each
 * Log*Throttled method writes at most one line per interval and updates the message only on calls
 * that get past the throttle. The stages hand the message back and forth: each hint is compared
 * ordinally against its own literal, so the FFT and chart stages clear only the hint they set. The
 * capture stage, when it sees signal, clears whatever message is showing.
 */
using System;
using System.Globalization;

namespace MineLix.Services.Diagnostics;

/// <summary>Structured throttled logging for Live RTA pipeline (request → capture → FFT → chart).</summary>
public static class RtaLiveDiagnostics
{
    /// <summary>
    /// Minimum gaps in milliseconds, measured as differences of Environment.TickCount64.
    /// </summary>
    private const int CapLogIntervalMs = 300;
    private const int FftLogIntervalMs = 400;
    private const int ChartLogIntervalMs = 400;

    private static long _lastCapLogTicks;
    private static long _lastFftLogTicks;
    private static long _lastChartLogTicks;
    /// <summary>
    /// Stamped into every capture, FFT and chart line so that lines from different sessions can be
    /// told apart.
    /// </summary>
    private static int _generation;
    private static string _userMessageVi = string.Empty;

    public static string UserMessageVi => _userMessageVi;

    /// <summary>
    /// Zeroing the timestamps lets the first call of each stage log at once, because now minus zero
    /// is larger than every interval.
    /// </summary>
    public static void BeginSession(int generation)
    {
        _generation = generation;
        _userMessageVi = string.Empty;
        _lastCapLogTicks = 0;
        _lastFftLogTicks = 0;
        _lastChartLogTicks = 0;
    }

    public static void LogStartRequest(
        string mode,
        Models.Audio.IoRoutingSnapshot? snapshot,
        string driver,
        bool inputStart,
        string? reason)
    {
        // A null snapshot logs applyGen 0 and channel index -1.
        int applyGen = snapshot?.ApplyGeneration ?? 0;
        int mic = snapshot?.MicInputChannelIndex ?? -1;
        int refCh = snapshot?.RefInputChannelIndex ?? -1;
        DiagnosticLog.RtaLive(
            $"request_start mode={mode} applyGen={applyGen} micIn={mic} refIn={refCh} driver=\"{driver ?? "—"}\"");
        DiagnosticLog.RtaLive(
            "inputStart=" + inputStart.ToString().ToLowerInvariant() + " reason=" + reason);

        // Only a blocked start that has a reason replaces the message. A successful start leaves
        // any earlier message in place.
        if (!inputStart && !string.IsNullOrWhiteSpace(reason))
        {
            _userMessageVi = MapBlockReasonVi(reason);
        }
    }

    public static void LogCaptureThrottled(
        int frames,
        int channels,
        double micPeakDb,
        double micRmsDb,
        double refPeakDb,
        double refRmsDb)
    {
        long now = Environment.TickCount64;
        // A throttled call returns before it touches the message, so the no-signal hint changes at
        // most once every 300 ms.
        if (now - _lastCapLogTicks < CapLogIntervalMs)
        {
            return;
        }

        _lastCapLogTicks = now;
        DiagnosticLog.RtaCap(
            $"gen={_generation} frames={frames} channels={channels} " +
            $"micPeak={FmtDb(micPeakDb)} micRms={FmtDb(micRmsDb)} " +
            $"refPeak={FmtDb(refPeakDb)} refRms={FmtDb(refRmsDb)}");

        // When the mic has signal, this branch clears any message, including hints set by the
        // request, FFT or chart stages.
        if (!HasSignal(micPeakDb, micRmsDb))
        {
            _userMessageVi = "Live RTA không nhận được tín hiệu MIC — kiểm tra applied routing hoặc ASIO input.";
        }
        else
        {
            _userMessageVi = string.Empty;
        }
    }

    public static void LogFftThrottled(
        int inputFrames,
        int fftSize,
        int bins,
        double peakFreqHz,
        double peakDb,
        double avgDb,
        int curvePoints,
        bool hasSignal)
    {
        long now = Environment.TickCount64;
        if (now - _lastFftLogTicks < FftLogIntervalMs)
        {
            return;
        }

        _lastFftLogTicks = now;
        DiagnosticLog.RtaFft(
            $"gen={_generation} inputFrames={inputFrames} fftSize={fftSize} bins={bins} " +
            $"peakFreq={peakFreqHz:0} peakDb={FmtDb(peakDb)} avgDb={FmtDb(avgDb)} curvePoints={curvePoints}");

        // The FFT hint is cleared only when it is the exact message currently shown, so a hint
        // from another stage survives a good FFT frame.
        if (hasSignal && curvePoints <= 0)
        {
            _userMessageVi = "RTA capture có tín hiệu nhưng FFT không chạy.";
        }
        else if (hasSignal && curvePoints > 0 &&
                 string.Equals(_userMessageVi, "RTA capture có tín hiệu nhưng FFT không chạy.", StringComparison.Ordinal))
        {
            _userMessageVi = string.Empty;
        }
    }

    public static void LogChartThrottled(int points, bool visible, long lastUpdateMs)
    {
        long now = Environment.TickCount64;
        if (now - _lastChartLogTicks < ChartLogIntervalMs)
        {
            return;
        }

        _lastChartLogTicks = now;
        DiagnosticLog.RtaChart(
            $"gen={_generation} points={points} visible={visible.ToString().ToLowerInvariant()} lastUpdateMs={lastUpdateMs}");

        // Nothing in this method clears the chart hint. NoteChartUpdated clears it, and so does a
        // capture frame that has signal.
        if (points > 0 && !visible)
        {
            _userMessageVi = "RTA FFT có dữ liệu nhưng chart không cập nhật.";
        }
    }

    /// <summary>Clear stale chart hint when the chart reports an updated curve.</summary>
    public static void NoteChartUpdated(int points, bool visible)
    {
        // This check has no throttle, so a chart update clears the hint as soon as it is reported.
        if (points > 0 && visible &&
            string.Equals(_userMessageVi, "RTA FFT có dữ liệu nhưng chart không cập nhật.", StringComparison.Ordinal))
        {
            _userMessageVi = string.Empty;
        }
    }

    private static bool HasSignal(double peakDb, double rmsDb)
    {
        // A value counts only when it is finite and above -60 dB, and either peak or RMS is
        // enough. Example: peak -70 with RMS -55 returns true.
        return (double.IsFinite(peakDb) && peakDb > -60.0) || (double.IsFinite(rmsDb) && rmsDb > -60.0);
    }

    /// <summary>
    /// Any reason that is not listed falls back to the same no-MIC-signal text that the capture
    /// stage uses.
    /// </summary>
    private static string MapBlockReasonVi(string reason) => reason switch
    {
        "apply_routing_required" or "committed_routing_snapshot_missing" =>
            "Live RTA cần Apply Routing trong I-O Config trước.",
        "asio_output_required" => "Live RTA ASIO cần chọn output cùng driver.",
        "asio_driver_mismatch" => "Live RTA ASIO: input/output phải cùng driver.",
        _ => "Live RTA không nhận được tín hiệu MIC — kiểm tra applied routing hoặc ASIO input.",
    };

    private static string FmtDb(double db)
    {
        // NaN and +infinity also print as "-inf". Invariant culture keeps "." as the decimal
        // separator, for example -12.0.
        return double.IsFinite(db) ? db.ToString("0.0", CultureInfo.InvariantCulture) : "-inf";
    }
}
