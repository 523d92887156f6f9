namespace MineLix.Models.Audio;

/// <summary>User-facing routing preset profiles for beginners/professionals.</summary>
public enum IoConfigRoutingPreset
{
    /// <summary>Fastest preset (MicL 0 / MicR 1 / RefL 2 / RefR 3) — DEFAULT.</summary>
    InternalRefQuick = 0,

    /// <summary>Stereo LR with external reference.</summary>
    StereoLrExternalRef = 1,

    /// <summary>Advanced ASIO: Mic L, Mic R, Ref L, Ref R.</summary>
    AsioProfessional = 2
}
