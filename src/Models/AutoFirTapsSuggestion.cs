namespace MineLix.Models;

/// <summary>Tap count suggestion of the auto FIR synthesis.</summary>
public enum AutoFirTapsSuggestion
{
    CurrentOk,
    Try1024,
    Try2048
}
