/*
 * Packs a finished sweep capture into a DebugCaptureBundle and writes it out as WAV and CSV files.
 * BuildBundle copies the capture first and generates a mono reference sweep only when none was
 * supplied. BuildBundleFromCaptureCopy keeps the caller's array as it is. The writers choose a
 * layout from the reference source. When an external input channel is the reference and there are
 * at least two channels, only the ref and mic channels are written, as a stereo pair or as two CSV
 * columns. Otherwise the WAV keeps every channel and the CSV holds the mic channel alone. All WAV
 * output is IEEE float.
 */
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using NAudio.Wave;
using MineLix.Models;
using MineLix.Services.Audio;

namespace MineLix.Services.Measurement;

/// <summary>Export raw capture and companion files for offline AutoEQ analysis.</summary>
public static class SweepRawCaptureExportService
{
    /// <summary>
    /// Interleaved holds frames of Channels samples each. RefChannelIndex and MicChannelIndex
    /// select channels within each frame.
    /// </summary>
    public sealed record DebugCaptureBundle(
        float[] Interleaved,
        int Channels,
        int SampleRate,
        float[]? GeneratedSweepMono,
        SweepReferenceSourceKind ReferenceSource,
        int RefChannelIndex,
        int MicChannelIndex);

    public static DebugCaptureBundle BuildBundle(
        IReadOnlyList<float> captureInterleaved,
        int captureChannels,
        int sampleRate,
        double sweepDurationSeconds,
        int playbackChannels,
        SignalGeneratorService signalGenerator,
        SweepReferenceSourceKind referenceSource,
        int refChannelIndex,
        int micChannelIndex,
        float[]? precomputedGeneratedSweepMono = null)
    {
        // Materialize always makes a new array, so the bundle does not share storage with the
        // caller's list.
        var materialized = Materialize(captureInterleaved);
        // A precomputed sweep takes priority. Otherwise a reference is rebuilt from the sweep
        // duration and sample rate alone.
        var genMono = precomputedGeneratedSweepMono
                      ?? GenerateFallbackMono(signalGenerator, sweepDurationSeconds, sampleRate);
        return BuildBundleCore(materialized, captureChannels, sampleRate, referenceSource, refChannelIndex,
            micChannelIndex,
            genMono);
    }

    /// <summary>
    /// No copy is made here, so the bundle keeps the caller's array, and later writes to that array
    /// show up in the exports.
    /// </summary>
    public static DebugCaptureBundle BuildBundleFromCaptureCopy(
        float[] captureInterleavedCopy,
        int captureChannels,
        int sampleRate,
        SweepReferenceSourceKind referenceSource,
        int refChannelIndex,
        int micChannelIndex,
        float[] precomputedGeneratedSweepMono) =>
        BuildBundleCore(captureInterleavedCopy, captureChannels, sampleRate, referenceSource, refChannelIndex,
            micChannelIndex,
            precomputedGeneratedSweepMono);

    private static DebugCaptureBundle BuildBundleCore(
        float[] interleaved,
        int captureChannels,
        int sampleRate,
        SweepReferenceSourceKind referenceSource,
        int refChannelIndex,
        int micChannelIndex,
        float[]? genMono) =>
        new(interleaved, captureChannels, sampleRate, genMono, referenceSource, refChannelIndex, micChannelIndex);

    private static float[] GenerateFallbackMono(SignalGeneratorService signalGenerator, double sweepDurationSeconds,
        int sampleRate)
    {
        var settings = SweepPlaybackReferenceGenerator.ResolveSettings(null, sweepDurationSeconds, sampleRate);
        return SweepPlaybackReferenceGenerator.GenerateMonoReference(signalGenerator, settings, sampleRate, null, null);
    }

