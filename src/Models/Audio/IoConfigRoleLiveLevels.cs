namespace MineLix.Models.Audio;

/// <summary>
/// Reine Pegel-Projektion für die Rollen MIC/REF/OUT: RMS- und Peak-Werte
/// in dBFS, dazu ob der Ausgang aktiv ist, ob eine Capture-Engine vorhanden
/// ist und ob der Ausgang ein digitaler Send ist.
/// </summary>
public sealed record IoConfigRoleLiveLevels(
    double MicRmsDbfs,
    double MicPeakDbfs,
    double RefRmsDbfs,
    double RefPeakDbfs,
    double OutRmsDbfs,
    double OutPeakDbfs,
    bool OutActive,
    bool HasCaptureEngine,
    bool OutIsDigitalSend = false);
