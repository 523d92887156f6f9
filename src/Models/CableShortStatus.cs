namespace MineLix.Models;

/// <summary>Short or crosstalk suspicion of the cable test (not applicable to 2-wire and DSP modes).</summary>
public enum CableShortStatus
{
    Unknown,
    Ok,
    Suspect,
    NotApplicable
}
