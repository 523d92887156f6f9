/*
 * Turns double arrays and bool masks into byte blobs and back. Each double is stored as 8
 * little-endian bytes and each bool as one byte of 0 or 1, optionally wrapped in raw Deflate. No
 * header records the length or whether the data is compressed. The decoders therefore need the
 * element count and the compressed flag from the caller, and both must match what the encoder
 * used. A size mismatch after decompression throws InvalidDataException.
 */
using System.IO;
using System.Buffers.Binary;
using System.IO.Compression;

namespace MineLix.Services.MeasurementPackage;

public static class GalbevelMeasurementBinaryCodec
{
    /// <summary>
    /// Names the byte layout that EncodeArray writes.
    /// </summary>
    public const string PrecisionLabel = "float64-le";

    public static byte[] EncodeArray(double[] values, bool compress = true)
    {
        // The checked multiplication throws OverflowException for arrays longer than int.MaxValue
        // / 8, instead of allocating a wrapped size.
        var raw = new byte[checked(values.Length * 8)];
        for (var i = 0; i < values.Length; i++)
            BinaryPrimitives.WriteDoubleLittleEndian(raw.AsSpan(i * 8), values[i]);

        if (!compress)
            return raw;

        using var ms = new MemoryStream();
        // The Deflate stream is disposed in this inner block before ToArray, which flushes its
        // final compressed bytes. leaveOpen keeps the memory stream usable afterwards.
        using (var deflate = new DeflateStream(ms, CompressionLevel.Optimal, leaveOpen: true))
            deflate.Write(raw);
        return ms.ToArray();
    }

    public static double[] DecodeArray(ReadOnlySpan<byte> compressedOrRaw, int expectedLength, bool compressed = true)
    {
        byte[] raw;
        if (compressed)
        {
            using var input = new MemoryStream(compressedOrRaw.ToArray());
            using var deflate = new DeflateStream(input, CompressionMode.Decompress);
            using var output = new MemoryStream();
            deflate.CopyTo(output);
            raw = output.ToArray();
        }
        else
        {
            raw = compressedOrRaw.ToArray();
        }

        // The decoded length must be exactly eight bytes per element. For example, expectedLength
        // 3 needs 24 bytes, and 23 or 25 bytes throw.
        if (raw.Length != expectedLength * 8)
            throw new InvalidDataException($"Array byte length mismatch: got {raw.Length}, expected {expectedLength * 8}.");

        var result = new double[expectedLength];
        for (var i = 0; i < expectedLength; i++)
            result[i] = BinaryPrimitives.ReadDoubleLittleEndian(raw.AsSpan(i * 8));
        return result;
    }

    public static byte[] EncodeBoolMask(bool[] mask, bool compress = true)
    {
        // A null or empty mask becomes an empty array whatever compress is set to. DecodeBoolMask
        // maps empty data back to an empty mask.
        if (mask == null || mask.Length == 0)
            return Array.Empty<byte>();

        var raw = new byte[mask.Length];
        for (var i = 0; i < mask.Length; i++)
            raw[i] = mask[i] ? (byte)1 : (byte)0;

        if (!compress)
            return raw;

        using var ms = new MemoryStream();
        using (var deflate = new DeflateStream(ms, CompressionLevel.Optimal, leaveOpen: true))
            deflate.Write(raw);
        return ms.ToArray();
    }

    public static bool[] DecodeBoolMask(ReadOnlySpan<byte> data, int expectedLength, bool compressed = true)
    {
        // This returns an empty mask without any length check. That includes a positive
        // expectedLength paired with empty data.
        if (expectedLength <= 0 || data.Length == 0)
            return Array.Empty<bool>();

        byte[] raw;
        if (compressed)
        {
            using var input = new MemoryStream(data.ToArray());
            using var deflate = new DeflateStream(input, CompressionMode.Decompress);
            using var output = new MemoryStream();
            deflate.CopyTo(output);
            raw = output.ToArray();
        }
        else
        {
            raw = data.ToArray();
        }

        if (raw.Length != expectedLength)
            throw new InvalidDataException("Validity mask length mismatch.");

        var result = new bool[expectedLength];
        // Any nonzero byte reads as true, not just 1.
        for (var i = 0; i < expectedLength; i++)
            result[i] = raw[i] != 0;
        return result;
    }
}
