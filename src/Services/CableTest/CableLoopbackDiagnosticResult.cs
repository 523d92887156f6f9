using System.Collections.Generic;

namespace MineLix.Services.CableTest;

/// <summary>Completed cable loopback capture summary for both channels.</summary>
public sealed record CableLoopbackDiagnosticResult(
    CableLoopbackChannelDiag Ch0,
    CableLoopbackChannelDiag Ch1,
    int SelectedMicChannelIndex,
    int ExcitationOutputChannelIndex,
    bool AllowsBaselineSave,
    IReadOnlyList<string> VerdictLines)
{
    /// <summary>Primary verdict title for the status band.</summary>
    public string PrimaryVerdict => VerdictLines.Count > 0
        ? VerdictLines[0]
        : string.Empty;

    /// <summary>Convenience: any clip in either channel.</summary>
    public bool Clip => Ch0.Clip || Ch1.Clip;

    /// <summary>Convenience: any hot warning.</summary>
    public bool TooHot => Ch0.TooHot || Ch1.TooHot;

    /// <summary>True when BOTH channels are too low.</summary>
    public bool TooLow => Ch0.TooLow && Ch1.TooLow;
}
