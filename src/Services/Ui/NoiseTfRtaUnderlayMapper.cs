namespace MineLix.Services.Ui;

/// <summary>
/// Pure mapping from source spectrum level (dBFS domain, roughly −84..0) into a dedicated
/// Y band so the spectrum reads as a separate visual underlay below the −12 separator.
/// Diagnostic traces (Magnitude, Phase, coverage ribbons, etc.) keep their own Y domains
/// in their respective axes and never see this mapped value. Only the spectrum underlay
/// should use these overloads.
/// </summary>
public static class NoiseTfRtaUnderlayMapper
{
    /// <summary>Bottom edge of the mapped spectrum band.</summary>
    public const double LaneMinY = -24.0;

    /// <summary>
    /// Configured top edge before headroom. The effective top edge is reported via
    /// <see cref="EffectiveLaneMaxY"/>.
    /// </summary>
    public const double LaneMaxY = -12.0;

    /// <summary>Same Y value as <see cref="LaneMaxY"/>.</summary>
    public const double SeparatorY = -12.0;

    /// <summary>
    /// Source-level floor used by callers that don't pass explicit source bounds. Callers
    /// may pass <see cref="TryResolveRobustSourceWindow"/> output instead, so the affine
    /// compresses the actual spectrum level range rather than the fixed envelope bounds.
    /// </summary>
    public const double SourceMinY = -84.0;

    /// <summary>Fallback source ceiling when no robust window has been resolved.</summary>
    public const double SourceMaxY = 0.0;

    /// <summary>Headroom kept under LaneMaxY so the tallest RTA bar never reaches SeparatorY.</summary>
    public const double LaneHeadroomDb = 0.75;

    /// <summary>Effective top Y after the headroom.</summary>
    public static double EffectiveLaneMaxY => LaneMaxY - LaneHeadroomDb;

    /// <summary>
    /// Affine map sourceLevelDb → mapped Y. Below SourceMinY clamps to LaneMinY; above
    /// SourceMaxY clamps to EffectiveLaneMaxY. NaN (silent bin) returns LaneMinY.
    /// </summary>
    public static double MapLevelDb(double sourceLevelDb)
        => MapLevelDb(sourceLevelDb, SourceMinY, SourceMaxY);

    /// <summary>
    /// Affine map using explicit source bounds, clamped into [LaneMinY, EffectiveLaneMaxY].
    /// A degenerate source span returns LaneMinY.
    /// </summary>
    public static double MapLevelDb(double sourceLevelDb, double sourceMinY, double sourceMaxY)
    {
        // Silent bins draw at the band floor, so no gap appears in the underlay.
        if (!double.IsFinite(sourceLevelDb))
        {
            return LaneMinY;
        }

        double sourceSpan = sourceMaxY - sourceMinY;
        if (sourceSpan <= 1e-9)
        {
            return LaneMinY;
        }

        // With the default bounds, −42 dB gives t = 0.5, which maps to −24 + 0.5 × 11.25 =
        // −18.375.
        double t = (sourceLevelDb - sourceMinY) / sourceSpan;
        if (t < 0)
        {
            t = 0;
        }
        else if (t > 1)
        {
            t = 1;
        }

        double targetSpan = EffectiveLaneMaxY - LaneMinY;
        return LaneMinY + t * targetSpan;
    }

    /// <summary>
    /// Maps an entire source array in place, applying the robust source window
    /// (10th-to-95th percentile of finite samples) when available, otherwise the fixed
    /// −84..0 envelope.
    /// </summary>
    public static void MapLevelsInPlace(double[] levelsDb)
    {
        if (levelsDb.Length == 0)
        {
            return;
        }

        // The window is resolved from a copy of the unmapped values before any element is
        // overwritten.
        if (TryResolveRobustSourceWindow(levelsDb, out double srcMin, out double srcMax))
        {
            for (int i = 0; i < levelsDb.Length; i++)
            {
                levelsDb[i] = MapLevelDb(levelsDb[i], srcMin, srcMax);
            }

            return;
        }

        // When the robust window fails, the fixed −84..0 envelope is used.
        for (int i = 0; i < levelsDb.Length; i++)
        {
            levelsDb[i] = MapLevelDb(levelsDb[i]);
        }
    }

    /// <summary>
    /// Robust source-window resolver: 10th-to-95th percentile of finite samples at or above
    /// −120 dB, widened to at least 18 dB and clamped to [−96, 6]. Returns false when fewer
    /// than four usable samples exist or the resulting window is narrower than 6 dB; the
    /// outputs then hold the fixed SourceMinY/SourceMaxY envelope.
    /// </summary>
    public static bool TryResolveRobustSourceWindow(
        System.Collections.Generic.IReadOnlyList<double> levelsDb,
        out double sourceMinY,
        out double sourceMaxY)
    {
        sourceMinY = SourceMinY;
        sourceMaxY = SourceMaxY;
        // Up to 128 samples use a stack buffer; larger inputs allocate on the heap.
        Span<double> stack = levelsDb.Count <= 128
            ? stackalloc double[levelsDb.Count]
            : new double[levelsDb.Count];
        int n = 0;
        for (int i = 0; i < levelsDb.Count; i++)
        {
            double v = levelsDb[i];
            if (!double.IsFinite(v))
            {
                continue;
            }

            // SourceMinY − 36 is −120 dB; values below it are dropped as silence.
            if (v < SourceMinY - 36)
            {
                continue;
            }

            stack[n++] = v;
        }

        if (n < 4)
        {
            return false;
        }

        Span<double> slice = stack[..n];
        slice.Sort();
        // The percentile index truncates. For example, n = 20 gives indices 2 and 19.
        double p10 = slice[Math.Clamp((int)(n * 0.10), 0, n - 1)];
        double p95 = slice[Math.Clamp((int)(n * 0.95), 0, n - 1)];
        if (!double.IsFinite(p10) || !double.IsFinite(p95))
        {
            return false;
        }

        sourceMinY = p10;
        sourceMaxY = p95;
        // A narrow window is widened to 18 dB around its center. For example, −40..−30 becomes
        // −44..−26.
        if (sourceMaxY - sourceMinY < 18)
        {
            double center = 0.5 * (sourceMinY + sourceMaxY);
            sourceMinY = center - 9;
            sourceMaxY = center + 9;
        }

        // The window is clamped to [−96, 6].
        if (sourceMinY < SourceMinY - 12)
        {
            sourceMinY = SourceMinY - 12;
        }

        if (sourceMaxY > SourceMaxY + 6)
        {
            sourceMaxY = SourceMaxY + 6;
        }

        // Clamping can shrink the window. For example, levels near +10 dB give 1..19, which is cut
        // to 1..6 (5 dB) and rejected.
        if (sourceMaxY - sourceMinY < 6)
        {
            return false;
        }

        return true;
    }
}
