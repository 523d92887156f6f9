/*
 * Logs a fixed block of "[SR]"-tagged lines that describe the sample rates and frame counts of a
 * sweep measurement, then logs any rate mismatches it finds. The two public entry points serve a
 * live measurement session and an analysis pass over interleaved capture data. Each one works out
 * its own captured and expected frame counts and passes them to one shared private routine, which
 * writes every line. Nothing is returned and no state is kept, and the mismatch checks only write
 * log lines.
 */
using MineLix.Services.Diagnostics;

namespace MineLix.Services.Measurement;

public static class SweepSampleRateDiagnostics
{
    public static void LogMeasureSession(
        int requestedSampleRateHz,
        int playbackSampleRateHz,
        int captureSampleRateHz,
        SweepQualitySettings settings,
        double sweepDurationSeconds,
        int capturedInterleavedFloats,
        int captureChannels,
        string? playbackDeviceFormat,
        string? captureDeviceFormat)
    {
        // Converts the interleaved float count into frames by dividing by the channel count. For
        // example, 96000 floats over 2 channels gives 48000 frames. Integer division drops a
        // trailing partial frame, and a channel count of zero or less logs 0 instead of dividing
        // by zero.
        var capturedMonoFrames = captureChannels > 0
            ? capturedInterleavedFloats / captureChannels
            : 0;
        // Rounds up a fractional product. For example, 44100 Hz × 0.5 s is 22050 frames, and 44100
        // × 0.00001 = 0.441 becomes 1 frame.
        var expectedMonoFrames = (int)Math.Ceiling(captureSampleRateHz * sweepDurationSeconds);
        LogCore(
            requestedSampleRateHz,
            playbackSampleRateHz,
            captureSampleRateHz,
            settings.SweepSamples,
            sweepDurationSeconds,
            capturedMonoFrames,
            expectedMonoFrames,
            playbackDeviceFormat,
            captureDeviceFormat);
    }

    public static void LogAnalyzeInterleaved(
        int playbackSampleRateHz,
        int captureSampleRateHz,
        double sweepDurationSeconds,
        int referenceMonoSamples,
        int capturedMonoFrames,
        string? playbackDeviceFormat = null,
        string? captureDeviceFormat = null,
        int requestedSampleRateHz = 0,
        int sweepSamples = 0)
    {
        // When sweepSamples is positive, it is used as both the logged sweep length and the
        // expected frame count. With the default of 0, the reference length and a rate × duration
        // estimate are used instead.
        var sweepMonoSamples = sweepSamples > 0 ? sweepSamples : referenceMonoSamples;
        var expectedMonoFrames = sweepSamples > 0
            ? sweepSamples
            : (int)Math.Ceiling(captureSampleRateHz * sweepDurationSeconds);
        LogCore(
            requestedSampleRateHz,
            playbackSampleRateHz,
            captureSampleRateHz,
            sweepMonoSamples,
            sweepDurationSeconds,
            capturedMonoFrames,
            expectedMonoFrames,
            playbackDeviceFormat,
            captureDeviceFormat);
    }

    private static void LogCore(
        int requestedSampleRateHz,
        int playbackSampleRateHz,
        int captureSampleRateHz,
        int sweepSamples,
        double sweepDurationSeconds,
        int capturedFrames,
        int expectedFrames,
        string? playbackDeviceFormat,
        string? captureDeviceFormat)
    {
        // The logged analysis rate is always the capture rate.
        var analysisRate = captureSampleRateHz;

        DiagnosticLog.Measure($"[SR] RequestedSampleRate={requestedSampleRateHz}");
        DiagnosticLog.Measure($"[SR] PlaybackSampleRate={playbackSampleRateHz}");
        DiagnosticLog.Measure($"[SR] CaptureSampleRate={captureSampleRateHz}");
        DiagnosticLog.Measure($"[SR] AnalysisSampleRate={analysisRate}");
        DiagnosticLog.Measure($"[SR] SweepSamples={sweepSamples}");
        DiagnosticLog.Measure($"[SR] SweepDurationSeconds={sweepDurationSeconds:0.######}");
        DiagnosticLog.Measure($"[SR] CapturedFrames={capturedFrames}");
        DiagnosticLog.Measure($"[SR] ExpectedFrames={expectedFrames}");
        // A null format string is logged as an em dash, so the line is always written.
        DiagnosticLog.Measure("[SR] PlaybackDeviceFormat=" + (playbackDeviceFormat ?? "—"));
        DiagnosticLog.Measure("[SR] CaptureDeviceFormat=" + (captureDeviceFormat ?? "—"));

        // Rates within 1 Hz are treated as equal, so 48000 vs 48001 is silent while 44100 vs 48000
        // logs an ERROR. This only logs, and the caller decides whether to stop.
        if (Math.Abs(playbackSampleRateHz - captureSampleRateHz) > 1)
        {
            DiagnosticLog.Measure(
                $"[SR] ERROR playback!=capture ({playbackSampleRateHz} vs {captureSampleRateHz}) — measurement must abort.");
        }

        // Only a requested rate of exactly 44100 or 48000 is checked. Therefore the default
        // requested rate of 0 from LogAnalyzeInterleaved skips this warning and the next one. A
        // device rate of 0 or less is also skipped.
        if ((requestedSampleRateHz is 44100 or 48000)
            && playbackSampleRateHz > 0
            && Math.Abs(requestedSampleRateHz - playbackSampleRateHz) > 1)
        {
            DiagnosticLog.Measure(
                $"[SR] WARN requested={requestedSampleRateHz} playback={playbackSampleRateHz} — UI/driver mismatch.");
        }

        if ((requestedSampleRateHz is 44100 or 48000)
            && captureSampleRateHz > 0
            && Math.Abs(requestedSampleRateHz - captureSampleRateHz) > 1)
        {
            DiagnosticLog.Measure(
                $"[SR] WARN requested={requestedSampleRateHz} capture={captureSampleRateHz} — UI/driver mismatch.");
        }
    }
}
