namespace MineLix.Models;

/// <summary>In-memory phase snapshot for expanded tools.</summary>
public sealed class PhaseToolsExpandedSnapshot
{
    /// <summary>
    /// These are not required, so an unset Id and CreatedUtc keep their default values.
    /// </summary>
    public Guid     Id                     { get; init; }
    public DateTime CreatedUtc             { get; init; }

    public required double[] FrequenciesHz      { get; init; }
    public required double[] MagnitudeDb        { get; init; }
    /// <summary>
    /// This may be null, unlike the required arrays, so callers must check it before use.
    /// </summary>
    public double[]? CoherenceGamma2             { get; init; }

    public required double[] RelativeMagnitudeDb { get; init; }
    public required double[] PhaseDeg            { get; init; }

    public required double[] ImpulseTimeMs    { get; init; }
    public required double[] ImpulseAmplitude { get; init; }

    /// <summary>Graph / differential panel footnote for the impulse row (distinct from <see cref="ImpulseSessionLabel"/>).</summary>
    public string ImpulsePanelNote { get; init; } = "";

    /// <summary>Human-readable impulse-window session line; not combined with <see cref="ImpulsePolarityLine"/>.</summary>
    public string ImpulseSessionLabel { get; init; } = "";

    /// <summary>Dual-sweep phase polarity banner; separate from <see cref="ImpulseSessionLabel"/>.</summary>
    public string ImpulsePolarityLine { get; init; } = "";
}
