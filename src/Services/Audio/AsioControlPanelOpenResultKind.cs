/*
 * Outcome of opening an ASIO control panel: Ok, NotSupported or Failed.
 */
namespace MineLix.Services.Audio;

public enum AsioControlPanelOpenResultKind
{
    Ok,
    NotSupported,
    Failed
}
