namespace MineLix.Services.Ui;

/// <summary>
/// Days 24.32–24.33 — Smaart TF: main phase = raw minus inserted delay; Fine Phase overlay only.
/// </summary>
public static class SmaartTfDelayWorkflowPolicy
{
    public const string FrozenWorkflowSummary =
        "Measure → Find Delay → Insert Delay → TF phase (CurrentDelaySettingMs) → Fine Phase (overlay only)";

    /// <summary>
    /// These are fixed policy flags, not settings, so they always read true.
    /// </summary>
    public static bool FinePhaseUsesInsertedDelayOnly => true;

    public static bool FinePhaseMustNotReplaceTfMainChart => true;

    public const string FinePhaseWeakTfPreservedStatus =
        "Fine Phase WEAK: TF display remains delay-compensated; residual not applied to main phase.";
}
