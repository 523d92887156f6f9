namespace MineLix.Models;

/// <summary>
/// State of one band SPL tile: no reading, not calibrated, or the level against the dashboard
/// thresholds (High at the warn threshold, Warn at the danger threshold).
/// </summary>
public enum BandSplLevelKind
{
    NoSignal,
    NotCalibrated,
    Normal,
    High,
    Warn
}
