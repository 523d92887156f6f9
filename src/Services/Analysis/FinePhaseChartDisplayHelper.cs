/*
 * Chooses and prepares the phase arrays that the fine phase view draws on the main chart and as a
 * residual overlay, all read from a FinePhaseViewState. ResolveMainChartDegrees picks a source
 * series, and ResolveMainChartDisplayDegrees normalises it in the mode set by
 * DisplayZeroAnchorApplied and breaks wrap jumps; the axis title follows the same flag. The array
 * methods return empty, and MainChartUsesResidualOnly returns false, when fine mode is off or
 * lengths do not match FrequenciesHz.
 */
using MineLix.Models;

namespace MineLix.Services.Analysis;

/// <summary>Resolves which degrees series the fine phase view binds to the main chart.</summary>
public static class FinePhaseChartDisplayHelper
{
    public const string MainChartAxisTitle = "Phase (delay-comp)";

    public const string ZeroAnchoredChartAxisTitle = "Phase (delay-comp, zero-ref)";

    /// <summary>Title of the separate residual overlay line.</summary>
    public const string ResidualOverlaySeriesTitle = "Fine residual";

    public static double[] ResolveMainChartDegrees(FinePhaseViewState state)
    {
        if (!state.IsFineEnabled || state.FrequenciesHz.Length == 0)
        {
            return Array.Empty<double>();
        }

        // Priority order is zero-anchored, then compensated, then plain display phase, and a
        // series counts only if its length matches FrequenciesHz. Copies are returned so callers
        // can modify them without touching the state.
        if (state.ZeroAnchoredDisplayPhaseDegrees.Length == state.FrequenciesHz.Length)
        {
            return (double[])state.ZeroAnchoredDisplayPhaseDegrees.Clone();
        }

        if (state.CompensatedPhaseDegrees.Length == state.FrequenciesHz.Length)
        {
            return (double[])state.CompensatedPhaseDegrees.Clone();
        }

        if (state.DisplayPhaseDegrees.Length == state.FrequenciesHz.Length)
        {
            return (double[])state.DisplayPhaseDegrees.Clone();
        }

        return Array.Empty<double>();
    }

    public static double[] ResolveMainChartDisplayDegrees(FinePhaseViewState state)
    {
        var source = ResolveMainChartDegrees(state);
        if (source.Length == 0)
        {
            return Array.Empty<double>();
        }

        // The mode and the zero-anchor flag passed below both come from DisplayZeroAnchorApplied,
        // as does the title chosen in ResolveMainChartAxisTitle.
        var mode = state.DisplayZeroAnchorApplied
            ? PhaseDisplayNormalizer.PhaseDisplayMode.ZeroReference
            : PhaseDisplayNormalizer.PhaseDisplayMode.Wrapped;

        var normalized = PhaseDisplayNormalizer.NormalizeForChart(
            state.FrequenciesHz,
            source,
            mode,
            (state.FineBandLowHz, state.FineBandHighHz),
            state.DisplayZeroAnchorApplied);

        return PhaseWrapDiscontinuityBreaker.BreakDiscontinuities(normalized.ChartDegrees, 180.0);
    }

    public static string ResolveMainChartAxisTitle(FinePhaseViewState state)
    {
        return state.DisplayZeroAnchorApplied
            ? ZeroAnchoredChartAxisTitle
            : MainChartAxisTitle;
    }

    public static double[] ResolveResidualOverlayDegrees(FinePhaseViewState state)
    {
        if (!state.IsFineEnabled || state.ResidualPhaseDegrees.Length != state.FrequenciesHz.Length)
        {
            return Array.Empty<double>();
        }

        var masked = new double[state.FrequenciesHz.Length];
        for (var i = 0; i < masked.Length; i++)
        {
            var freq = state.FrequenciesHz[i];
            // Points outside the inclusive fine band become NaN; with a 200–2000 Hz band, a 100 Hz
            // point is blanked.
            if (!double.IsFinite(freq) || freq < state.FineBandLowHz || freq > state.FineBandHighHz)
            {
                masked[i] = double.NaN;
                continue;
            }

            masked[i] = state.ResidualPhaseDegrees[i];
        }

        var normalized = PhaseDisplayNormalizer.NormalizeForChart(
            state.FrequenciesHz,
            masked,
            PhaseDisplayNormalizer.PhaseDisplayMode.Wrapped);
        return normalized.ChartDegrees;
    }

    public static bool MainChartUsesResidualOnly(FinePhaseViewState state)
    {
        var display = ResolveMainChartDegrees(state);
        if (display.Length == 0 || state.ResidualPhaseDegrees.Length != display.Length)
        {
            return false;
        }

        // True only when the chosen main series matches the residual element by element.
        return display.SequenceEqual(state.ResidualPhaseDegrees);
    }
}
