/*
 * Writes diagnostic log lines for smart FIR region selection: an input summary, a coherence
 * fallback warning, each candidate and the final outcome. Lines with numbers are built with the
 * invariant culture, so decimals print the same on every locale.
 */
using System.Globalization;
using MineLix.Models;
using MineLix.Services.Audio;

namespace MineLix.Services.Analysis;

public static class SmartFirRegionDiagnosticHelper
{
    public const string LogTag = "[SmartFirRegionSelector]";

    public static void LogInputSummary(SmartFirRegionSelector.Input input)
    {
        var freqs = input.FrequenciesHz;
        // Only finite frequencies count. With none, both bounds default to 0 and coverage logs
        // false.
        var fMin = freqs.Where(double.IsFinite).DefaultIfEmpty(0.0).Min();
        var fMax = freqs.Where(double.IsFinite).DefaultIfEmpty(0.0).Max();
        // Coherence counts as present only when it is non-empty and has one value per frequency.
        var hasCoherence = input.CoherenceGamma2 is { Count: > 0 } &&
            input.CoherenceGamma2.Count == freqs.Count;
        // True only when the finite range reaches down to 600 Hz and up to 2200 Hz, as 20-20000 Hz
        // does.
        var covers = fMin <= 600.0 && fMax >= 2200.0;

        ZenveTecDiag.Log(
            $"{LogTag} input phaseSource=raw-radians delayCompensated={input.DelayCompensationOn}");
        ZenveTecDiag.Log(
            $"{LogTag} input magnitudeUnit=dB coherence={(hasCoherence ? "present" : "missing")}");
        ZenveTecDiag.Log(string.Create(
            CultureInfo.InvariantCulture,
            $"{LogTag} input freqMin={fMin:0.###} freqMax={fMax:0.###} covers600-2200Hz={covers}"));
        ZenveTecDiag.Log(string.Create(
            CultureInfo.InvariantCulture,
            $"{LogTag} input delayMs={input.DelayCompensationMs:0.###} delayInserted={input.DelayInserted} " +
            $"gateTier={input.GateTier} corrAbs={input.CorrelationAbs:0.00} polarityKnown={input.PolarityKnown}"));
    }

    public static void LogCoherenceFallbackWarning() =>
        ZenveTecDiag.Log($"{LogTag} coherence unavailable, using phase/magnitude fallback");

    public static void LogCandidate(SmartFirRegionCandidateDiagnostic diagnostic) =>
        ZenveTecDiag.Log($"{LogTag} {diagnostic.FormatLogLine()}");

    public static void LogSelectionResult(SmartFirRegionSelectionResult result)
    {
        // A success without bounds falls through to the rejection message, as does any failure.
        if (result.Success && result.Bounds is { } b)
        {
            var mode = result.IsLabFallback ? "fallback accepted" : "strict accepted";
            ZenveTecDiag.Log(string.Create(
                CultureInfo.InvariantCulture,
                $"{LogTag} {mode} {b.LowHz:0}-{b.HighHz:0} Hz score={result.Score:0.000}"));
            return;
        }

        ZenveTecDiag.Log($"{LogTag} all candidates rejected: {result.ResolveUserMessage()}");
    }
}
