/*
 * Pairs one measured frame with the display context used to render it. It adds the processed
 * magnitude and phase arrays and presentation hints such as the viewport, badge text, opacity and
 * status line. Identity values and the frequency and coherence arrays are read through from the
 * measurement or context rather than stored again.
 */
using MineLix.Services.Analysis;

namespace MineLix.Models;

public sealed class NoiseTfDisplayFrame
{
    public required NoiseTfFrame Measurement { get; init; }
    public required NoiseTfDisplayContext DisplayContext { get; init; }
    public required double[] DisplayMagnitudeDb { get; init; }
    public required double[] DisplayPhaseDegrees { get; init; }
    public bool InvertedPhasePresentation { get; init; }
    /// <summary>
    /// Defaults to an empty array, whereas Coherence below always comes from the measurement.
    /// </summary>
    public double[] CoherenceDisplay { get; init; } = Array.Empty<double>();
    public NoiseTfPhaseViewportState SuggestedPhaseViewport { get; init; } = NoiseTfPhaseViewportState.Default;
    public string PhaseAutoViewBadge { get; init; } = "";
    public double PhaseSeriesOpacity { get; init; } = 1.0;
    public string PhaseDisplayStatusLine { get; init; } = "";

    public long GenerationId => Measurement.GenerationId;
    public long SessionId => Measurement.SessionId;
    public long DisplayRevision => DisplayContext.DisplayRevision;
    public double[] FrequenciesHz => Measurement.FrequenciesHz;
    public double[] Coherence => Measurement.Coherence;
}
