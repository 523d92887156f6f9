/*
 * Turns a measured spectrum into a display-only level offset that moves its loud in-band content
 * to the -3 dB target. IsValidSpectrumForAutoLevel gates the input, and TryComputeRobustLevelDb
 * takes a 95th-percentile level of the in-band bins above the floor. TryComputeDisplayOffsetDb
 * chains the two and converts that level into a clamped offset. CanLockOneShot separately tells
 * whether a robust level lies in the window accepted for locking, and no state is kept between
 * calls.
 */
namespace MineLix.Services.Ui;

/// <summary>
/// Day 19C — Smaart-like one-shot +0 dB target display (no ATL, no drive mutation).
/// </summary>
public static class RtaOneShotAutoLevelPolicy
{
    /// <summary>Smaart-like RTA target: music about -3 dB below 0 dBFS (display layer only).</summary>
    public const double TargetDisplayDb = -3d;
    public const double BandMinHz = 80d;
    public const double BandMaxHz = 12_000d;
    public const double RobustPercentile = 0.95d;
    public const double FloorRejectMaxDb = -92d;
    public const double LockMinRobustDb = -65d;
    public const double LockMaxRobustDb = -12d;
    public const double MaxAbsOffsetDb = 72d;
    public const int MinFiniteBins = 8;

    public static bool IsValidSpectrumForAutoLevel(
        IReadOnlyList<double> freqHz,
        IReadOnlyList<double> levelDb)
    {
        // Empty input, or frequency and level lists of different lengths, are rejected before any
        // index is read.
        if (freqHz.Count == 0 || freqHz.Count != levelDb.Count)
            return false;

        int finite = 0;
        int aboveFloor = 0;
        for (int i = 0; i < levelDb.Count; i++)
        {
            double hz = freqHz[i];
            double db = levelDb[i];
            if (!double.IsFinite(hz) || hz < BandMinHz || hz > BandMaxHz || !double.IsFinite(db))
                continue;

            finite++;
            if (db > FloorRejectMaxDb)
                aboveFloor++;
        }

        // Needs at least 8 finite bins inside 80 Hz–12 kHz, and at least 4 of them louder than -92
        // dB, which matches the minimum of 4 that the robust-level step requires.
        return finite >= MinFiniteBins && aboveFloor >= 4;
    }

    public static bool CanLockOneShot(double robustLevelDb)
    {
        // Inclusive window of -65…-12 dB; NaN and infinities fail the IsFinite test.
        return double.IsFinite(robustLevelDb)
               && robustLevelDb >= LockMinRobustDb
               && robustLevelDb <= LockMaxRobustDb;
    }

    public static bool TryComputeDisplayOffsetDb(
        IReadOnlyList<double> freqHz,
        IReadOnlyList<double> levelDb,
        out double offsetDb,
        out double robustLevelDb)
    {
        offsetDb = 0d;
        robustLevelDb = double.NaN;

        if (!IsValidSpectrumForAutoLevel(freqHz, levelDb))
            return false;

        if (!TryComputeRobustLevelDb(freqHz, levelDb, out robustLevelDb))
            return false;

        // Day 19C.1: Smaart-like RTA target -3 dBFS (music), not full 0 dBFS.
        offsetDb = TargetDisplayDb - robustLevelDb;
        if (!double.IsFinite(offsetDb))
        {
            offsetDb = 0d;
            robustLevelDb = double.NaN;
            return false;
        }

        // Example: a robust level of -80 dB gives -3 - (-80) = 77 dB, which is clamped to +72 dB;
        // the sign is kept, so large negative offsets clamp to -72 dB.
        if (Math.Abs(offsetDb) > MaxAbsOffsetDb)
            offsetDb = Math.CopySign(MaxAbsOffsetDb, offsetDb);

        return true;
    }

    public static bool TryComputeRobustLevelDb(
        IReadOnlyList<double> freqHz,
        IReadOnlyList<double> levelDb,
        out double robustLevelDb)
    {
        robustLevelDb = double.NaN;
        // At most 256 bins are collected on the stack; further qualifying bins are ignored by the
        // break below.
        Span<double> scratch = stackalloc double[Math.Min(levelDb.Count, 256)];

        int count = 0;
        for (int i = 0; i < levelDb.Count; i++)
        {
            double hz = freqHz[i];
            double db = levelDb[i];
            if (!double.IsFinite(hz) || hz < BandMinHz || hz > BandMaxHz || !double.IsFinite(db)
                || db <= FloorRejectMaxDb)
            {
                continue;
            }

            if (count >= scratch.Length)
                break;

            scratch[count++] = db;
        }

        if (count < 4)
            return false;

        scratch = scratch.Slice(0, count);
        scratch.Sort();
        // The ascending sort puts the loud bins at the top: with 20 kept bins, 19 × 0.95 = 18.05
        // rounds to index 18, the second-loudest. Math.Round rounds halves to even, so 11 bins
        // give 9.5 → 10.
        int rank = (int)Math.Round((count - 1) * RobustPercentile);
        rank = Math.Clamp(rank, 0, count - 1);
        robustLevelDb = scratch[rank];
        return double.IsFinite(robustLevelDb);
    }
}
