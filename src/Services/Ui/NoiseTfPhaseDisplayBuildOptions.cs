using MineLix.Models;

namespace MineLix.Services.Ui;

/// <summary>
/// Inputs for the shared noise TF phase display pipeline.
/// </summary>
public sealed class NoiseTfPhaseDisplayBuildOptions
{
    /// <summary>Mutable display state (snapshot / hysteresis).</summary>
    public required PhaseDisplayState State { get; init; }

    public bool UseComfortPipeline { get; init; }

    public NoiseTfPhaseDisplayComfort Comfort { get; init; } = NoiseTfPhaseDisplayComfort.Balanced;

    /// <summary>
    /// The default is read from the clock each time an instance is created, in UTC ticks. Set it
    /// explicitly where a fixed time is needed.
    /// </summary>
    public long NowTicks { get; init; } = DateTimeOffset.UtcNow.UtcTicks;

    public bool PreferSubFindBandDisplay { get; init; }

    public double FindBandLoHz { get; init; } = 30.0;

    public double FindBandHiHz { get; init; } = 150.0;
}
