/*
 * Turns a sweep measurement result into log text for runs repeated on the same chain.
 * BuildResultSnapshot converts linear levels to dBFS strings, takes band medians of the
 * transfer-function magnitude, and copies delay, correlation and optional labels. FormatEndLines
 * then renders one "[REPEAT-SWEEP]" line per field. FormatGainDriftLine reports the change of a
 * band median between two runs. Missing or non-finite values render as "nan", and the dBFS strings
 * and band medians are formatted with invariant culture.
 */
using System.Globalization;
using MineLix.Models;
using MineLix.Services.Diagnostics;

namespace MineLix.Services.Measurement;

/// <summary>
/// F4-039: stress log cho N lần đo liên tục cùng chain (không đổi phương pháp align/solve).
/// </summary>
public static class RepeatSweepDiagnosticsService
{
    public const string BeginPrefix = "[REPEAT-SWEEP] begin";
    public const string EndPrefix = "[REPEAT-SWEEP] end";

    public sealed class RepeatSweepResultSnapshot
    {
        /// <summary>
        /// Level strings default to "nan", so a snapshot built from a null result still prints
        /// every line.
        /// </summary>
        public int CaptureSamples { get; init; }
        public string RefRmsDbfs { get; init; } = "nan";
        public string MicRmsDbfs { get; init; } = "nan";
        public string RefPeakDbfs { get; init; } = "nan";
        public string MicPeakDbfs { get; init; } = "nan";
        /// <summary>
        /// Null when the band has no finite magnitude bin; it then prints as "nan".
        /// </summary>
        public double? TfMedianDb100To1000 { get; init; }
        public double? TfMedianDb1000To8000 { get; init; }
        public double? TfMedianDb80To12000 { get; init; }
        public double DelayMs { get; init; }
        public string Polarity { get; init; } = string.Empty;
        public double Correlation { get; init; }
        public string Quality { get; init; } = string.Empty;
        public string Trust { get; init; } = string.Empty;

        public string FormatEndLines()
        {
            // Renders up to three decimals, or "nan" when the value is null or non-finite.
            static string F(double? v) =>
                v.HasValue && double.IsFinite(v.Value) ? v.Value.ToString("0.###", CultureInfo.InvariantCulture) : "nan";

            // Lines are joined with Environment.NewLine and have no trailing newline.
            return string.Join(Environment.NewLine,
                $"[REPEAT-SWEEP] captureSamples={CaptureSamples}",
                $"[REPEAT-SWEEP] refRmsDbfs={RefRmsDbfs} micRmsDbfs={MicRmsDbfs}",
                $"[REPEAT-SWEEP] refPeakDbfs={RefPeakDbfs} micPeakDbfs={MicPeakDbfs}",
                $"[REPEAT-SWEEP] tfMedianDb_100_1000={F(TfMedianDb100To1000)}",
                $"[REPEAT-SWEEP] tfMedianDb_1000_8000={F(TfMedianDb1000To8000)}",
                $"[REPEAT-SWEEP] tfMedianDb_80_12000={F(TfMedianDb80To12000)}",
                $"[REPEAT-SWEEP] delayMs={DelayMs:0.###}",
                $"[REPEAT-SWEEP] polarity={Polarity}",
                $"[REPEAT-SWEEP] corr={Correlation:0.###}",
                $"[REPEAT-SWEEP] quality={Quality}",
                $"[REPEAT-SWEEP] trust={Trust}");
        }
    }

    public static double? ComputeMedianDbInBand(
        IReadOnlyList<double> freqHz,
        IReadOnlyList<double> magDb,
        double loHz,
        double hiHz)
    {
        // Collects finite magnitudes whose frequency lies in the inclusive range loHz to hiHz.
        var values = new List<double>();
        for (var i = 0; i < freqHz.Count && i < magDb.Count; i++)
        {
            var f = freqHz[i];
            var m = magDb[i];
            if (f < loHz || f > hiHz || !double.IsFinite(m))
            {
                continue;
            }

            values.Add(m);
        }

        if (values.Count == 0)
        {
            return null;
        }

        // The median takes the middle value for an odd count and the mean of the two middle values
        // for an even count; for example, [−3, −1, 0, 2] gives −0.5.
        values.Sort();
        var mid = values.Count / 2;
        return values.Count % 2 == 1 ? values[mid] : (values[mid - 1] + values[mid]) * 0.5;
    }

    public static RepeatSweepResultSnapshot BuildResultSnapshot(
        SweepMeasurementResult? result,
        string? polarity = null,
        string? quality = null,
        string? trust = null)
    {
        // A null result yields all defaults: "nan" levels, null medians, delay 0 and empty labels.
        if (result == null)
        {
            return new RepeatSweepResultSnapshot();
        }

        // Converts amplitude to dB with 20·log10; for example, 0.5 becomes "-6.0", while zero,
        // negative or non-finite input becomes "nan".
        static string LinearToDbfs(double linear) =>
            linear > 0 && double.IsFinite(linear)
                ? (20 * Math.Log10(linear)).ToString("0.0", CultureInfo.InvariantCulture)
                : "nan";

        return new RepeatSweepResultSnapshot
        {
            CaptureSamples = result.UsedSampleCount,
            RefRmsDbfs = LinearToDbfs(result.RefRmsLinear),
            MicRmsDbfs = LinearToDbfs(result.MicRmsLinear),
            RefPeakDbfs = LinearToDbfs(result.RefPeakLinear),
            MicPeakDbfs = LinearToDbfs(result.MicPeakLinear),
            TfMedianDb100To1000 = ComputeMedianDbInBand(result.FrequenciesHz, result.MagnitudeDb, 100, 1000),
            TfMedianDb1000To8000 = ComputeMedianDbInBand(result.FrequenciesHz, result.MagnitudeDb, 1000, 8000),
            TfMedianDb80To12000 = ComputeMedianDbInBand(result.FrequenciesHz, result.MagnitudeDb, 80, 12000),
            DelayMs = result.TotalMeasuredDelayMs,
            Polarity = polarity ?? (result.AlignmentCorrelation < 0 ? "Negative" : "Positive"),
            Correlation = result.AlignmentCorrelation,
            Quality = quality ?? string.Empty,
            Trust = trust ?? string.Empty
        };
    }

    /// <summary>Dòng gainDrift (dB) so với lần trước trong cùng batch anchor-only.</summary>
    public static string FormatGainDriftLine(double? previousMedianDb, double? currentMedianDb)
    {
        // If either median is missing or non-finite, the drift line reports "nan".
        if (!previousMedianDb.HasValue || !currentMedianDb.HasValue ||
            !double.IsFinite(previousMedianDb.Value) || !double.IsFinite(currentMedianDb.Value))
        {
            return "[REPEAT-SWEEP] gainDriftFromPreviousDb=nan";
        }

        // Drift is current minus previous; for example, −12.0 followed by −12.5 gives −0.5 dB.
        var drift = currentMedianDb.Value - previousMedianDb.Value;
        return $"[REPEAT-SWEEP] gainDriftFromPreviousDb={drift:0.###}";
    }
}
