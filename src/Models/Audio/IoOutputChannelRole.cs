namespace MineLix.Models.Audio;

/// <summary>Output channel roles for external reference / excitation routing.</summary>
public enum IoOutputChannelRole
{
    /// <summary>
    /// None is zero. The numbering mirrors IoInputChannelRole, with the reference role at 2 in
    /// both.
    /// </summary>
    None = 0,

    ExcitationOut = 1,

    /// <summary>Physical reference tap output.</summary>
    RefOut = 2
}
