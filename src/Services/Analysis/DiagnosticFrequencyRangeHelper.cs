/*
 * Derives the usable upper frequency limits for tuning and for diagnostics from the capture sample
 * rate, lowers the diagnostic limit for each reliability doubt, and builds a Vietnamese summary of
 * the result.
 */
namespace MineLix.Services.Analysis;

public readonly record struct DiagnosticFrequencyRange(
    double NyquistHz,
    double ValidTuningMaxHz,
    double ValidDiagnosticMaxHz,
    string SummaryNote);

public static class DiagnosticFrequencyRangeHelper
{
    public const double DefaultMinHz = 20d;

    /// <summary>
    /// The tuning limit is min(0.92·Nyquist, 20 kHz). The diagnostic limit starts at
    /// min(0.88·Nyquist, 16 kHz) and only drops from there. At 48 kHz this gives 20000 and 16000;
    /// missing mic calibration lowers the diagnostic limit to 14000, and a 3 dB inter-pass HF
    /// difference lowers it to 12000.
    /// </summary>
    public static DiagnosticFrequencyRange Compute(
        double captureSampleRateHz,
        bool hfReliabilitySuspected,
        bool hasMicCalibration,
        double? interPassHfMeanAbsDiffDb)
    {
        var nyquist = captureSampleRateHz > 0 ? captureSampleRateHz * 0.5 : 0;
        var validTuning = nyquist > 0
            ? Math.Min(nyquist * 0.92, 20000d)
            : 20000d;

        var valid = nyquist > 0
            ? Math.Min(nyquist * 0.88, 16000d)
            : 16000d;

        if (hfReliabilitySuspected)
            valid = Math.Min(valid, 12000d);

        if (!hasMicCalibration)
            valid = Math.Min(valid, 14000d);

        if (interPassHfMeanAbsDiffDb is { } hf && double.IsFinite(hf))
        {
            if (hf > 4.0)
                valid = Math.Min(valid, 10000d);
            else if (hf > 2.5)
                valid = Math.Min(valid, 12000d);
        }

        valid = Math.Min(valid, validTuning);
        // An unknown or zero sample rate caps the diagnostic limit at 12 kHz.
        if (nyquist <= 0)
            valid = Math.Min(valid, 12000d);

        // The 2 kHz floor is applied last, so it wins over every cap above.
        valid = Math.Max(valid, 2000d);

        var notes = new List<string>();
        if (hfReliabilitySuspected)
            notes.Add("HF trust thấp");
        if (!hasMicCalibration)
            notes.Add("chưa có mic .cal");
        if (interPassHfMeanAbsDiffDb is { } hf2 && hf2 > 2.5 && double.IsFinite(hf2))
            notes.Add("HF lệch giữa các pass");

        var rangeText = FormatHzPair(DefaultMinHz, valid);
        var summary = notes.Count == 0
            ? $"Dải chẩn đoán hợp lệ: {rangeText} (Nyquist≈{nyquist:0} Hz · trừ biên HF)."
            : $"Dải chẩn đoán hợp lệ: {rangeText} — {string.Join(" · ", notes)}.";

        return new DiagnosticFrequencyRange(nyquist, validTuning, valid, summary);
    }

    /// <summary>
    /// Values of 1000 Hz and above are shown in kHz with one decimal, so (20, 12000) gives "20 Hz –
    /// 12 kHz".
    /// </summary>
    public static string FormatHzPair(double minHz, double maxHz)
        => maxHz >= 1000d
            ? $"{minHz:0} Hz – {maxHz / 1000d:0.#} kHz"
            : $"{minHz:0} – {maxHz:0} Hz";
}
