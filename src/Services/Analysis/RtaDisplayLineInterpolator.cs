/*
 * Turns a sparse set of (frequency, dB) points into a dense display curve. Valid points are moved
 * to log10 frequency, sorted and de-duplicated, then a shape-preserving PCHIP curve through them
 * is sampled on an evenly log-spaced grid, and a three-tap smoothing pass can follow.
 * TryInterpolateLogFrequency drives that chain, and ComputePchipSlopes feeds EvaluatePchip, which
 * needs at least two anchors sorted ascending.
 */
namespace MineLix.Services.Analysis;

/// <summary>
/// Nội suy PCHIP theo log-frequency — Galbevel RTA Beta 1.8.
/// Không dùng spline truyền thống (Natural Cubic Spline gây dao động Runge).
/// </summary>
public static class RtaDisplayLineInterpolator
{
    public const int DefaultTargetPointCount = 400;

    /// <summary>
    /// Tạo dải tần UI đều theo log10(f), rồi PCHIP nội suy biên độ theo log(f).
    /// </summary>
    public static bool TryInterpolateLogFrequency(
        IReadOnlyList<double> freqHz,
        IReadOnlyList<double> db,
        int targetPointCount,
        out double[] displayFreqHz,
        out double[] displayDb,
        bool applyLightVisualSmooth = true)
    {
        displayFreqHz = Array.Empty<double>();
        displayDb = Array.Empty<double>();
        // Every failure returns false with both outputs left as empty arrays, so callers can draw
        // nothing without a null check.
        if (freqHz.Count == 0 || freqHz.Count != db.Count || targetPointCount < 4)
            return false;

        if (!TryCollectValidPoints(freqHz, db, out var anchorLogF, out var anchorDb) || anchorLogF.Length < 2)
            return false;

        var logMin = anchorLogF[0];
        var logMax = anchorLogF[^1];
        if (logMax <= logMin)
            return false;

        // The grid size is clamped to 4..2048 and spans only the first to last valid anchor, so no
        // point lies beyond the data.
        var n = Math.Clamp(targetPointCount, 4, 2048);
        displayFreqHz = BuildLogSpacedHz(logMin, logMax, n);
        var queryLog = new double[n];
        for (var i = 0; i < n; i++)
            queryLog[i] = Math.Log10(displayFreqHz[i]);

        displayDb = EvaluatePchip(anchorLogF, anchorDb, queryLog);

        // Skipped only when the grid has 4 points, the one allowed size below the smoother's
        // minimum of 5.
        if (applyLightVisualSmooth && displayDb.Length >= 5)
            displayDb = ApplyLightLogGaussianSmooth(displayFreqHz, displayDb);

        return true;
    }

    /// <summary>Light Gaussian trên không gian log — chỉ visual, sau khi đã có điểm liên tục.</summary>
    public static double[] ApplyLightVisualSmooth(IReadOnlyList<double> freqHz, IReadOnlyList<double> db)
    {
        // Too short or mismatched input comes back as an unsmoothed copy, not the caller's own
        // array.
        if (freqHz.Count != db.Count || freqHz.Count < 5)
            return db is double[] arr ? (double[])arr.Clone() : db.ToArray();
        return ApplyLightLogGaussianSmooth(freqHz, db);
    }

    private static bool TryCollectValidPoints(
        IReadOnlyList<double> freqHz,
        IReadOnlyList<double> db,
        out double[] logFreq,
        out double[] values)
    {
        var pts = new List<(double X, double Y)>();
        for (var i = 0; i < freqHz.Count; i++)
        {
            var f = freqHz[i];
            var y = db[i];
            if (double.IsFinite(f) && f > 0 && double.IsFinite(y))
                pts.Add((Math.Log10(f), y));
        }

        if (pts.Count < 2)
        {
            logFreq = Array.Empty<double>();
            values = Array.Empty<double>();
            return false;
        }

        pts.Sort((a, b) => a.X.CompareTo(b.X));
        var merged = new List<(double X, double Y)>(pts.Count);
        foreach (var p in pts)
        {
            // Points whose log frequencies differ by under 1e-9 are folded into the previous
            // merged point by averaging, so PCHIP never sees a zero-width segment; three such
            // duplicates end up weighted 1/4, 1/4 and 1/2.
            if (merged.Count > 0 && Math.Abs(merged[^1].X - p.X) < 1e-9)
                merged[^1] = ((merged[^1].X + p.X) * 0.5, (merged[^1].Y + p.Y) * 0.5);
            else
                merged.Add(p);
        }

        logFreq = new double[merged.Count];
        values = new double[merged.Count];
        for (var i = 0; i < merged.Count; i++)
        {
            logFreq[i] = merged[i].X;
            values[i] = merged[i].Y;
        }

        return logFreq.Length >= 2;
    }

