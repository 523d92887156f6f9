using System;

namespace MineLix.Services.Audio;

/// <summary>
/// Rejects digital-silence acoustic captures before sweep/click/impulse analysis.
/// </summary>
public static class CaptureSignalGate
{
    /// <summary>Peak-only silent threshold: captures below this peak with low RMS count as empty.</summary>
    public const float DefaultMaxAbsSilentThreshold = 8e-5f;

    /// <summary>Peak + RMS gate so very quiet noise edge (~5e-5 peak) is not mistaken for a real measurement.</summary>
    public const double DefaultRmsSilentThreshold = 5e-5;

    /// <summary>
    /// A capture counts as silent only when both peak and RMS are below their thresholds. An empty
    /// span counts as silent. All interleaved channels are pooled.
    /// </summary>
    public static bool IsEffectivelySilent(ReadOnlySpan<float> interleaved)
    {
        if (interleaved.IsEmpty)
            return true;

        double sumSq = 0;
        var maxAbs = 0f;
        foreach (var s in interleaved)
        {
            var a = MathF.Abs(s);
            if (a > maxAbs) maxAbs = a;
            // The sum is kept in double so long captures do not lose precision.
            sumSq += (double)s * s;
        }

        var rms = Math.Sqrt(sumSq / interleaved.Length);
        return maxAbs < DefaultMaxAbsSilentThreshold && rms < DefaultRmsSilentThreshold;
    }
}
