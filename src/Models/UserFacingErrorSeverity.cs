/*
 * Severities declared Info, Warning, Error, Critical, implicitly numbered 0 to 3.
 */
namespace MineLix.Models;

public enum UserFacingErrorSeverity
{
    Info,
    Warning,
    Error,
    Critical
}
