/*
 * Audio IO fault categories; None is 0, so a default value means no fault.
 */
namespace MineLix.Services.Audio;

public enum AudioIoFaultKind
{
    None,
    DriverMissing,
    EngineError,
    StreamStopped,
    CaptureStalled,
}
