using System.IO.Compression;
using System.Text;
using MineLix.Models.MeasurementPackage;
using MineLix.Services.MeasurementPackage;

namespace MineLix.Tests;

/// <summary>Measurement package (job 20): written, read back, and refused when damaged.</summary>
public class AppPackageTests : IDisposable
{
    private readonly TempFolder _tmp = new();
    private readonly string _path;

    public AppPackageTests() => _path = _tmp.File("package.titanmeasure");

    public void Dispose() => _tmp.Dispose();

    private static GalbevelMeasurementSessionDto Session()
    {
        var freq = TestSignals.LogGrid(20, 20000, 64);
        return new GalbevelMeasurementSessionDto
        {
            Project = new GalbevelProjectMetadataDto { ProjectName = "Main hall", CustomerName = "Studio A" },
            Measurements =
            {
                new GalbevelMeasurementDto
                {
                    DisplayName = "Left top",
                    MeasurementType = GalbevelMeasurementTypeDto.Sweep,
                    FrequencyHz = freq,
                    MagnitudeDb = freq.Select(f => -3.0 * Math.Log10(f / 1000.0)).ToArray(),
                    PhaseDeg = freq.Select(f => (f % 360.0) - 180.0).ToArray(),
                },
            },
        };
    }

    [Fact]
    public async Task PackageWrittenAndReadBackKeepsItsMeasurements()
    {
        var session = Session();

        await GalbevelMeasurementPackageWriter.WriteAsync(_path, session);
        var (read, validation) = await GalbevelMeasurementPackageReader.ReadAsync(_path);

        Assert.True(validation.Ok, validation.Message);
        Assert.Equal("Main hall", read!.Project.ProjectName);
        var m = Assert.Single(read.Measurements);
        Assert.Equal("Left top", m.DisplayName);
        Assert.Equal(session.Measurements[0].FrequencyHz, m.FrequencyHz);
        Assert.Equal(session.Measurements[0].MagnitudeDb, m.MagnitudeDb);
        Assert.Equal(session.Measurements[0].PhaseDeg, m.PhaseDeg);
        Assert.All(read.Manifest.Entries, e => Assert.Equal(64, e.Sha256.Length));
    }

    [Fact]
    public async Task EntryChangedAfterWritingFailsTheChecksum()
    {
        await GalbevelMeasurementPackageWriter.WriteAsync(_path, Session());
        using (var zip = ZipFile.Open(_path, ZipArchiveMode.Update))
        {
            zip.GetEntry("project.json")!.Delete();
            var entry = zip.CreateEntry("project.json");
            using var s = entry.Open();
            s.Write(Encoding.UTF8.GetBytes("{\"projectName\":\"Tampered\"}"));
        }

        var (read, validation) = await GalbevelMeasurementPackageReader.ReadAsync(_path);

        Assert.Null(read);
        Assert.False(validation.Ok);
        Assert.Contains("Checksum mismatch", validation.Message);
    }

    [Fact]
    public async Task MissingOrNonZipFileIsRefusedWithoutThrowing()
    {
        var (missing, missingResult) = await GalbevelMeasurementPackageReader.ReadAsync(_path);
        Assert.Null(missing);
        Assert.False(missingResult.Ok);

        await File.WriteAllTextAsync(_path, "plain text, not a package");
        var (notZip, notZipResult) = await GalbevelMeasurementPackageReader.ReadAsync(_path);
        Assert.Null(notZip);
        Assert.False(notZipResult.Ok);
    }
}