    public static void WriteCaptureWav(DebugCaptureBundle bundle, string path)
    {
        if (bundle.ReferenceSource == SweepReferenceSourceKind.ExternalInputChannel && bundle.Channels >= 2)
        {
            // Output is sized from the frame count. If an extracted channel is shorter, frameLimit
            // stops the loop and the remaining stereo samples stay zero. For example, 300 samples
            // over 3 channels give 100 frames and a 200-sample stereo buffer, with ref on the left
            // and mic on the right.
            var frames = InterleavedAudioDownmix.FrameCount(bundle.Interleaved.Length, bundle.Channels);
            var refCh = InterleavedAudioDownmix.ExtractChannel(bundle.Interleaved, bundle.Channels,
                bundle.RefChannelIndex);
            var micCh = InterleavedAudioDownmix.ExtractChannel(bundle.Interleaved, bundle.Channels, bundle.MicChannelIndex);
            var stereo = new float[frames * 2];
            var frameLimit = Math.Min(frames, Math.Min(refCh.Length, micCh.Length));
            for (var i = 0; i < frameLimit; i++)
            {
                stereo[i * 2] = refCh[i];
                stereo[i * 2 + 1] = micCh[i];
            }

            WriteFloatWav(path, stereo, 2, bundle.SampleRate);
            return;
        }

        // Math.Max keeps the format at one channel or more when Channels is zero.
        WriteFloatWav(path, bundle.Interleaved, Math.Max(1, bundle.Channels), bundle.SampleRate);
    }

    public static void WriteCaptureCsv(DebugCaptureBundle bundle, string path)
    {
        var sb = new StringBuilder();
        // The header always names three columns, even when the ref column stays empty.
        sb.AppendLine("sample_index,ref,mic");
        if (bundle.ReferenceSource == SweepReferenceSourceKind.ExternalInputChannel && bundle.Channels >= 2)
        {
            var frames = InterleavedAudioDownmix.FrameCount(bundle.Interleaved.Length, bundle.Channels);
            var refCh = InterleavedAudioDownmix.ExtractChannel(bundle.Interleaved, bundle.Channels,
                bundle.RefChannelIndex);
            var micCh = InterleavedAudioDownmix.ExtractChannel(bundle.Interleaved, bundle.Channels, bundle.MicChannelIndex);
            var frameLimit = Math.Min(frames, Math.Min(refCh.Length, micCh.Length));
            for (var i = 0; i < frameLimit; i++)
            {
                sb.Append(i.ToString(CultureInfo.InvariantCulture));
                sb.Append(',');
                // The "R" format round-trips, so each value parses back to the same float, and the
                // invariant culture keeps the decimal point from clashing with the comma
                // separator.
                sb.Append(refCh[i].ToString("R", CultureInfo.InvariantCulture));
                sb.Append(',');
                sb.AppendLine(micCh[i].ToString("R", CultureInfo.InvariantCulture));
            }
        }
        else
        {
            // The mic index is clamped into range, so an out-of-range index reads the nearest
            // valid channel. The ref field is left blank by the ",," separator.
            var micCh = InterleavedAudioDownmix.ExtractChannel(bundle.Interleaved, Math.Max(1, bundle.Channels),
                Math.Clamp(bundle.MicChannelIndex, 0, Math.Max(0, bundle.Channels - 1)));
            for (var i = 0; i < micCh.Length; i++)
            {
                sb.Append(i.ToString(CultureInfo.InvariantCulture));
                sb.Append(",,");
                sb.AppendLine(micCh[i].ToString("R", CultureInfo.InvariantCulture));
            }
        }

        // Overwrites any existing file at the path.
        File.WriteAllText(path, sb.ToString());
    }

    public static void WriteGeneratedSweepWav(DebugCaptureBundle bundle, string path)
    {
        // A missing or empty sweep throws instead of writing an empty file.
        if (bundle.GeneratedSweepMono is not { Length: > 0 })
            throw new InvalidOperationException("No generated sweep mono available.");

        WriteFloatWav(path, bundle.GeneratedSweepMono, 1, bundle.SampleRate);
    }

    public static void WriteFloatWav(string path, IReadOnlyList<float> samples, int channels, int sampleRate)
    {
        var fmt = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, channels);
        using var writer = new WaveFileWriter(path, fmt);
        // The list is copied into an array so MemoryMarshal can view it as a span. AsBytes
        // reinterprets the floats as raw bytes without conversion, and ToArray makes the byte copy
        // that the writer takes.
        var copy = new float[samples.Count];
        for (var i = 0; i < samples.Count; i++)
            copy[i] = samples[i];
        ReadOnlySpan<float> span = copy;
        var bytes = MemoryMarshal.AsBytes(span).ToArray();
        // Disposing the writer at the end of the method finalizes the WAV header lengths.
        writer.Write(bytes, 0, bytes.Length);
    }

    private static float[] Materialize(IReadOnlyList<float> captureInterleaved) =>
        captureInterleaved is float[] array ? (float[])array.Clone() : captureInterleaved.ToArray();
}
