namespace MineLix.Services.Analysis;

/// <summary>
/// Maps live RTA display dB to Smaart-style vertical bar-chart heights.
/// </summary>
public static class RtaSmaartVisualLevelMapper
{
    /// <summary>
    /// Offset added to relative-normalized display dB to place it on the chart.
    /// </summary>
    public const double RelativeZeroVisualAnchorDb = -48.0;

    /// <summary>
    /// Frame median (display dB) below which the spectrum is treated as idle ambient and lifted
    /// to <see cref="IdleAmbientTargetMedianDb"/>. Also the lower clamp of mapped levels.
    /// </summary>
    public const double IdleAmbientLiftBelowMedianDb = -84.0;

    /// <summary>Fixed median target after idle lift (display dB).</summary>
    public const double IdleAmbientTargetMedianDb = -72.0;

    public static double[] MapLevels(IReadOnlyList<double> displayDb, bool wasRelativeNormalized)
    {
        double[] output = new double[displayDb.Count];
        MapLevelsInPlace(output, displayDb, wasRelativeNormalized);
        return output;
    }

    public static void MapLevelsInPlace(double[] dest, IReadOnlyList<double> displayDb, bool wasRelativeNormalized)
    {
        // Only indices present in both inputs are written; any extra entries in dest keep their
        // old values.
        int indexCount = Math.Min(dest.Length, displayDb.Count);
        double idleLiftDb = 0.0;
        // Idle lift applies only to absolute readings. Relative readings are placed by the fixed
        // anchor instead.
        if (!wasRelativeNormalized
            && TryResolveIdleAmbientLiftDb(displayDb, indexCount, out double liftCandidate))
        {
            idleLiftDb = liftCandidate;
        }

        for (int index = 0; index < indexCount; index++)
        {
            dest[index] = MapLevel(displayDb[index], wasRelativeNormalized, idleLiftDb);
        }
    }

    /// <summary>Single-band mapping without idle lift.</summary>
    public static double MapLevel(double displayDb, bool wasRelativeNormalized) =>
        MapLevel(displayDb, wasRelativeNormalized, 0.0);

    /// <summary>Single-band mapping with precomputed idle lift (e.g. whole spectrum vector for parity tests).</summary>
    public static double MapLevel(double displayDb, bool wasRelativeNormalized, double idleLiftDb)
    {
        // Non-finite values are returned unchanged rather than clamped, so gaps stay visible to
        // callers.
        if (!double.IsFinite(displayDb))
        {
            return displayDb;
        }

        // Examples: relative 0 dB maps to -48; absolute -90 dB with an 18 dB lift maps to -72.
        double mapped = wasRelativeNormalized
            ? RelativeZeroVisualAnchorDb + displayDb
            : displayDb + idleLiftDb;
        // Every finite result lies in [-84, -24] dB.
        return Math.Clamp(mapped, IdleAmbientLiftBelowMedianDb, -24.0);
    }

    /// <summary>When the frame median is below <see cref="IdleAmbientLiftBelowMedianDb"/>, returns the lift that moves it to <see cref="IdleAmbientTargetMedianDb"/>.</summary>
    public static bool TryResolveIdleAmbientLiftDb(
        IReadOnlyList<double> displayDb,
        int count,
        out double liftDb)
    {
        liftDb = 0.0;
        count = Math.Clamp(count, 0, displayDb.Count);
        if (count <= 0)
        {
            return false;
        }

        // The median uses at most the first 64 finite values so the buffer fits on the stack.
        // Later bands do not affect it.
        const int maxStackSamples = 64;
        int n = Math.Min(count, maxStackSamples);
        Span<double> finite = stackalloc double[n];
        int fc = 0;
        for (int i = 0; i < count; i++)
        {
            double v = displayDb[i];
            if (double.IsFinite(v) && fc < finite.Length)
            {
                finite[fc++] = v;
            }
        }

        // Fewer than three finite values give no usable median, so there is no lift.
        if (fc < 3)
        {
            return false;
        }

        finite = finite[..fc];
        finite.Sort();
        int mid = fc / 2;
        // An even count averages the two middle values.
        double med = (fc % 2 == 1) ? finite[mid] : (finite[mid - 1] + finite[mid]) * 0.5;
        if (!double.IsFinite(med) || med >= IdleAmbientLiftBelowMedianDb)
        {
            return false;
        }

        // Example: a median of -90 gives a lift of +18, which moves the median to -72.
        liftDb = IdleAmbientTargetMedianDb - med;
        return Math.Abs(liftDb) > 1e-9;
    }
}
