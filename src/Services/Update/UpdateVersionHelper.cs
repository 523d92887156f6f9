/*
 * Compares version strings as three numeric parts plus an optional prerelease tag after the first
 * dash. Compare parses both sides with ParseVersion and orders the numeric parts first, then the
 * prerelease tags. IsNewer and IsSameVersion wrap Compare and add handling for blank input.
 */
namespace MineLix.Services.Update;

public static class UpdateVersionHelper
{
    public static string Normalize(string? version)
    {
        return string.IsNullOrWhiteSpace(version) ? string.Empty : version.Trim();
    }

    public static bool IsSameVersion(string? left, string? right)
    {
        // Blank inputs normalize to empty, which parses as 0.0.0, so two blanks, or a blank and
        // 0.0.0, count as the same version.
        return Compare(Normalize(left), Normalize(right)) == 0;
    }

    public static bool IsNewer(string? candidate, string? current)
    {
        // Either side blank means not newer, unlike IsSameVersion.
        if (string.IsNullOrWhiteSpace(candidate) || string.IsNullOrWhiteSpace(current))
        {
            return false;
        }

        return Compare(candidate.Trim(), current.Trim()) > 0;
    }

    public static int Compare(string left, string right)
    {
        var (leftParts, leftPrerelease) = ParseVersion(left);
        var (rightParts, rightPrerelease) = ParseVersion(right);

        for (var i = 0; i < 3; i++)
        {
            var cmp = leftParts[i].CompareTo(rightParts[i]);
            if (cmp != 0)
            {
                return cmp;
            }
        }

        return ComparePrerelease(leftPrerelease, rightPrerelease);
    }

    internal static (int[] Parts, string? Prerelease) ParseVersion(string value)
    {
        var trimmed = value.Trim();
        string? prerelease = null;

        var dashIndex = trimmed.IndexOf('-', StringComparison.Ordinal);
        if (dashIndex >= 0)
        {
            prerelease = trimmed[(dashIndex + 1)..];
            trimmed = trimmed[..dashIndex];
        }

        var segments = trimmed.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var numbers = new int[3];
        // Missing or non-numeric parts stay 0, so 1.x parses as 1.0.0.
        for (var i = 0; i < 3; i++)
        {
            if (i < segments.Length && int.TryParse(segments[i], out var number))
            {
                numbers[i] = number;
            }
        }

        return (numbers, string.IsNullOrWhiteSpace(prerelease) ? null : prerelease);
    }

    private static int ComparePrerelease(string? left, string? right)
    {
        var leftEmpty = string.IsNullOrWhiteSpace(left);
        var rightEmpty = string.IsNullOrWhiteSpace(right);

        if (leftEmpty && rightEmpty)
        {
            return 0;
        }

        // Stable (no prerelease) is newer than beta.
        if (leftEmpty)
        {
            return 1;
        }

        if (rightEmpty)
        {
            return -1;
        }

        var leftSegments = left!.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var rightSegments = right!.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        for (var i = 0; i < Math.Max(leftSegments.Length, rightSegments.Length); i++)
        {
            // A missing segment becomes empty text, which sorts before any other text, so beta
            // comes before beta.1.
            var leftSeg = i < leftSegments.Length ? leftSegments[i] : string.Empty;
            var rightSeg = i < rightSegments.Length ? rightSegments[i] : string.Empty;

            // Numeric segments compare as numbers, so beta.2 comes before beta.10; a number
            // against text compares as text, so rc.1 orders before rc.x.
            if (int.TryParse(leftSeg, out var leftNum) && int.TryParse(rightSeg, out var rightNum))
            {
                var numCompare = leftNum.CompareTo(rightNum);
                if (numCompare != 0)
                {
                    return numCompare;
                }

                continue;
            }

            var textCompare = string.Compare(leftSeg, rightSeg, StringComparison.OrdinalIgnoreCase);
            if (textCompare != 0)
            {
                return textCompare;
            }
        }

        return 0;
    }
}
