namespace MineLix.Services.Ui;

/// <summary>
/// UI policy for technician-gated controls.
/// </summary>
public static class TechnicianDelayOverridePolicy
{
    /// <summary>
    /// These are the labels for the two UI modes: the default operator mode and the
    /// technician-gated mode.
    /// </summary>
    public const string OperatorSafeModeLabel = "Operator Safe";
    public const string TechnicianOverrideModeLabel = "Technician Override";

    /// <summary>
    /// This status is shown while the override is active. Lab insert is offered, but Official FIR
    /// stays locked.
    /// </summary>
    public const string OverrideActiveForceLabStatus =
        "Force Lab Insert available — Official FIR remains locked.";

    public const string TechnicianForceLabOfficialLockedStatus =
        "Force Lab Insert available — Official FIR remains locked.";

    public const string OverrideNotEnabledLabel =
        "Technician override not enabled.";

    public const string EnableLabOverrideButtonText = "Enable Lab Override";

    /// <summary>True when the caller has any technician-permission signal: the global Technician Mode,
    /// the Technician Tools session, or an already-open Advanced Setup / Delay Finder Advanced window.</summary>
    public static bool IsAllowed(
        bool isTechnicianMode,
        bool isTechnicianToolsActive,
        bool isAdvancedSetupOpen,
        bool isDelayFinderAdvancedOpen) =>
        isTechnicianMode | isTechnicianToolsActive | isAdvancedSetupOpen | isDelayFinderAdvancedOpen;
}
