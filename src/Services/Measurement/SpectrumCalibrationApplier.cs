/*
 * Adds a frequency-dependent microphone correction, in dB, to each bin of a dBFS magnitude
 * spectrum in place. For each bin the correction is interpolated linearly in log10 frequency
 * between the two surrounding calibration points, and it is clamped to the end values outside the
 * profile's range.
 */
using MineLix.Models;

namespace MineLix.Services.Measurement;

/// <summary>Applies mic correction dB to a dBFS magnitude spectrum (piecewise log-frequency interpolation).</summary>
public static class SpectrumCalibrationApplier
{
    public static void ApplyMicCorrection(IReadOnlyList<double> frequenciesHz, double[] magnitudeDb, MicCalibrationProfile? profile)
    {
        // A missing profile, an empty spectrum or mismatched array lengths leave the spectrum
        // unchanged without an error.
        if (profile == null || magnitudeDb.Length == 0)
            return;
        if (frequenciesHz.Count != magnitudeDb.Length)
            return;

        // The points must be non-empty and sorted by ascending frequency, because the end lookups
        // and the binary search depend on that order.
        var pts = profile.Points;
        var minF = pts[0].FrequencyHz;
        var maxF = pts[^1].FrequencyHz;

        for (var i = 0; i < magnitudeDb.Length; i++)
        {
            var f = frequenciesHz[i];
            // Bins at zero or negative frequency, such as DC, have no logarithm and are left
            // uncorrected.
            if (f <= 0)
                continue;
            var corr = InterpolateCorrectionDb(f, pts, minF, maxF);
            magnitudeDb[i] += corr;
        }
    }

    private static double InterpolateCorrectionDb(double f, IReadOnlyList<CalibrationPoint> pts, double minF, double maxF)
    {
        var lf = Math.Log10(f);
        if (f <= minF)
            return pts[0].CorrectionDb;
        if (f >= maxF)
            return pts[^1].CorrectionDb;
        var lo = 0;
        var hi = pts.Count - 1;
        // Binary search keeps pts[lo] <= f < pts[hi] until the two indices are adjacent.
        while (hi - lo > 1)
        {
            var mid = (lo + hi) / 2;
            if (pts[mid].FrequencyHz <= f)
                lo = mid;
            else
                hi = mid;
        }

        var a = pts[lo];
        var b = pts[hi];
        var la = Math.Log10(a.FrequencyHz);
        var lb = Math.Log10(b.FrequencyHz);
        // For example, a bin at 1000 Hz between 500 Hz (+1 dB) and 2000 Hz (+3 dB) gives t = (3 −
        // 2.699)/(3.301 − 2.699) = 0.5, so the correction is +2 dB. The tiny epsilon avoids
        // division by zero when two points share a frequency.
        var t = (lf - la) / (lb - la + 1e-30);
        return a.CorrectionDb + t * (b.CorrectionDb - a.CorrectionDb);
    }
}
