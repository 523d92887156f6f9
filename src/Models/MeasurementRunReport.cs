/*
 * Immutable result of one measurement run, built once through an object initializer. Required
 * members carry the outcome, severity and headline labels. Optional members hold the device setup,
 * capture levels, delay and correlation figures, stage statuses, failure details and diagnostic
 * texts. Most values are preformatted strings, so the report can be shown or written out without
 * further formatting. Members that are never set stay null, false or zero.
 */
namespace MineLix.Models;

/// <summary>Software-centric measurement result after a sweep completes or fails before sweep.</summary>
public sealed class MeasurementRunReport
{
    /// <summary>
    /// Every creator must set the required members, and the compiler rejects an initializer that
    /// leaves any of them out.
    /// </summary>
    public required MeasurementRunOutcomeKind Outcome { get; init; }
    public required MeasurementReportSeverityKind Severity { get; init; }
    public required string SummaryLine { get; init; }
    public required string QualityLabel { get; init; }
    public required string DelayTrustLabel { get; init; }
    public required DateTimeOffset GeneratedAtUtc { get; init; }

    public string? ActiveBackend { get; init; }
    public string? SelectedBackend { get; init; }
    public string? OutputDevice { get; init; }
    public string? InputDevice { get; init; }
    public string? RefSource { get; init; }
    public string? SampleRate { get; init; }
    public string? Buffer { get; init; }
    /// <summary>
    /// The counts default to 0 and the duration to null unless the creator sets them. The
    /// interleaved sample count takes the samples of all channels together.
    /// </summary>
    public int CaptureChannels { get; init; }
    public int CapturedInterleavedSamples { get; init; }
    public double? CaptureDurationSeconds { get; init; }

    public string? LastRefRmsDbfs { get; init; }
    public string? LastRefPeakDbfs { get; init; }
    public string? LastRefStatus { get; init; }
    public string? LastMicRmsDbfs { get; init; }
    public string? LastMicPeakDbfs { get; init; }
    public string? LastMicStatus { get; init; }

    public string? MeasuredDelayMs { get; init; }
    public string? Polarity { get; init; }
    public string? Correlation { get; init; }
    public string? CorrelationStatus { get; init; }
    public string? HfCoherence { get; init; }

    public string? PlotStatus { get; init; }
    public string? CaptureStatus { get; init; }
    public string? AnalysisStatus { get; init; }

    /// <summary>
    /// FailureStage names where a run stopped and FailureReason says why. ExceptionSummary holds a
    /// short text instead of the exception object, so the report stays plain data.
    /// </summary>
    public string? FailureStage { get; init; }
    public string? FailureReason { get; init; }
    public string? ExceptionSummary { get; init; }
    public string? AnalysisTimingLog { get; init; }
    /// <summary>Click Measure → trước Start sweep (không gồm sweep/analysis).</summary>
    public string? MeasureStartupTimingText { get; init; }
    public string? DelayFinderCorrelation { get; init; }
    public string? RequiredCorrelationThreshold { get; init; }
    public string? PassFailSource { get; init; }
    public string? DiagnosticCorrelationDiffWarning { get; init; }
    public string? AdvisorText { get; init; }
    public string? LiveMeterNote { get; init; }
    public bool AnalysisSucceeded { get; init; }
    public bool PlotSucceeded { get; init; }
    public SweepCorrelationDiagnostics? CorrelationDiagnostics { get; init; }
    /// <summary>
    /// ElectricalLoopbackPass is a flag kept apart from the readiness text, so code can test it
    /// without parsing MeasurementReadinessText.
    /// </summary>
    public bool ElectricalLoopbackPass { get; init; }
    /// <summary>
    /// Together these let the report compare the raw response point count with the plotted point
    /// count.
    /// </summary>
    public int RawResponsePoints { get; init; }
    public int DisplayPlotPoints { get; init; }
    public string? SweepTestMeasurementModeText { get; init; }
    public string? SmartMeasureModeText { get; init; }
    public string? TfDspDiagnosticsText { get; init; }
    public string? BackendRoutingText { get; init; }
    /// <summary>MEASUREMENT READINESS tóm tắt trong measurement report.</summary>
    public string? MeasurementReadinessText { get; init; }
    /// <summary>
    /// AcousticMeasurementUntrusted, with its reason, and AcousticMeasurementTrusted below are
    /// independent flags, and neither is derived from the other here.
    /// </summary>
    public bool AcousticMeasurementUntrusted { get; init; }
    public string? AcousticUntrustedReason { get; init; }
    /// <summary>SPL Calibration đã bật và có <c>Source=ExternalSplMeter</c> — trust state cho O/A, không gọi là validation.</summary>
    public bool AcousticMeasurementTrusted { get; init; }
    /// <summary>Báo cáo phase hiển thị — không phải compensated sweep transform / measured TF.</summary>
    public string? PhaseDisplayReportText { get; init; }
    public string? SignedCorrelationDiagnostic { get; init; }
}
