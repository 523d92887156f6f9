/*
 * Measures the tone content of a two-channel capture and turns it into log lines, verdict texts
 * and one UI summary line. Analyze runs AnalyzeChannel on both channels; each gets Goertzel levels
 * at six fixed frequencies from AutoEqSignalPreflightToneAnalyzer and a Hann-windowed FFT peak
 * search between 100 and 3000 Hz. Both channels are logged, but only the selected one feeds
 * CollectVerdicts and BuildSelectedMicUiLine, which compare the 750 Hz and 1 kHz levels with each
 * other and with the FFT peak. No state is kept between calls.
 */
using System.Globalization;
using System.Numerics;
using System.Runtime.InteropServices;
using MineLix.Services.Analysis.AutoEq;

namespace MineLix.Services.Diagnostics;

/// <summary>
/// Read-only Goertzel + FFT peak sanity helpers for AutoEQ tone capture diagnostics.
/// </summary>
public static class FrequencySanityDiagnosticHelper
{
    /// <summary>
    /// Analyze puts header, Goertzel and FFT lines for both channels in LogLines and verdicts for
    /// the selected channel only in VerdictLines, and it always sets SelectedMicUiLine.
    /// </summary>
    public sealed record Result(
        IReadOnlyList<string> LogLines,
        IReadOnlyList<string> VerdictLines,
        string? SelectedMicUiLine);

    /// <summary>
    /// Unusable Goertzel readings are stored as negative infinity; FftPeakHz is null and FftPeakDb
    /// negative infinity when no peak was found.
    /// </summary>
    public sealed record ChannelAnalysis(
        IReadOnlyDictionary<int, double> GoertzelDbByHz,
        double? FftPeakHz,
        double FftPeakDb);

    /// <summary>
    /// FormatMultiGoertzelLine names these six values by hand, so changing this list also needs a
    /// change there.
    /// </summary>
    public static readonly int[] DiagnosticFrequenciesHz =
    [
        500, 750, 1000, 1250, 1500, 2000
    ];

    /// <summary>
    /// Example: 750 Hz at -20 dB against 1000 Hz at -27 dB is a 7 dB gap, so 750 counts as
    /// stronger.
    /// </summary>
    public const double StrongerToneDeltaDb = 6.0;
    /// <summary>
    /// At 75 Hz the windows 675-825 and 925-1075 cannot overlap, so a peak is near at most one of
    /// the two tones.
    /// </summary>
    public const double FftPeakNearToleranceHz = 75.0;
    public const double FftPeakMinHz = 100.0;
    public const double FftPeakMaxHz = 3000.0;

    public const string Tone750StrongerVerdictVi =
        "Capture thấy 750 Hz mạnh hơn 1 kHz — output ngoài đúng 1 kHz thì nghi input MIC/Windows DSP hoặc frequency analyzer/sample-rate mismatch.";

    public const string CaptureReally750VerdictVi =
        "Tín hiệu capture thực sự đang là 750 Hz.";

    public const string GoertzelMayBeWrongVerdictVi =
        "Goertzel diagnostic có thể sai tham số.";

    public const string FftPeakMayBeWrongVerdictVi =
        "FFT peak/dominant analyzer có thể sai.";

    public const string FrequencySanityUiPrefixVi = "Frequency sanity: ";

    public static Result Analyze(
        IReadOnlyList<float> ch0Waveform,
        IReadOnlyList<float> ch1Waveform,
        int captureSampleRate,
        int selectedMicChannelIndex,
        double generatedToneHz,
        double outputLevelDbFs,
        int actualSampleRate,
        int captureChannels,
        int bitsPerSample,
        int bytesPerSample)
    {
        var log = new List<string>();
        var verdicts = new List<string>();

        log.Add(
            $"generatedToneHz={generatedToneHz.ToString("0", CultureInfo.InvariantCulture)} " +
            $"outputLevelDbfs={outputLevelDbFs.ToString("0", CultureInfo.InvariantCulture)} " +
            $"actualSampleRate={actualSampleRate}");

        log.Add(
            $"captureSampleRate={captureSampleRate} captureChannels={captureChannels} " +
            $"bytesPerSample={bytesPerSample} bitsPerSample={bitsPerSample}");

        var ch0 = AnalyzeChannel(ch0Waveform, captureSampleRate);
        var ch1 = AnalyzeChannel(ch1Waveform, captureSampleRate);

        log.Add(FormatMultiGoertzelLine(0, ch0.GoertzelDbByHz));
        log.Add(FormatMultiGoertzelLine(1, ch1.GoertzelDbByHz));
        log.Add(FormatFftPeakLine(0, ch0));
        log.Add(FormatFftPeakLine(1, ch1));

        // Index 0 selects channel 0; any other value, negative ones included, selects channel 1.
        var selected = selectedMicChannelIndex == 0 ? ch0 : ch1;
        verdicts.AddRange(CollectVerdicts(selected));

        var uiLine = BuildSelectedMicUiLine(selected);
        return new Result(log, verdicts, uiLine);
    }

