/*
 * Mutable settings for one SPL monitor input; each new instance gets a fresh Guid.
 */
namespace MineLix.Models;

public sealed class SplMonitorDefinition
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public string DisplayName { get; set; } = "MIC";

    public string DeviceId { get; set; }

    public string DeviceName { get; set; }

    public int InputChannelIndex { get; set; }

    public string MeasureModeName { get; set; } = nameof(MineLix.Services.Spl.BandSplMeasureMode.SplASlow);

    /// <summary>
    /// Starts as NaN rather than zero, so an unset offset can be told apart from a real 0 dB one.
    /// </summary>
    public double CalibrationOffsetDb { get; set; } = double.NaN;

    public int TraceColorIndex { get; set; } = -1;

    public uint TraceColorArgb { get; set; }

    public int SortOrder { get; set; }
}
