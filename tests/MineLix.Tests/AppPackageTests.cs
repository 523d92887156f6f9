/*
 * Round-trips a measurement session through the package writer and reader and checks what comes
 * back: measurement arrays, project metadata, snapshots that pass the profile filter, and
 * attachments with their bytes and cleaned file names. The reader returns a pair made of the
 * session, or null, and a validation result. The tests expect null plus a failed result, not an
 * exception, when the file is missing, is not a zip, or was altered after writing. Every test
 * writes to the same path inside a temporary folder that Dispose removes.
 */
using System.IO.Compression;
using System.Text;
using MineLix.Models;
using MineLix.Models.MeasurementPackage;
using MineLix.Services.Analysis;
using MineLix.Services.Imaging;
using MineLix.Services.MeasurementPackage;

namespace MineLix.Tests;

/// <summary>Measurement package (job 20): measurements, snapshots and an attachment written and read back; refused when damaged.</summary>
public class AppPackageTests : IDisposable
{
    private readonly TempFolder _tmp = new();
    private readonly string _path;

    /// <summary>
    /// Each test instance gets its own temporary folder, so the fixed file name cannot clash
    /// between tests.
    /// </summary>
    public AppPackageTests() => _path = _tmp.File("package.titanmeasure");

    public void Dispose() => _tmp.Dispose();

