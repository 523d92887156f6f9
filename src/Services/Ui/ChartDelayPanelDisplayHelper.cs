/*
 * Strips a leading label such as "Delay:" from a display line so the bound field shows only the
 * value, with "--" standing in for blank text.
 */
namespace MineLix.Services.Ui;

/// <summary>UI-thread presentation guards for chart delay panel line-key / value bindings.</summary>
public static class ChartDelayPanelDisplayHelper
{
    public const string EmptyValue = "--";

    /// <summary>
    /// Prefixes are tried in order with a case-insensitive match and the first hit wins. A line
    /// that is only a prefix gives "--", and a line with no matching prefix is returned trimmed.
    /// </summary>
    public static string StripLabelPrefix(string? line, params string[] prefixes)
    {
        if (string.IsNullOrWhiteSpace(line))
        {
            return EmptyValue;
        }

        var value = line.Trim();
        foreach (var prefix in prefixes)
        {
            if (!value.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var stripped = value[prefix.Length..].Trim();
            return string.IsNullOrWhiteSpace(stripped) ? EmptyValue : stripped;
        }

        return value;
    }
}
