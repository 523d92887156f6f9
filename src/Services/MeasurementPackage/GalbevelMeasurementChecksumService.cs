/*
 * Computes a SHA-256 digest of a byte span or a stream and returns it as 64 lowercase hex
 * characters. The stream overload hashes from the stream's current position to its end.
 */
using System.IO;
using System.Security.Cryptography;

namespace MineLix.Services.MeasurementPackage;

public static class GalbevelMeasurementChecksumService
{
    public static string Sha256Hex(ReadOnlySpan<byte> data)
    {
        // SHA-256 digests are 32 bytes, so the buffer lives on the stack.
        Span<byte> hash = stackalloc byte[32];
        SHA256.HashData(data, hash);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    public static string Sha256Hex(Stream stream)
    {
        using var sha = SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(stream)).ToLowerInvariant();
    }
}