    private static GalbevelMeasurementSessionDto Session()
    {
        // A 64-point grid from 20 Hz to 20 kHz. Magnitude falls 3 dB per decade around 1 kHz,
        // giving 0 dB at 1000 Hz and -3 dB at 10000 Hz. Phase is the frequency modulo 360 shifted
        // by -180, so 20 Hz gives -160 degrees.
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

    /// <summary>
    /// The name is built from the profile, so the Full snapshot is named Full top; the read-back
    /// test checks this name to confirm which snapshot survived filtering.
    /// </summary>
    private static MeasurementSnapshot Snap(SnapshotMeasurementProfile profile) => new()
    {
        Id = Guid.NewGuid(),
        Name = profile + " top",
        MeasurementMode = "Noise TF",
        MeasurementProfile = profile,
        ColorArgb = 0xFFEF5350,
        MagnitudeFrequenciesHz = new[] { 100.0, 1000, 10000 },
        MagnitudeDb = new[] { -2.0, 0, 1 },
        PhaseFrequenciesHz = new[] { 100.0, 1000, 10000 },
        PhaseDegrees = new[] { 10.0, -20, 30 },
        NoiseTfEffectiveDelayMsAtCapture = 4.5,
        NoiseTfPhaseDisplayModeAtCapture = NoiseTfPhaseDisplayMode.DelayCompensated,
        NoiseTfLockedPhaseConventionAtCapture = PhaseCompensationConvention.SubtractDelayPhase,
    };

    [Fact]
    public async Task PackageWrittenAndReadBackKeepsItsMeasurementsSnapshotsAndAttachment()
    {
        var session = Session();
        var options = new GalbevelMeasurementExportOptions { IncludeSubSnapshots = false };
        // IncludeSubSnapshots is false, so MatchesProfileFilter is expected to drop the Sub
        // snapshot and keep only the Full one; the later Assert.Single relies on this.
        foreach (var s in new[] { Snap(SnapshotMeasurementProfile.Full), Snap(SnapshotMeasurementProfile.Sub) })
        {
            var dto = GalbevelMeasurementSessionMapper.FromMeasurementSnapshot(s);
            if (GalbevelMeasurementSessionMapper.MatchesProfileFilter(dto, options))
                session.Snapshots.Add(dto);
        }

        byte[] png = { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 };
        // The name has a parent-directory segment, mixed separators and a space; after the round
        // trip it is expected back as shots/charts_one.png.
        session.Attachments.Add(AttachmentImageMetadataFactory.Create("..\\shots/charts one.png",
            GalbevelAttachmentKind.ChartsOnly, png, 1600, 900, 192, 192, "Charts", "test"));

        await GalbevelMeasurementPackageWriter.WriteAsync(_path, session);
        var (read, validation) = await GalbevelMeasurementPackageReader.ReadAsync(_path);

        Assert.True(validation.Ok, validation.Message);
        Assert.Equal("Main hall", read!.Project.ProjectName);
        var m = Assert.Single(read.Measurements);
        Assert.Equal("Left top", m.DisplayName);
        Assert.Equal(session.Measurements[0].FrequencyHz, m.FrequencyHz);
        Assert.Equal(session.Measurements[0].MagnitudeDb, m.MagnitudeDb);
        Assert.Equal(session.Measurements[0].PhaseDeg, m.PhaseDeg);
        // A hex SHA-256 digest is 64 characters, so each manifest entry must carry a full hash.
        Assert.All(read.Manifest.Entries, e => Assert.Equal(64, e.Sha256.Length));

        var back = GalbevelMeasurementSessionMapper.ToMeasurementSnapshot(Assert.Single(read.Snapshots));
        Assert.Equal("Full top", back.Name);
        Assert.Equal(SnapshotMeasurementProfile.Full, back.MeasurementProfile);
        Assert.Equal(new[] { 10.0, -20, 30 }, back.PhaseDegrees);
        Assert.Equal(4.5, back.NoiseTfEffectiveDelayMsAtCapture);
        Assert.Equal(NoiseTfPhaseDisplayMode.DelayCompensated, back.NoiseTfPhaseDisplayModeAtCapture);
        Assert.Equal(PhaseCompensationConvention.SubtractDelayPhase, back.NoiseTfLockedPhaseConventionAtCapture);

        var att = Assert.Single(read.Attachments);
        Assert.Equal("shots/charts_one.png", att.FileName);
        Assert.Equal(png, att.Data);
        Assert.Equal(1, MeasurementScreenshotService.CountEmbeddedPngAttachments(read.Attachments));
        Assert.Equal("charts", MeasurementScreenshotService.ResolveSidecarSuffix(att));
    }

    [Fact]
    public async Task TwoAttachmentsWithTheSameNameAreBothReadBack()
    {
        var session = Session();
        // Both attachments share the name chart.png and differ only in their third byte, which is
        // how the read-back order is told apart.
        foreach (var data in new[] { new byte[] { 0x89, 0x50, 1 }, new byte[] { 0x89, 0x50, 2 } })
            session.Attachments.Add(AttachmentImageMetadataFactory.Create("chart.png",
                GalbevelAttachmentKind.ChartsOnly, data, 1600, 900, 96, 96, "Charts", "test"));

        await GalbevelMeasurementPackageWriter.WriteAsync(_path, session);
        var (read, validation) = await GalbevelMeasurementPackageReader.ReadAsync(_path);

        Assert.True(validation.Ok, validation.Message);
        Assert.Equal(new[] { 1, 2 }, read!.Attachments.Select(a => (int)a.Data[2]));
    }

    [Fact]
    public async Task EntryChangedAfterWritingFailsTheChecksum()
    {
        await GalbevelMeasurementPackageWriter.WriteAsync(_path, Session());
        // Replaces project.json inside the written zip without touching the manifest, so its
        // stored hash no longer matches the entry.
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
        // Nothing has been written to the path yet, so this covers the missing-file case before
        // the non-zip case reuses the same path.
        var (missing, missingResult) = await GalbevelMeasurementPackageReader.ReadAsync(_path);
        Assert.Null(missing);
        Assert.False(missingResult.Ok);

        await File.WriteAllTextAsync(_path, "plain text, not a package");
        var (notZip, notZipResult) = await GalbevelMeasurementPackageReader.ReadAsync(_path);
        Assert.Null(notZip);
        Assert.False(notZipResult.Ok);
    }
}
