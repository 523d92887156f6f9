using MineLix.Models;
using MineLix.Models.MeasurementPackage;
using MineLix.Services.Analysis;
using MineLix.Services.Imaging;
using MineLix.Services.MeasurementPackage;

namespace MineLix.Tests;

/// <summary>Job 20: snapshots and an attachment go into a .titanmeasure and come back as snapshots.</summary>
public class Job20PackageTests
{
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
    public async Task SnapshotsAndAttachmentSurviveThePackage()
    {
        var options = new GalbevelMeasurementExportOptions { IncludeSubSnapshots = false };
        var session = new GalbevelMeasurementSessionDto();
        foreach (var s in new[] { Snap(SnapshotMeasurementProfile.Full), Snap(SnapshotMeasurementProfile.Sub) })
        {
            var dto = GalbevelMeasurementSessionMapper.FromMeasurementSnapshot(s);
            if (GalbevelMeasurementSessionMapper.MatchesProfileFilter(dto, options))
                session.Snapshots.Add(dto);
        }

        byte[] png = { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 };
        session.Attachments.Add(AttachmentImageMetadataFactory.Create("..\\shots/charts one.png",
            GalbevelAttachmentKind.ChartsOnly, png, 1600, 900, 192, 192, "Charts", "test"));

        using var tmp = new TempFolder();
        var path = tmp.File("job20.titanmeasure");
        await GalbevelMeasurementPackageWriter.WriteAsync(path, session);
        var (read, validation) = await GalbevelMeasurementPackageReader.ReadAsync(path);

        Assert.True(validation.Ok, validation.Message);
        var back = GalbevelMeasurementSessionMapper.ToMeasurementSnapshot(Assert.Single(read!.Snapshots));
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
}
