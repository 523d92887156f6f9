/*
 * Which audio init step failed: ASIO driver open, output or input, numbered 0 to 2.
 */
namespace MineLix.Services.Diagnostics;

public enum AudioInitFailureKind
{
    AsioDriverOpen = 0,
    Output = 1,
    Input = 2
}
