namespace MineLix.Models;

/// <summary>
/// Polarity + Mini-IR telemetry. Narrow, stable telemetry surface for the UI tooltip,
/// plotting toasts and soak logging. NEVER drives polarity decisions — that lives in
/// SweepDirectIrPolarityScorer.
/// </summary>
public sealed class SweepPolarityTelemetry
{
    public double PolarityWorkerDurationMs { get; init; }
    public int PolarityBandsEvaluated { get; init; }
    public int PolarityEarlyExitCount { get; init; }
    public int PolarityFftSize { get; init; }

    public int MiniIrPreviewPointCount { get; init; }
    public int MiniIrUiPublishCount { get; init; }
    public int StalePolarityResultSkipped { get; init; }

    /// <summary>
    /// Shared all-zero instance used as the default by SweepPolarityResult. Its init-only
    /// properties cannot change after construction.
    /// </summary>
    public static SweepPolarityTelemetry Empty { get; } = new();
}
