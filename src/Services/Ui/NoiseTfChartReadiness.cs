using MineLix.Models;

namespace MineLix.Services.Ui;

/// <summary>
/// Bramka rysowania gotowego pomiaru: wykres nie może uznawać pustego/surowego snapshota za generację po STOP.
/// </summary>
public static class NoiseTfChartReadiness
{
    /// <summary>At least eight finite positive-frequency bins are required to accept a published TF frame for chart render.</summary>
    public static int MinFiniteBins => 8;

    public static bool IsCompleteFrame(NoiseTfFrame? frame)
    {
        if (frame is null) return false;
        var f = frame.FrequenciesHz;
        var m = frame.RawMagnitudeDb;
        var p = frame.RawPhaseDegrees;
        var c = frame.Coherence;
        // Any empty array or any length mismatch rejects the frame, so a partly filled snapshot is
        // never drawn.
        if (f.Length == 0 || m.Length != f.Length || p.Length != f.Length || c.Length != f.Length) return false;
        var finite = 0;
        for (var i = 0; i < f.Length; i++)
        {
            // Non-positive frequencies, such as a 0 Hz bin, never count toward the minimum.
            if (!double.IsFinite(f[i]) || f[i] <= 0) continue;
            if (!double.IsFinite(m[i]) || !double.IsFinite(p[i]) || !double.IsFinite(c[i])) continue;
            finite++;
            // Returns as soon as eight usable bins are found. The rest of the frame is not
            // scanned.
            if (finite >= MinFiniteBins) return true;
        }
        return false;
    }

    /// <summary>
    /// All three must hold. A failed chart update leaves the generation unmarked even for a
    /// complete frame.
    /// </summary>
    public static bool ShouldMarkCompleteGenerationRendered(
        bool modeAllowsRender,
        bool frameIsComplete,
        bool chartUpdateSucceeded) =>
        modeAllowsRender && frameIsComplete && chartUpdateSucceeded;
}
