/*
 * Averages successive RTA frames in the power domain on one frequency grid. Each push turns a
 * frame into per-bin linear power, adds it to a per-bin sum and count, and credits a trusted
 * duration: the given delta, or else the frame hop, which is 0.25 s unless set. TryGetAverage
 * divides each bin by its own count and returns dB once enough frames, seconds and valid bins
 * exist. A frame on a different grid restarts accumulation, unless RejectGridMismatchWithoutReset
 * is set and frames already exist, in which case it is counted and refused. All state sits behind
 * one lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace MineLix.Services.Analysis;

/// <summary>
/// RTA running-average 전용 누적기.
/// 전력 도메인에서 누적 평균을 수행합니다.
/// </summary>
public sealed class RtaMeasureAccumulator
{
    public const int MinFrameCount = 8;
    public const int MinPointCount = 32;
    public const double MinAverageSeconds = 2.0;

    private readonly object _lock = new();
    private double[] _frequenciesHz = Array.Empty<double>();
    private double[] _powerSum = Array.Empty<double>();
    private int[] _validBinCounts = Array.Empty<int>();
    private int _frameCount;
    /// <summary>
    /// Used whenever a push supplies no usable delta; Reset leaves it unchanged, and also leaves
    /// the mismatch flag unchanged.
    /// </summary>
    private double _frameHopSeconds = 0.25;
    private int _droppedInvalidFrameCount;
    private double _trustedSecondsAccumulated;
    private long _firstTimestampTicks;
    private long _lastTimestampTicks;
    private long _firstValidFrameTicks;
    private long _lastValidFrameTicks;

    public int FrameCount
    {
        get { lock (_lock) return _frameCount; }
    }

    /// <summary>
    /// Returns the same counter as FrameCount; refused frames and frames with no usable bin add to
    /// neither.
    /// </summary>
    public int ValidFrameCount => FrameCount;

    public int DroppedInvalidFrameCount
    {
        get { lock (_lock) return _droppedInvalidFrameCount; }
    }

    public double TrustedSeconds
    {
        get { lock (_lock) return _trustedSecondsAccumulated; }
    }

    public void SetFrameHopSeconds(double hopSeconds)
    {
        if (hopSeconds <= 0 || !double.IsFinite(hopSeconds))
            return;
        lock (_lock)
            _frameHopSeconds = hopSeconds;
    }

    /// <summary>
    /// Only this call advances the dropped-invalid count; pushes that return false do not change
    /// it.
    /// </summary>
    public void RecordDroppedInvalidFrame()
    {
        lock (_lock)
            _droppedInvalidFrameCount++;
    }

    /// <summary>
    /// When true, a new grid is accepted only while no frame has been counted; when false, any grid
    /// change restarts accumulation.
    /// </summary>
    public bool RejectGridMismatchWithoutReset { get; set; }

    public int DroppedGridMismatchCount
    {
        get { lock (_lock) return _droppedGridMismatchCount; }
    }

    private int _droppedGridMismatchCount;

    public void Reset()
    {
        lock (_lock)
        {
            _frequenciesHz = Array.Empty<double>();
            _powerSum = Array.Empty<double>();
            _validBinCounts = Array.Empty<int>();
            _frameCount = 0;
            _droppedInvalidFrameCount = 0;
            _droppedGridMismatchCount = 0;
            _trustedSecondsAccumulated = 0;
            _firstTimestampTicks = 0;
            _lastTimestampTicks = 0;
            _firstValidFrameTicks = 0;
            _lastValidFrameTicks = 0;
        }
    }

    public bool PushFrame(IReadOnlyList<double> frequencyHz, IReadOnlyList<double> magnitudeDb)
    {
        return PushFrameWithTrustedDelta(frequencyHz, magnitudeDb, _frameHopSeconds);
    }

    public bool PushFrameWithTrustedDelta(
        IReadOnlyList<double> frequencyHz,
        IReadOnlyList<double> magnitudeDb,
        double trustedDeltaSeconds)
    {
        if (frequencyHz.Count != magnitudeDb.Count || magnitudeDb.Count == 0)
        {
            return false;
        }

        // Non-finite dB values, and values whose power underflows to zero or overflows, become
        // NaN, which the power stage skips per bin.
        double[] linear = new double[magnitudeDb.Count];
        var hasDetectable = false;
        for (int i = 0; i < magnitudeDb.Count; i++)
        {
            double db = magnitudeDb[i];
            if (!double.IsFinite(db))
            {
                linear[i] = double.NaN;
                continue;
            }

            double power = Math.Pow(10.0, db / 10.0);
            if (!double.IsFinite(power) || power <= 0.0)
            {
                linear[i] = double.NaN;
                continue;
            }

            linear[i] = power;
            hasDetectable = true;
        }

        // A frame with no usable bin is refused here, before the lock, so it cannot replace the
        // current grid.
        if (!hasDetectable)
        {
            return false;
        }

        return PushPowerFrameWithTrustedDelta(frequencyHz, linear, trustedDeltaSeconds);
    }

    public bool PushPowerFrame(IReadOnlyList<double> frequencyHz, IReadOnlyList<double> bandPower)
    {
        return PushPowerFrameWithTrustedDelta(frequencyHz, bandPower, _frameHopSeconds);
    }

    public bool PushPowerFrameWithTrustedDelta(
        IReadOnlyList<double> frequencyHz,
        IReadOnlyList<double> bandPower,
        double trustedDeltaSeconds)
    {
        if (frequencyHz.Count != bandPower.Count || bandPower.Count == 0)
        {
            return false;
        }

        // A missing or invalid delta falls back to the hop, so each counted frame still adds
        // duration.
        if (trustedDeltaSeconds <= 0 || !double.IsFinite(trustedDeltaSeconds))
        {
            trustedDeltaSeconds = _frameHopSeconds;
        }

        lock (_lock)
        {
            // The grid is switched before the bins are checked, so a power frame on a new grid
            // restarts accumulation even if it then turns out to have no usable bin.
            if (!IsSameGrid(frequencyHz))
            {
                if (RejectGridMismatchWithoutReset && _frameCount > 0)
                {
                    _droppedGridMismatchCount++;
                    return false;
                }

                BeginGrid(frequencyHz);
            }

            bool hasDetectable = false;
            for (int i = 0; i < bandPower.Count; i++)
            {
                double power = bandPower[i];
                if (!double.IsFinite(power) || power <= 0.0)
                {
                    continue;
                }

                // Each bin keeps its own count, so a bin missing from some frames is averaged only
                // over the frames that carried it.
                _powerSum[i] += power;
                _validBinCounts[i]++;
                hasDetectable = true;
            }

            if (!hasDetectable)
            {
                return false;
            }

            // Timestamps are taken only for counted frames, so the wall-clock span runs from the
            // first counted frame to the last.
            long now = Stopwatch.GetTimestamp();
            if (_frameCount == 0)
            {
                _firstTimestampTicks = now;
                _firstValidFrameTicks = now;
            }

            _lastTimestampTicks = now;
            _lastValidFrameTicks = now;
            _trustedSecondsAccumulated += trustedDeltaSeconds;
            _frameCount++;
            return true;
        }
    }

    public bool TryGetAverage(
        out double[] frequenciesHz,
        out double[] averageDb,
        out int frameCount,
        out double averageSeconds,
        double? minAverageSeconds = null,
        int? minFrameCount = null)
    {
        lock (_lock)
        {
            frequenciesHz = Array.Empty<double>();
            averageDb = Array.Empty<double>();
            // Frame count and trusted seconds are reported even when the call fails.
            frameCount = _frameCount;
            averageSeconds = _trustedSecondsAccumulated;
            double minSec = minAverageSeconds ?? MinAverageSeconds;
            int minFrames = minFrameCount ?? MinFrameCount;

            // The 1e-6 slack lets floating-point sums such as twenty 0.1 s deltas meet the 2 s
            // minimum.
            if (_frameCount < minFrames || averageSeconds + 1e-6 < minSec)
            {
                return false;
            }

            // A grid shorter than 32 points never qualifies, whatever the frame count.
            if (_frequenciesHz.Length < MinPointCount)
            {
                return false;
            }

            int valid = 0;
            averageDb = new double[_frequenciesHz.Length];
            for (int i = 0; i < _frequenciesHz.Length; i++)
            {
                if (_validBinCounts[i] <= 0)
                {
                    averageDb[i] = double.NaN;
                    continue;
                }

                // Example: a bin seen in 3 frames with powers 1, 1 and 4 averages 2, shown as 3.01
                // dB; bins never seen stay NaN.
                double candidate = _powerSum[i] / _validBinCounts[i];
                if (candidate <= 0.0 || !double.IsFinite(candidate))
                {
                    averageDb[i] = double.NaN;
                    continue;
                }

                averageDb[i] = 10.0 * Math.Log10(candidate);
                if (double.IsFinite(averageDb[i]))
                {
                    valid++;
                }
            }

            // On this failure averageDb is already filled, but frequenciesHz stays empty.
            if (valid < MinPointCount)
            {
                return false;
            }

            // Returning a copy keeps callers from altering the stored grid.
            frequenciesHz = (double[])_frequenciesHz.Clone();
            return true;
        }
    }

    public bool TryGetBestEffortAverage(
        out double[] frequenciesHz,
        out double[] averageDb,
        out int frameCount,
        out double averageSeconds)
    {
        // Only the frame and time thresholds are lifted; even a single frame still needs at least
        // 32 grid points and 32 valid bins.
        return TryGetAverage(
            out frequenciesHz,
            out averageDb,
            out frameCount,
            out averageSeconds,
            minAverageSeconds: 0,
            minFrameCount: 1);
    }

    /// <summary>
    /// Applies the same per-bin test as TryGetAverage without frame, time or point thresholds;
    /// returns 0 before the first counted frame.
    /// </summary>
    public int CountValidPointsInAverage()
    {
        lock (_lock)
        {
            if (_frameCount == 0 || _frequenciesHz.Length == 0)
            {
                return 0;
            }

            int valid = 0;
            for (int i = 0; i < _frequenciesHz.Length; i++)
            {
                if (_validBinCounts[i] <= 0)
                {
                    continue;
                }

                double candidate = _powerSum[i] / _validBinCounts[i];
                if (candidate > 0.0 && double.IsFinite(candidate))
                {
                    valid++;
                }
            }

            return valid;
        }
    }

    /// <summary>
    /// This is the sum of trusted deltas, not real elapsed time; eight frames at the default 0.25 s
    /// hop give 2.0 s.
    /// </summary>
    public double GetAverageSeconds()
    {
        lock (_lock)
        {
            return _trustedSecondsAccumulated;
        }
    }

    /// <summary>유효 프레임 수신 시각 기준 벽시계 경과(참고용).</summary>
    public double GetWallClockSeconds()
    {
        lock (_lock)
        {
            return ComputeWallClockSecondsLocked();
        }
    }

    /// <summary>
    /// Returns raw Stopwatch ticks, which are both 0 after Reset or a grid change.
    /// </summary>
    public (long First, long Last) GetValidFrameTimestampTicks()
    {
        lock (_lock)
        {
            return (_firstValidFrameTicks, _lastValidFrameTicks);
        }
    }

    /// <summary>
    /// The caller must already hold _lock; a single counted frame yields 0 seconds.
    /// </summary>
    private double ComputeWallClockSecondsLocked()
    {
        if (_frameCount < 1 || _firstValidFrameTicks <= 0 || _lastValidFrameTicks <= 0)
            return 0.0;

        return (_lastValidFrameTicks - _firstValidFrameTicks) / (double)Stopwatch.Frequency;
    }

    /// <summary>
    /// Only the length and the two end frequencies are compared: the first within 1e-6 Hz and the
    /// last within 0.5 Hz. For example, a 1024-point grid from 0 Hz to 23999.7 Hz matches one from
    /// 0 Hz to 24000 Hz, and interior points are never checked.
    /// </summary>
    private bool IsSameGrid(IReadOnlyList<double> frequencyHz)
    {
        if (_frequenciesHz.Length != frequencyHz.Count || frequencyHz.Count == 0)
        {
            return false;
        }

        if (Math.Abs(_frequenciesHz[0] - frequencyHz[0]) < 1e-6 &&
            Math.Abs(_frequenciesHz[^1] - frequencyHz[^1]) < 0.5)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Copies the frequencies so later changes to the caller's list cannot alter the grid; sums,
    /// counts, time and timestamps restart, while the dropped-frame counts carry over.
    /// </summary>
    private void BeginGrid(IReadOnlyList<double> frequencyHz)
    {
        _frequenciesHz = new double[frequencyHz.Count];
        for (int i = 0; i < frequencyHz.Count; i++)
        {
            _frequenciesHz[i] = frequencyHz[i];
        }

        _powerSum = new double[frequencyHz.Count];
        _validBinCounts = new int[frequencyHz.Count];
        _frameCount = 0;
        _trustedSecondsAccumulated = 0;
        _firstTimestampTicks = 0;
        _lastTimestampTicks = 0;
        _firstValidFrameTicks = 0;
        _lastValidFrameTicks = 0;
    }
}
