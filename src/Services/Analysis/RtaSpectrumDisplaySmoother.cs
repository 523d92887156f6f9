/*
 * Produces display-only, time-averaged copies of RTA magnitude frames. It keeps one smoothed value
 * per band in _previousDb, and that value carries over from one SmoothDb call to the next. Each
 * call first checks whether the frequency grid matches the last one by length, first bin and last
 * bin. A different grid reseeds the accumulator from the incoming frame and restarts the
 * cumulative count. Exponential mode moves each band toward the new value by DisplayAlpha,
 * cumulative mode keeps a running mean, and None returns a plain copy. Configure and SetMode
 * change the mode without clearing state; only Reset or a grid change clears it.
 */
namespace MineLix.Services.Analysis;

/// <summary>
/// RTA display-only temporal averaging (exponential, cumulative since start, or off).
/// Averaging does not resample magnitudes; grid changes reseed the accumulator.
/// </summary>
public sealed class RtaSpectrumDisplaySmoother
{
    /// <summary>
    /// Grid signature that IsSameGrid compares against; it is written only by BeginGrid and Reset.
    /// </summary>
    private double _gridFirstHz;
    private double _gridLastHz;
    private int _gridLength;
    /// <summary>
    /// Number of frames since the last reseed, used as the divisor of the running mean; only
    /// SmoothCumulative increments it.
    /// </summary>
    private int _cumulativeFrameCount;
    /// <summary>
    /// Last smoothed value per band, where NaN marks a band with no finite history yet; it stays
    /// empty until the first grid is seeded.
    /// </summary>
    private double[] _previousDb = Array.Empty<double>();

    public RtaDisplayAveragingKind AveragingKind { get; private set; } = RtaDisplayAveragingKind.Exponential;

    /// <summary>EMA blend factor (0–1). Ignored when <see cref="AveragingKind"/> is not exponential.</summary>
    public double DisplayAlpha { get; private set; } = 0.18;

    public int CumulativeFrameCount => _cumulativeFrameCount;

    /// <summary>Mode for UI combos (<see cref="RtaTemporalSmoothMode.None"/> disables averaging).</summary>
    public RtaTemporalSmoothMode Mode
    {
        get
        {
            // Maps the alphas set by SetMode back to modes: 0.52 gives Fast, 0.18 gives Slow and
            // 0.35 gives Medium; cumulative averaging also reports Slow.
            return AveragingKind switch
            {
                RtaDisplayAveragingKind.None => RtaTemporalSmoothMode.None,
                RtaDisplayAveragingKind.Cumulative => RtaTemporalSmoothMode.Slow,
                _ => DisplayAlpha >= 0.47 ? RtaTemporalSmoothMode.Fast : DisplayAlpha <= 0.23 ? RtaTemporalSmoothMode.Slow : RtaTemporalSmoothMode.Medium,
            };
        }
    }

    public void Configure(RtaDisplayAveragingKind kind, double alpha)
    {
        AveragingKind = kind;
        // Exponential alpha is clamped to 0.01..1, so 0 becomes 0.01 and 1.5 becomes 1.0; other
        // kinds store 0.
        DisplayAlpha = kind == RtaDisplayAveragingKind.Exponential
            ? Math.Clamp(alpha, 0.01, 1.0)
            : 0.0;
    }

    public void SetMode(RtaTemporalSmoothMode mode)
    {
        switch (mode)
        {
            case RtaTemporalSmoothMode.None:
                Configure(RtaDisplayAveragingKind.None, 0.0);
                break;
            case RtaTemporalSmoothMode.Fast:
                Configure(RtaDisplayAveragingKind.Exponential, 0.52);
                break;
            case RtaTemporalSmoothMode.Slow:
                Configure(RtaDisplayAveragingKind.Exponential, 0.18);
                break;
            default:
                Configure(RtaDisplayAveragingKind.Exponential, 0.35);
                break;
        }
    }

    public void Reset()
    {
        _previousDb = Array.Empty<double>();
        _gridFirstHz = 0.0;
        _gridLastHz = 0.0;
        _gridLength = 0;
        _cumulativeFrameCount = 0;
    }

