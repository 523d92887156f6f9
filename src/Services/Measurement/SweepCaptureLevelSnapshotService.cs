/*
 * Measures the capture levels of a finished sweep. The mic channel is pulled out of the
 * interleaved capture, and a 480-sample RMS envelope finds where the sweep is active. RMS and peak
 * are then measured inside that window and RMS over the whole mic buffer. For an external
 * reference input, the reference channel is measured over the same window. Early failures return a
 * snapshot that keeps only the basic metadata and a reason, while reference-side failures keep the
 * mic figures through PartialMic. The formatting helpers turn the linear values into dBFS text and
 * short status tags.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using MineLix.Models;
using MineLix.Services.Audio;
using MineLix.Services.Diagnostics;

namespace MineLix.Services.Measurement;

public static class SweepCaptureLevelSnapshotService
{
    /// <summary>
    /// Envelope frame size in samples, used both for the short-buffer check and as the step of the
    /// active-window search.
    /// </summary>
    private const int EnvelopeHopSamples = 480;

    public static SweepCaptureLevelSnapshot TryCompute(
        IReadOnlyList<float> captureInterleaved,
        int captureChannels,
        int sampleRate,
        double sweepDurationSeconds,
        SweepReferenceSourceKind referenceSource,
        int refChannelIndex,
        int micChannelIndex)
    {
        var baseMeta = new SweepCaptureLevelSnapshot
        {
            CaptureChannels = captureChannels,
            InterleavedSampleCount = captureInterleaved.Count,
            SampleRate = sampleRate,
            IsInternalReference = referenceSource == SweepReferenceSourceKind.InternalSoftware
        };

        // The minimum is 64 frames per channel but never under 128 samples: 2 channels need 128
        // and 4 channels need 256.
        if (captureInterleaved.Count < Math.Max(captureChannels * 64, 128))
            return Fail(baseMeta, "Capture snapshot unavailable: buffer too short");

        if (sampleRate <= 0 || captureChannels < 1)
            return Fail(baseMeta, "Capture snapshot unavailable: invalid sample rate or channel count");

        // List and array inputs are read through a span without copying, and other lists are
        // copied with ToArray. The list must not change while the span is in use.
        ReadOnlySpan<float> cap = captureInterleaved is List<float> cl
            ? CollectionsMarshal.AsSpan(cl)
            : captureInterleaved is float[] arr
                ? arr.AsSpan()
                : captureInterleaved.ToArray();

        float[] mic;
        try
        {
            // The unsigned comparison also rejects negative indices, because a negative int turns
            // into a very large uint.
            if ((uint)micChannelIndex >= (uint)captureChannels)
                return Fail(baseMeta, "Capture snapshot unavailable: channel extraction failed (mic index)");
            mic = InterleavedAudioDownmix.ExtractChannel(cap, captureChannels, micChannelIndex);
        }
        catch
        {
            return Fail(baseMeta, "Capture snapshot unavailable: channel extraction failed");
        }

        if (mic.Length < 64)
            return Fail(baseMeta, "Capture snapshot unavailable: no mic frames");

        // The window comes from the mic alone and is later reused for the reference channel, so
        // both levels cover the same samples.
        var (activeStart, activeLen) = FindActiveWindow(mic, sampleRate, sweepDurationSeconds);
        if (activeLen < 64)
            return Fail(baseMeta, "Capture snapshot unavailable: no active window detected");

        var micSeg = mic.AsSpan(activeStart, activeLen);
        var micRms = Rms(micSeg);
        var micPeak = PeakAbs(micSeg);
        var micFullRms = Rms(mic);

        double? refFull;
        double refRms = 0, refPeak = 0;

        if (referenceSource == SweepReferenceSourceKind.ExternalInputChannel)
        {
            if (captureChannels < 2)
                return PartialMic(baseMeta, activeStart, activeLen, micRms, micPeak, micFullRms,
                    "Capture snapshot unavailable: external REF needs ≥ 2 channels");

            if ((uint)refChannelIndex >= (uint)captureChannels || refChannelIndex == micChannelIndex)
                return PartialMic(baseMeta, activeStart, activeLen, micRms, micPeak, micFullRms,
                    "Capture snapshot unavailable: channel extraction failed (ref index)");

            float[] refCh;
            try
            {
                refCh = InterleavedAudioDownmix.ExtractChannel(cap, captureChannels, refChannelIndex);
            }
            catch
            {
                return PartialMic(baseMeta, activeStart, activeLen, micRms, micPeak, micFullRms,
                    "Capture snapshot unavailable: channel extraction failed (ref)");
            }

            // The window is cut short if the reference channel is shorter than the mic window end.
            var refEnd = Math.Min(activeStart + activeLen, refCh.Length);
            var refLen = Math.Max(0, refEnd - activeStart);
            if (refLen < 64)
                return PartialMic(baseMeta, activeStart, activeLen, micRms, micPeak, micFullRms,
                    "Capture snapshot unavailable: ref active window too short");

            var refSeg = refCh.AsSpan(activeStart, refLen);
            refRms = Rms(refSeg);
            refPeak = PeakAbs(refSeg);
            refFull = Rms(refCh);
        }
        else
            refFull = null;

        // With no external reference, refRms and refPeak stay 0 and FullBufferRefRmsLinear stays
        // null.
        return new SweepCaptureLevelSnapshot
        {
            Success = true,
            IsInternalReference = referenceSource == SweepReferenceSourceKind.InternalSoftware,
            CaptureChannels = captureChannels,
            InterleavedSampleCount = captureInterleaved.Count,
            SampleRate = sampleRate,
            ActiveWindowStartSample = activeStart,
            ActiveWindowLengthSamples = activeLen,
            RefRmsLinear = refRms,
            RefPeakLinear = refPeak,
            MicRmsLinear = micRms,
            MicPeakLinear = micPeak,
            FullBufferRefRmsLinear = refFull,
            FullBufferMicRmsLinear = micFullRms
        };
    }

    private static SweepCaptureLevelSnapshot Fail(SweepCaptureLevelSnapshot baseMeta, string reason) =>
        new()
        {
            CaptureChannels = baseMeta.CaptureChannels,
            InterleavedSampleCount = baseMeta.InterleavedSampleCount,
            SampleRate = baseMeta.SampleRate,
            IsInternalReference = baseMeta.IsInternalReference,
            UnavailableReason = reason
        };

    private static SweepCaptureLevelSnapshot PartialMic(
        SweepCaptureLevelSnapshot baseMeta,
        int activeStart,
        int activeLen,
        double micRms,
        double micPeak,
        double micFullRms,
        string reason) =>
        new()
        {
            CaptureChannels = baseMeta.CaptureChannels,
            InterleavedSampleCount = baseMeta.InterleavedSampleCount,
            SampleRate = baseMeta.SampleRate,
            IsInternalReference = baseMeta.IsInternalReference,
            ActiveWindowStartSample = activeStart,
            ActiveWindowLengthSamples = activeLen,
            MicRmsLinear = micRms,
            MicPeakLinear = micPeak,
            FullBufferMicRmsLinear = micFullRms,
            UnavailableReason = reason
        };

    /// <summary>
    /// Finds the loudest 480-sample frame, walks back while the earlier frames stay at or above 10%
    /// of its RMS, and takes the window length from the sweep duration. For example, with n = 48000
    /// at 48 kHz and the loudest frame at 40, if frame 37 is quiet the start is frame 38 = sample
    /// 18240. A 0.5 s sweep then gives 24000 samples, which lies within the clamp of 480 to 29760.
    /// </summary>
    internal static (int Start, int Length) FindActiveWindow(ReadOnlySpan<float> micMono, int sampleRate,
        double sweepDurationSeconds)
    {
        var n = micMono.Length;
        if (n < EnvelopeHopSamples)
            return (0, 0);

        var hop = EnvelopeHopSamples;
        // Rounds up, so a partial last frame is also scored. For example, 1000 samples make 3
        // frames.
        var frameCount = (n + hop - 1) / hop;
        var maxRms = 0.0;
        var maxFrame = 0;
        for (var f = 0; f < frameCount; f++)
        {
            var start = f * hop;
            var end = Math.Min(start + hop, n);
            var rms = Rms(micMono.Slice(start, end - start));
            if (rms > maxRms)
            {
                maxRms = rms;
                maxFrame = f;
            }
        }

        // A near-silent buffer returns an empty window, which TryCompute reports as no active
        // window.
        if (maxRms < 1e-7)
            return (0, 0);

        var thr = maxRms * 0.10;
        var start0 = maxFrame;
        while (start0 > 0)
        {
            var prev = (start0 - 1) * hop;
            var len = Math.Min(start0 * hop, n) - prev;
            if (Rms(micMono.Slice(prev, len)) < thr)
                break;
            start0--;
        }

        var winStart = start0 * hop;
        // When the duration is 0.1 s or less, the window is whatever follows the start, capped at
        // 3 seconds of samples.
        var winLen = sweepDurationSeconds > 0.1
            ? (int)Math.Round(sweepDurationSeconds * sampleRate)
            : Math.Min(n - winStart, sampleRate * 3);
        // Keeps the window inside the buffer and at least one hop long when that much remains.
        winLen = Math.Clamp(winLen, Math.Min(hop, n - winStart), n - winStart);
        return (winStart, winLen);
    }

    /// <summary>
    /// Squares are summed in double and divided by the count. For example, [0.5, -0.5] gives
    /// sqrt(0.25) = 0.5. An empty span gives 0.
    /// </summary>
    internal static double Rms(ReadOnlySpan<float> s)
    {
        if (s.IsEmpty)
            return 0;
        double acc = 0;
        for (var i = 0; i < s.Length; i++)
            acc += s[i] * s[i];
        return Math.Sqrt(acc / s.Length);
    }

    /// <summary>
    /// Returns 0 for an empty span or for all-zero samples.
    /// </summary>
    internal static double PeakAbs(ReadOnlySpan<float> s)
    {
        double peak = 0;
        for (var i = 0; i < s.Length; i++)
        {
            var a = Math.Abs(s[i]);
            if (a > peak)
                peak = a;
        }

        return peak;
    }

    /// <summary>
    /// Converts a linear amplitude to dBFS with one decimal place and invariant culture, so 0.5
    /// becomes "-6.0". Zero, negative and non-finite inputs give a dash.
    /// </summary>
    public static string FormatLinearDbfs(double linear)
    {
        if (linear <= 0 || !double.IsFinite(linear))
            return "—";
        return (20 * Math.Log10(linear)).ToString("0.0", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// An internal reference always tags as "INT" before any level is checked. Otherwise the RMS in
    /// dB and the peak go to the cold classifier, and its band maps to MISS, LOW, OK, HOT or CLIP.
    /// </summary>
    public static string ClassifyStatusTag(bool isInternalRef, double rmsLinear, double peakLinear)
    {
        if (isInternalRef)
            return "INT";
        if (rmsLinear <= 0 || !double.IsFinite(rmsLinear))
            return "MISS";

        var db = 20 * Math.Log10(rmsLinear);
        var band = LiveSignalClassifier.ClassifyCold(db, (float)peakLinear);
        return band switch
        {
            LiveSignalBand.NoSignal => "MISS",
            LiveSignalBand.Low => "LOW",
            LiveSignalBand.Good => "OK",
            LiveSignalBand.High => "HOT",
            LiveSignalBand.Clip => "CLIP",
            _ => "—"
        };
    }
}
