/*
 * Bundles the result of one finished capture (flags, levels, stability, averaging time, spectra
 * and frame counts), which the fail-reason resolver and message helper read; the trailing frame
 * counters default to zero.
 */
using MineLix.Models;

namespace MineLix.Services.Analysis.AutoEq;

public sealed record AutoEqMeasurementCaptureMetrics(
    bool HasAcceptedFrames,
    bool PinkNoiseDetected,
    bool ClippingDetected,
    LiveSignalBand MicBand,
    double RmsDbFs,
    double PeakDbFs,
    double NoiseStabilityScore,
    double AverageSeconds,
    double RequiredAverageSeconds,
    int FrameCount,
    double[] FrequenciesHz,
    double[] MagnitudeDb,
    double[] SmoothedDb,
    int DspFrameCount = 0,
    int ValidFrameCount = 0,
    int DroppedGridFrames = 0,
    int DroppedNoSpectrumFrames = 0,
    int DroppedUnstableFrames = 0);
