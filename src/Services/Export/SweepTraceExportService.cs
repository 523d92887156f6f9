using System.Globalization;
using System.Text;
using System.Text.Json;
using MineLix.Models;
using MineLix.Services.Analysis;

namespace MineLix.Services.Export;

/// <summary>
/// Writes the last sweep transfer function as a trace file: Smaart ASCII (full, clean and the
/// compact V9-safe grid), CSV, FRD and Galbevel trace JSON. All numbers use the invariant culture.
/// </summary>
public static class SweepTraceExportService
{
    /// <summary>
    /// Index-aligned trace columns. Phase is in degrees wrapped to ±180; coherence is γ² (0..1).
    /// </summary>
    public sealed record ExportPayload(
        double[] FrequencyHz,
        double[] MagnitudeDb,
        double[]? PhaseDeg,
        double[]? Coherence)
    {
        public bool HasPhase => PhaseDeg is { Length: > 0 };
        public bool HasCoherence => Coherence is { Length: > 0 };
    }

    /// <summary>Range and density of the compact V9-safe grid.</summary>
    public sealed record SmaartV9SafeOptions(double MinHz, double MaxHz, int PointsPerOctave, int MaxRows);

    /// <summary>
    /// Every analysis bin with a positive finite frequency and a finite magnitude. With
    /// compensateDelay the measured delay is taken out of the phase (φ + 360·f·delay) before it is
    /// wrapped. Coherence is kept only when the result has one value per bin.
    /// </summary>
    public static ExportPayload BuildPayload(SweepMeasurementResult result, bool compensateDelay) =>
        BuildPayloadCore(result, compensateDelay, 0, double.PositiveInfinity);

    /// <summary>
    /// The same columns limited to the band Smaart shows, 20 Hz to 20 kHz (or Nyquist when lower).
    /// </summary>
    public static ExportPayload BuildSmaartCompatiblePayload(SweepMeasurementResult result, bool compensateDelay)
    {
        var nyquist = result.SampleRate > 0 ? result.SampleRate / 2.0 : SmaartV9SafeTraceHelper.DefaultMaxHz;
        return BuildPayloadCore(
            result,
            compensateDelay,
            SmaartV9SafeTraceHelper.DefaultMinHz,
            Math.Min(SmaartV9SafeTraceHelper.DefaultMaxHz, nyquist));
    }

    private static ExportPayload BuildPayloadCore(SweepMeasurementResult result, bool compensateDelay, double minHz, double maxHz)
    {
        var f = result.FrequenciesHz;
        var m = result.MagnitudeDb;
        var p = result.PhaseRadians;
        var g = result.MagnitudeCoherenceGamma2;
        var n = Math.Min(f.Length, m.Length);
        var hasPhase = p.Length >= n && n > 0;
        var hasCoh = g.Length == f.Length && n > 0;
        var delaySeconds = compensateDelay && double.IsFinite(result.TotalMeasuredDelayMs)
            ? result.TotalMeasuredDelayMs / 1000.0
            : 0.0;

        var freq = new List<double>(n);
        var mag = new List<double>(n);
        var phase = hasPhase ? new List<double>(n) : null;
        var coh = hasCoh ? new List<double>(n) : null;
        for (var i = 0; i < n; i++)
        {
            if (!double.IsFinite(f[i]) || f[i] <= 0 || f[i] < minHz || f[i] > maxHz || !double.IsFinite(m[i]))
                continue;
            freq.Add(f[i]);
            mag.Add(m[i]);
            phase?.Add(WrapDegrees(p[i] * 180.0 / Math.PI + 360.0 * f[i] * delaySeconds));
            coh?.Add(double.IsFinite(g[i]) ? Math.Clamp(g[i], 0.0, 1.0) : 0.0);
        }

        return new ExportPayload(freq.ToArray(), mag.ToArray(), phase?.ToArray(), coh?.ToArray());
    }

