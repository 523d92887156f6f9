/*
 * Builds a multi-line plain-text diagnostics snapshot for a measurement. The snapshot covers
 * capture and playback settings, the Nyquist limit derived from the capture rate, and, when a
 * spectrum is supplied, its overall dB span and the mean level in two fixed frequency bands. A
 * fixed loopback hint always ends the report. The spectrum section needs frequency and magnitude
 * lists of equal length. Otherwise a single placeholder line replaces it.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace MineLix.Services.Measurement;

public static class MeasurementDiagnosticsFormatter
{
    public static string BuildReport(
        string backendLabel,
        string? captureFormatDescription,
        int captureSampleRateHz,
        int captureChannels,
        int playbackSampleRateHz,
        string? measurementStage,
        IReadOnlyList<double>? freqHz,
        IReadOnlyList<double>? magDb,
        string? rtaSmoothingNote = null)
    {
        var sb = new StringBuilder(512);
        sb.AppendLine($"Backend: {backendLabel}");
        sb.AppendLine(
            $"Capture: {captureFormatDescription ?? "—"} · {captureSampleRateHz} Hz · {captureChannels} ch");
        sb.AppendLine($"Playback SR: {playbackSampleRateHz} Hz");
        if (!string.IsNullOrWhiteSpace(measurementStage))
            sb.AppendLine($"Stage: {measurementStage}");

        // Nyquist is half the capture rate, so 48000 Hz gives about 24000 Hz. A rate of zero or
        // below skips the line.
        var nyquistCap = captureSampleRateHz > 0 ? captureSampleRateHz * 0.5 : 0;
        if (nyquistCap > 0)
            sb.AppendLine($"Nyquist (theo SR thu): ~{nyquistCap:0} Hz");

        if (!string.IsNullOrWhiteSpace(rtaSmoothingNote))
            sb.AppendLine($"RTA: {rtaSmoothingNote}");

        // The spectrum needs at least four points, and the frequency and magnitude lists must pair
        // up by index. Mismatched lengths fall back to the placeholder line.
        if (freqHz is { Count: >= 4 } f && magDb is { Count: > 0 } db && freqHz.Count == magDb.Count)
        {
            // The last frequency entry is taken as the top of the spectrum.
            var fMax = f[^1];
            var minDb = double.PositiveInfinity;
            var maxDb = double.NegativeInfinity;
            // Non-finite dB values are skipped. If every value is non-finite, the bounds keep
            // their infinite starting values.
            for (var i = 0; i < db.Count; i++)
            {
                var v = db[i];
                if (!double.IsFinite(v)) continue;
                if (v < minDb) minDb = v;
                if (v > maxDb) maxDb = v;
            }

            sb.AppendLine($"FFT / phổ: {f.Count} điểm · f max ≈ {fMax:0} Hz · dB [{minDb:0.#} … {maxDb:0.#}]");
            AppendBandStats(sb, "1–4 kHz", f, db, 1000, 4000);
            AppendBandStats(sb, "8–16 kHz", f, db, 8000, 16000);
            // This flags a spectrum whose top frequency sits far below Nyquist despite a high
            // capture rate. For example, a 48 kHz capture whose spectrum ends at 8 kHz would
            // trigger it.
            if (captureSampleRateHz >= 44100 && fMax < 12000)
                sb.AppendLine("⚠ f_max phổ << Nyquist khi SR thu ≥ 44.1 kHz — kiểm tra SR thực vào TryAnalyze / buffer.");
        }
        else
        {
            sb.AppendLine("Phổ: chưa có dữ liệu cho snapshot này.");
        }

        sb.AppendLine();
        sb.AppendLine("Loopback: nối output → line-in (cùng SR), chọn đúng input, tắt AGC/NS Windows; Measure Sweep để xác minh pipeline không qua mic.");
        // TrimEnd removes the newline that the final AppendLine leaves behind.
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// This averages the dB values of the bins whose frequency lies within [lo, hi], bounds
    /// inclusive, skipping non-finite values. The result is a plain mean of dB figures, so bins at
    /// -10 and -20 give -15. With no usable bins, it writes a fallback line instead.
    /// </summary>
    private static void AppendBandStats(
        StringBuilder sb,
        string label,
        IReadOnlyList<double> f,
        IReadOnlyList<double> db,
        double lo,
        double hi)
    {
        var sum = 0d;
        var n = 0;
        for (var i = 0; i < f.Count; i++)
        {
            var hz = f[i];
            if (hz < lo || hz > hi)
                continue;
            if (!double.IsFinite(db[i])) continue;
            sum += db[i];
            n++;
        }

        if (n == 0)
        {
            sb.AppendLine($"{label}: không có bin trong dải (có thể SR thấp hoặc phổ ngắn).");
            return;
        }

        var mean = sum / n;
        sb.AppendLine($"{label}: mean ≈ {mean:0.#} dB ({n} điểm)");
    }
}
