/*
 * Types for storing readiness-check results: an I/O fingerprint of backend, devices, sample rate,
 * buffer and optional ASIO details, a per-pass record of levels, delays and verdict, and a
 * snapshot holding an electrical and a DSP record. Because the fingerprint is a record, equality
 * compares every field, so fingerprints match only when all of them, including each ASIO channel
 * index and the driver name, are equal.
 */
using System;

namespace MineLix.Models;

/// <summary>
/// I/O fingerprint captured for a validation pass.
/// </summary>
public sealed record MeasurementIoFingerprint(
    string Backend,
    string OutputDeviceId,
    string InputDeviceId,
    int SampleRateHz,
    string Buffer,
    int? AsioExcitationOutputChannelIndex = null,
    int? AsioReferenceOutputChannelIndex = null,
    int? AsioRefInputChannelIndex = null,
    int? AsioMicInputChannelIndex = null,
    string? MeasurementSetup = null,
    string? AsioDriverName = null);

/// <summary>
/// Every member is nullable and starts null, so a reader must allow any field to be absent.
/// </summary>
public sealed class PersistedValidationRecord
{
    public string? Status { get; set; }
    public DateTimeOffset? ValidatedAtUtc { get; set; }
    public MeasurementIoFingerprint? Fingerprint { get; set; }
    public string? RefRmsDbfs { get; set; }
    public string? MicRmsDbfs { get; set; }
    public double? AlignmentCorrelation { get; set; }
    public double? TotalDelayMs { get; set; }
    public double? HfCoherenceMean { get; set; }
    public double? RefVsGeneratedSweep { get; set; }
    public double? MicVsGeneratedSweep { get; set; }
    public int? TfValidPointCount { get; set; }
    public double? IrPeakDelayMs { get; set; }
    public string? IrPeakConfidenceLabel { get; set; }
    public string? VerdictSummary { get; set; }
    public string? FailureDetail { get; set; }
}

public sealed class MeasurementReadinessSnapshot
{
    public int Version { get; set; } = 2;
    public PersistedValidationRecord? Electrical { get; set; }
    public PersistedValidationRecord? Dsp { get; set; }
}
