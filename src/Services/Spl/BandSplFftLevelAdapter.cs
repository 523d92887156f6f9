/*
 * Measures how much spectral power falls inside a frequency band and turns the gap between that
 * total and a mic RMS level into a dB offset. A caller sums bins with SumSpectrumPowerDb between
 * MeasurementLowHz and ResolveHighHz. It then passes that total and the mic level to
 * ResolveAlignDb and adds the result to its dB samples through ApplyOffsetInPlace. Non-finite
 * input gives NaN, a zero offset or unchanged data instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MineLix.Services.Ui;

namespace MineLix.Services.Spl;

/// <summary>
/// 純 dB 路線：將頻譜於頻帶內之功率加總為 dBFS，再以 mic RMS dBFS 當校正錨點。
/// </summary>
public static class BandSplFftLevelAdapter
{
    public const double MeasurementLowHz = 31.5;
    public const double MeasurementHighHz = 16000;

    /// <summary>於 [lowHz, highHz) 區間內，將各 bin dB 轉為線性功率後加總再還原成 dB。</summary>
    public static double SumSpectrumPowerDb(IReadOnlyList<double> freqHz, ReadOnlySpan<double> db,
        double lowHz, double highHz)
    {
        // NaN means there is no result: an empty frequency axis gives it, and so does a band whose
        // high edge is not above the low edge, including NaN edges.
        if (freqHz.Count == 0 || !(highHz > lowHz))
        {
            return double.NaN;
        }

        var sum = 0.0;
        var count = 0;
        var n = Math.Min(freqHz.Count, db.Length);
        for (var i = 0; i < n; i++)
        {
            var f = freqHz[i];
            if (!double.IsFinite(f) || f <= 0d || f < lowHz || f >= highHz)
            {
                continue;
            }

            var d = db[i];
            if (!double.IsFinite(d))
            {
                continue;
            }

            // Bins add as power, not as dB: two bins at -10 dB give 0.1 + 0.1 = 0.2, so the band
            // total is about -7 dB.
            var lin = Math.Pow(10d, d / 10d);
            if (!double.IsFinite(lin) || lin <= 0d)
            {
                continue;
            }

            sum += lin;
            count++;
        }

        if (count == 0 || sum <= 0d || !double.IsFinite(sum))
        {
            return double.NaN;
        }

        return 10d * Math.Log10(sum);
    }

    /// <summary>校準偏移（dB）= mic RMS(dBFS) − 頻譜於頻帶內之功率加總(dBFS)。呼叫端對 dB 樣本 **加此值** 即可。</summary>
    public static double ResolveAlignDb(double spectrumSumDbFs, double micRmsDbfs)
    {
        var micSanitized = LiveSplDisplayHelper.SanitizeDbfsForDisplay(micRmsDbfs);
        if (!double.IsFinite(spectrumSumDbFs) || !double.IsFinite(micSanitized))
        {
            return 0d;
        }

        // Example: a sanitized mic level of -20 and a band total of -7 give -13, which
        // ApplyOffsetInPlace then adds to every finite sample.
        var d = micSanitized - spectrumSumDbFs;
        return double.IsFinite(d) ? d : 0d;
    }

    /// <summary>將整段向量視為 dB 並加上固定偏移（純 dB 路線，不做 dB↔線性往返運算）。</summary>
    public static void ApplyOffsetInPlace(Span<double> dbInOut, double offsetDb)
    {
        // Offsets that are non-finite or within 1e-12 of zero change nothing, and NaN or infinite
        // samples are left as they are.
        if (!double.IsFinite(offsetDb) || Math.Abs(offsetDb) < 1e-12)
        {
            return;
        }

        for (var i = 0; i < dbInOut.Length; i++)
        {
            if (double.IsFinite(dbInOut[i]))
            {
                dbInOut[i] += offsetDb;
            }
        }
    }

    /// <summary>上緣取 16 kHz 與 Nyquist（取樣率一半）減 1 Hz 之較小者。</summary>
    public static double ResolveHighHz(double sampleRateHz)
    {
        var nyquist = sampleRateHz > 0d ? sampleRateHz * 0.5d : MeasurementHighHz;
        // A 48 kHz rate gives min(16000, 23999) = 16000 and a 22.05 kHz rate gives 11024. A
        // non-positive rate falls back to 16000 and so returns 15999.
        return Math.Min(MeasurementHighHz, nyquist > 1d ? nyquist - 1d : nyquist);
    }
}

/// <summary>Human-readable inconsistency between broadband SPL (dBFS) and 31.5 Hz–16 kHz band total (dB).</summary>
public readonly record struct BandSplConsistencyDiagnostics(
    double BroadbandTotalSpl,
    double TotalFromAllBandsSpl,
    double TotalFromVisibleBandsSpl,
    double DifferenceDb,
    double SumAllBandPowerLinear,
    double BroadbandPowerLinear,
    double FftAlignDb,
    double SpectrumSumDbFsBeforeAlign);
