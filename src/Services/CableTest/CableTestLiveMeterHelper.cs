/*
 * Computes live VU state for a cable test: the OUT side from the reference signal being sent, and
 * the IN side from one channel of the interleaved capture. Evaluate reads levels from both buffers
 * and classifies them through EvaluateLiveOut and EvaluateLiveIn, then returns everything in a
 * Snapshot that LogLiveMeter can write out. IN status goes from Testing to Missing as elapsed time
 * passes, so callers are expected to call Evaluate repeatedly with growing buffers and elapsed
 * time.
 */
using MineLix.Models;
using MineLix.Services.Audio;
using MineLix.Services.CableTest;

namespace MineLix.Services.CableTest;

/// <summary>v1.5.8 — split OUT (REF sent to device) and IN (sweep capture) VU; reuses Output Analyzer meter rules.</summary>
public static class CableTestLiveMeterHelper
{
    public const double OutClipPeakDbFs = -1.0;
    /// <summary>
    /// Below 300 ms a silent input shows Testing; from 500 ms a silent or too-short input shows
    /// Missing.
    /// </summary>
    public const double InitialTestingMs = 300.0;
    public const double MissingAfterMs = 500.0;
    /// <summary>
    /// At least 512 frames are needed before an IN level is measured.
    /// </summary>
    public const int MinLiveSamples = 512;

    /// <summary>
    /// CaptureSamples counts frames per channel, not interleaved floats.
    /// </summary>
    public sealed record Snapshot(
        CableTestSignalChannelStatus OutStatus,
        CableTestSignalChannelStatus InStatus,
        double OutRmsDbFs,
        double OutPeakDbFs,
        double InRmsDbFs,
        double InPeakDbFs,
        int CaptureSamples);

    /// <param name="playbackStarted">True after sweep playback has started (stream may finish briefly).</param>
    public static Snapshot Evaluate(
        ReadOnlySpan<float> referenceMono,
        ReadOnlySpan<float> capturedInterleaved,
        int captureChannels,
        int micChannel,
        double elapsedMs,
        double planLevelDbFs,
        bool playbackStarted)
    {
        // OUT must reflect the REF signal sent to the device — never InputMeter / -120 dB carrier.
        var outRms = referenceMono.Length > 0
            ? CableSweepTestService.ComputeRmsDbFsPublic(referenceMono)
            : double.NaN;
        var outPeak = referenceMono.Length > 0
            ? CableSweepTestService.ComputePeakDbFsPublic(referenceMono)
            : double.NaN;
        var outStatus = EvaluateLiveOut(outRms, outPeak, planLevelDbFs, playbackStarted, referenceMono.Length > 0);

        double inRms = double.NaN;
        double inPeak = double.NaN;
        var sampleCount = 0;
        CableTestSignalChannelStatus inStatus;
        // With no channels or less than one frame, IN can only be Testing or Missing.
        if (captureChannels < 1 || capturedInterleaved.Length < captureChannels)
        {
            inStatus = elapsedMs < MissingAfterMs
                ? CableTestSignalChannelStatus.Testing
                : CableTestSignalChannelStatus.Missing;
        }
        else
        {
            // Frames = floats / channels; for example, 60000 floats in 2 channels give 30000
            // frames.
            sampleCount = capturedInterleaved.Length / captureChannels;
            if (sampleCount < MinLiveSamples)
            {
                inStatus = elapsedMs < MissingAfterMs
                    ? CableTestSignalChannelStatus.Testing
                    : CableTestSignalChannelStatus.Missing;
            }
            else
            {
                // An out-of-range mic index is clamped to a valid channel instead of failing.
                var mic = Math.Clamp(micChannel, 0, captureChannels - 1);
                // Measures only the latest 48000 frames, so with 100000 frames the window starts
                // at frame 52000.
                var window = Math.Min(sampleCount, 48000);
                var start = Math.Max(0, sampleCount - window);
                inRms = ComputeChannelRmsDbFs(capturedInterleaved, captureChannels, mic, start, window);
                inPeak = ComputeChannelPeakDbFs(capturedInterleaved, captureChannels, mic, start, window);
                inStatus = EvaluateLiveIn(inRms, inPeak, planLevelDbFs, elapsedMs);
            }
        }

        return new Snapshot(outStatus, inStatus, outRms, outPeak, inRms, inPeak, sampleCount);
    }

