namespace MineLix.Models;

/// <summary>
/// Overall trust of a sweep measurement: from the correlation tier and the share of usable bins
/// (SweepMeasurementTrustPolicy), or Suspect from the coordinator's post-alignment bin-quality
/// override.
/// </summary>
public enum SweepOverallTrustLevel
{
    Low,
    Medium,
    Good,
    Suspect
}
