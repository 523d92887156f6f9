namespace MineLix.Models;

/// <summary>
/// Verdict on the last measurement's capture. NotRun is another name for None, Good for Pass,
/// QualityWarning and LowConfidence for Warning, QualityRejected and Poor for Fail.
/// </summary>
public enum LastMeasurementQualityKind
{
    None = 0,
    NotRun = None,
    Measuring = 1,
    Pass = 2,
    Good = Pass,
    /// <summary>Above Pass.</summary>
    Perfect = 3,
    Warning = 4,
    QualityWarning = Warning,
    LowConfidence = Warning,
    Fail = 5,
    QualityRejected = Fail,
    Poor = Fail
}
