/*
 * Writes a sweep trace as CSV, FRD and trace JSON and reads each file back through
 * SmaartAsciiTraceImportService, and renders an HTML measurement report with an OxyPlot chart
 * exported as SVG.
 */
using MineLix.Models;
using MineLix.Services.Export;
using MineLix.Services.Import;
using MineLix.Services.Reporting;
using OxyPlot;
using OxyPlot.Series;

namespace MineLix.Tests;

/// <summary>Trace files (CSV, FRD, trace JSON) read back through the trace importer; HTML report.</summary>
public class ExportsTests : IDisposable
{
    private readonly TempFolder _tmp = new();

    public void Dispose() => _tmp.Dispose();

    private static SweepMeasurementResult Sweep()
    {
        // 40 quarter-octave points start at 10 Hz, so i = 28 gives 10·2^7 = 1280 Hz. Magnitude
        // falls 6 dB per octave through 0 dB at 1 kHz, and phase is −2π·f·1 ms, a pure 1 ms delay.
        var f = Enumerable.Range(0, 40).Select(i => 10.0 * Math.Pow(2, i / 4.0)).ToArray();
        return TestSignals.SweepResult(f, f.Select(x => -6 * Math.Log2(x / 1000)).ToArray(),
            f.Select(x => -2 * Math.PI * x * 0.001).ToArray(), delayMs: 1, fftSize: 65536);
    }

    [Theory]
    [InlineData(".csv")]
    [InlineData(".frd")]
    [InlineData(".json")]
    public void SweepTraceExportReadsBackAsTheSameTrace(string ext)
    {
        var payload = SweepTraceExportService.BuildPayload(Sweep(), false);
        var meta = new TraceExportMetadata { MeasurementMode = "Sweep", SampleRateHz = 48000, DelayMs = 1, DateUtc = DateTime.UtcNow, AppVersion = "t" };
        // All three texts go to the same importer, which receives only the path.
        var text = ext switch
        {
            ".csv" => SweepTraceExportService.BuildCsv(payload, meta),
            ".frd" => SweepTraceExportService.BuildFrd(payload, meta),
            _ => SweepTraceExportService.BuildGalbevelJson(payload, meta),
        };
        var path = _tmp.File("trace" + ext);
        File.WriteAllText(path, text);

        var imported = SmaartAsciiTraceImportService.ImportFile(path);

        Assert.Null(imported.ErrorMessage);
        var trace = imported.Trace!;
        Assert.Equal(payload.FrequencyHz.Length, trace.FrequencyHz.Length);
        Assert.Equal(payload.MagnitudeDb[^1], trace.MagnitudeDb[^1], 4);
        // Phase is the raw phase wrapped to ±180°: 1 ms at 1280 Hz is -460.8°, which wraps to -100.8°.
        Assert.All(trace.PhaseDegrees!, p => Assert.InRange(p, -180, 180));
        Assert.Equal(-100.8, trace.PhaseDegrees![Array.IndexOf(trace.FrequencyHz, 1280.0)], 4);
    }

    [Fact]
    public void HtmlReportEscapesTextAndEmbedsThePlot()
    {
        var plot = new PlotModel { Title = "Analysis" };
        var s = new LineSeries();
        s.Points.Add(new DataPoint(100, 0));
        s.Points.Add(new DataPoint(1000, 3));
        plot.Series.Add(s);

        var html = GalbevelMeasurementHtmlReportBuilder.BuildHtml(new GalbevelMeasurementReportDocument
        {
            SessionName = "Hall <A> & B",
            AnalysisPlotSvg = GalbevelAnalysisPlotSvgExporter.TryExport(plot),
            SuggestedEqBands = new[] { new GalbevelMeasurementReportPeqRow { Band = 1, FrequencyHz = 1234.567, GainDb = -3, Q = 2, Note = "<cut>" } },
        });

        // The angle brackets and ampersand in the session name and note must come out as entities.
        Assert.Contains("<h1>Hall &lt;A&gt; &amp; B</h1>", html);
        Assert.Contains("<svg", html);
        // The SVG must be inlined without its XML declaration.
        Assert.DoesNotContain("<?xml", html);
        // 1234.567 Hz must be printed with two decimals.
        Assert.Contains("<td>1234.57</td>", html);
        Assert.Contains("&lt;cut&gt;", html);
        Assert.Null(GalbevelAnalysisPlotSvgExporter.TryExport(null));
    }
}