    public static ChannelAnalysis AnalyzeChannel(IReadOnlyList<float> waveform, int sampleRate)
    {
        var goertzelDbByHz = MeasureMultiGoertzel(waveform, sampleRate);
        var (fftPeakHz, fftPeakDb) = TryMeasureFftPeak(waveform, sampleRate);
        return new ChannelAnalysis(goertzelDbByHz, fftPeakHz, fftPeakDb);
    }

    public static IReadOnlyDictionary<int, double> MeasureMultiGoertzel(
        IReadOnlyList<float> waveform,
        int sampleRate)
    {
        var result = new Dictionary<int, double>();
        // Empty input or a non-positive rate still yields every diagnostic frequency, each at
        // negative infinity, so later lookups find all keys.
        if (waveform.Count == 0 || sampleRate < 1)
        {
            foreach (var hz in DiagnosticFrequenciesHz)
            {
                result[hz] = double.NegativeInfinity;
            }

            return result;
        }

        // A List<float> is viewed in place without copying, so it must not change while the span
        // is in use; any other list is copied to an array.
        ReadOnlySpan<float> span = waveform is List<float> list
            ? CollectionsMarshal.AsSpan(list)
            : waveform.ToArray();

        foreach (var hz in DiagnosticFrequenciesHz)
        {
            var db = AutoEqSignalPreflightToneAnalyzer.MeasureTonePowerDbFs(span, sampleRate, hz);
            // NaN or infinite analyzer results become negative infinity, which IsFiniteTone and
            // FormatDb treat as no tone.
            result[hz] = double.IsFinite(db) ? db : double.NegativeInfinity;
        }

        return result;
    }

    public static (double? PeakHz, double PeakDb) TryMeasureFftPeak(
        IReadOnlyList<float> waveform,
        int sampleRate)
    {
        if (waveform.Count < 256 || sampleRate < 1)
        {
            return (null, double.NegativeInfinity);
        }

        ReadOnlySpan<float> span = waveform is List<float> list
            ? CollectionsMarshal.AsSpan(list)
            : waveform.ToArray();

        // Length is clamped to 1024..65536 and then rounded up to a power of two. For example,
        // 48000 samples give 65536 with the tail zero-padded, and 300 samples give 1024. Longer
        // input is cut to its first 65536 samples. At 48 kHz, 65536 points put the bins about 0.73
        // Hz apart.
        var fftSize = NextPow2(Math.Clamp(span.Length, 1024, 65536));
        var copyCount = Math.Min(span.Length, fftSize);
        var complex = new Complex[fftSize];

        for (var i = 0; i < copyCount; i++)
        {
            // The Hann window spans only the copied samples, so both ends of the real data taper
            // to zero while the zero-padded tail stays zero.
            var window = copyCount <= 1
                ? 1.0
                : 0.5 * (1.0 - Math.Cos(2.0 * Math.PI * i / (copyCount - 1)));
            complex[i] = new Complex(span[i] * window, 0.0);
        }

        // With no scaling, bin magnitudes grow with fftSize, which is why the dB conversion below
        // divides by it.
        MathNet.Numerics.IntegralTransforms.Fourier.Forward(
            complex,
            MathNet.Numerics.IntegralTransforms.FourierOptions.NoScaling);

        var maxMagnitude = 0.0;
        var maxFrequency = double.NaN;
        var half = fftSize / 2;
        // The scan starts at 1 to skip DC and stops below Nyquist. Because of the strict
        // comparison, a tie keeps the lower frequency. A silent band leaves the frequency at NaN.
        for (var k = 1; k < half; k++)
        {
            var frequency = k * (double)sampleRate / fftSize;
            if (frequency < FftPeakMinHz || frequency > FftPeakMaxHz)
            {
                continue;
            }

            var magnitude = complex[k].Magnitude;
            if (magnitude <= maxMagnitude)
            {
                continue;
            }

            maxMagnitude = magnitude;
            maxFrequency = frequency;
        }

        // No bin inside 100-3000 Hz, for example at a very low sample rate, or a near-zero maximum
        // gives no peak.
        if (!double.IsFinite(maxFrequency) || maxMagnitude < 1.0e-20)
        {
            return (null, double.NegativeInfinity);
        }

        // 20*log10(2*mag/N), not a true dBFS spectrum.
        var peakDb = 20.0 * Math.Log10(2.0 * maxMagnitude / fftSize);
        return (maxFrequency, peakDb);
    }

