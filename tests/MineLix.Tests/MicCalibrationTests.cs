/*
 * Checks the mic calibration text parser and the correction it applies. Comment, header and junk
 * lines are skipped, the valid points come out sorted, and a file with fewer than two points is
 * refused. The correction holds the end values outside the file's range.
 */
using MineLix.Models;
using MineLix.Services.Measurement;

namespace MineLix.Tests;

public class MicCalibrationTests
{
    [Fact]
    public void LoadsCalibrationFileSkippingCommentsHeaderAndMalformedLine()
    {
        using var tmp = new TempFolder();
        var path = tmp.File("mic-cal.txt");
        File.WriteAllLines(path, new[]
        {
            "# UMIK calibration",
            "Freq(Hz) SPL(dB)",
            "1000 0.0",
            "20.0 Hz -1.5 dB 45",
            "not a number line",
            "-5 3.0",
            "1.2E4 2.5",
        });

        // The -5 Hz line is dropped, the line with unit words and a third column still gives 20 Hz
        // and -1.5 dB, and 1.2E4 reads as 12000, all sorted ascending.
        Assert.True(MicCalibrationParser.TryLoad(path, out var profile, out var error));
        Assert.Null(error);
        Assert.Equal(new[] { 20.0, 1000.0, 12000.0 }, profile!.Points.Select(p => p.FrequencyHz));
        Assert.Equal(-1.5, profile.Points[0].CorrectionDb);
        Assert.Equal(20.0, profile.MinHz);
        Assert.Equal(12000.0, profile.MaxHz);
    }

    [Fact]
    public void FileWithFewerThanTwoValidPointsIsRefused()
    {
        using var tmp = new TempFolder();
        var path = tmp.File("mic-cal.txt");
        // Only "1000 0.0" parses, which is one point and short of the two required.
        File.WriteAllLines(path, new[] { "1000 0.0", "garbage" });

        Assert.False(MicCalibrationParser.TryLoad(path, out var profile, out var error));
        Assert.Null(profile);
        Assert.False(string.IsNullOrEmpty(error));
    }

    [Fact]
    public void MicCalibrationCorrectsSpectrumByInterpolatedPoints()
    {
        var profile = new MicCalibrationProfile(new[] { new CalibrationPoint(100, -2), new CalibrationPoint(1000, 0), new CalibrationPoint(10000, 3) });
        double[] freq = { 50, 100, 1000, 10000, 20000 };
        var db = new double[freq.Length];
        // The spectrum starts at zero, so each result is the correction alone: values at the
        // points equal their corrections, while 50 Hz and 20000 Hz take the outer values -2 and 3.
        new MicCalibrationService().ApplyToMeasuredSpectrum(profile, freq, db);
        // Below and above the file the end corrections hold.
        Assert.Equal(new[] { -2.0, -2.0, 0.0, 3.0, 3.0 }, db.Select(d => Math.Round(d, 6)));
    }
}
