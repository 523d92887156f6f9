/*
 * Builds run reports from one fixed input record and checks the summary line, the plain-text form
 * and the JSON form that MeasurementReportBuilder produces. Input fills every positional field of
 * BuildInput and varies only the outcome, the success flags, the failure stage and the reason.
 * Each test passes it to Build before formatting or serializing the report.
 */
using System.Text.Json;
using MineLix.Models;
using MineLix.Services.Ui;

namespace MineLix.Tests;

/// <summary>The run report's summary, text (Copy) and JSON (Save) forms.</summary>
public class ReportTests
{
    /// <summary>
    /// The ok flag sets the failure stage to null or "Analysis" and flips the quality, delay-trust,
    /// severity and result texts together. The "3.20 ms" delay text, the mic levels and the 96000
    /// captured samples stay fixed, and the assertions below read them back.
    /// </summary>
    private static MeasurementReportBuilder.BuildInput Input(MeasurementRunOutcomeKind outcome, bool ok, string? reason = null) =>
        new(outcome, ok, ok, false, false, ok ? null : "Analysis", reason, null, ok ? "Good" : "Bad", ok ? "Trusted" : "Not trusted",
            ok ? MeasurementReportSeverityKind.Good : MeasurementReportSeverityKind.Failed,
            "WASAPI", "WASAPI", "Speakers", "Mic", "Loopback", "48000", "512", 2, 96000, 1.0,
            "-12.0", "-6.0", "OK", "-30.0", "-20.0", "OK", "3.20 ms", "Normal", "0.95", "Good", null,
            "Trusted plot updated", "OK", ok ? "Succeeded" : "Failed", null, null, null, null, null, null, null,
            false, 4096, 512, null, null, null, null, null, false, null, false, false, null, null, true, null);

    [Fact]
    public void FinishedRunReportsItsResultInTextAndJson()
    {
        var report = MeasurementReportBuilder.Build(Input(MeasurementRunOutcomeKind.Done, true));

        Assert.Equal("DONE · Quality: Good · Delay: Trusted (3.20 ms)", report.SummaryLine);
        var text = MeasurementReportBuilder.FormatTextReport(report);
        Assert.Contains("Measured delay: 3.20 ms", text);
        Assert.Contains("MIC RMS / peak: -30.0 / -20.0 [OK]", text);
        Assert.Contains(MeasurementReportBuilder.LiveMeterNoteText, text);
        Assert.DoesNotContain("Failure reason", text);

        using var json = JsonDocument.Parse(MeasurementReportBuilder.SerializeJson(report));
        Assert.Equal("Done", json.RootElement.GetProperty("Outcome").GetString());
        Assert.Equal(96000, json.RootElement.GetProperty("CapturedInterleavedSamples").GetInt32());
    }

    /// <summary>
    /// A failed run that has a reason shows it after the stage, while a timeout with no reason ends
    /// at the stage name.
    /// </summary>
    [Theory]
    [InlineData(MeasurementRunOutcomeKind.Failed, "corr 0.02", "FAILED · Analysis: corr 0.02")]
    [InlineData(MeasurementRunOutcomeKind.Timeout, null, "TIMEOUT · Analysis")]
    public void UnfinishedRunSaysWhereItStopped(MeasurementRunOutcomeKind outcome, string? reason, string summary)
    {
        var report = MeasurementReportBuilder.Build(Input(outcome, false, reason));
        Assert.Equal(summary, report.SummaryLine);
        Assert.Contains("Failure stage: Analysis", MeasurementReportBuilder.FormatTextReport(report));
    }
}
