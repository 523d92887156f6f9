/*
 * Plain settable properties hold one mode's interface delay calibration, matching the fields of
 * CableTestInterfaceCalibration but keeping the mode as text and the calibration time optional.
 */
using System;

namespace MineLix.Models;

/// <summary>
/// Per-mode interface delay calibration fields stored by AppSettings.
/// </summary>
public sealed class CableTestModeCalibrationEntry
{
    /// <summary>
    /// Stored as the enum's name rather than the enum value, defaulting to the Xlr123 mode.
    /// </summary>
    public string Mode { get; set; } = CableTestMode.Xlr123.ToString();
    public double InterfaceDelayOffsetMs { get; set; }
    public int SampleRate { get; set; }
    public string Backend { get; set; }
    public string OutputDeviceId { get; set; }
    public string InputDeviceId { get; set; }
    public double SweepDurationSeconds { get; set; }
    public double SweepLevelDbfs { get; set; }
    public double FreqMin { get; set; }
    public double FreqMax { get; set; }
    public int AlgorithmVersion { get; set; } = 1;
    /// <summary>
    /// Null means no calibration time has been recorded.
    /// </summary>
    public DateTime? CalibratedUtc { get; set; }
}