    public static IEnumerable<string> CollectVerdicts(ChannelAnalysis selected)
    {
        var verdicts = new List<string>();
        var g750 = GetGoertzel(selected.GoertzelDbByHz, 750);
        var g1000 = GetGoertzel(selected.GoertzelDbByHz, 1000);

        if (IsGoertzelStronger(g750, g1000))
        {
            verdicts.Add(Tone750StrongerVerdictVi);
        }

        verdicts.AddRange(CollectGoertzelFftComparisonVerdicts(g750, g1000, selected.FftPeakHz));

        return verdicts;
    }

    public static IEnumerable<string> CollectGoertzelFftComparisonVerdicts(
        double g750,
        double g1000,
        double? fftPeakHz)
    {
        if (!fftPeakHz.HasValue || !double.IsFinite(fftPeakHz.Value))
        {
            yield break;
        }

        var g750Finite = IsFiniteTone(g750);
        var g1000Finite = IsFiniteTone(g1000);
        var fftNear750 = Math.Abs(fftPeakHz.Value - 750.0) <= FftPeakNearToleranceHz;
        var fftNear1000 = Math.Abs(fftPeakHz.Value - 1000.0) <= FftPeakNearToleranceHz;

        // The checks run in order and the first match ends the sequence, so at most one verdict
        // comes out. The three cases are: Goertzel and FFT both at 750 Hz, Goertzel at 750 Hz with
        // the FFT peak near 1000, or Goertzel at 1000 Hz with the FFT peak near 750.
        if (g750Finite && fftNear750 && !g1000Finite)
        {
            yield return CaptureReally750VerdictVi;
            yield break;
        }

        if (g750Finite && fftNear1000 && !g1000Finite)
        {
            yield return GoertzelMayBeWrongVerdictVi;
            yield break;
        }

        if (g1000Finite && fftNear750 && !g750Finite)
        {
            yield return FftPeakMayBeWrongVerdictVi;
        }
    }

    public static string BuildSelectedMicUiLine(ChannelAnalysis selected)
    {
        var g750 = GetGoertzel(selected.GoertzelDbByHz, 750);
        var g1000 = GetGoertzel(selected.GoertzelDbByHz, 1000);
        // Example: a 999.6 Hz peak with 1k at -18.24 and 750 at negative infinity gives the prefix
        // followed by peak=1000 Hz, 1k=-18.2 dB, 750=-inf dB.
        var peakText = selected.FftPeakHz is { } peak && double.IsFinite(peak)
            ? peak.ToString("0", CultureInfo.InvariantCulture)
            : "—";

        return
            $"{FrequencySanityUiPrefixVi}" +
            $"peak={peakText} Hz, " +
            $"1k={FormatDb(g1000)} dB, " +
            $"750={FormatDb(g750)} dB";
    }

    private static string FormatMultiGoertzelLine(
        int channelIndex,
        IReadOnlyDictionary<int, double> map)
    {
        return
            $"ch{channelIndex} " +
            $"tone500={FormatDb(GetGoertzel(map, 500))} " +
            $"tone750={FormatDb(GetGoertzel(map, 750))} " +
            $"tone1000={FormatDb(GetGoertzel(map, 1000))} " +
            $"tone1250={FormatDb(GetGoertzel(map, 1250))} " +
            $"tone1500={FormatDb(GetGoertzel(map, 1500))} " +
            $"tone2000={FormatDb(GetGoertzel(map, 2000))}";
    }

    private static string FormatFftPeakLine(int channelIndex, ChannelAnalysis channel)
    {
        return
            $"ch{channelIndex} fftPeakHz={FormatHz(channel.FftPeakHz)} " +
            $"fftPeakDb={FormatDb(channel.FftPeakDb)}";
    }

    private static double GetGoertzel(IReadOnlyDictionary<int, double> map, int hz)
    {
        return map.TryGetValue(hz, out var db) ? db : double.NegativeInfinity;
    }

    private static bool IsGoertzelStronger(double stronger, double weaker)
    {
        return IsFiniteTone(stronger) &&
               (!IsFiniteTone(weaker) || (stronger - weaker) >= StrongerToneDeltaDb);
    }

    private static bool IsFiniteTone(double db)
    {
        // Levels below -55 dB count as no tone, so a -60 dB reading is treated like negative
        // infinity in every verdict check.
        return double.IsFinite(db) && db >= -55.0;
    }

    private static string FormatDb(double value)
    {
        // Every non-finite value prints as -inf, including NaN and positive infinity.
        if (!double.IsFinite(value))
        {
            return "-inf";
        }

        return value.ToString("0.0", CultureInfo.InvariantCulture);
    }

    private static string FormatHz(double? value)
    {
        if (value is not { } hz || !double.IsFinite(hz))
        {
            return "—";
        }

        return hz.ToString("0", CultureInfo.InvariantCulture);
    }

    private static int NextPow2(int value)
    {
        // This returns the smallest power of two that is not below value: 1500 gives 2048, 1024
        // stays 1024, and 1 or less gives 1.
        var n = 1;
        while (n < value)
        {
            n <<= 1;
        }

        return n;
    }
}
