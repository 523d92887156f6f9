/*
 * Exports one synthetic sweep in four Smaart text forms and reads each file back through
 * SmaartAsciiTraceImportService. The full form goes through the full-resolution snapshot builder
 * and the ASCII exporter. The plain, clean and v9safe forms start from the Smaart-compatible
 * payload; v9safe is compacted first, and all three are written with File.WriteAllTextAsync. Each
 * import must keep the row count, carry phase and restore the -6 dB/octave slope within 0.3 dB.
 */
using MineLix.Models;
using MineLix.Services.Export;
using MineLix.Services.Import;

namespace MineLix.Tests;

/// <summary>
/// The four Smaart exports of a sweep, built as the ExportSweepForSmaart*Async commands
/// build them, read back through the trace import that ImportSmaartTraceAsync runs.
/// </summary>
public class SmaartTests : IDisposable
{
    private readonly TempFolder _tmp = new();

    public void Dispose() => _tmp.Dispose();

    /// <summary>400 log-spaced bins from 10 Hz to 24 kHz: -6 dB/octave through 0 dB at 1 kHz, 1 ms delay.</summary>
    private static SweepMeasurementResult Sweep()
    {
        var f = TestSignals.LogGrid(10, 24000, 400);
        // A phase of -2π·f·0.001 is a pure 1 ms delay, and coherence is a constant 0.95.
        return TestSignals.SweepResult(f, f.Select(x => -6 * Math.Log2(x / 1000)).ToArray(),
            f.Select(x => -2 * Math.PI * x * 0.001).ToArray(), f.Select(_ => 0.95).ToArray(), delayMs: 1, fftSize: 65536);
    }

    private static double NearestMagnitude(ImportedTrace trace, double hz)
    {
        // This picks the nearest bin by log distance. Adding back 6·log2(f/1000) cancels the
        // slope, so an exact trace gives 0 anywhere; for example, -6 dB read at 2 kHz becomes 0.
        var i = Enumerable.Range(0, trace.FrequencyHz.Length)
            .MinBy(k => Math.Abs(Math.Log(trace.FrequencyHz[k] / hz)));
        return trace.MagnitudeDb[i] + 6 * Math.Log2(trace.FrequencyHz[i] / 1000);
    }

    [Theory]
    [InlineData("plain")]
    [InlineData("clean")]
    [InlineData("v9safe")]
    [InlineData("full")]
    public async Task SweepSmaartExportReadsBackThroughTraceImport(string form)
    {
        var result = Sweep();
        var path = _tmp.File(form + ".txt");
        int rows;
        if (form == "full")
        {
            Assert.True(SweepFullResolutionTransferFunctionExportBuilder.TryCreate(
                result, "Sweep", "test", null, out var snapshot, out var error), error);
            var export = await SmaartAsciiTransferFunctionExporter.ExportAsync(
                snapshot!, path, default, SmaartExportResolution.FullResolution);
            Assert.True(export.Success, export.ErrorMessage);
            rows = export.RowsWritten;
        }
        else
        {
            var payload = SweepTraceExportService.BuildSmaartCompatiblePayload(result, false);
            // The Smaart band: the 10 Hz and 24 kHz ends are left out.
            Assert.InRange(payload.FrequencyHz[0], 20, 21);
            Assert.InRange(payload.FrequencyHz[^1], 19000, 20000);
            var meta = new TraceExportMetadata { MeasurementMode = "Sweep", SampleRateHz = 48000, DelayMs = 1, DateUtc = DateTime.UtcNow, AppVersion = "t" };
            // The compacted payload replaces the full one, so the row count taken below counts the
            // compacted rows.
            if (form == "v9safe")
                payload = SweepTraceExportService.BuildSmaartV9SafeCompactPayload(
                    payload, 48000, new SweepTraceExportService.SmaartV9SafeOptions(20, 20000, 48, 1200));
            var text = form switch
            {
                "plain" => SweepTraceExportService.BuildSmaartAscii(payload, meta),
                "clean" => SweepTraceExportService.BuildSmaartCleanAscii(payload),
                _ => SweepTraceExportService.BuildSmaartV9SafeAscii(
                    payload, SmaartV9SafeExportFileHelper.SmaartTxtHeaderStyle.Modern, null),
            };
            // Only the plain form, the one given the metadata, is expected to start with ';'.
            Assert.Equal(form == "plain", text.StartsWith(';'));
            await File.WriteAllTextAsync(path, text);
            rows = payload.FrequencyHz.Length;
            if (form == "v9safe")
                Assert.True(SmaartV9SafeExportFileHelper.ValidateSavedFile(path).IsOk);
        }

        var imported = SmaartAsciiTraceImportService.ImportFile(path);

        Assert.Null(imported.ErrorMessage);
        var trace = imported.Trace!;
        Assert.Equal(rows, trace.FrequencyHz.Length);
        Assert.True(trace.HasPhase);
        Assert.InRange(NearestMagnitude(trace, 1000), -0.3, 0.3);
        Assert.InRange(NearestMagnitude(trace, 100), -0.3, 0.3);
    }
}
