/*
 * Microphone correction curve whose calibration points are kept sorted by frequency, so MinHz and
 * MaxHz read the first and last point.
 */
namespace MineLix.Models;

/// <summary>Frequency-dependent microphone correction curve in dB.</summary>
public sealed class MicCalibrationProfile
{
    public MicCalibrationProfile(IReadOnlyList<CalibrationPoint> points, string? sourcePath = null)
    {
        // A curve needs at least two points, and fewer throws ArgumentException, so Points[0] and
        // Points[^1] always exist.
        if (points.Count < 2)
            throw new ArgumentException("Cần ít nhất 2 điểm calibration.", nameof(points));

        Points = points.OrderBy(p => p.FrequencyHz).ToArray();
        SourcePath = sourcePath;
    }

    public IReadOnlyList<CalibrationPoint> Points { get; }
    public string? SourcePath { get; }

    public double MinHz => Points[0].FrequencyHz;
    public double MaxHz => Points[^1].FrequencyHz;
}

public readonly record struct CalibrationPoint(double FrequencyHz, double CorrectionDb);
