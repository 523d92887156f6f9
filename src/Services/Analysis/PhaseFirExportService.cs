/*
 * Writes a finished tap array to a file in one of several formats and reports the outcome as a
 * PhaseFirExportResult. WriteFile picks a writer by format. The text, CSV and commented FIR
 * writers print each tap with round-trip G17 precision in invariant culture. The WAV writer stores
 * 16-bit PCM. For the headerless format, a supplied plan switches to a bundle export whose own
 * result and path are returned. Write errors are caught and returned as a failed result rather
 * than thrown.
 */
using System.Globalization;
using System.IO;
using System.Text;
using MineLix.Models;

namespace MineLix.Services.Analysis;

/// <summary>
/// Writes FIR taps to disk for player import (TXT / FIR-compatible / WAV).
/// </summary>
public static class PhaseFirExportService
{
    internal static PhaseFirExportResult WriteFile(
        double[] taps,
        PhaseFirExportOptions options,
        PhaseRegionBounds region,
        string filePath,
        PhaseZeroFirPlan? plan = null)
    {
        // An empty tap array is rejected before any file is touched.
        if (taps.Length == 0)
        {
            return new PhaseFirExportResult { Success = false, Message = "Empty FIR taps." };
        }

        try
        {
            switch (options.Format)
            {
                case PhaseFirExportFormat.TxtOneTapPerLine:
                    WriteTxtOneTapPerLine(taps, filePath);
                    break;
                case PhaseFirExportFormat.CsvIndexValue:
                    WriteCsv(taps, filePath);
                    break;
                case PhaseFirExportFormat.FirCompatibleText:
                    WriteFirCompatible(taps, filePath, options, region);
                    break;
                case PhaseFirExportFormat.WavMonoImpulse:
                    WriteWavMono(taps, filePath, options.SampleRateHz);
                    break;
                case PhaseFirExportFormat.DalvevoGalbevelFirHeaderless:
                    // With a plan, the bundle writer chooses the output path and message and its
                    // result is returned directly; without one, only the headerless tap file is
                    // written to filePath.
                    if (plan is not null)
                    {
                        var bundle = DalvevoGalbevelFirExportFormat.WriteBundle(taps, plan, filePath);
                        if (!bundle.Success)
                        {
                            return new PhaseFirExportResult
                            {
                                Success = false,
                                Message = bundle.Message ?? "DALVEVO export failed."
                            };
                        }

                        return new PhaseFirExportResult
                        {
                            Success = true,
                            Message = bundle.Message ?? "DALVEVO Galbevel FIR exported.",
                            FilePath = bundle.FirPath,
                            TapCount = taps.Length,
                            SampleRateHz = options.SampleRateHz
                        };
                    }

                    DalvevoGalbevelFirExportFormat.WriteHeaderlessFirFile(taps, filePath);
                    break;
                // Unrecognised formats fall back to one tap per line.
                default:
                    WriteTxtOneTapPerLine(taps, filePath);
                    break;
            }

            return new PhaseFirExportResult
            {
                Success = true,
                Message = "FIR export completed.",
                FilePath = filePath,
                TapCount = taps.Length,
                SampleRateHz = options.SampleRateHz
            };
        }
        catch (Exception ex)
        {
            // Any exception from writing, such as an invalid path or denied access, becomes a
            // failed result carrying its message.
            return new PhaseFirExportResult { Success = false, Message = ex.Message };
        }
    }

