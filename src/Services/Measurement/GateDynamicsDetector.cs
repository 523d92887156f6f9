/*
 * Flags a likely gate, compressor or similar dynamics processor from correlation diagnostics,
 * delay candidates and alignment correlation. Evaluate returns true on the first of three
 * conditions met and false when diagnostics are missing or unsuccessful.
 */
using MineLix.Models;

namespace MineLix.Services.Measurement;

public static class GateDynamicsDetector
{
    public const double MicRmsSwingDbThreshold = 6.0;

    public static bool Evaluate(
        SweepCorrelationDiagnostics? diagnostics,
        IReadOnlyList<DelayCandidateEntry>? candidates,
        double alignmentCorrelation)
    {
        if (diagnostics is null || !diagnostics.Success)
            return false;

        // Absolute correlation below 0.55 while both mic and reference are above -50 dBFS, so the
        // low correlation is not explained by silence.
        if (Math.Abs(alignmentCorrelation) < 0.55
            && diagnostics.MicRmsDbfs > -50.0
            && diagnostics.RefRmsDbfs > -50.0)
        {
            return true;
        }

        if (candidates is { Count: >= 2 })
        {
            // Example: candidates at 3 ms and 18 ms give a 15 ms spread, which exceeds 12 ms and
            // flags when the absolute correlation is below 0.75.
            double spread = candidates.Max(c => c.DelayMs) - candidates.Min(c => c.DelayMs);
            if (spread > 12.0 && Math.Abs(alignmentCorrelation) < 0.75)
                return true;
        }

        if (diagnostics.PossibleWrongRefSource && Math.Abs(alignmentCorrelation) < 0.55)
            return true;

        return false;
    }

    public static string WarningText =>
        "Gate / dynamics suspected: bypass DSP gate, compressor, limiter, feedback suppressor, auto mixer, auto standby.";
}
