namespace MineLix.Models;

/// <summary>State of the mic calibration (.cal) file.</summary>
public enum MicCalibrationState
{
    None,
    Loaded,
    /// <summary>Loaded but with few points.</summary>
    LoadedLimited,
    Invalid
}
