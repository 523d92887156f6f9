/*
 * Renders a UserFacingError as one quoted key=value log line that carries code, severity, the
 * Vietnamese title and action, and the technical detail; English fields and messages are not
 * logged.
 */
namespace MineLix.Services.Diagnostics;

using System.Text;

using MineLix.Models;

/// <summary>Formats a <see cref="UserFacingError"/> for inline log writes.</summary>
public static class UserFacingErrorLogFormatter
{
    public static string Format(UserFacingError error)
    {
        ArgumentNullException.ThrowIfNull(error);
        var sb = new StringBuilder();
        sb.Append("[USER-ERROR] code=");
        sb.Append(error.Code);
        sb.Append(" severity=");
        sb.Append(error.Severity);
        sb.Append(" title=\"");
        sb.Append(EscapeForLog(error.TitleVi));
        sb.Append("\" action=\"");
        sb.Append(EscapeForLog(error.ActionVi));
        sb.Append("\" detail=\"");
        sb.Append(EscapeForLog(error.TechnicalDetail));
        sb.Append('"');
        return sb.ToString();
    }

    /// <summary>
    /// Null or empty becomes empty. Backslashes become slashes and double quotes become single
    /// quotes, so a value cannot end its quoted field early.
    /// </summary>
    internal static string EscapeForLog(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }
        return value.Replace('\\', '/').Replace('\"', '\'');
    }
}
