namespace MineLix.Models;

/// <summary>v1.0.2 — bundled quality snapshot from one live mic session (dBFS, band correlations).</summary>
public sealed class LastMeasurementQualitySnapshot
{
    public LastMeasurementQualityKind Kind { get; init; }
    public bool RefMeterIsInternal { get; init; }
    public double RefPeakDbfs { get; init; } = double.NaN;   // B4: sentinel until capture completes; UI renders "—"/N/A instead of 0.0 dB
    public double RefRmsDbfs { get; init; } = double.NaN;    // B4: same sentinel rule
    public double MicPeakDbfs { get; init; } = double.NaN;   // B4: same sentinel rule
    public double MicRmsDbfs { get; init; } = double.NaN;    // B4: same sentinel rule
    public string SummaryLine { get; init; } = string.Empty;
    public LiveSignalBand RefBand { get; init; }
    public LiveSignalBand MicBand { get; init; }
    /// <summary>
    /// Defaults to 0, not NaN like the dBFS fields, so None and Measuring report a correlation of
    /// 0.
    /// </summary>
    public double AlignmentCorrelation { get; init; }
    public bool RefClipped { get; init; }
    public bool MicClipped { get; init; }
    public int UsedSampleCount { get; init; }
    public string? FailureReason { get; init; }
    public bool AllowMeasurementComplete { get; init; }
    public bool AllowSuggestEq { get; init; }
    /// <summary>S3 P0.1 — Body mask đang bật (full/sub split ON); quality gate dùng sub-band correlation.</summary>
    public bool UsesSubLowBandQualityGate { get; init; }

    /// <summary>
    /// P0.1 — Correlation metric dùng cho QUALITY GATE / Review / VERIFIED eligibility.
    /// Khi Body mask bật và <see cref="SubBandAlignmentCorrelation"/> hữu hạn → dùng SUB (ưu tiên cho bass underfill).
    /// Broadband align + snapshot UI hiển thị tổng thể; gate mới ưu tiên sub-band.
    /// </summary>
    public double ResolveQualityAlignmentCorrelation()
    {
        // A NaN SubBandAlignmentCorrelation (not computed) falls back to broadband. Example: gate
        // on, sub 0.40, broadband 0.95 gives 0.40, so the quality gate can fail despite a high
        // overall correlation.
        if (UsesSubLowBandQualityGate && double.IsFinite(SubBandAlignmentCorrelation))
            return SubBandAlignmentCorrelation;
        return AlignmentCorrelation;
    }

    /// <summary>
    /// P0.1 — Correlation trong đoạn low-band (sub range) trên mạng gồ ghề đã xử lý.
    /// Khi &lt; sàn config thì measurement Review / PoorCorrelation kể cả broadband correlation cao.
    /// NaN khi chưa tính (assisted average-class paths, legacy snapshot).
    /// </summary>
    public double SubBandAlignmentCorrelation { get; init; } = double.NaN;

    /// <summary>
    /// Shared instance; apart from Kind and SummaryLine it holds the same defaults as None.
    /// </summary>
    public static LastMeasurementQualitySnapshot Measuring { get; } = new()
    {
        Kind = LastMeasurementQualityKind.Measuring,
        SummaryLine = "Measuring…",
    };

    /// <summary>
    /// All defaults: the dBFS levels are NaN, the Allow flags are false and FailureReason is null.
    /// </summary>
    public static LastMeasurementQualitySnapshot None { get; } = new();
}
