using MineLix.Services.Measurement;

namespace MineLix.Services.Measurement;

/// <summary>
/// Beta Check IO tone — dedicated 300 ms preroll + 300 ms settle, 1 kHz at −18 dBFS.
/// </summary>
public static class BetaIoCheckToneSpec
{
    public const double FrequencyHz = 1000.0;
    public const double LevelDbFs = -18.0;
    public const double PreRollSeconds = 0.3;
    public const double SettleSeconds = 0.3;

    /// <summary>Full stimulus: preroll + capture duration + settle.</summary>
    public static double TotalPlaybackSeconds => 2.6;
    /// <summary>
    /// TotalPlaybackSeconds is fixed at 2.6 = 0.3 preroll + 2.0 capture + 0.3 settle, so changing
    /// any of these needs that value updated as well.
    /// </summary>
    public const double CaptureDurationSeconds = 2.0;
    /// <summary>
    /// 0.2 s at 100 ms ticks gives 2 ignored ticks, so ShouldAcceptCaptureTick rejects tick indices
    /// 0 and 1.
    /// </summary>
    public const double IgnoreCaptureStartSeconds = 0.2;

    /// <summary>Capture polls at 100 ms over <see cref="CaptureDurationSeconds"/>.</summary>
    public static int CaptureTickCount => (int)Math.Ceiling(CaptureDurationSeconds / 0.1);

    public static int IgnoreCaptureTickCount =>
        (int)Math.Ceiling(IgnoreCaptureStartSeconds / 0.1);

    /// <summary>≥300 ms silence ahead of tone onset (pre-feed chunks at 80 ms by default).</summary>
    public static int PreFeedChunkCount(int sampleRateHz, int chunkMs = 80) =>
        Math.Max(1, (int)Math.Ceiling(PreRollSeconds * 1000 / chunkMs));

    /// <summary>
    /// The integer casts give "freq=1000Hz" and "duration=2s", and the level renders as "-18".
    /// </summary>
    public static string ToneStartLogLine =>
        $"tone_start freq={(int)FrequencyHz}Hz " +
        $"level={LevelDbFs:0}dBFS " +
        $"duration={(int)CaptureDurationSeconds}s";

    public static string ToneDisplayLine => "1 kHz @ -18 dBFS";
}