    /// <summary>
    /// Resamples onto the bounded log grid of <see cref="SmaartV9SafeTraceHelper"/> (with its
    /// low-coherence masking); phase takes the nearest source bin, because phase is not
    /// interpolated across wraps.
    /// </summary>
    public static ExportPayload BuildSmaartV9SafeCompactPayload(ExportPayload payload, double sampleRateHz, SmaartV9SafeOptions options)
    {
        var compact = SmaartV9SafeTraceHelper.BuildCompactMaskedSpectrum(
            payload.FrequencyHz,
            payload.MagnitudeDb,
            payload.Coherence ?? Array.Empty<double>(),
            sampleRateHz,
            new SmaartV9SafeTraceHelper.Options(options.MinHz, options.MaxHz, options.PointsPerOctave, options.MaxRows));
        double[]? phase = null;
        if (payload.HasPhase && compact.FrequencyHz.Length > 0)
        {
            phase = new double[compact.FrequencyHz.Length];
            for (var i = 0; i < phase.Length; i++)
                phase[i] = payload.PhaseDeg![SmaartCompactTraceSampler.FindNearestIndex(payload.FrequencyHz, compact.FrequencyHz[i])];
        }

        return new ExportPayload(compact.FrequencyHz, compact.MagnitudeDb, phase, compact.Coherence);
    }

    /// <summary>
    /// The four-column tab-separated file Smaart v9 reads: header line then rows. Missing phase is
    /// written as 0° and missing coherence as 1, the value the compact mask also assumes.
    /// </summary>
    public static string BuildSmaartV9SafeAscii(
        ExportPayload payload,
        SmaartV9SafeExportFileHelper.SmaartTxtHeaderStyle headerStyle,
        string? traceName)
    {
        var sb = new StringBuilder();
        if (!string.IsNullOrWhiteSpace(traceName))
            sb.Append("; ").AppendLine(traceName.Trim());
        sb.AppendLine(SmaartV9SafeExportFileHelper.ResolveHeaderLine(headerStyle));
        AppendRows(sb, payload, '\t', alwaysFourColumns: true);
        return sb.ToString();
    }

    /// <summary>Smaart ASCII with the trace metadata as ';' comment lines above the header.</summary>
    public static string BuildSmaartAscii(ExportPayload payload, TraceExportMetadata metadata)
    {
        var sb = new StringBuilder();
        AppendMetadata(sb, "; ", metadata);
        AppendSmaartBody(sb, payload);
        return sb.ToString();
    }

    /// <summary>Smaart ASCII without any metadata, for importers that stop at comment lines.</summary>
    public static string BuildSmaartCleanAscii(ExportPayload payload)
    {
        var sb = new StringBuilder();
        AppendSmaartBody(sb, payload);
        return sb.ToString();
    }

    public static string BuildCsv(ExportPayload payload, TraceExportMetadata metadata)
    {
        var sb = new StringBuilder();
        AppendMetadata(sb, "# ", metadata);
        sb.Append("frequency_hz,magnitude_db");
        if (payload.HasPhase)
            sb.Append(",phase_deg");
        if (payload.HasCoherence)
            sb.Append(",coherence");
        sb.AppendLine();
        AppendRows(sb, payload, ',', alwaysFourColumns: false);
        return sb.ToString();
    }

    /// <summary>FRD: '*' comment lines, then "frequency magnitude phase" per line (phase 0 when absent).</summary>
    public static string BuildFrd(ExportPayload payload, TraceExportMetadata metadata)
    {
        var sb = new StringBuilder();
        AppendMetadata(sb, "* ", metadata);
        sb.AppendLine("* Frequency(Hz) Magnitude(dB) Phase(deg)");
        for (var i = 0; i < payload.FrequencyHz.Length; i++)
        {
            sb.Append(Num(payload.FrequencyHz[i])).Append(' ')
                .Append(Num(payload.MagnitudeDb[i])).Append(' ')
                .AppendLine(Num(payload.HasPhase ? payload.PhaseDeg![i] : 0.0));
        }

        return sb.ToString();
    }

