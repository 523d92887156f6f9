namespace MineLix.Models.Audio;

/// <summary>Smaart / NoiseTF input channel roles (checkbox grid semantics).</summary>
public enum IoInputChannelRole
{
    /// <summary>
    /// None is zero, so a channel with no role set counts as unassigned.
    /// </summary>
    None = 0,

    /// <summary>Measurement microphone / loopback monitor input.</summary>
    Mic = 1,

    /// <summary>Electrical reference tap (often a split of Line Out before the amp).</summary>
    Ref = 2
}