    public static string BuildDefaultFileName(PhaseFirExportOptions options, PhaseRegionBounds region, bool untrustedLabExport = false)
    {
        // The DALVEVO format has its own naming scheme, keyed to a "Session" label.
        if (options.Format == PhaseFirExportFormat.DalvevoGalbevelFirHeaderless)
        {
            return DalvevoGalbevelFirExportFormat.BuildDefaultFileName("Session", options.SampleRateHz, options.TapCount);
        }

        // The sample rate is rounded to whole kilohertz for the name, so 44100 Hz becomes 44k and
        // 48000 Hz becomes 48k.
        int sampleK = (int)Math.Round(options.SampleRateHz / 1000.0);
        string extension = options.Format switch
        {
            PhaseFirExportFormat.CsvIndexValue => "csv",
            PhaseFirExportFormat.WavMonoImpulse => "wav",
            PhaseFirExportFormat.FirCompatibleText => "fir",
            PhaseFirExportFormat.DalvevoGalbevelFirHeaderless => "fir",
            _ => "txt"
        };
        // Adds a marker to the name when the export is flagged as an untrusted preview.
        string suffix = untrustedLabExport ? "_UNTRUSTED_PREVIEW_ONLY" : string.Empty;
        // Invariant culture keeps Hz values free of locale separators. Example output:
        // Galbevel_PhaseCorrection_{label}_48k_1024taps_200Hz-2000Hz.txt.
        return string.Create(CultureInfo.InvariantCulture, $"Galbevel_PhaseCorrection_{options.OutputChannelLabel}_{sampleK}k_{options.TapCount}taps_{region.LowHz:0}Hz-{region.HighHz:0}Hz{suffix}.{extension}");
    }

    private static void WriteTxtOneTapPerLine(double[] taps, string path)
    {
        var sb = new StringBuilder(taps.Length * 16);
        for (int i = 0; i < taps.Length; i++)
        {
            // G17 keeps enough digits to read each double back exactly, and invariant culture
            // keeps the decimal separator a period.
            sb.AppendLine(taps[i].ToString("G17", CultureInfo.InvariantCulture));
        }

        File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
    }

    private static void WriteCsv(double[] taps, string path)
    {
        var sb = new StringBuilder(taps.Length * 20);
        sb.AppendLine("index,value");
        for (int i = 0; i < taps.Length; i++)
        {
            // Each row holds the zero-based tap index and its value, matching the header above.
            sb.AppendLine($"{i},{taps[i].ToString("G17", CultureInfo.InvariantCulture)}");
        }

        File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
    }

    private static void WriteFirCompatible(double[] taps, string path, PhaseFirExportOptions options, PhaseRegionBounds region)
    {
        var sb = new StringBuilder();
        // Header lines start with '#', followed by the same one-tap-per-line body as the plain
        // text format.
        sb.AppendLine("# MineLix — FIR phase correction");
        sb.AppendLine(CultureInfo.InvariantCulture, $"# SampleRate={options.SampleRateHz:0}");
        sb.AppendLine(CultureInfo.InvariantCulture, $"# Taps={taps.Length}");
        sb.AppendLine(CultureInfo.InvariantCulture, $"# Region={region.LowHz:0}-{region.HighHz:0} Hz");
        sb.AppendLine("# Format: one tap per line");
        for (int i = 0; i < taps.Length; i++)
        {
            sb.AppendLine(taps[i].ToString("G17", CultureInfo.InvariantCulture));
        }

        File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
    }

    private static void WriteWavMono(double[] taps, string path, double sampleRate)
    {
        using var fs = File.Create(path);
        using var writer = new BinaryWriter(fs);
        // Writes a 44-byte RIFF header; the RIFF size field is the file length minus 8, i.e. 36
        // bytes plus 2 per tap, so 1024 taps give 2084.
        int dataSize = taps.Length * 2;
        int fileSize = 36 + dataSize;

        writer.Write(Encoding.ASCII.GetBytes("RIFF"));
        writer.Write(fileSize);
        writer.Write(Encoding.ASCII.GetBytes("WAVE"));
        writer.Write(Encoding.ASCII.GetBytes("fmt "));
        // The fmt chunk holds a 16-byte body: format 1 (PCM), one channel, the sample rate, a byte
        // rate of rate × 2, block align 2 and 16 bits per sample; BinaryWriter writes these
        // little-endian as RIFF expects.
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        writer.Write((int)Math.Round(sampleRate));
        writer.Write((int)Math.Round(sampleRate * 2));
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write(Encoding.ASCII.GetBytes("data"));
        writer.Write(dataSize);

        foreach (double tap in taps)
        {
            // Taps scale to the 16-bit range and are clamped: a tap of 0.99 becomes 32439, and
            // values beyond ±1 saturate instead of wrapping.
            short s = (short)Math.Clamp((int)Math.Round(tap * short.MaxValue), short.MinValue, short.MaxValue);
            writer.Write(s);
        }
    }
}
