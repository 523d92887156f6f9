/*
 * Mutable SPL calibration settings that default to 94 dB at 1000 Hz with source Calibrator94.
 * Clone gives an independent copy by copying each property.
 */
namespace MineLix.Models;

public sealed class MicSplCalibrationSettings
{
    public bool Enabled { get; set; }
    public double ReferenceSplDb { get; set; } = 94.0;
    public double ReferenceFrequencyHz { get; set; } = 1000.0;
    public double OffsetDb { get; set; }
    public string Source { get; set; } = "Calibrator94";
    public string Weighting { get; set; } = null!;
    public string TimeMode { get; set; } = null!;
    public DateTimeOffset? SavedAt { get; set; }

    public static MicSplCalibrationSettings CreateDefault() => new();

    public MicSplCalibrationSettings Clone() => new()
    {
        Enabled = Enabled,
        ReferenceSplDb = ReferenceSplDb,
        ReferenceFrequencyHz = ReferenceFrequencyHz,
        OffsetDb = OffsetDb,
        Source = Source,
        Weighting = Weighting,
        TimeMode = TimeMode,
        SavedAt = SavedAt
    };

    /// <summary>
    /// Source is compared ignoring case, so "externalsplmeter" also counts as the external meter
    /// source.
    /// </summary>
    public bool IsExternalSplMeterSource =>
        string.Equals(Source, "ExternalSplMeter", StringComparison.OrdinalIgnoreCase);
}
