/*
 * Pads a pink-noise RTA curve for display so it spans from the low end of the axis to 20 kHz. If
 * the curve starts at or above 80 Hz, ISO preferred frequencies from 31.5 Hz up to just below its
 * first point are added in front, all at the first point's level. If it starts above 32 Hz but
 * below 80 Hz, a single 31.5 Hz point is added instead. A flat tail out to 20 kHz is appended.
 * TryExtendLowFrequencyFloor just forwards to TryExtendDisplayFrequencySpan, which works on copies
 * and reports both the raw and the plotted frequency range.
 */
namespace MineLix.Services.Analysis;

public static class PinkRtaLowFrequencyFloorHelper
{
    public const double FloorFillRawMinThresholdHz = 80.0;

    private const double EdgeEpsilonHz = 0.5;

    private const double DisplayMaxHz = 20000.0;

    public static bool TryExtendLowFrequencyFloor(
        IReadOnlyList<double> freqHz,
        IReadOnlyList<double> db,
        double axisMinY,
        out double[] extendedFreqHz,
        out double[] extendedDb,
        out double rawMinHz,
        out double rawMaxHz,
        out double plotMinHz,
        out double plotMaxHz)
    {
        return TryExtendDisplayFrequencySpan(
            freqHz,
            db,
            axisMinY,
            out extendedFreqHz,
            out extendedDb,
            out rawMinHz,
            out rawMaxHz,
            out plotMinHz,
            out plotMaxHz);
    }

    public static bool TryExtendDisplayFrequencySpan(
        IReadOnlyList<double> freqHz,
        IReadOnlyList<double> db,
        double axisMinY,
        out double[] extendedFreqHz,
        out double[] extendedDb,
        out double rawMinHz,
        out double rawMaxHz,
        out double plotMinHz,
        out double plotMaxHz)
    {
        extendedFreqHz = Array.Empty<double>();
        extendedDb = Array.Empty<double>();
        rawMinHz = double.PositiveInfinity;
        rawMaxHz = double.NegativeInfinity;
        plotMinHz = double.NaN;
        plotMaxHz = double.NaN;

        // Empty input, or frequency and dB lists of different lengths, returns false with empty
        // arrays and NaN plot bounds.
        if (freqHz.Count == 0 || freqHz.Count != db.Count)
            return false;

        // rawMinHz and rawMaxHz cover only finite frequencies. The fill level is taken from the
        // first finite entry by position, not from the lowest frequency.
        var firstFiniteIndex = -1;
        for (var i = 0; i < freqHz.Count; i++)
        {
            var f = freqHz[i];
            if (!double.IsFinite(f))
                continue;

            if (f < rawMinHz)
                rawMinHz = f;
            if (f > rawMaxHz)
                rawMaxHz = f;
            if (firstFiniteIndex < 0)
                firstFiniteIndex = i;
        }

        if (!double.IsFinite(rawMinHz) || firstFiniteIndex < 0)
            return false;

        var firstDb = db[firstFiniteIndex];
        // A non-finite first level is replaced by 1 dB above the axis floor, so the fill shows
        // just above the bottom of the plot.
        if (!double.IsFinite(firstDb))
            firstDb = axisMinY + 1.0;

        var prefixFreq = new List<double>();
        var prefixDb = new List<double>();

        if (rawMinHz >= FloorFillRawMinThresholdHz)
        {
            var fillDb = firstDb;
            foreach (var iso in IsoPreferredFrequencyLogAxis.PreferredHz)
            {
                // Preferred frequencies below 31.49 Hz are skipped, making 31.5 Hz the lowest fill
                // point. The loop stops at the first one within 0.5 Hz of rawMinHz or above it.
                if (iso < 31.49)
                    continue;
                if (iso >= rawMinHz - EdgeEpsilonHz)
                    break;
                prefixFreq.Add(iso);
                prefixDb.Add(fillDb);
            }
        }
        else if (rawMinHz > 32.0)
        {
            prefixFreq.Add(31.5);
            prefixDb.Add(firstDb);
        }

        // The caller's lists are copied unchanged, including any non-finite entries.
        var curveFreq = Clone(freqHz);
        var curveDb = Clone(db);

        extendedFreqHz = Merge(prefixFreq, curveFreq);
        extendedDb = Merge(prefixDb, curveDb);

        var lastIndex = extendedFreqHz.Length - 1;
        var lastFreq = extendedFreqHz[lastIndex];
        var lastDb = extendedDb[lastIndex];
        // The tail is added only when the last stored point lies below 19999.5 Hz and has a finite
        // level. It repeats that level at 20 kHz.
        if (lastFreq < DisplayMaxHz - EdgeEpsilonHz && double.IsFinite(lastDb))
        {
            extendedFreqHz = Append(extendedFreqHz, DisplayMaxHz);
            extendedDb = Append(extendedDb, lastDb);
        }

        // The plot range is read from the first and last entries of the extended arrays, so it
        // follows the order in which the curve was stored.
        plotMinHz = extendedFreqHz[0];
        plotMaxHz = extendedFreqHz[^1];
        return true;
    }

    private static double[] Clone(IReadOnlyList<double> src)
    {
        var o = new double[src.Count];
        for (var i = 0; i < src.Count; i++)
            o[i] = src[i];
        return o;
    }

    /// <summary>
    /// Places prefix values before body values; the frequency and dB arrays are merged separately
    /// with matching prefix lengths, so they stay aligned.
    /// </summary>
    private static double[] Merge(IReadOnlyList<double> prefix, IReadOnlyList<double> body)
    {
        var o = new double[prefix.Count + body.Count];
        for (var i = 0; i < prefix.Count; i++)
            o[i] = prefix[i];
        for (var i = 0; i < body.Count; i++)
            o[prefix.Count + i] = body[i];
        return o;
    }

    private static double[] Append(IReadOnlyList<double> src, double value)
    {
        var o = new double[src.Count + 1];
        for (var i = 0; i < src.Count; i++)
            o[i] = src[i];
        o[src.Count] = value;
        return o;
    }
}
