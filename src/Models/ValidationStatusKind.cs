namespace MineLix.Models;

public enum ValidationStatusKind
{
    /// <summary>
    /// LabPass is a separate value from Pass, so an equality test on Pass excludes it.
    /// </summary>
    Unknown = 0,

    /// <summary>Official Galbevel Validate PASS.</summary>
    Pass = 1,

    Fail = 2,

    Expired = 3,

    /// <summary>
    /// Local-only PASS — not official.
    /// </summary>
    LabPass = 4
}
