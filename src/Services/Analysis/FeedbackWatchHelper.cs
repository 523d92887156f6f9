/*
 * Checks a displayed dB spectrum for one narrowband peak that stands well above the spectrum's
 * median, and formats peak labels and warnings. TryDetectNarrowbandPeak first requires equal list
 * lengths and a loud enough mic RMS. It then asks TryComputeBandMedianDb for the median of finite
 * levels between BandMinHz and BandMaxHz, and scans that same range for the largest excess over
 * the median. TryResolveNearestBandLevel separately picks the point closest to a target frequency
 * on a log scale. All members are static and keep no mutable state.
 */
using System.Globalization;

namespace MineLix.Services.Analysis;

/// <summary>
/// Logic thuần để test peak đẹp & phát hiện feedback — không phụ thuộc WPF/background thread.
/// </summary>
public static class FeedbackWatchHelper
{
    /// <summary>Ngưỡng mặc định: peak phải cao hơn median trong dải này (dB).</summary>
    public const double PeakAboveMedianThresholdDb = 12.0;

    /// <summary>
    /// Inclusive limits shared by the median and by the peak scan; points outside them are ignored
    /// by both.
    /// </summary>
    public const double BandMinHz = 100;
    public const double BandMaxHz = 12_000;

    /// <summary>Mic tối thiểu để feedback watch có ý nghĩa (dBFS).</summary>
    public const double MicRmsThresholdDbfs = -42.0;

    /// <summary>
    /// With fewer finite in-band levels than this, no median is computed, so no peak can be
    /// reported.
    /// </summary>
    public const int MinBandPoints = 3;

    public static bool TryDetectNarrowbandPeak(
        IReadOnlyList<double> displayedDb,
        IReadOnlyList<double> freqHz,
        double micRmsDbfs,
        out double peakHz)
    {
        return TryDetectNarrowbandPeak(displayedDb, freqHz, micRmsDbfs, out peakHz, out _);
    }

    public static bool TryDetectNarrowbandPeak(
        IReadOnlyList<double> displayedDb,
        IReadOnlyList<double> freqHz,
        double micRmsDbfs,
        out double peakHz,
        out double peakDb)
    {
        peakHz = double.NaN;
        peakDb = double.NaN;

        if (displayedDb.Count == 0 || displayedDb.Count != freqHz.Count)
        {
            return false;
        }

        if (!double.IsFinite(micRmsDbfs) || micRmsDbfs < MicRmsThresholdDbfs)
        {
            return false;
        }

        if (!TryComputeBandMedianDb(displayedDb, freqHz, out var bandMed))
        {
            return false;
        }

        // Because the best excess starts at zero and the comparison is strict, an earlier bin
        // keeps the lead on ties. Example: with a median of -60 dB, bins at -48, -45 and -40 dB
        // give excesses of 12, 15 and 20. The 12 dB bin is rejected because the threshold must be
        // exceeded, and -40 dB wins.
        var bestExcess = 0.0;
        var bestIdx = -1;
        for (var i = 0; i < freqHz.Count; i++)
        {
            var f = freqHz[i];
            var db = displayedDb[i];
            if (!double.IsFinite(f) || f < BandMinHz || f > BandMaxHz || !double.IsFinite(db))
            {
                continue;
            }

            var excess = db - bandMed;
            if (excess <= PeakAboveMedianThresholdDb || excess <= bestExcess)
            {
                continue;
            }

            bestExcess = excess;
            bestIdx = i;
        }

        if (bestIdx < 0)
        {
            return false;
        }

        peakHz = freqHz[bestIdx];
        peakDb = displayedDb[bestIdx];
        return true;
    }

    /// <summary>Chuỗi hiển thị trên marker đỉnh (Hz + dB hiển thị).</summary>
    public static string FormatPeakChartLabel(double peakHz, double peakDb)
    {
        if (!double.IsFinite(peakHz) || peakHz <= 0)
        {
            return string.Empty;
        }

        // 1250 Hz gives "1.25 kHz" and 440.4 Hz gives "440 Hz"; decimal separators follow the
        // current culture.
        var hzPart = peakHz >= 1000
            ? string.Create(CultureInfo.CurrentCulture, $"{peakHz / 1000.0:0.##} kHz")
            : string.Create(CultureInfo.CurrentCulture, $"{peakHz:0} Hz");

        if (!double.IsFinite(peakDb))
        {
            return hzPart;
        }

        var dbPart = string.Create(CultureInfo.CurrentCulture, $"{peakDb:0.0} dB");
        return hzPart + "\n" + dbPart;
    }

    /// <summary>Tìm dải 1/3 octave gần <paramref name="targetHz"/> nhất trên lưới FFT đã smooth.</summary>
    public static bool TryResolveNearestBandLevel(
        IReadOnlyList<double> freqHz,
        IReadOnlyList<double> levelDb,
        double targetHz,
        out double bandHz,
        out double bandDb)
    {
        bandHz = double.NaN;
        bandDb = double.NaN;

        if (!double.IsFinite(targetHz) || targetHz <= 0 || freqHz.Count == 0 || freqHz.Count != levelDb.Count)
        {
            return false;
        }

        var bestI = -1;
        var bestLogErr = double.MaxValue;
        var targetLog = Math.Log(targetHz);

        for (var i = 0; i < freqHz.Count; i++)
        {
            var f = freqHz[i];
            if (!double.IsFinite(f) || f <= 0 || !double.IsFinite(levelDb[i]))
            {
                continue;
            }

            // Distance is measured in log frequency, that is, as a ratio. For a 1000 Hz target,
            // 1100 Hz (|ln 1.1| ≈ 0.095) beats 900 Hz (|ln 0.9| ≈ 0.105), although both are 100 Hz
            // away. Equal errors keep the earlier index.
            var err = Math.Abs(Math.Log(f) - targetLog);
            if (err >= bestLogErr)
            {
                continue;
            }

            bestLogErr = err;
            bestI = i;
        }

        if (bestI < 0)
        {
            return false;
        }

        bandHz = freqHz[bestI];
        bandDb = levelDb[bestI];
        return true;
    }

    public static bool TryComputeBandMedianDb(
        IReadOnlyList<double> displayedDb,
        IReadOnlyList<double> freqHz,
        out double medianDb)
    {
        medianDb = double.NaN;
        var values = new List<double>();
        // displayedDb is read with freqHz's indices, so it must be at least as long as freqHz;
        // TryDetectNarrowbandPeak checks for equal lengths before calling.
        for (var i = 0; i < freqHz.Count; i++)
        {
            var f = freqHz[i];
            if (!double.IsFinite(f) || f < BandMinHz || f > BandMaxHz)
            {
                continue;
            }

            var db = displayedDb[i];
            if (double.IsFinite(db))
            {
                values.Add(db);
            }
        }

        if (values.Count < MinBandPoints)
        {
            return false;
        }

        values.Sort();
        var mid = values.Count / 2;
        // An even count averages the two middle values: -70, -60, -50, -40 gives mid 2 and (-60 +
        // -50) / 2 = -55.
        medianDb = values.Count % 2 == 1
            ? values[mid]
            : (values[mid - 1] + values[mid]) * 0.5;
        return double.IsFinite(medianDb);
    }

    public static string FormatWarningMessage(double peakHz, string template)
    {
        // peakHz fills placeholder {0} of the template and is formatted with the current culture.
        return string.Format(template, peakHz);
    }
}