    public double[] SmoothDb(
        IReadOnlyList<double> frequencyHz,
        IReadOnlyList<double> magnitudeDb,
        double dtSeconds)
    {
        // Returns before the grid check, so the accumulator keeps its old state while averaging is
        // off.
        if (AveragingKind == RtaDisplayAveragingKind.None)
        {
            return Clone(magnitudeDb);
        }

        // Mismatched or empty input returns an empty array and leaves all state untouched.
        if (frequencyHz.Count != magnitudeDb.Count || magnitudeDb.Count == 0)
        {
            return Array.Empty<double>();
        }

        if (!IsSameGrid(frequencyHz))
        {
            // After seeding, the first frame equals the accumulator, so exponential smoothing
            // returns it unchanged and the cumulative count moves to 1.
            BeginGrid(frequencyHz, magnitudeDb);
        }

        // Keeps the per-index reads of _previousDb below inside bounds.
        if (_previousDb.Length != magnitudeDb.Count)
        {
            return Clone(magnitudeDb);
        }

        return AveragingKind == RtaDisplayAveragingKind.Cumulative
            ? SmoothCumulative(magnitudeDb)
            : SmoothExponential(magnitudeDb);
    }

    private double[] SmoothExponential(IReadOnlyList<double> magnitudeDb)
    {
        double alpha = DisplayAlpha;
        var output = new double[magnitudeDb.Count];
        for (int index = 0; index < magnitudeDb.Count; index++)
        {
            double current = magnitudeDb[index];
            if (!double.IsFinite(current))
            {
                // A non-finite input band repeats the previous smoothed value, which may be NaN,
                // and leaves the accumulator unchanged.
                output[index] = _previousDb[index];
                continue;
            }

            double previous = _previousDb[index];
            if (!double.IsFinite(previous))
            {
                output[index] = current;
                _previousDb[index] = current;
                continue;
            }

            // With alpha 0.18, previous -60 and current -50, the result is -60 + 0.18 × 10 =
            // -58.2.
            double value = previous + alpha * (current - previous);
            output[index] = value;
            _previousDb[index] = value;
        }

        return output;
    }

    private double[] SmoothCumulative(IReadOnlyList<double> magnitudeDb)
    {
        // Counts every frame, including frames where some bands are non-finite, so those bands
        // still get a larger divisor.
        _cumulativeFrameCount++;
        var output = new double[magnitudeDb.Count];
        for (int index = 0; index < magnitudeDb.Count; index++)
        {
            double current = magnitudeDb[index];
            if (!double.IsFinite(current))
            {
                output[index] = _previousDb[index];
                continue;
            }

            double previous = _previousDb[index];
            if (!double.IsFinite(previous) || _cumulativeFrameCount <= 1)
            {
                output[index] = current;
                _previousDb[index] = current;
                continue;
            }

            double delta = current - previous;
            // Incremental mean: a mean of -60 and a 4th frame of -52 give -60 + 8 / 4 = -58.
            double value = previous + delta / _cumulativeFrameCount;
            output[index] = value;
            _previousDb[index] = value;
        }

        return output;
    }

    private bool IsSameGrid(IReadOnlyList<double> frequencyHz)
    {
        if (_gridLength != frequencyHz.Count || frequencyHz.Count == 0)
        {
            return false;
        }

        double first = frequencyHz[0];
        double last = frequencyHz[^1];
        if (!double.IsFinite(first) || !double.IsFinite(last))
        {
            return false;
        }

        // Only the endpoints are compared: the first bin must match within 1e-6 Hz and the last
        // within 0.5 Hz; interior bins are not checked.
        return Math.Abs(first - _gridFirstHz) < 1e-6
            && Math.Abs(last - _gridLastHz) < 0.5;
    }

    private void BeginGrid(IReadOnlyList<double> frequencyHz, IReadOnlyList<double> seedDb)
    {
        _gridLength = frequencyHz.Count;
        _gridFirstHz = frequencyHz[0];
        _gridLastHz = frequencyHz[^1];
        _cumulativeFrameCount = 0;
        // SmoothDb has already checked that seedDb has the same length as the grid.
        _previousDb = new double[frequencyHz.Count];
        for (int index = 0; index < seedDb.Count; index++)
        {
            double value = seedDb[index];
            _previousDb[index] = double.IsFinite(value) ? value : double.NaN;
        }
    }

    /// <summary>
    /// Always returns a new array, so callers never hold a reference to the input list.
    /// </summary>
    private static double[] Clone(IReadOnlyList<double> src)
    {
        var dst = new double[src.Count];
        for (int i = 0; i < src.Count; i++)
        {
            dst[i] = src[i];
        }

        return dst;
    }
}
