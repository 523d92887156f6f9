using System;
using System.Collections.Generic;

namespace MineLix.Services.Analysis;

/// <summary>
/// Classifies Live RTA log-band dB values for overlay, cursor, and auto-fit.
/// </summary>
public static class LiveRtaDisplayBandLevelPolicy
{
    /// <summary>P6.LiveRTA.AutoFitClampCursor.v2 — clamp, display floor, cursor reject, display-only auto-fit.</summary>
    public const string BuildPolicyVersion = "P6.LiveRTA.AutoFitClampCursor.v2";

    /// <summary>Below this is pipeline corruption (non-finite or absurd).</summary>
    public const double MinValidDisplayDb = -160.0;
    public const double MaxValidDisplayDb = 40.0;

    /// <summary>At or below this dB is a silence/noise-floor placeholder — not a valid musical band level.</summary>
    public const double FloorPlaceholderMaxDb = -83.5;

    /// <summary>Draw floor for invalid or placeholder bins so the line stays visible at the axis bottom.</summary>
    public const double DisplayNoiseFloorDb = -84.0;

    public const int MinValidBandsForAutoFit = 5;
    public const double AutoFitBandMinHz = 200.0;
    public const double AutoFitBandMaxHz = 4000.0;
    public const double AutoFitTargetMedianDb = -24.0;
    public const double MaxAutoFitOffsetDb = 80.0;
    public const double MaxAutoFitOffsetStepDb = 2.5;

    /// <summary>
    /// Also used for frequencies, where it only checks finiteness.
    /// </summary>
    public static bool IsFiniteDb(double db) => double.IsFinite(db);

    /// <summary>
    /// Detects legacy 1/24-octave aggregate placeholders that leaked as quiet display floor.
    /// These should not be drawn as valid chart bands (cursor already rejects them).
    /// </summary>
    public static bool IsFloorPlaceholder(double db)
        => IsFiniteDb(db) && db <= FloorPlaceholderMaxDb;

    /// <summary>
    /// Checks run in order: finite, then placeholder, then range. Since the placeholder bound of
    /// -83.5 is above -160, valid levels are effectively above -83.5 up to 40 dB. -84 is rejected
    /// and -83.4 is accepted.
    /// </summary>
    public static bool IsValidDisplayBandDb(double db)
    {
        if (!IsFiniteDb(db))
            return false;

        if (IsFloorPlaceholder(db))
            return false;

        return db >= MinValidDisplayDb && db <= MaxValidDisplayDb;
    }

    /// <summary>P6: auto-fit band filter (placeholders cannot drive median alignment).</summary>
    public static bool IsValidForAutoFit(double db) => IsValidDisplayBandDb(db);

    /// <summary>Cursor read-back filter — same placeholder rules as the chart.</summary>
    public static bool IsValidCursorLevel(double db) => IsValidDisplayBandDb(db);

    /// <summary>@deprecated Use IsFiniteDb; kept for call sites during P6 migration.</summary>
    [Obsolete("Use IsFiniteDb")]
    public static bool IsFiniteLevel(double db) => IsFiniteDb(db);

    /// <summary>@deprecated Use IsValidDisplayBandDb.</summary>
    [Obsolete("Use IsValidDisplayBandDb")]
    public static bool IsValidDisplayLevel(double db) => IsValidDisplayBandDb(db);

    /// <summary>Add-only auto-fit: clamp offset to allowed range.</summary>
    public static double ClampAutoFitOffset(double offsetDb)
    {
        // A non-finite offset becomes 0, so NaN cannot reach the chart.
        if (!IsFiniteDb(offsetDb))
            return 0.0;
        return Math.Clamp(offsetDb, -MaxAutoFitOffsetDb, MaxAutoFitOffsetDb);
    }

    /// <summary>Limits per-frame offset change without changing render cadence.</summary>
    public static double SmoothOffset(
        double previousOffsetDb,
        double desiredOffsetDb,
        double maxStepDb = MaxAutoFitOffsetStepDb)
    {
        // Clamping the previous offset first means a NaN previous value restarts from 0.
        var previous = ClampAutoFitOffset(previousOffsetDb);
        var desired = ClampAutoFitOffset(desiredOffsetDb);
        // Going from 0 toward 10 dB with the default 2.5 dB step gives 2.5, 5, 7.5 and then 10
        // over four frames.
        var delta = Math.Clamp(desired - previous, -maxStepDb, maxStepDb);
        return ClampAutoFitOffset(previous + delta);
    }

    public static int CountValidAutoFitBands(
        IReadOnlyList<double> levelDb,
        IReadOnlyList<double> freqHz)
    {
        // Empty or mismatched inputs count as 0 valid bands instead of throwing.
        if (levelDb.Count == 0 || levelDb.Count != freqHz.Count)
            return 0;

        var count = 0;
        for (var i = 0; i < levelDb.Count; i++)
        {
            var hz = freqHz[i];
            if (!IsFiniteDb(hz) || hz < AutoFitBandMinHz || hz > AutoFitBandMaxHz)
                continue;
            if (!IsValidForAutoFit(levelDb[i]))
                continue;
            count++;
        }

        return count;
    }

    /// <summary>
    /// Median of pre-offset display dB in 200–4000 Hz for P6 display-only auto-fit.
    /// </summary>
    public static bool TryComputeAutoFitMedianDb(
        IReadOnlyList<double> preOffsetDisplayDb,
        IReadOnlyList<double> freqHz,
        out double medianDb,
        out int validBandCount)
    {
        medianDb = double.NaN;
        validBandCount = 0;
        if (preOffsetDisplayDb.Count == 0 || preOffsetDisplayDb.Count != freqHz.Count)
            return false;

        // The stack buffer is capped at 64 entries. Past 64 valid bands, only the first 64 in
        // input order feed the median, while validBandCount still counts all of them.
        Span<double> stack = stackalloc double[Math.Min(preOffsetDisplayDb.Count, 64)];
        var collected = 0;
        for (var i = 0; i < preOffsetDisplayDb.Count; i++)
        {
            var hz = freqHz[i];
            if (!IsFiniteDb(hz) || hz < AutoFitBandMinHz || hz > AutoFitBandMaxHz)
                continue;
            var v = preOffsetDisplayDb[i];
            if (!IsValidForAutoFit(v))
                continue;
            if (collected < stack.Length)
                stack[collected++] = v;
            validBandCount++;
        }

        // Both counts are checked because collected can be lower than validBandCount once the
        // buffer is full.
        if (validBandCount < MinValidBandsForAutoFit || collected < MinValidBandsForAutoFit)
        {
            medianDb = double.NaN;
            return false;
        }

        var slice = stack[..collected];
        slice.Sort();
        var mid = collected / 2;
        medianDb = collected % 2 == 1
            ? slice[mid]
            : (slice[mid - 1] + slice[mid]) * 0.5;
        if (!IsValidForAutoFit(medianDb))
        {
            medianDb = double.NaN;
            validBandCount = 0;
            return false;
        }

        return true;
    }
}
