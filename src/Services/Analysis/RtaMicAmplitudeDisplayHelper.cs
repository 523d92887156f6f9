/*
 * Prepares mic RTA magnitudes for display. It decides when the live pink-noise view switches to
 * relative scaling, applies an SPL offset to absolute dB, and takes the median of finite values.
 * RtaInputLevelChangeTracker, fed one mic RMS dBFS reading per frame, compares each reading with a
 * baseline up to 0.75 s old and signals when the level has moved by 3 dB or more, so that the
 * running average can be reset.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace MineLix.Services.Analysis;

public static class RtaMicAmplitudeDisplayHelper
{
    public const double InputLevelResetThresholdDb = 3.0;
    public const double InputLevelChangeWindowSeconds = 0.75;

    public static bool ShouldSkipRelativeNormalizationForLiveMicRta(
        bool isPinkNoiseSignal,
        bool isPinkMeasureActive,
        bool isPinkRtaLiveDisplayActive,
        bool ambientRtaLiveEnabled,
        bool isRtaListening,
        bool hasFrozenPinkRtaResult = false)
    {
        if (!isPinkNoiseSignal)
            return false;

        // Freeze 이후에만 마지막 스펙트럼 형상을 Relative로 확대해 보여준다.
        return hasFrozenPinkRtaResult;
    }

    public static double[] BuildAbsoluteMicRtaDisplayMagnitudes(IReadOnlyList<double> absoluteDb, double splOffsetDb)
    {
        if (absoluteDb.Count == 0)
            return Array.Empty<double>();

        // A near-zero offset returns a plain copy that keeps infinities as they are; any other
        // offset turns non-finite entries into NaN.
        if (Math.Abs(splOffsetDb) < 1e-9)
            return Clone(absoluteDb);

        var result = new double[absoluteDb.Count];
        for (int i = 0; i < absoluteDb.Count; i++)
        {
            double db = absoluteDb[i];
            result[i] = double.IsFinite(db) ? db + splOffsetDb : double.NaN;
        }

        return result;
    }

    public static double ComputeSpectrumMedianDb(IReadOnlyList<double> magnitudeDb)
    {
        var finite = new List<double>();
        for (int i = 0; i < magnitudeDb.Count; i++)
        {
            double value = magnitudeDb[i];
            if (double.IsFinite(value))
                finite.Add(value);
        }

        if (finite.Count == 0)
            return double.NaN;

        finite.Sort();
        // Example: [3, NaN, 1, 2, 4] keeps [1, 2, 3, 4] and returns (2 + 3) / 2 = 2.5; with no
        // finite value the result is NaN.
        int mid = finite.Count / 2;
        if (finite.Count % 2 == 0)
            return (finite[mid - 1] + finite[mid]) * 0.5;

        return finite[mid];
    }

    private static double[] Clone(IReadOnlyList<double> src)
    {
        var copy = new double[src.Count];
        for (int i = 0; i < src.Count; i++)
            copy[i] = src[i];
        return copy;
    }
}

/// <summary>
/// MIC 입력 레벨이 빠르게 변할 때 RTA running average 리셋 여부를 판단합니다.
/// 프레임 dBFS 변화만 추적합니다.
/// </summary>
public sealed class RtaInputLevelChangeTracker
{
    private double? _previousMicRmsDbfs;
    private long _previousTicks;

    public void Reset()
    {
        _previousMicRmsDbfs = null;
        _previousTicks = 0;
    }

    /// <returns>true면 직전 입력 레벨 대비 급격한 변화 → 평균 리셋 필요</returns>
    public bool TryDetectLevelChange(double micRmsDbfs, out double deltaDb, out bool shouldResetAverage)
    {
        deltaDb = 0;
        shouldResetAverage = false;
        // A non-finite reading neither reports a change nor moves the baseline.
        if (!double.IsFinite(micRmsDbfs))
            return false;

        long now = Stopwatch.GetTimestamp();
        // The first finite reading only sets the baseline.
        if (_previousMicRmsDbfs is not { } previous)
        {
            _previousMicRmsDbfs = micRmsDbfs;
            _previousTicks = now;
            return false;
        }

        double elapsedSeconds = (now - _previousTicks) / (double)Stopwatch.Frequency;
        deltaDb = micRmsDbfs - previous;
        // Example: with a baseline of -30 dBFS, a reading of -28 at 0.5 s stays under the
        // threshold and keeps the baseline; then -26.5 at 0.7 s is 3.5 dB away, which triggers a
        // reset and becomes the new baseline.
        if (elapsedSeconds <= RtaMicAmplitudeDisplayHelper.InputLevelChangeWindowSeconds
            && Math.Abs(deltaDb) >= RtaMicAmplitudeDisplayHelper.InputLevelResetThresholdDb)
        {
            shouldResetAverage = true;
            _previousMicRmsDbfs = micRmsDbfs;
            _previousTicks = now;
            return true;
        }

        // Once the window has passed, the baseline moves to the current reading without a reset,
        // so a slow drift is not measured against the older baseline.
        if (elapsedSeconds > RtaMicAmplitudeDisplayHelper.InputLevelChangeWindowSeconds)
        {
            _previousMicRmsDbfs = micRmsDbfs;
            _previousTicks = now;
        }

        return false;
    }
}
