/*
 * Writes Auto FIR synthesis diagnostics to the session log through ZenveTecDiag. It logs one
 * summary line for the selected plan, then one line for each evaluated candidate. Every value is
 * written as a space-separated key=value pair using the invariant culture, so the logs read the
 * same on any locale. Fields from missing design diagnostics or a missing FIR effect report fall
 * back to values from the plan's magnitude-safety report, to NaN, or to "Unknown".
 */
using System.Globalization;
using System.Text;
using MineLix.Models;
using MineLix.Services.Audio;

namespace MineLix.Services.Analysis;

/// <summary>Structured diagnostics for AIO Auto FIR strength/taps synthesis (session logs).</summary>
public static class AutoFirSynthesisDiagnosticLogger
{
    public static void LogSynthesisSummary(
        PhaseZeroFirPlan plan,
        PhaseRegionBounds region,
        AutoFirPreviewQualityReport quality,
        AutoFirPreviewSafetySnapshot safety,
        string? delayMode,
        IReadOnlyList<AutoFirSynthesisCandidateLog> candidates)
    {
        var fir = safety.FirEffectReport;
        var firDiag = plan.FirDesignDiagnostics;

        var summary = new StringBuilder();
        summary.AppendLine("[AutoFIR.Synthesis]");
        summary.Append(CultureInfo.InvariantCulture, $"regionLowHz={region.LowHz:0.###}");
        summary.Append(CultureInfo.InvariantCulture, $" regionHighHz={region.HighHz:0.###}");
        summary.Append(CultureInfo.InvariantCulture, $" taps={plan.Taps}");
        // A non-null delayMode from the caller overrides the plan's recorded DelaySource.
        summary.Append(CultureInfo.InvariantCulture, $" delayMode={delayMode ?? plan.DelaySource}");
        summary.Append(CultureInfo.InvariantCulture, $" delayMs={plan.DelayMsUsed:0.###}");
        summary.Append(CultureInfo.InvariantCulture, $" candidateCount={candidates.Count}");
        summary.Append(CultureInfo.InvariantCulture, $" selectedStrength={plan.CorrectionStrengthUsed:0.###}");
        summary.Append(CultureInfo.InvariantCulture, $" selectedTaps={plan.Taps}");
        summary.Append(CultureInfo.InvariantCulture, $" designMethod={plan.DesignMethod}");
        summary.Append(CultureInfo.InvariantCulture, $" phaseImprovementPercent={quality.ImprovementPercent:0.###}");
        // Without an effect report this logs NaN rather than leaving the key out, so every summary
        // line keeps the same keys.
        summary.Append(CultureInfo.InvariantCulture, $" phaseDiffVsIdentityRmsDeg={fir?.PhaseDiffVsIdentityRmsDegInRegion ?? double.NaN:0.###}");
        summary.Append(CultureInfo.InvariantCulture, $" regionPhaseErrorRmsDeg={firDiag?.RegionPhaseErrorRmsDeg ?? double.NaN:0.###}");
        // The fallback chain runs from the design-diagnostics ripple, to the magnitude-safety
        // peak-to-peak ripple in the region, to NaN.
        summary.Append(CultureInfo.InvariantCulture, $" regionMagnitudeRippleDb={firDiag?.RegionMagnitudeRippleDb ?? plan.MagnitudeSafety?.RipplePeakToPeakDbInRegion ?? double.NaN:0.###}");
        summary.Append(CultureInfo.InvariantCulture, $" fullbandMagnitudeRippleDb={firDiag?.FullbandMagnitudeRippleDb ?? double.NaN:0.###}");
        // Unlike the other fallbacks, this one yields 0 rather than NaN when no treble value can
        // be recovered.
        summary.Append(CultureInfo.InvariantCulture, $" trebleBypassMinDb={firDiag?.TrebleBypassMinDb ?? ResolveTrebleMin(plan.MagnitudeSafety):0.###}");
        // Without design diagnostics, the plan's FIR peak after normalization stands in for the
        // largest absolute coefficient.
        summary.Append(CultureInfo.InvariantCulture, $" maxAbsCoeff={firDiag?.MaxAbsCoefficient ?? plan.FirPeakAfterNormalize:0.###}");
        summary.Append(CultureInfo.InvariantCulture, $" firEffect={fir?.EffectStatus.ToString() ?? "Unknown"}");
        summary.Append(CultureInfo.InvariantCulture, $" suggestion={FormatTapsSuggestion(plan.TapsSuggestion)}");
        ZenveTecDiag.Log(summary.ToString());

        // Candidates are logged after the summary, in the order given. An empty list produces only
        // the summary line.
        foreach (var c in candidates)
        {
            var candidateLine = new StringBuilder("[AutoFIR.Synthesis.Candidate]");
            candidateLine.Append(CultureInfo.InvariantCulture, $" strength={c.Strength:0.###}");
            candidateLine.Append(CultureInfo.InvariantCulture, $" taps={c.Taps}");
            candidateLine.Append(CultureInfo.InvariantCulture, $" magSafe={c.MagSafe}");
            candidateLine.Append(CultureInfo.InvariantCulture, $" meaningful={c.Meaningful}");
            candidateLine.Append(CultureInfo.InvariantCulture, $" phaseDiff={c.PhaseDiff:0.###}");
            candidateLine.Append(CultureInfo.InvariantCulture, $" improvement={c.ImprovementPercent:0.###}");
            candidateLine.Append(CultureInfo.InvariantCulture, $" ripple={c.RippleDb:0.###}");
            candidateLine.Append(CultureInfo.InvariantCulture, $" trebleMin={c.TrebleMinDb:0.###}");
            candidateLine.Append(CultureInfo.InvariantCulture, $" maxCoeff={c.MaxCoeff:0.###}");
            candidateLine.Append(CultureInfo.InvariantCulture, $" score={c.Score:0.###}");
            // The reject reason is added only when it holds visible text, so accepted candidates
            // end at the score field.
            if (!string.IsNullOrWhiteSpace(c.RejectReason))
                candidateLine.Append(CultureInfo.InvariantCulture, $" rejectReason={c.RejectReason}");
            ZenveTecDiag.Log(candidateLine.ToString());
        }
    }

