using System.Globalization;
using System.Text;
using MineLix.Models;

namespace MineLix.Services;

/// <summary>
/// Builds a measurement snapshot from the trace on screen, and the texts shown for snapshots.
/// The arrays are copied, so later measurements cannot change a captured snapshot.
/// </summary>
public static class MeasurementSnapshotCaptureHelper
{
    /// <summary>
    /// Phase is kept only when its frequency and degree arrays are both non-empty and of equal
    /// length; the raw magnitude likewise.
    /// </summary>
    public static MeasurementSnapshot Build(
        double[] magnitudeFrequenciesHz,
        double[] magnitudeDb,
        double[]? phaseFrequenciesHz,
        double[]? phaseDegrees,
        string measurementMode,
        double? delayMs,
        string polarityLine,
        double? correlation,
        int rawPointCount,
        string name,
        uint colorArgb,
        double[]? rawMagnitudeFrequenciesHz = null,
        double[]? rawMagnitudeDb = null,
        RtaDisplayResolution? rtaCaptureResolution = null)
    {
        var hasPhase = phaseFrequenciesHz is { Length: > 0 }
                       && phaseDegrees is { Length: > 0 }
                       && phaseFrequenciesHz.Length == phaseDegrees.Length;
        var hasRaw = rawMagnitudeFrequenciesHz is { Length: > 0 }
                     && rawMagnitudeDb is { Length: > 0 }
                     && rawMagnitudeFrequenciesHz.Length == rawMagnitudeDb.Length;
        return new MeasurementSnapshot
        {
            Id = Guid.NewGuid(),
            Name = name,
            TimestampUtc = DateTime.UtcNow,
            ColorArgb = colorArgb,
            IsVisible = true,
            DelayMs = delayMs is { } d && double.IsFinite(d) ? d : null,
            Correlation = correlation is { } c && double.IsFinite(c) ? c : null,
            MagnitudeFrequenciesHz = (double[])magnitudeFrequenciesHz.Clone(),
            MagnitudeDb = (double[])magnitudeDb.Clone(),
            PhaseFrequenciesHz = hasPhase ? (double[])phaseFrequenciesHz!.Clone() : null,
            PhaseDegrees = hasPhase ? (double[])phaseDegrees!.Clone() : null,
            RawMagnitudeFrequenciesHz = hasRaw ? (double[])rawMagnitudeFrequenciesHz!.Clone() : null,
            RawMagnitudeDb = hasRaw ? (double[])rawMagnitudeDb!.Clone() : null,
            RtaCaptureResolution = rtaCaptureResolution,
            RawPointCount = rawPointCount,
            DisplayPointCount = magnitudeFrequenciesHz.Length,
            MeasurementMode = measurementMode ?? "",
            PolarityLine = polarityLine ?? "",
        };
    }

    /// <summary>One-based: with no snapshot yet the name is "Snapshot 1".</summary>
    public static string DefaultName(int existingSnapshotCount) =>
        "Snapshot " + (existingSnapshotCount + 1).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Info line of the selected snapshot: name, time, mode, delay, correlation, polarity and
    /// point count. Empty when nothing is selected.
    /// </summary>
    public static string FormatSelectedInfo(MeasurementSnapshot? snapshot, string? displayName)
    {
        if (snapshot == null)
            return string.Empty;

        var sb = new StringBuilder();
        sb.Append(string.IsNullOrWhiteSpace(displayName) ? snapshot.Name : displayName.Trim());
        sb.Append(" · ").Append(snapshot.TimestampUtc.ToLocalTime().ToString("HH:mm:ss", CultureInfo.InvariantCulture));
        if (!string.IsNullOrWhiteSpace(snapshot.MeasurementMode))
            sb.Append(" · ").Append(snapshot.MeasurementMode);
        if (snapshot.DelayMs is { } delay)
            sb.Append(" · delay ").Append(delay.ToString("0.00", CultureInfo.InvariantCulture)).Append(" ms");
        if (snapshot.Correlation is { } corr)
            sb.Append(" · corr ").Append(corr.ToString("0.00", CultureInfo.InvariantCulture));
        if (!string.IsNullOrWhiteSpace(snapshot.PolarityLine))
            sb.Append(" · ").Append(snapshot.PolarityLine);
        sb.Append(" · ").Append(snapshot.DisplayPointCount.ToString(CultureInfo.InvariantCulture)).Append(" pts");
        return sb.ToString();
    }
}
