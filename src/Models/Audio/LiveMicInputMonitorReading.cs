using System;
using System.Collections.Concurrent;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using MineLix.Models.Audio;

namespace MineLix.Models.Audio;

/// <summary>
/// Lesender Pegelwert des Live-Eingangsmonitors für MIC und REF (Peak und
/// RMS in dBFS), mit Datenverfügbarkeit (`HasInputFrames`/`CallbackCount`/
/// `LastFrameUtc`) und einem Zustand pro Kanal (`MicState`/`RefState`).
/// </summary>
public sealed record LiveMicInputMonitorReading(
    double MicPeakDbfs,
    double MicRmsDbfs,
    double RefPeakDbfs,
    double RefRmsDbfs,
    bool HasInputFrames,
    long CallbackCount,
    DateTime? LastFrameUtc,
    LiveMicInputMonitorState MicState,
    LiveMicInputMonitorState RefState,
    int ApplyGeneration,
    string Source)
{
    /// <summary>
    /// Stands for no input yet: zero callbacks and both channels Missing. Levels are negative
    /// infinity because 0 dBFS would mean full scale, while silence in dBFS is 20·log10(0). One
    /// shared instance is returned, so derive changes with `with`.
    /// </summary>
    public static LiveMicInputMonitorReading Empty { get; } = new(
        MicPeakDbfs: double.NegativeInfinity,
        MicRmsDbfs: double.NegativeInfinity,
        RefPeakDbfs: double.NegativeInfinity,
        RefRmsDbfs: double.NegativeInfinity,
        HasInputFrames: false,
        CallbackCount: 0,
        LastFrameUtc: null,
        MicState: LiveMicInputMonitorState.Missing,
        RefState: LiveMicInputMonitorState.Missing,
        ApplyGeneration: 0,
        Source: string.Empty);
}
