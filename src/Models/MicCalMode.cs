namespace MineLix.Models;

/// <summary>How the mic SPL calibration is done.</summary>
public enum MicCalMode
{
    Off,
    Calibrator94,
    ExternalSplMeter
}
