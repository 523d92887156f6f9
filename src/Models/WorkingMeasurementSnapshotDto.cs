namespace MineLix.Models;

/// <summary>
/// A measurement snapshot as saved in the working session: the fields of
/// <see cref="MeasurementSnapshot"/> with lists for the arrays and the RTA resolution by name.
/// </summary>
public sealed class WorkingMeasurementSnapshotDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public DateTime TimestampUtc { get; set; }
    public uint ColorArgb { get; set; }
    public bool IsVisible { get; set; } = true;
    public string MeasurementMode { get; set; } = "";
    public double? DelayMs { get; set; }
    public string PolarityLine { get; set; } = "";
    public double? Correlation { get; set; }
    public List<double> MagnitudeFrequenciesHz { get; set; } = new();
    public List<double> MagnitudeDb { get; set; } = new();
    public List<double>? RawMagnitudeFrequenciesHz { get; set; }
    public List<double>? RawMagnitudeDb { get; set; }
    /// <summary>Name of the <see cref="RtaDisplayResolution"/> member; null when none was stored.</summary>
    public string? RtaCaptureResolution { get; set; }
    public List<double>? PhaseFrequenciesHz { get; set; }
    public List<double>? PhaseDegrees { get; set; }
    public int RawPointCount { get; set; }
    public int DisplayPointCount { get; set; }
}
