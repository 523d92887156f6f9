using MineLix.Models.Audio;
using MineLix.Services.Ui;

namespace MineLix.ViewModels;

/// <summary>
/// Host for the IO test center (wiring implemented in measurement partial).
/// </summary>
public interface IIoTestCenterHost : IIoConfigRoutingSink
{
    /// <summary>
    /// Action events pass no sender or arguments, so handlers must read current state again
    /// themselves.
    /// </summary>
    event System.Action IoTestCenterStatusChanged;

    /// <summary>Fires when role LEDs / live meters schedule a refresh.</summary>
    event System.Action IoConfigLiveMetersChanged;

    /// <summary>
    /// This property is read-only, and CommitIoRoutingSnapshot is the member here that sets it.
    /// </summary>
    IoRoutingSnapshot CommittedIoRoutingSnapshot { get; }

    void CommitIoRoutingSnapshot(IoRoutingSnapshot snapshot);

    void ApplyIoConfigRoutingCommit(IoRoutingSnapshot snapshot);

    /// <summary>
    /// Both validations come from the caller, so the snapshot reflects whatever validation was
    /// computed before the call.
    /// </summary>
    IoTestCenterSnapshot BuildIoTestCenterSnapshot(
        IoConfigRoutingValidation inputValidation,
        IoConfigRoutingValidation outputValidation);

    void MarkIoTestCenterRoutingApplied();

    bool IsIoTestCenterRoutingApplied { get; }

    /// <summary>True after Out generates an actual physical stream on the current output path.</summary>
    bool IsIo1kHzPhysicalOutputStreamStarted { get; }

    /// <summary>
    /// Every test run returns a Task, so exceptions surface only when the task is awaited.
    /// </summary>
    System.Threading.Tasks.Task RunCheckIoFromTestCenterAsync();

    System.Threading.Tasks.Task ToggleIo1kHzCheckFromTestCenterAsync();

    System.Threading.Tasks.Task RunValidateReadyCheckFromTestCenterAsync();

    System.Threading.Tasks.Task RunTestOutFromTestCenterAsync();

    System.Threading.Tasks.Task RunTestMicFromTestCenterAsync();

    System.Threading.Tasks.Task RunTestRefFromTestCenterAsync();

    System.Threading.Tasks.Task RunOutInTestFromTestCenterAsync();

    System.Threading.Tasks.Task RunCalibrateBaselineFromTestCenterAsync();

    void CopyIoTestCenterLog();

    void LogIoCheckButtonClick(string tab);

    IoCheckStartPreflightHelper.Result EvaluateIoCheckStartPreflight(bool sessionAlreadyRunning);

    bool CanStartIoCheckFromTestCenter();
}
