/*
 * Measurement profiles that pair each operator preset with an evaluation band and an optional
 * crossover band, all in hertz.
 */
using MineLix.Services.Analysis;

namespace MineLix.Models;

public sealed record NoiseTfMeasurementProfile(
    NoiseTfOperatorPreset Id,
    double EvaluationBandLowHz,
    double EvaluationBandHighHz,
    double? CrossoverBandLowHz,
    double? CrossoverBandHighHz)
{
    /// <summary>
    /// Full has no crossover band, so both crossover bounds are null.
    /// </summary>
    public static NoiseTfMeasurementProfile Full { get; } = new(
        NoiseTfOperatorPreset.Full,
        63.0,
        16000.0,
        null,
        null);

    public static NoiseTfMeasurementProfile Sub { get; } = new(
        NoiseTfOperatorPreset.Sub,
        35.0,
        140.0,
        63.0,
        100.0);

    /// <summary>
    /// Every preset other than Sub, including undefined enum values, maps to Full.
    /// </summary>
    public static NoiseTfMeasurementProfile FromPreset(NoiseTfOperatorPreset preset) =>
        preset == NoiseTfOperatorPreset.Sub ? Sub : Full;

    public bool IsSub => Id == NoiseTfOperatorPreset.Sub;
}
