namespace MineLix.Models;

/// <summary>Primary reason a sweep failed its post-analysis quality check.</summary>
public enum SweepPostAnalysisFailureReason
{
    None,
    NoAnalysisResult,
    CaptureTooShort,
    MicCaptureMissingOrLow,
    ExternalReferenceMissingOrLow,
    IrPeakTooWeak,
    MicSpectralCoverageLow,
    StimulusCoverageLow,
    AlignmentConfidenceLow,
    PhaseConfidenceLow
}
