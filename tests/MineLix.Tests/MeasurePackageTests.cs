using System.IO.Compression;
using MineLix.Models.MeasurementPackage;
using MineLix.Services.MeasurementPackage;

namespace MineLix.Tests;

public class MeasurePackageTests
{
    private static GalbevelMeasurementSessionDto Session() => new()
    {
        Measurements =
        {
            new GalbevelMeasurementDto
            {
                MeasurementId = "m1",
                DisplayName = "Sweep",
                MeasurementType = GalbevelMeasurementTypeDto.Sweep,
                MeasurementProfile = GalbevelMeasurementProfileDto.Full,
                FrequencyHz = new[] { 100.0, 1000.0, 10000.0 },
                MagnitudeDb = new[] { -3.0, 0.0, 2.5 },
                PhaseDeg = new[] { 10.0, 0.0, -45.0 },
            },
        },
    };

    [Fact]
    public async Task PackageRoundTripKeepsMeasurementAndManifest()
    {
        var path = Path.Combine(Path.GetTempPath(), $"pkg-{Guid.NewGuid():N}{GalbevelMeasurementPackageWriter.FileExtension}");
        try
        {
            await GalbevelMeasurementPackageWriter.WriteAsync(path, Session());
            var (session, validation) = await GalbevelMeasurementPackageReader.ReadAsync(path);

            Assert.True(validation.Ok, validation.Message);
            var m = Assert.Single(session!.Measurements);
            Assert.Equal(new[] { -3.0, 0.0, 2.5 }, m.MagnitudeDb);
            Assert.Equal(new[] { 10.0, 0.0, -45.0 }, m.PhaseDeg);
            Assert.Equal(GalbevelMeasurementProfileDto.Full, m.MeasurementProfile);
            Assert.Equal(new[] { "m1" }, session.Manifest.MeasurementIds);
            Assert.NotEmpty(session.Manifest.Entries);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public async Task TamperedEntryFailsTheChecksum()
    {
        var path = Path.Combine(Path.GetTempPath(), $"pkg-{Guid.NewGuid():N}{GalbevelMeasurementPackageWriter.FileExtension}");
        try
        {
            await GalbevelMeasurementPackageWriter.WriteAsync(path, Session());
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Update))
            {
                zip.GetEntry("measurements/m1.mag.bin")!.Delete();
                using var w = zip.CreateEntry("measurements/m1.mag.bin").Open();
                w.Write(GalbevelMeasurementBinaryCodec.EncodeArray(new[] { 9.0, 9.0, 9.0 }));
            }

            var (session, validation) = await GalbevelMeasurementPackageReader.ReadAsync(path);
            Assert.Null(session);
            Assert.False(validation.Ok);
            Assert.Contains("Checksum", validation.Message);
        }
        finally
        {
            File.Delete(path);
        }
    }
}
