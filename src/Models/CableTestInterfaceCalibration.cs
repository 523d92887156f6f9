using System;

namespace MineLix.Models;

/// <summary>
/// One persisted interface delay baseline for a Cable Test mode.
/// Repository maps these fields to AppSettings properties.
/// </summary>
public sealed record CableTestInterfaceCalibration(
    CableTestMode Mode,
    double InterfaceDelayOffsetMs,
    int SampleRate,
    string Backend,
    string OutputDeviceId,
    string InputDeviceId,
    double SweepDurationSeconds,
    double SweepLevelDbfs,
    double FreqMin,
    double FreqMax,
    int AlgorithmVersion,
    DateTime CalibratedUtc);
