/*
 * Produces extra phase series for viewports that differ from ±180°. On invalid input or an empty
 * viewport range it outputs empty arrays. Otherwise it delegates to
 * PhaseWrapDiscontinuityBreaker.ExpandWrapBoundaries with 180. The viewport bounds are only
 * validated here and are not passed on.
 */
using MineLix.Models;
using MineLix.Services.Analysis;

namespace MineLix.Services.Ui;

/// <summary>
/// Presentation-only replica series for phase viewports that differ from ±180°.
/// </summary>
public static class NoiseTfPhaseViewportDisplay
{
    public static void BuildReplicaSeries(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> wrappedPhaseDeg,
        double viewportMinDeg,
        double viewportMaxDeg,
        out double[] outFreqHz,
        out double[] outPhaseDeg)
    {
        outFreqHz = Array.Empty<double>();
        outPhaseDeg = Array.Empty<double>();

        if (frequenciesHz.Count == 0 ||
            wrappedPhaseDeg.Count != frequenciesHz.Count ||
            !double.IsFinite(viewportMinDeg) ||
            !double.IsFinite(viewportMaxDeg) ||
            viewportMaxDeg <= viewportMinDeg)
        {
            return;
        }

        PhaseWrapDiscontinuityBreaker.ExpandWrapBoundaries(
            frequenciesHz,
            wrappedPhaseDeg,
            out outFreqHz,
            out outPhaseDeg,
            180.0);
    }

    /// <summary>
    /// Returns true when either edge is more than 0.5° away from ±180 or the span exceeds 360.5°. A
    /// −360..0 viewport therefore needs replicas.
    /// </summary>
    public static bool NeedsReplicas(NoiseTfPhaseViewportState viewport)
    {
        return Math.Abs(viewport.MinimumDeg - (-180.0)) > 0.5 ||
               Math.Abs(viewport.MaximumDeg - 180.0) > 0.5 ||
               viewport.SpanDeg > 360.5;
    }
}