    /// <summary>
    /// A null suggestion and every value other than Try1024 or Try2048 both map to "512 OK".
    /// </summary>
    public static string FormatTapsSuggestion(AutoFirTapsSuggestion? suggestion) => suggestion switch
    {
        AutoFirTapsSuggestion.Try1024 => "Try 1024",
        AutoFirTapsSuggestion.Try2048 => "Try 2048",
        _ => "512 OK",
    };

    /// <summary>
    /// Recovers a treble minimum by parsing the first warning that mentions "Treble bypass" and has
    /// a number inside parentheses. For example, "Treble bypass (-1.5)" yields -1.5. A null report,
    /// no matching warning, or no parsable number returns 0.
    /// </summary>
    private static double ResolveTrebleMin(FirMagnitudeSafetyReport? mag)
    {
        if (mag == null) return 0;
        foreach (var w in mag.Warnings)
        {
            if (w.Contains("Treble bypass", StringComparison.OrdinalIgnoreCase))
            {
                // Only the first '(' and the first ')' in the warning are looked at, so a
                // parenthesis earlier in the text shifts the parsed span.
                var open = w.IndexOf('(');
                var close = w.IndexOf(')');
                // If a matching warning fails to parse, the loop moves on to later warnings
                // instead of returning at once.
                if (open >= 0 && close > open &&
                    double.TryParse(w.AsSpan(open + 1, close - open - 1), NumberStyles.Float, CultureInfo.InvariantCulture, out var min))
                    return min;
            }
        }

        return 0;
    }
}
