/*
 * Wraps a list of preflight issues and derives severity views and two text forms from it. The
 * filtered lists are rebuilt on every read.
 */
using System.Text;

namespace MineLix.Services.Measurement;

public sealed class MeasurementPreFlightResult
{
    public required IReadOnlyList<MeasurementPreFlightIssue> Issues { get; init; }

    public bool HasBlockingIssues => Issues.Any(i => i.Severity == MeasurementPreFlightSeverity.Block);

    public bool HasWarnings => Issues.Any(i => i.Severity == MeasurementPreFlightSeverity.Warning);

    public IReadOnlyList<MeasurementPreFlightIssue> BlockingIssues =>
        Issues.Where(i => i.Severity == MeasurementPreFlightSeverity.Block).ToList();

    public IReadOnlyList<MeasurementPreFlightIssue> WarningIssues =>
        Issues.Where(i => i.Severity == MeasurementPreFlightSeverity.Warning).ToList();

    /// <summary>
    /// Writes blocking issues first, then a blank line, then warnings. It returns an empty string
    /// when there are no issues.
    /// </summary>
    public string FormatUserSummary()
    {
        var sb = new StringBuilder();
        if (HasBlockingIssues)
        {
            sb.AppendLine("Không thể đo:");
            foreach (var issue in BlockingIssues)
            {
                sb.AppendLine("• " + issue.Message);
            }
        }

        if (HasWarnings)
        {
            // The blank separator is added only when a blocking section was written before it.
            if (sb.Length > 0)
            {
                sb.AppendLine();
            }

            sb.AppendLine("Cảnh báo:");
            foreach (var issue in WarningIssues)
            {
                sb.AppendLine("• " + issue.Message);
            }
        }

        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Gives a compact log form such as "Block:ref.same_as_mic", with entries joined by " | ".
    /// </summary>
    public string FormatDiagnosticLine() =>
        string.Join(" | ", Issues.Select(i => $"{i.Severity}:{i.Code}"));
}
