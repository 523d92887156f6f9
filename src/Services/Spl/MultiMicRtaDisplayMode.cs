namespace MineLix.Services.Spl;

/// <summary>
/// Chế độ hiển thị đa kênh Multi-Mic RTA.
/// </summary>
public enum MultiMicRtaDisplayMode
{
    /// <summary>
    /// The two absolute scales come first, and RelativeCommon (2) is the only relative mode.
    /// </summary>
    AbsoluteSpl = 0,
    AbsoluteDbfs = 1,
    RelativeCommon = 2
}
