namespace MineLix.Models;

/// <summary>
/// Snapshot IR cho tab Impulse / Echo (P0).
///
/// Hiện tại sweep Noise TF trả về <c>VItfPoint</c> (frequency/magnitude) CHỨ KHÔNG PHẢI
/// đáp ứng xung miền thời gian — engine không giữ buffer IR thực. Snapshot này vì vậy
/// đánh dấu rõ <see cref="HasRealImpulseData"/> = false và chỉ dùng cho minh họa
/// (giả định xung Dirac + delay ước tính từ sweep).
/// </summary>
public sealed record ImpulseAnalysisSnapshot
{
    public required DateTime CapturedAtUtc { get; init; }

    public required double SampleRateHz { get; init; }

    public required double[] TimeMs { get; init; }

    public required double[] AmplitudeNormalized { get; init; }

    public required string SourceLabel { get; init; }

    /// <summary>
    /// Check this before reading TimeMs/AmplitudeNormalized as a measured response; when false they
    /// are illustrative only.
    /// </summary>
    public required bool HasRealImpulseData { get; init; }

    public required string DataNote { get; init; }

    /// <summary>Đỉnh hiện tại (ms) — để tính Δ vs Rank 0 trong primary peaks.</summary>
    public double PeakTimeMs { get; init; } = double.NaN;

    /// <summary>Delay ước tính từ Find Delay (ms); dùng làm smart sweep center.</summary>
    public double CandidateDelayMs { get; init; } = double.NaN;

    /// <summary>Delay engine-applied (ms) nếu app đã +delay hoặc −polarity lock.</summary>
    public double EffectiveDelayMs { get; init; } = double.NaN;

    /// <summary>
    /// One shared instance: CapturedAtUtc is fixed when the type first initializes, not when Empty
    /// is used. Both arrays are empty and SampleRateHz is 0, so do not divide by it.
    /// </summary>
    public static ImpulseAnalysisSnapshot Empty { get; } = new()
    {
        CapturedAtUtc = DateTime.UtcNow,
        SampleRateHz = 0,
        TimeMs = Array.Empty<double>(),
        AmplitudeNormalized = Array.Empty<double>(),
        SourceLabel = "No IR",
        HasRealImpulseData = false,
        DataNote = "Noise TF không giữ buffer time-domain IR — chỉ marker delay / minh họa. Chụp Sweep Find Delay để có IR thật.",
    };
}