    /// <summary>Mirrors OutputAnalyzerViewModel.EvaluateSignalTrimControl: REF from file is authoritative.</summary>
    public static CableTestSignalChannelStatus EvaluateLiveOut(
        double rmsDbFs,
        double peakDbFs,
        double planLevelDbFs,
        bool playbackStarted,
        bool hasReference)
    {
        // OUT stays Testing until playback has started and a reference exists.
        if (!playbackStarted || !hasReference)
            return CableTestSignalChannelStatus.Testing;
        // Any peak above -1 dBFS is treated as clipping before the shared meter rules run.
        if (double.IsFinite(peakDbFs) && peakDbFs > OutClipPeakDbFs)
            return CableTestSignalChannelStatus.Clipping;

        return CableTestSignalMeterHelper.EvaluateOut(rmsDbFs, peakDbFs, planLevelDbFs);
    }

    /// <summary>Mirrors OutputAnalyzerViewModel.EvaluateSignalInput (IN meter only).</summary>
    public static CableTestSignalChannelStatus EvaluateLiveIn(
        double rmsDbFs,
        double peakDbFs,
        double planLevelDbFs,
        double elapsedMs)
    {
        // Silence is either non-finite or below -60 dBFS, and it never counts as missing during
        // the first 300 ms.
        if (elapsedMs < InitialTestingMs && (!double.IsFinite(rmsDbFs) || rmsDbFs < -60.0))
            return CableTestSignalChannelStatus.Testing;
        if (!double.IsFinite(rmsDbFs) || rmsDbFs < -60.0)
            return elapsedMs < MissingAfterMs ? CableTestSignalChannelStatus.Testing : CableTestSignalChannelStatus.Missing;
        // IN clips at -3 dBFS, a stricter limit than OUT's -1 dBFS.
        if (double.IsFinite(peakDbFs) && peakDbFs > -3.0)
            return CableTestSignalChannelStatus.Clipping;
        // For example, a plan level of -12 dBFS gives a threshold of -32, so an RMS of -35 reads
        // as Low.
        var weakThreshold = planLevelDbFs - 20.0;
        return rmsDbFs < weakThreshold ? CableTestSignalChannelStatus.Low : CableTestSignalChannelStatus.Good;
    }

    public static void LogLiveMeter(
        CableTestSignalChannelStatus outStatus,
        CableTestSignalChannelStatus inStatus,
        Snapshot snap)
    {
        Diagnostics.DiagnosticLog.CableTest(
            $"live_meter out={outStatus} in={inStatus} samples={snap.CaptureSamples} "
            + $"inRms={(double.IsFinite(snap.InRmsDbFs) ? snap.InRmsDbFs : double.NaN):F1} "
            + $"inPeak={(double.IsFinite(snap.InPeakDbFs) ? snap.InPeakDbFs : double.NaN):F1}");
    }

    /// <summary>
    /// Slices the frame window out of the interleaved buffer; the window always fits, because start
    /// plus length never exceeds the frame count.
    /// </summary>
    private static double ComputeChannelRmsDbFs(
        ReadOnlySpan<float> interleaved,
        int channels,
        int channel,
        int startFrame,
        int frameCount)
    {
        var rms = InputChannelLevelHelper.ComputeRmsLinear(
            interleaved.Slice(startFrame * channels, frameCount * channels),
            channels,
            channel);
        return InputChannelLevelHelper.LinearToDbfs(rms);
    }

    private static double ComputeChannelPeakDbFs(
        ReadOnlySpan<float> interleaved,
        int channels,
        int channel,
        int startFrame,
        int frameCount)
    {
        var peak = InputChannelLevelHelper.ComputePeakAbs(
            interleaved.Slice(startFrame * channels, frameCount * channels),
            channels,
            channel);
        // Peaks at or below 1e-12 map to negative infinity instead of taking the log of zero.
        return peak <= 1e-12f ? double.NegativeInfinity : 20.0 * Math.Log10(peak);
    }
}
