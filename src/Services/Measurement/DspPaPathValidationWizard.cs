/*
 * Records and checks reference measurements for each stage of validating a signal path: direct
 * loopback, DSP electrical path and acoustic PA. CaptureBaseline stamps a snapshot with the
 * current UTC time. MeetsStepExpectations applies pass limits for each step, and the formatters
 * turn snapshots into invariant-culture text.
 */
using MineLix.Models;

namespace MineLix.Services.Measurement;

public static class DspPaPathValidationWizard
{
    public static DspPaPathValidationBaseline CaptureBaseline(
        DspPaValidationStepKind step,
        string mode,
        string device,
        int sampleRate,
        int fftSize,
        double delayMs,
        double correlation,
        double coherence)
    {
        return new DspPaPathValidationBaseline
        {
            Step = step,
            Mode = mode,
            Device = device,
            SampleRate = sampleRate,
            FftSize = fftSize,
            DelayMs = delayMs,
            Correlation = correlation,
            Coherence = coherence,
            TimestampUtc = DateTimeOffset.UtcNow
        };
    }

    /// <summary>
    /// Loopback passes with |delay| &lt;= 2 ms and corr &gt;= 0.95. Electrical passes with corr
    /// &gt;= 0.85 and a delay from 0 to 2100 ms. Acoustic passes with corr &gt;= 0.75 alone.
    /// Correlation is compared signed, so negative values fail, and unlisted steps fail.
    /// </summary>
    public static bool MeetsStepExpectations(DspPaValidationStepKind step, double delayMs, double correlation)
    {
        return step switch
        {
            DspPaValidationStepKind.DirectLoopback =>
                Math.Abs(delayMs) <= 2.0 && correlation >= 0.95,
            DspPaValidationStepKind.DspElectrical =>
                correlation >= 0.85 && delayMs is >= 0 and <= 2100.0,
            DspPaValidationStepKind.AcousticPa =>
                correlation >= 0.75,
            _ => false
        };
    }

    public static string FormatBaseline(DspPaPathValidationBaseline b)
    {
        return string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"{b.Step}: delay {b.DelayMs:0.###} ms · corr {b.Correlation:0.000} · coh {b.Coherence:0.000} · {b.SampleRate} Hz · FFT {b.FftSize} · {b.TimestampUtc:u}");
    }

    public static string FormatAllBaselines(IReadOnlyList<DspPaPathValidationBaseline> baselines)
    {
        if (baselines.Count == 0)
            return "DSP/PA validation baselines: (none)";

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("--- DSP/PA path validation baselines ---");
        foreach (var b in baselines)
            sb.AppendLine(FormatBaseline(b));
        return sb.ToString().TrimEnd();
    }
}
