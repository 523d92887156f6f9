/*
 * ASIO capture diagnosis outcomes with implicit values; Unknown is 0 and the default.
 */
namespace MineLix.Services.Audio;

public enum AsioCaptureDiagnosticVerdict
{
    Unknown,
    CallbackNotRunning,
    CaptureNotFeeding,
    SilentCapture,
    MappingMismatch,
    SignalOk
}