    /// <summary>A <see cref="GalbevelTraceDocument"/> with the metadata as its key/value map.</summary>
    public static string BuildGalbevelJson(ExportPayload payload, TraceExportMetadata metadata)
    {
        var doc = new GalbevelTraceDocument
        {
            FrequencyHz = payload.FrequencyHz,
            MagnitudeDb = payload.MagnitudeDb,
            PhaseDeg = payload.HasPhase ? payload.PhaseDeg : null,
            Coherence = payload.HasCoherence ? payload.Coherence : null,
            Metadata = MetadataPairs(metadata).ToDictionary(kv => kv.Key, kv => (object?)kv.Value),
        };
        return JsonSerializer.Serialize(doc, new JsonSerializerOptions { WriteIndented = true });
    }

    private static void AppendSmaartBody(StringBuilder sb, ExportPayload payload)
    {
        sb.Append("Frequency (Hz)\tMagnitude (dB)");
        if (payload.HasPhase)
            sb.Append("\tPhase (degrees)");
        if (payload.HasCoherence)
            sb.Append("\tCoherence");
        sb.AppendLine();
        AppendRows(sb, payload, '\t', alwaysFourColumns: false);
    }

    private static void AppendRows(StringBuilder sb, ExportPayload payload, char separator, bool alwaysFourColumns)
    {
        for (var i = 0; i < payload.FrequencyHz.Length; i++)
        {
            sb.Append(Num(payload.FrequencyHz[i])).Append(separator).Append(Num(payload.MagnitudeDb[i]));
            if (payload.HasPhase)
                sb.Append(separator).Append(Num(payload.PhaseDeg![i]));
            else if (alwaysFourColumns)
                sb.Append(separator).Append('0');
            if (payload.HasCoherence)
                sb.Append(separator).Append(Num(payload.Coherence![i]));
            else if (alwaysFourColumns)
                sb.Append(separator).Append('1');
            sb.AppendLine();
        }
    }

    private static void AppendMetadata(StringBuilder sb, string prefix, TraceExportMetadata metadata)
    {
        foreach (var (key, value) in MetadataPairs(metadata))
            sb.Append(prefix).Append(key).Append(": ").AppendLine(value);
    }

    /// <summary>The metadata fields that are set, in a fixed order.</summary>
    private static IEnumerable<KeyValuePair<string, string>> MetadataPairs(TraceExportMetadata m)
    {
        yield return new("Measurement", m.MeasurementMode);
        yield return new("SampleRateHz", Num(m.SampleRateHz));
        if (m.FftSize is { } fft)
            yield return new("FftSize", fft.ToString(CultureInfo.InvariantCulture));
        if (m.DelayMs is { } delay && double.IsFinite(delay))
            yield return new("DelayMs", Num(delay));
        if (!string.IsNullOrWhiteSpace(m.Smoothing))
            yield return new("Smoothing", m.Smoothing);
        if (!string.IsNullOrWhiteSpace(m.SmartMeasureFinalMode))
            yield return new("AnalysisMode", m.SmartMeasureFinalMode);
        if (!string.IsNullOrWhiteSpace(m.Polarity))
            yield return new("Polarity", m.Polarity);
        if (m.ValidFrequencyMinHz is { } lo && m.ValidFrequencyMaxHz is { } hi)
            yield return new("ValidFrequencyHz", $"{Num(lo)}-{Num(hi)}");
        if (m.FilteredDutDetected == true)
            yield return new("FilteredDut", "true");
        if (!string.IsNullOrWhiteSpace(m.TrustedPassbandHz))
            yield return new("TrustedPassbandHz", m.TrustedPassbandHz);
        if (!string.IsNullOrWhiteSpace(m.MeasurementTrust))
            yield return new("MeasurementTrust", m.MeasurementTrust);
        yield return new("DateUtc", m.DateUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture));
        yield return new("AppVersion", m.AppVersion);
    }

    private static double WrapDegrees(double deg)
    {
        if (!double.IsFinite(deg))
            return 0.0;
        var w = (deg + 180.0) % 360.0;
        if (w < 0)
            w += 360.0;
        return w - 180.0;
    }

    private static string Num(double v) => v.ToString("0.######", CultureInfo.InvariantCulture);
}
