namespace MineLix.Services.Display;

/// <summary>Bridges missing wrapped phase values (NaN) across short gaps in the sweep.</summary>
public static class PhaseDisplayGapBridgeService
{
    /// <summary>Max missing bins to bridge on the fast-sweep path (fft mid/high).</summary>
    public const int MaxBridgeBins = 2;

    /// <summary>SUB / Find Band bridging — scan hops often skip bin NaNs between painted edges.</summary>
    public const int SubMaxBridgeBins = 4;

    /// <param name="phaseDegreesInOut">Phase per bin wrapped to ±180°, NaN = gap. Modified in place.</param>
    public static void BridgeShortGaps(double[] phaseDegreesInOut, int maxBridgeBins = MaxBridgeBins)
    {
        // Bridging needs a finite value on each side, so an array shorter than 3 cannot hold a
        // bridgeable gap.
        if (phaseDegreesInOut.Length < 3 || maxBridgeBins < 1)
        {
            return;
        }

        var n = phaseDegreesInOut.Length;
        // The first and last bins are never filled, so gaps touching either end stay NaN.
        for (var i = 1; i < n - 1; i++)
        {
            if (double.IsFinite(phaseDegreesInOut[i]))
            {
                continue;
            }

            var left = i - 1;
            while (left >= 0 && !double.IsFinite(phaseDegreesInOut[left]))
            {
                left--;
            }

            if (left < 0)
            {
                continue;
            }

            var right = i + 1;
            while (right < n && !double.IsFinite(phaseDegreesInOut[right]))
            {
                right++;
            }

            if (right >= n)
            {
                continue;
            }

            // The gap is the run of NaN bins between two finite neighbours. Runs longer than
            // maxBridgeBins are left empty.
            var gap = right - left - 1;
            if (gap < 1 || gap > maxBridgeBins)
            {
                continue;
            }

            var pLeft = phaseDegreesInOut[left];
            var pRight = phaseDegreesInOut[right];
            // The difference goes the short way round the circle, wrapped into [-180, 180].
            var delta = pRight - pLeft;
            while (delta > 180.0)
            {
                delta -= 360.0;
            }

            while (delta < -180.0)
            {
                delta += 360.0;
            }

            // The larger bridge limit accepts a steeper jump (150° instead of 120°). A bigger step
            // is treated as a real discontinuity and left unfilled.
            var maxJump = maxBridgeBins >= 4 ? 150.0 : 120.0;
            if (Math.Abs(delta) > maxJump)
            {
                continue;
            }

            for (var k = 1; k <= gap; k++)
            {
                // The fill is linear at k/(gap+1). For example, 10° to 70° across 2 missing bins
                // gives 30° and 50°.
                var t = (double)k / (gap + 1);
                var v = pLeft + delta * t;
                while (v > 180.0)
                {
                    v -= 360.0;
                }

                while (v < -180.0)
                {
                    v += 360.0;
                }

                phaseDegreesInOut[left + k] = v;
            }

            // The loop skips the filled run; its own increment then moves past the right
            // neighbour.
            i = right;
        }
    }
}
