namespace MineLix.Models;

/// <summary>
/// A bilingual message with a recovery action, built by UserFacingErrorAdvisor at the moment the
/// problem is raised (CreatedAtUtc).
/// </summary>
public sealed record UserFacingError(
    string Code,
    UserFacingErrorSeverity Severity,
    string TitleVi,
    string MessageVi,
    string ActionVi,
    string TitleEn,
    string MessageEn,
    string ActionEn,
    string? TechnicalDetail,
    DateTime CreatedAtUtc);
