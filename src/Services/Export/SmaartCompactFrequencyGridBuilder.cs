/*
 * Builds an ascending frequency grid on bins of a virtual 32768-point FFT, dense at the bottom and
 * log-spaced above, for compact resampling of a transfer function. Build walks the linear block
 * and the octave stages inside the band, pins the band edges and removes near-duplicates. It then
 * thins the list to the row cap when it is too long. BuildForSizeGuard only computes a smaller cap
 * and calls Build.
 */
namespace MineLix.Services.Export;

/// <summary>
/// Builds compact Smaart-style frequency grids on a virtual 32768-point FFT:
/// the first 96 bins linearly, then octave stages of 48 points each whose
/// bin step doubles from stage to stage.
/// </summary>
public static class SmaartCompactFrequencyGridBuilder
{
    public const int VirtualFftSize = 32768;
    public const int FirstLinearBins = 96;
    public const int PointsPerOctaveStage = 48;
    public const int MinRows = 300;
    public const int TargetRowsDefault = 450;
    public const int MaxRows = 512;
    public const int SizeGuardMinRows = 320;

    /// <summary>
    /// At 48 kHz one bin is 48000 / 32768 = 1.46484375 Hz, so the linear block ends at bin 96,
    /// 140.625 Hz.
    /// </summary>
    public static double BaseBinHz(int sampleRateHz) => sampleRateHz / (double)VirtualFftSize;

    public static double[] Build(
        int sampleRateHz,
        double startHz,
        double endHz,
        int? maxRows = null)
    {
        if (sampleRateHz <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(sampleRateHz));
        }

        double baseHz = BaseBinHz(sampleRateHz);
        double nyquist = sampleRateHz * 0.5;
        double high = Math.Min(endHz, nyquist);
        double low = Math.Max(startHz, baseHz);

        if (!(high > low) || !double.IsFinite(low) || !double.IsFinite(high))
        {
            return Array.Empty<double>();
        }

        // The cap is clamped to 2–512, so no request can exceed MaxRows.
        int cap = maxRows ?? MaxRows;
        if (cap < 2)
        {
            cap = 2;
        }

        if (cap > MaxRows)
        {
            cap = MaxRows;
        }

        var list = new List<double>(Math.Min(cap + 8, MaxRows + 8));

        // Stage 0: n = 1…96 @ base (96 bins, 3 oct)
        for (int n = 1; n <= FirstLinearBins; n++)
        {
            double f = n * baseHz;
            if (f > high)
            {
                break;
            }

            if (f >= low)
            {
                list.Add(f);
            }
        }

        // Octave stages: start at n = 97, 48 points per stage, the bin step
        // doubles after each stage.
        int nFirst = 97; // resume after linear block
        // Stage starts run 97, 193, 385, 769 and so on, each stage spanning twice the bins of the
        // last, which gives 48 points per octave. At 48 kHz for 20 Hz–20 kHz the walk yields 83
        // linear bins, 336 from seven full stages and 6 from the eighth. Adding both edges makes
        // 427 rows, under the cap.
        int step = 2;

        while (nFirst * baseHz <= high && step <= VirtualFftSize)
        {
            for (int i = 0; i < PointsPerOctaveStage; i++)
            {
                double f = nFirst * baseHz;
                if (f > high)
                {
                    break;
                }

                if (f >= low)
                {
                    list.Add(f);
                }

                nFirst += step;
            }

            step *= 2;
        }

        // An edge is added only when the nearest grid point lies beyond it by more than a relative
        // 1e-9, so an edge falling on a bin is not duplicated.
        EnsureEndpoint(list, low, ascending: true);
        EnsureEndpoint(list, high, ascending: false);

        DeduplicateAscending(list);

        if (list.Count > cap)
        {
            list = ThinKeepingEnds(list, cap);
        }

        return list.ToArray();
    }

    /// <summary>
    /// Rebuilds the grid with a tighter row cap (64 rows less, never below
    /// <see cref="SizeGuardMinRows"/>).
    /// </summary>
    public static double[] BuildForSizeGuard(
        int sampleRateHz,
        double startHz,
        double endHz,
        int previousMaxRows)
    {
        int next = Math.Max(SizeGuardMinRows, previousMaxRows - 64);
        if (next >= previousMaxRows)
        {
            next = Math.Max(SizeGuardMinRows, previousMaxRows - 1);
        }

        return Build(sampleRateHz, startHz, endHz, maxRows: next);
    }

    private static void EnsureEndpoint(List<double> list, double freq, bool ascending)
    {
        if (!double.IsFinite(freq) || freq <= 0)
        {
            return;
        }

        if (list.Count == 0)
        {
            list.Add(freq);
            return;
        }

        if (ascending)
        {
            if (Math.Abs(list[0] - freq) > 1e-9 * Math.Max(1.0, freq) && list[0] > freq)
            {
                list.Insert(0, freq);
            }
        }
        else
        {
            double last = list[^1];
            if (Math.Abs(last - freq) > 1e-9 * Math.Max(1.0, freq) && last < freq)
            {
                list.Add(freq);
            }
        }
    }

    private static void DeduplicateAscending(List<double> list)
    {
        if (list.Count <= 1)
        {
            return;
        }

        int write = 1;
        for (int read = 1; read < list.Count; read++)
        {
            // Keeps a value only if it exceeds the last kept one by a relative 1e-12 plus 1e-12,
            // compacting the list in place.
            if (list[read] > list[write - 1] * (1.0 + 1e-12) + 1e-12)
            {
                list[write++] = list[read];
            }
        }

        if (write < list.Count)
        {
            list.RemoveRange(write, list.Count - write);
        }
    }

    /// <summary>
    /// Keeps the first and last points and picks maxRows - 2 interior indices evenly: for 600
    /// points and cap 512, index k maps to round(k / 511 × 599). Indices landing on a value already
    /// taken are skipped.
    /// </summary>
    private static List<double> ThinKeepingEnds(List<double> source, int maxRows)
    {
        if (source.Count <= maxRows)
        {
            return source;
        }

        var result = new List<double>(maxRows) { source[0] };
        int innerTarget = maxRows - 2;

        if (innerTarget <= 0)
        {
            result.Add(source[^1]);
            return result;
        }

        for (int k = 1; k <= innerTarget; k++)
        {
            int index = (int)Math.Round(k / (double)(innerTarget + 1) * (source.Count - 1));
            if (index <= 0)
            {
                index = 1;
            }

            if (index >= source.Count - 1)
            {
                index = source.Count - 2;
            }

            double freq = source[index];
            if (freq > result[^1])
            {
                result.Add(freq);
            }
        }

        if (source[^1] > result[^1])
        {
            result.Add(source[^1]);
        }

        // Never fall below 150 rows (or maxRows) if that path is available
        if (result.Count < Math.Min(maxRows, 150))
        {
            // If skipping left too few rows, the list is rebuilt by straight index sampling and
            // deduplicated; the loop below then trims from the middle.
            result.Clear();
            for (int i = 0; i < maxRows; i++)
            {
                int idx = (int)Math.Round(i * (source.Count - 1) / (double)(maxRows - 1));
                result.Add(source[idx]);
            }

            DeduplicateAscending(result);
        }

        // If still over cap due to rounding, drop interior points from the middle
        while (result.Count > maxRows)
        {
            result.RemoveAt(result.Count / 2);
        }

        return result;
    }
}
