namespace MineLix.Services.CableTest;

/// <summary>
/// Documents Cable session controls that must not reset sweep artifacts.
/// </summary>
public static class CableTestSessionRollbackHelper
{
    /// <summary>
    /// Sweep artifacts that Cable session controls must leave untouched.
    /// </summary>
    public static readonly string[] ProtectedSweepArtifacts =
    {
        "_lastSweepMeasurementResult",
        "_lastMeasuredFreq",
        "_lastSweepPhaseFreq",
        "ImportedTrace",
        "ClearMeasurementSnapshots",
        "ResetMeasuredChart"
    };

    /// <summary>Rollback order for Cable-only session teardown.</summary>
    public static readonly string[] RollbackSteps =
    {
        "detach_cable_capture_handler",
        "stop_playback_test_tone",
        "stop_capture_test",
        "clear_cable_test_temp_buffers",
        "restore_measure_button_state"
    };
}
