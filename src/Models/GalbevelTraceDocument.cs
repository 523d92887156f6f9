/*
 * JSON document for one measured trace. It holds frequency and magnitude arrays, optional phase
 * and coherence arrays, a format tag, a version and free-form metadata, each under a fixed
 * lowercase property name.
 */
using System.Text.Json.Serialization;

namespace MineLix.Models;

/// <summary>
/// Đơn vị layout / phản hồi đo chung cho AutoEQ, .titantrace, export và Trace Exchange.
/// </summary>
public sealed class GalbevelTraceDocument
{
    public const string FormatName = "GalbevelAutoEqTrace";
    public const int CurrentVersion = 1;
    /// <summary>
    /// nameof yields the enum member's name, so the default traceType is the text
    /// "SweepTransferFunction" rather than a number.
    /// </summary>
    public const string TraceTypeSweepTransferFunction = nameof(TransferFunctionSourceKind.SweepTransferFunction);

    [JsonPropertyName("format")]
    public string Format { get; init; } = FormatName;

    [JsonPropertyName("version")]
    public int Version { get; init; } = CurrentVersion;

    /// <summary><see cref="TransferFunctionSourceKind"/> string name.</summary>
    [JsonPropertyName("traceType")]
    public string TraceType { get; init; } = TraceTypeSweepTransferFunction;

    [JsonPropertyName("frequencyHz")]
    public double[] FrequencyHz { get; init; } = Array.Empty<double>();

    [JsonPropertyName("magnitudeDb")]
    public double[] MagnitudeDb { get; init; } = Array.Empty<double>();

    /// <summary>
    /// Phase and coherence are nullable, unlike frequency and magnitude, which default to empty
    /// arrays.
    /// </summary>
    [JsonPropertyName("phaseDeg")]
    public double[]? PhaseDeg { get; init; }

    [JsonPropertyName("coherence")]
    public double[]? Coherence { get; init; }

    [JsonPropertyName("metadata")]
    public Dictionary<string, object?> Metadata { get; init; } = new();
}
