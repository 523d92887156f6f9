/*
 * Buffer presets Stable, Balanced and LowLatency, explicitly 0 to 2; Stable is the default.
 */
namespace MineLix.Services.Audio;

public enum IoBufferSmoothnessPreset
{
    Stable = 0,
    Balanced = 1,
    LowLatency = 2
}
