/*
 * Carries one captured buffer to event handlers in two forms: the raw bytes with their format, and
 * the same audio converted to interleaved floats.
 */
using NAudio.Wave;

namespace MineLix.Services.Audio;

public sealed class AudioBufferEventArgs : EventArgs
{
    /// <summary>
    /// The arrays are stored as given, not copied. BytesRecorded and FloatSampleCount mark how much
    /// of each array holds valid data.
    /// </summary>
    public AudioBufferEventArgs(
        byte[] rawBytes,
        int bytesRecorded,
        WaveFormat waveFormat,
        float[] interleavedFloat,
        int floatSampleCount)
    {
        RawBytes = rawBytes;
        BytesRecorded = bytesRecorded;
        WaveFormat = waveFormat;
        InterleavedFloat = interleavedFloat;
        FloatSampleCount = floatSampleCount;
    }

    public byte[] RawBytes { get; }

    public int BytesRecorded { get; }

    public WaveFormat WaveFormat { get; }

    public float[] InterleavedFloat { get; }

    public int FloatSampleCount { get; }
}
