/*
 * Holds per-capture frame counters and the data of one live AutoEQ measurement frame. The counters
 * are mutable ints, while the frame is an init-only record with required spectrum arrays.
 */
namespace MineLix.Models.AutoEq;

public sealed class AutoEqCaptureFrameStats
{
    public int DspFrames { get; set; }

    public int ValidFrames { get; set; }

    public int DroppedGrid { get; set; }

    public int DroppedNoSpectrum { get; set; }

    public int DroppedUnstable { get; set; }

    public int DroppedWarmup { get; set; }

    public int UiFrames { get; set; }

    /// <summary>
    /// Copies every counter into a new instance, so the snapshot stops changing while the source
    /// keeps counting.
    /// </summary>
    public AutoEqCaptureFrameStats Clone()
    {
        return new AutoEqCaptureFrameStats
        {
            DspFrames = DspFrames,
            ValidFrames = ValidFrames,
            DroppedGrid = DroppedGrid,
            DroppedNoSpectrum = DroppedNoSpectrum,
            DroppedUnstable = DroppedUnstable,
            DroppedWarmup = DroppedWarmup,
            UiFrames = UiFrames,
        };
    }
}

/// <summary>
/// Record equality and with-copies work on the array references, not their contents. Two frames
/// holding equal values in separate arrays compare unequal.
/// </summary>
public sealed record AutoEqLiveMeasurementFrame
{
    public required double[] FrequencyHz { get; init; }

    public required double[] CurrentMagnitudeDb { get; init; }

    public required double[] SmoothedMagnitudeDb { get; init; }

    public double AcceptedSeconds { get; init; }

    public double RequiredSeconds { get; init; }

    public double RmsDbFs { get; init; }

    public double PeakDbFs { get; init; }

    public AutoEqLevelSourceKind LevelSource { get; init; } = AutoEqLevelSourceKind.Aggregate;

    public double StabilityScore { get; init; }

    public bool PinkNoiseDetected { get; init; }

    public AutoEqWizardStep Step { get; init; }

    public AutoEqMicLevelDuringMeasurementStatus MicLevelDuringMeasurement { get; init; }

    public bool IsWarmingAverage { get; init; }
}