    private static double[] BuildLogSpacedHz(double logMin, double logMax, int count)
    {
        var hz = new double[count];
        if (count == 1)
        {
            hz[0] = Math.Pow(10, logMin);
            return hz;
        }

        for (var i = 0; i < count; i++)
        {
            // t runs from 0 to 1, so the ends land on 10^logMin and 10^logMax; e.g. 20 Hz to 20
            // kHz with count 4 gives 20, 200, 2000 and 20000 Hz.
            var t = i / (double)(count - 1);
            hz[i] = Math.Pow(10, logMin + (logMax - logMin) * t);
        }

        return hz;
    }

    /// <summary>PCHIP (Fritsch–Carlson) evaluation at queryX (sorted).</summary>
    private static double[] EvaluatePchip(double[] x, double[] y, double[] queryX)
    {
        var n = x.Length;
        var slopes = ComputePchipSlopes(x, y);

        var outY = new double[queryX.Length];
        for (var qi = 0; qi < queryX.Length; qi++)
        {
            var qx = queryX[qi];
            // Queries outside the anchor range hold the end values flat instead of extending the
            // cubic.
            if (qx <= x[0])
            {
                outY[qi] = y[0];
                continue;
            }

            if (qx >= x[^1])
            {
                outY[qi] = y[^1];
                continue;
            }

            var seg = 0;
            // Linear scan for the segment with x[seg] < qx <= x[seg+1], capped at the last
            // segment, n-2.
            while (seg < n - 2 && x[seg + 1] < qx)
                seg++;

            var h = x[seg + 1] - x[seg];
            var t = h > 0 ? (qx - x[seg]) / h : 0;
            var t2 = t * t;
            var t3 = t2 * t;
            // Cubic Hermite basis; at t = 0.5 it gives h00 = h01 = 0.5, h10 = 0.125 and h11 =
            // -0.125, so the value is the mean of the two ends plus h/8 times (slopes[seg] −
            // slopes[seg+1]).
            var h00 = 2 * t3 - 3 * t2 + 1;
            var h10 = t3 - 2 * t2 + t;
            var h01 = -2 * t3 + 3 * t2;
            var h11 = t3 - t2;
            outY[qi] = h00 * y[seg] + h10 * h * slopes[seg] + h01 * y[seg + 1] + h11 * h * slopes[seg + 1];
        }

        return outY;
    }

    private static double[] ComputePchipSlopes(double[] x, double[] y)
    {
        var n = x.Length;
        var delta = new double[n - 1];
        for (var i = 0; i < n - 1; i++)
        {
            var h = x[i + 1] - x[i];
            delta[i] = h > 0 ? (y[i + 1] - y[i]) / h : 0;
        }

        var d = new double[n];
        // End slopes are the one-sided secants of the first and last segments, so with only two
        // anchors the curve is a straight line.
        d[0] = delta[0];
        d[^1] = delta[^1];

        for (var i = 1; i < n - 1; i++)
        {
            // A flat or sign-changing neighbourhood marks a local extremum, and a zero slope there
            // keeps the curve from overshooting the data.
            if (delta[i - 1] == 0 || delta[i] == 0 || Math.Sign(delta[i - 1]) != Math.Sign(delta[i]))
            {
                d[i] = 0;
                continue;
            }

            var w1 = 2 * (x[i + 1] - x[i]) + (x[i] - x[i - 1]);
            var w2 = (x[i + 1] - x[i]) + 2 * (x[i] - x[i - 1]);
            // Weighted harmonic mean of the two secants; with equal spacing w1 = w2 and it reduces
            // to 2/(1/δ1 + 1/δ2), e.g. secants 1 and 3 give slope 1.5.
            d[i] = (w1 + w2) / (w1 / delta[i - 1] + w2 / delta[i]);
        }

        return d;
    }

    private static double[] ApplyLightLogGaussianSmooth(
        IReadOnlyList<double> freqHz,
        IReadOnlyList<double> db)
    {
        var n = db.Count;
        var smoothed = new double[n];
        // Kernel rất nhẹ trên index — không thay đổi hội tụ pink 6dB/oct
        var w = new[] { 0.15, 0.70, 0.15 };
        for (var i = 0; i < n; i++)
        {
            var sum = 0.0;
            var wSum = 0.0;
            for (var k = -1; k <= 1; k++)
            {
                var j = i + k;
                if (j < 0 || j >= n) continue;
                var wi = w[k + 1];
                sum += db[j] * wi;
                wSum += wi;
            }

            // At either end only two taps exist and their weights are renormalised, e.g. index 0
            // uses 0.70/0.85 and 0.15/0.85; a constant curve comes out unchanged.
            smoothed[i] = wSum > 0 ? sum / wSum : db[i];
        }

        return smoothed;
    }
}
