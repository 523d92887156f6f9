/*
 * Holds the preparing and finalizing flags and the last measurement outcome, and combines them
 * with the caller's measuring flag into one public state.
 */
namespace MineLix.Models;

public sealed class MeasurementFlowStateTracker
{
    public bool Preparing { get; set; }
    public bool Finalizing { get; set; }
    public MeasurementOutcomeKind LastOutcome { get; set; }

    public void ClearOutcome() => LastOutcome = MeasurementOutcomeKind.None;

    public void ResetTransientFlags()
    {
        Preparing = false;
        Finalizing = false;
        ClearOutcome();
    }

    /// <summary>
    /// Checks run in priority order: Finalizing, then a Success or Failed outcome, then Preparing,
    /// then isMeasuring, else Idle; for example, Preparing with a Failed outcome still reports
    /// Failed.
    /// </summary>
    public MeasurementFlowState ComputePublicState(bool isMeasuring)
    {
        if (Finalizing)
        {
            return MeasurementFlowState.Finalizing;
        }

        if (LastOutcome == MeasurementOutcomeKind.Success)
        {
            return MeasurementFlowState.Success;
        }

        if (LastOutcome == MeasurementOutcomeKind.Failed)
        {
            return MeasurementFlowState.Failed;
        }

        if (Preparing)
        {
            return MeasurementFlowState.Preparing;
        }

        if (isMeasuring)
        {
            return MeasurementFlowState.Measuring;
        }

        return MeasurementFlowState.Idle;
    }
}
