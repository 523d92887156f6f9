using System.Globalization;
using System.Text;

namespace MineLix.Services.Diagnostics;

/// <summary>
/// Frequency labels and the two-pass section of the measurement diagnostics text: the solver grid
/// against the averaged raw curve and one single-sweep raw curve, read at fixed probe frequencies.
/// </summary>
public static class AudioFrequencyLabelFormatter
{
    /// <summary>ISO-style probe points, 31.5 Hz to 20 kHz.</summary>
    private static readonly double[] ProbeFrequenciesHz =
        { 31.5, 63, 125, 250, 500, 1000, 2000, 4000, 8000, 12500, 16000, 20000 };

    /// <summary>
    /// Detailed labels keep every hertz with thousands separators ("12,500 Hz"); short labels
    /// switch to kHz from 1 kHz up ("12.5 kHz"). Non-finite or non-positive values give "—".
    /// </summary>
    private static string FormatFrequency(double hz, bool detailed)
    {
        if (!double.IsFinite(hz) || hz <= 0)
            return "—";
        if (detailed)
            return hz.ToString(hz < 100 ? "#,0.#" : "#,0", CultureInfo.InvariantCulture) + " Hz";
        return hz >= 1000
            ? (hz / 1000).ToString("0.##", CultureInfo.InvariantCulture) + " kHz"
            : hz.ToString("0.#", CultureInfo.InvariantCulture) + " Hz";
    }

    /// <summary>
    /// Level of a curve at <paramref name="hz"/>, interpolated linearly on a log-frequency axis.
    /// Null outside the curve's range, for an empty or mismatched curve, or a non-finite point.
    /// </summary>
    private static double? InterpolateDb(IReadOnlyList<double>? freqHz, IReadOnlyList<double>? db, double hz)
    {
        if (freqHz is null || db is null || freqHz.Count == 0 || freqHz.Count != db.Count)
            return null;
        if (hz < freqHz[0] || hz > freqHz[^1])
            return null;
        for (int i = 1; i < freqHz.Count; i++)
        {
            if (freqHz[i] < hz)
                continue;
            double f0 = freqHz[i - 1], f1 = freqHz[i];
            double t = f1 > f0 && f0 > 0 ? Math.Log(hz / f0) / Math.Log(f1 / f0) : 1.0;
            double v = db[i - 1] + (db[i] - db[i - 1]) * t;
            return double.IsFinite(v) ? v : null;
        }

        return double.IsFinite(db[0]) ? db[0] : null;
    }

    /// <summary>
    /// Appends a summary line per curve, then one row per probe frequency with each curve's level
    /// and the averaged-minus-single difference. The point-count ratio of solver grid to averaged
    /// raw is shown when the counts differ, or always with <paramref name="forceAlwaysShowRatio"/>.
    /// </summary>
    public static void AppendTwoPassDiagnosticsSection(
        StringBuilder sb,
        double[]? solverGridFreqHz,
        double[]? solverGridDb,
        double[]? galbevelMeanRawDiagnosticFreqHz,
        double[]? galbevelMeanRawDiagnosticDb,
        double[]? singleSweepRawFreqHz,
        double[]? singleSweepRawDb,
        bool preferDetailedFrequencyCommas,
        bool forceAlwaysShowRatio)
    {
        sb.AppendLine("[TWO-PASS DIAGNOSTICS]");
        AppendCurveLine(sb, "solver grid", solverGridFreqHz, preferDetailedFrequencyCommas);
        AppendCurveLine(sb, "mean raw", galbevelMeanRawDiagnosticFreqHz, preferDetailedFrequencyCommas);
        AppendCurveLine(sb, "single raw", singleSweepRawFreqHz, preferDetailedFrequencyCommas);

        int solverCount = solverGridFreqHz?.Length ?? 0;
        int meanCount = galbevelMeanRawDiagnosticFreqHz?.Length ?? 0;
        if (solverCount > 0 && meanCount > 0 && (forceAlwaysShowRatio || solverCount != meanCount))
        {
            sb.AppendLine(CultureInfo.InvariantCulture,
                $"points ratio solver/mean = {(double)solverCount / meanCount:0.###}");
        }

        sb.AppendLine("freq | solver dB | mean raw dB | single raw dB | mean-single dB");
        foreach (var hz in ProbeFrequenciesHz)
        {
            var solver = InterpolateDb(solverGridFreqHz, solverGridDb, hz);
            var mean = InterpolateDb(galbevelMeanRawDiagnosticFreqHz, galbevelMeanRawDiagnosticDb, hz);
            var single = InterpolateDb(singleSweepRawFreqHz, singleSweepRawDb, hz);
            if (solver is null && mean is null && single is null)
                continue;
            double? delta = mean is { } m && single is { } s ? m - s : null;
            sb.AppendLine(
                $"{FormatFrequency(hz, preferDetailedFrequencyCommas)} | {FormatDb(solver)} | {FormatDb(mean)} | {FormatDb(single)} | {FormatDb(delta)}");
        }
    }

    private static void AppendCurveLine(StringBuilder sb, string label, double[]? freqHz, bool detailed)
    {
        if (freqHz is not { Length: > 0 })
        {
            sb.AppendLine($"{label}: none");
            return;
        }

        sb.AppendLine(CultureInfo.InvariantCulture,
            $"{label}: {freqHz.Length} pts, {FormatFrequency(freqHz[0], detailed)} – {FormatFrequency(freqHz[^1], detailed)}");
    }

    private static string FormatDb(double? db) =>
        db is { } v ? v.ToString("0.00", CultureInfo.InvariantCulture) : "—";
}
