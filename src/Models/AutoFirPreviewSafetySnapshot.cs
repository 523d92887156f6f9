/*
 * Holds the status verdicts and preformatted text lines for the auto-FIR preview, covering phase,
 * magnitude safety, delay trust and export state, plus chart, warning and summary lines. Required
 * members must be set in the object initializer. The optional text lines default to empty strings,
 * so an unset line reads as empty rather than null. Two lab-export flags and two report objects
 * travel with the text.
 */
namespace MineLix.Models;

/// <summary>
/// Aggregated UI lines for pre-ringing / export-verify / tap-sweep polish.
/// </summary>
public sealed class AutoFirPreviewSafetySnapshot
{
    /// <summary>
    /// The four status values are required, so a snapshot cannot be built without a verdict for
    /// each area.
    /// </summary>
    public required AutoFirPhasePreviewStatus PhasePreviewStatus { get; init; }
    public required AutoFirMagnitudeSafetyStatus MagnitudeSafetyStatus { get; init; }
    public required AutoFirDelayTrustStatus DelayTrustStatus { get; init; }
    public required AutoFirExportStatus ExportStatus { get; init; }
    public required string ExportLockReason { get; init; }
    public required string PhaseChartLine { get; init; }
    public required string MagnitudeChartLine { get; init; }
    /// <summary>
    /// Lines from here through MetadataSidecarStatusLine are optional, and each one stays empty
    /// when the initializer omits it.
    /// </summary>
    public string FirEffectChartLine { get; init; } = string.Empty;
    public string FirEffectWarningLine { get; init; } = string.Empty;
    public string AcousticQualityLine { get; init; } = string.Empty;
    public string SafeBandStatusLine { get; init; } = string.Empty;
    public string VerifyStateLine { get; init; } = string.Empty;
    public string PreRingingRiskLine { get; init; } = string.Empty;
    public string ExportTypeLine { get; init; } = string.Empty;
    public string OfficialVerifyStatusLine { get; init; } = string.Empty;
    public string WaySafeRangeLine { get; init; } = string.Empty;
    public string SubLatencyStatusLine { get; init; } = string.Empty;
    public string ExportFormatStatusLine { get; init; } = string.Empty;
    public string MetadataSidecarStatusLine { get; init; } = string.Empty;
    /// <summary>
    /// The chart, summary, trust and improvement lines below are required, as ExportLockReason is.
    /// </summary>
    public required string ExportChartLine { get; init; }
    public required string UserSummaryLine { get; init; }
    public required string DelayGateTrustLine { get; init; }
    public required string MagnitudeSafetyLine { get; init; }
    public required string PhaseImprovementLine { get; init; }
    public required string CombinedSummaryLine { get; init; }
    /// <summary>
    /// Both lab-export flags are false unless the initializer sets them.
    /// </summary>
    public bool IsPhaseFailedLabExport { get; init; }
    public bool IsNearIdentityLabExport { get; init; }
    /// <summary>
    /// These two report members have neither an initializer nor a required marker, so they keep
    /// their type's default unless assigned.
    /// </summary>
    public ExportedFirEffectReport FirEffectReport { get; init; }
    public FirPhaseEffectVerificationReport PhaseEffectVerification { get; init; }
}
