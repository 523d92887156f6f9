/*
 * Converts raw interleaved PCM bytes (16-bit, packed 24-bit, 32-bit integer, or 32-bit float) into
 * float samples. Each method converts only as many whole samples as both the source and the
 * destination can hold, and leaves the rest of dst untouched.
 */
using System;
using System.Buffers.Binary;
using System.Runtime.InteropServices;

namespace MineLix.Services.Audio;

/// <summary>Shared PCM-to-float conversion for capture read loops.</summary>
public static class PcmFloatConverters
{
    public const float Pcm16Scale = 1f / 32768f;
    public const float Pcm24Scale = 1f / 8388608f;
    public const float Pcm32Scale = 1f / 2147483648f;

    public static void ConvertPcm16InterleavedToFloat(ReadOnlySpan<byte> raw, Span<float> dst)
    {
        var count = Math.Min(raw.Length / 2, dst.Length);
        for (var i = 0; i < count; i++)
        {
            var lo = raw[i * 2];
            var hi = raw[i * 2 + 1];
            // The two little-endian bytes are combined and the short cast restores the sign. For
            // example, bytes 0x00 and 0x80 give -32768, which scales to exactly -1.0.
            var sample = (short)(lo | (hi << 8));
            dst[i] = sample * Pcm16Scale;
        }
    }

    /// <summary>24-bit packed little-endian PCM, sign-extended to 32 bits before scaling.</summary>
    public static void ConvertPcm24PackedInterleavedToFloat(ReadOnlySpan<byte> raw, Span<float> dst)
    {
        var count = Math.Min(raw.Length / 3, dst.Length);
        for (var i = 0; i < count; i++)
        {
            var o = i * 3;
            var v = raw[o] | (raw[o + 1] << 8) | (raw[o + 2] << 16);
            // When bit 23 is set, the top byte is filled with ones. For example, 0xFFFFFF becomes
            // -1 rather than 16777215.
            if ((v & 0x800000) != 0)
                v |= unchecked((int)0xFF000000);
            dst[i] = v * Pcm24Scale;
        }
    }

    public static void ConvertPcm32InterleavedToFloat(ReadOnlySpan<byte> raw, Span<float> dst)
    {
        var count = Math.Min(raw.Length / 4, dst.Length);
        for (var i = 0; i < count; i++)
        {
            var v = BinaryPrimitives.ReadInt32LittleEndian(raw.Slice(i * 4, 4));
            // Float rounding can push values near int.MaxValue to 1.0 or slightly past it, so the
            // clamp holds the output to [-1, 1].
            dst[i] = Math.Clamp(v * Pcm32Scale, -1f, 1f);
        }
    }

    public static void CopyFloat32BytesToFloat(ReadOnlySpan<byte> raw, Span<float> dst)
    {
        var count = Math.Min(raw.Length / 4, dst.Length);
        if (count <= 0)
            return;

        // The bytes are reinterpreted in machine byte order and copied with no scaling or
        // clamping.
        MemoryMarshal.Cast<byte, float>(raw.Slice(0, count * 4)).CopyTo(dst);
    }
}
