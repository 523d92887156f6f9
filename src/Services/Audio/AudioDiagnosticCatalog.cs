namespace MineLix.Services.Audio;

/// <summary>
/// The byte backing type keeps each severity to one byte, with values 0 to 3.
/// </summary>
public enum AudioDiagSeverity : byte
{
    Verbose,
    Info,
    Warning,
    Error
}

/// <summary>
/// Stable template ids for AudioDiag.
/// </summary>
public enum AudioDiagTemplate : ushort
{
    /// <summary>Fallback for string-based diagnostics.</summary>
    None = 0,

    /// <summary>
    /// Template ids start at 1 because 0 is taken by None.
    /// </summary>
    AsioCallbackHeartbeat = 1,
    AsioCallbackCount = 2,
    AsioCapFeed = 3,
    AsioQueuePressure = 4,
    AudioIoDrop = 5,
    AudioIoState = 6,
    AsioCapRaw = 7,
    AsioCapPeaks = 8
}
