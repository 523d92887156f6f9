/*
 * Keeps the band levels currently drawn and moves them a fraction of the way toward each new
 * analysis frame, which smooths them exponentially at a rate set by averaging depth and UI mode.
 * When the band layout changes (a different count, or any center more than 0.01 Hz away), the
 * display snaps straight to the new targets. The returned array is the internal buffer, so its
 * contents change on the next step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MineLix.Models;

namespace MineLix.Services.Analysis;

/// <summary>
/// Compatible-stream display lerp toward analysis targets (smooth fallback).
/// </summary>
public sealed class LiveRtaDisplayLerpState
{
    private double[] _displayedDb = Array.Empty<double>();
    private double[] _centerHz = Array.Empty<double>();

    public IReadOnlyList<double> DisplayedDb => _displayedDb;

    public void Reset()
    {
        _displayedDb = Array.Empty<double>();
        _centerHz = Array.Empty<double>();
    }

    /// <summary>
    /// Deeper averaging gives a smaller alpha and so slower motion; depths not listed use 0.42.
    /// Lite mode raises alpha by 15%, capped at 0.95, so depth 8 gives 0.28 × 1.15 = 0.322.
    /// </summary>
    public static double ResolveLerpAlpha(int averageDepth, UiPerformanceMode mode)
    {
        var raw = averageDepth switch
        {
            1 => 0.78,
            2 => 0.55,
            4 => 0.42,
            8 => 0.28,
            16 => 0.17,
            _ => 0.42
        };

        if (mode == UiPerformanceMode.Lite)
            raw = Math.Min(0.95, raw * 1.15);

        return raw;
    }

    public bool TryStepTowardTarget(
        IReadOnlyList<double> targetCenterHz,
        IReadOnlyList<double> targetLevelDb,
        double lerpAlpha,
        out double[] displayDb)
    {
        displayDb = Array.Empty<double>();
        if (targetCenterHz.Count == 0 || targetCenterHz.Count != targetLevelDb.Count)
            return false;

        if (_displayedDb.Length != targetLevelDb.Count ||
            _centerHz.Length != targetCenterHz.Count ||
            !CentersMatch(_centerHz, targetCenterHz))
        {
            _centerHz = targetCenterHz.ToArray();
            _displayedDb = targetLevelDb.ToArray();
            displayDb = _displayedDb;
            return true;
        }

        // Alpha is clamped to 0.05–1.0. With a = 0.28, a current -40 and a target -20 move to
        // -34.4 in one step. Non-finite targets become the display floor, and non-finite current
        // values jump straight to the target.
        var a = Math.Clamp(lerpAlpha, 0.05, 1.0);
        for (var i = 0; i < _displayedDb.Length; i++)
        {
            var target = targetLevelDb[i];
            if (!double.IsFinite(target))
                target = LiveRtaDisplayBandLevelPolicy.DisplayNoiseFloorDb;

            var current = _displayedDb[i];
            _displayedDb[i] = double.IsFinite(current)
                ? current + a * (target - current)
                : target;
        }

        displayDb = _displayedDb;
        return true;
    }

    private static bool CentersMatch(double[] a, IReadOnlyList<double> b)
    {
        if (a.Length != b.Count)
            return false;

        for (var i = 0; i < a.Length; i++)
        {
            if (Math.Abs(a[i] - b[i]) > 0.01)
                return false;
        }

        return true;
    }
}
