/*
 * Maps a stored averaging speed ID to the smoothing kind and alpha used by the RTA chart, and to
 * the text shown for it. The operator and technician pickers list IDs. ResolveSettings turns any
 * ID into a kind and alpha, and Apply passes that pair to a smoother's Configure. The two label
 * methods render the same ID for the status line and the chart corner. Named IDs match after
 * trimming and ignoring case, and "L1" to "L10" map linearly onto an alpha range. Null, blank or
 * unknown IDs fall back to Slow in every method.
 */
using System;
using System.Collections.Generic;

namespace MineLix.Services.Analysis;

/// <summary>Chart-only RTA temporal averaging presets and mapping (MiniDSP-style operator, technician, optional Measure).</summary>
public static class RtaChartTemporalAveragingHelper
{
    public const string NoneId = "None";
    public const string FastId = "Fast";
    public const string SlowId = "Slow";
    public const string InfId = "Inf";
    public const string MeasureSmoothFastId = "MeasureSmoothFast";
    public const string DefaultOperatorId = SlowId;

    public const double DefaultFastAlpha = 0.52;
    public const double DefaultSlowAlpha = 0.18;
    public const double MeasureSmoothFastAlpha = 0.38;

    /// <summary>
    /// These are the endpoints of the technician level scale: level 1 gets LevelMinAlpha and level
    /// 10 gets LevelMaxAlpha, so Min and Max follow level order rather than size, and 0.55 is the
    /// larger alpha.
    /// </summary>
    public const double LevelMinAlpha = 0.55;
    public const double LevelMaxAlpha = 0.10;

    public sealed record SpeedUiItem(string Id, string Label);

    public static IReadOnlyList<SpeedUiItem> BuildOperatorOptions() =>
    [
        new SpeedUiItem(FastId, FastId),
        new SpeedUiItem(SlowId, SlowId),
        new SpeedUiItem(InfId, InfId),
    ];

    /// <summary>
    /// None comes first, then levels whose IDs are "L1" to "L10" but whose labels are bare digits,
    /// then the three operator presets; MeasureSmoothFast appears in neither list.
    /// </summary>
    public static IReadOnlyList<SpeedUiItem> BuildTechnicianOptions()
    {
        var items = new List<SpeedUiItem> { new(NoneId, NoneId) };
        for (var i = 1; i <= 10; i++)
            items.Add(new SpeedUiItem(LevelId(i), i.ToString()));
        items.Add(new SpeedUiItem(FastId, FastId));
        items.Add(new SpeedUiItem(SlowId, SlowId));
        items.Add(new SpeedUiItem(InfId, InfId));
        return items;
    }

    public static string LevelId(int level) => $"L{level}";

    /// <summary>
    /// The leading "L" is matched ordinally and case-sensitively, so "l3" fails here and resolves
    /// to Slow even though named IDs ignore case. Level is 0 after a failed parse, but keeps the
    /// parsed number when it is out of range, as with "L11".
    /// </summary>
    public static bool TryParseLevelId(string? id, out int level)
    {
        level = 0;
        if (string.IsNullOrWhiteSpace(id) || !id.StartsWith("L", StringComparison.Ordinal))
            return false;
        var rest = id[1..];
        if (!int.TryParse(rest, out level))
            return false;
        return level is >= 1 and <= 10;
    }

    public sealed record AveragingSettings(RtaDisplayAveragingKind Kind, double Alpha);

    /// <summary>
    /// Named presets are tested before level IDs. Blank input becomes Slow, and any unrecognized ID
    /// also ends as Exponential with the Slow alpha, so a usable setting always comes back.
    /// </summary>
    public static AveragingSettings ResolveSettings(string? speedId)
    {
        var id = string.IsNullOrWhiteSpace(speedId) ? SlowId : speedId.Trim();
        if (string.Equals(id, NoneId, StringComparison.OrdinalIgnoreCase))
            return new AveragingSettings(RtaDisplayAveragingKind.None, 0d);
        if (string.Equals(id, FastId, StringComparison.OrdinalIgnoreCase))
            return new AveragingSettings(RtaDisplayAveragingKind.Exponential, DefaultFastAlpha);
        if (string.Equals(id, MeasureSmoothFastId, StringComparison.OrdinalIgnoreCase))
            return new AveragingSettings(RtaDisplayAveragingKind.Exponential, MeasureSmoothFastAlpha);
        if (string.Equals(id, SlowId, StringComparison.OrdinalIgnoreCase))
            return new AveragingSettings(RtaDisplayAveragingKind.Exponential, DefaultSlowAlpha);
        if (string.Equals(id, InfId, StringComparison.OrdinalIgnoreCase))
            return new AveragingSettings(RtaDisplayAveragingKind.Cumulative, 0d);
        if (TryParseLevelId(id, out var level))
            return new AveragingSettings(RtaDisplayAveragingKind.Exponential, MapLevelAlpha(level));
        return new AveragingSettings(RtaDisplayAveragingKind.Exponential, DefaultSlowAlpha);
    }

    /// <summary>
    /// The level is clamped to 1 to 10, then t = (level − 1) / 9. For example, level 4 gives t =
    /// 0.333 and alpha 0.55 + 0.333 × (0.10 − 0.55) = 0.40. Out-of-range levels such as 0 or 15
    /// clamp to 0.55 and 0.10.
    /// </summary>
    public static double MapLevelAlpha(int level)
    {
        var t = (Math.Clamp(level, 1, 10) - 1) / 9.0;
        return LevelMinAlpha + (t * (LevelMaxAlpha - LevelMinAlpha));
    }

    public static void Apply(RtaSpectrumDisplaySmoother smoother, string? speedId)
    {
        var settings = ResolveSettings(speedId);
        smoother.Configure(settings.Kind, settings.Alpha);
    }

    public static string ToStatusLabel(string? speedId)
    {
        var id = string.IsNullOrWhiteSpace(speedId) ? SlowId : speedId.Trim();
        if (string.Equals(id, NoneId, StringComparison.OrdinalIgnoreCase))
            return "No avg";
        if (string.Equals(id, FastId, StringComparison.OrdinalIgnoreCase))
            return "Fast avg";
        if (string.Equals(id, MeasureSmoothFastId, StringComparison.OrdinalIgnoreCase))
            return "Measure smooth-fast";
        if (string.Equals(id, SlowId, StringComparison.OrdinalIgnoreCase))
            return "Slow avg";
        if (string.Equals(id, InfId, StringComparison.OrdinalIgnoreCase))
            return "Inf avg";
        if (TryParseLevelId(id, out var level))
            return $"Avg {level}";
        return "Slow avg";
    }

    /// <summary>Short chart-corner tag (Fast / Slow / 1-10 / Inf).</summary>
    public static string ToChartCornerLabel(string? speedId)
    {
        // MeasureSmoothFast has no branch here, so it shows as Slow; level IDs show as the bare
        // number, so "L7" gives "7".
        var id = string.IsNullOrWhiteSpace(speedId) ? SlowId : speedId.Trim();
        if (string.Equals(id, NoneId, StringComparison.OrdinalIgnoreCase))
            return NoneId;
        if (string.Equals(id, FastId, StringComparison.OrdinalIgnoreCase))
            return FastId;
        if (string.Equals(id, SlowId, StringComparison.OrdinalIgnoreCase))
            return SlowId;
        if (string.Equals(id, InfId, StringComparison.OrdinalIgnoreCase))
            return InfId;
        if (TryParseLevelId(id, out var level))
            return level.ToString();
        return SlowId;
    }
}
