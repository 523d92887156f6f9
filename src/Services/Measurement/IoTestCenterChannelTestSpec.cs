namespace MineLix.Services.Measurement;

/// <summary>
/// Fixed timing/quality envelopes for the I/O test center (not user-configurable).
/// </summary>
public static class IoTestCenterChannelTestSpec
{
    /// <summary>Max wait for worker shutdown / engine stop after cancel (ms).</summary>
    public const int TeardownTimeoutMs = 3000;

    /// <summary>WAV playback stream open timeout (ms).</summary>
    public const int OpenOutputTimeoutMs = 5000;

    /// <summary>Microphone capture stream open timeout (ms).</summary>
    public const int OpenInputTimeoutMs = 5000;

    /// <summary>Combined mic open + first snapshot warm-up (ms), separate from sustained capture.</summary>
    public const int OpenInputWithCaptureTimeoutMs = 12000;

    /// <summary>Max wait for a valid mic/reference capture snapshot (ms).</summary>
    public const int CaptureTimeoutMs = 8000;

    /// <summary>Mic-only path total budget (ms), after idle stop is confirmed.</summary>
    public const int MicOnlyTotalTimeoutMs = 22000;

    /// <summary>OUT-CHx single-channel path total budget (ms).</summary>
    public const int OutOnlyTotalTimeoutMs = 10000;

    /// <summary>REF-CHx capture path total budget (ms).</summary>
    public const int RefOnlyTotalTimeoutMs = 12000;

    /// <summary>Full audio check (mic + playback) total budget (ms).</summary>
    public const int FullCheckIoTotalTimeoutMs = 20000;

    /// <summary>Sustained mic waveform/RMS sampling window (seconds).</summary>
    public const double MicCaptureSeconds = 2.0;

    /// <summary>
    /// -18 dBFS is about 0.126 of full scale in linear terms (10^(-18/20)). Being a property rather
    /// than a const, it cannot be used in constant expressions.
    /// </summary>
    public static double ToneLevelDbFs => -18.0;

    /// <summary>
    /// Test tone frequency in Hz; like the level, a read-only property, not a const.
    /// </summary>
    public static double ToneFrequencyHz => 1000.0;

    /// <summary>Tone play duration for OUT path (seconds).</summary>
    public const double OutToneSeconds = 1.5;

    /// <summary>Loopback reference capture while playback runs (seconds), excl. ack countdown.</summary>
    public const double RefCaptureSeconds = 2.0;

    /// <summary>Settle delay after output stops before ending path (seconds).</summary>
    public const double ToneSettleSeconds = 0.2;
}
