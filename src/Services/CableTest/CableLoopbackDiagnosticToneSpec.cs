namespace MineLix.Services.CableTest;

/// <summary>
/// Cable loopback diagnostic test schedule.
///
/// Schedule (2.60 s total):
///   0.00–0.30 s   tone pre-roll      (NOT measured)
///   0.30–0.60 s   settle             (NOT measured)
///   0.60–2.60 s   scoped capture
/// </summary>
public static class CableLoopbackDiagnosticToneSpec
{
    /// <summary>Excitation frequency (Hz).</summary>
    public const double FrequencyHz = 1000.0;

    /// <summary>Excitation level (dBFS).</summary>
    public const double LevelDbFs = -18.0;

    /// <summary>Pre-roll time (START click → first tone sample).</summary>
    public const double PreRollSeconds = 0.30;

    /// <summary>Settle time after pre-roll before the scoped window.</summary>
    public const double SettleSeconds = 0.30;

    /// <summary>Scoped-capture window length.</summary>
    public const double CaptureDurationSeconds = 2.00;

    /// <summary>Total playback length in seconds, including all pre/post roll.</summary>
    public static double TotalPlaybackSeconds =>
        PreRollSeconds + SettleSeconds + CaptureDurationSeconds;

    /// <summary>Leading capture slice discarded before the measured part.</summary>
    public static double CaptureSkipSeconds =>
        PreRollSeconds + SettleSeconds + IgnoreCaptureStartSeconds;

    /// <summary>Extra time ignored at the start of the scoped capture.</summary>
    public const double IgnoreCaptureStartSeconds = 0.20;

    /// <summary>Button caption.</summary>
    public static string ButtonText => "OUT→IN Test";

    /// <summary>UI label shown in technical diag / verdict lines.</summary>
    public static string ToneDisplayLine => "1 kHz @ -18 dBFS";
}
