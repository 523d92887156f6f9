/*
 * Metadata attached to an exported trace. Mode, sample rate, UTC date and app version are
 * required, and other settings, Smart Measure frequency limits and trust text are optional.
 */
namespace MineLix.Models;

public sealed class TraceExportMetadata
{
    /// <summary>
    /// Polarity is stored as one of these three strings, and FormatPolarity produces them from the
    /// enum.
    /// </summary>
    public const string PolarityNormal = "Normal";
    public const string PolarityInverted = "Inverted";
    public const string PolarityUnknown = "Unknown";

    public required string MeasurementMode { get; init; }
    public required double SampleRateHz { get; init; }
    public int? FftSize { get; init; }
    public double? DelayMs { get; init; }
    public string? Smoothing { get; init; }
    public string? SmartMeasureFinalMode { get; init; }
    public string? Polarity { get; init; }
    public required DateTime DateUtc { get; init; }
    public required string AppVersion { get; init; }

    /// <summary>Smart Measure: dải Hz đã quy chiếu để export.</summary>
    public double? ValidFrequencyMinHz { get; init; }

    public bool? FilteredDutDetected { get; init; }

    /// <summary>Tin cậy theo dải (mathematical trust).</summary>
    public string? TrustedPassbandHz { get; init; }

    public string? MeasurementTrust { get; init; }
    public double? ValidFrequencyMaxHz { get; init; }

    /// <summary>
    /// Positive maps to Normal and Negative maps to Inverted; any other MeasuredPolarityKind value
    /// falls through to Unknown.
    /// </summary>
    public static string FormatPolarity(MeasuredPolarityKind kind) => kind switch
    {
        MeasuredPolarityKind.Positive => PolarityNormal,
        MeasuredPolarityKind.Negative => PolarityInverted,
        _ => PolarityUnknown
    };
}
