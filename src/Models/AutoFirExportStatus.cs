namespace MineLix.Models;

/// <summary>Export route the auto FIR preview allows: locked, lab only, lab latency test or official.</summary>
public enum AutoFirExportStatus
{
    Locked,
    LabOnly,
    LabOnlyLatencyTest,
    OfficialReady
}
