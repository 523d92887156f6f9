namespace MineLix.Services.Update;

/// <summary>
/// Pure helpers for deferring update dialogs while other work is active.
/// </summary>
public static class UpdatePromptGateHelper
{
    /// <summary>
    /// Defers while a measurement, the measure-run gate, a beta I/O check or a cable test is
    /// active. Callers that omit the last argument treat cable tests as idle.
    /// </summary>
    public static bool ShouldDeferUpdatePrompt(
        bool isMeasuring,
        bool isMeasureRunGateBusy,
        bool isBetaIoCheckBusy,
        bool isCableTestRunning = false)
    {
        return isMeasuring || isMeasureRunGateBusy || isBetaIoCheckBusy || isCableTestRunning;
    }
}
