/*
 * Holds one sweep run's per-frequency reference, microphone, transfer magnitude and coherence
 * values, along with a standard list of frequencies.
 */
using System;
using System.Collections.Generic;

namespace MineLix.Models.Diagnostics;

public sealed class SweepRefMicSpectrumDiagnostic
{
    /// <summary>
    /// The field is readonly but its elements are not, so any code can overwrite entries in this
    /// shared array.
    /// </summary>
    public static readonly double[] StandardFrequenciesHz =
    {
        31.5,40, 50, 63, 70, 80, 90, 100, 110, 125, 150, 180, 200, 250, 315, 500, 750,
        1000, 1250, 1500, 2000, 4000, 8000, 16000,
    };

    public required int RunId { get; init; }

    public string? Mode { get; init; }

    public double DelayMs { get; init; }

    public string? RoutingText { get; init; }

    public DateTime TimestampUtc { get; init; }

    public required IReadOnlyList<Row> Rows { get; init; }

    public sealed record Row(
        double FrequencyHz,
        double? RefMagnitudeDb,
        double? MicMagnitudeDb,
        double? TransferMagnitudeDb,
        double? Coherence);
}
