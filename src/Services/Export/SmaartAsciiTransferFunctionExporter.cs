/*
 * Turns a validated transfer-function snapshot into a tab-separated ASCII file and reports the
 * outcome as a result object instead of throwing. ExportCore checks the snapshot and path. It then
 * either writes every source bin (full resolution, sweep sources only) or resolves a frequency
 * band, builds a compact log-spaced grid, samples the trace onto it and writes that. Both paths
 * write to a hidden temporary file beside the destination, delete any existing destination and
 * move the temporary file into place. A failed or cancelled export deletes its partial file.
 * Header writers, row validators and invariant-culture formatters are shared by both paths.
 */
using System.Globalization;
using System.IO;
using System.Text;
using MineLix.Models;
using MineLix.Services.Diagnostics;

namespace MineLix.Services.Export;

/// <summary>
/// Writes transfer-function snapshots as Smaart-compatible ASCII files.
/// Compact and FullMetadata exports are resampled onto the compact
/// frequency grid; FullResolution (Sweep only) writes every source bin.
/// Every export goes to a sibling temporary file first and then replaces
/// the destination.
/// </summary>
public static class SmaartAsciiTransferFunctionExporter
{
    /// <summary>
    /// Must stay a power of two: the write loops test row &amp; (interval - 1), so with 64 the
    /// token is checked at rows 0, 64, 128 and so on.
    /// </summary>
    private const int CancellationCheckInterval = 64;
    /// <summary>
    /// Soft size ceiling for compact files with coherence; a larger file triggers a rebuild on a
    /// grid with 64 fewer rows.
    /// </summary>
    private const long CompactNoiseSoftLimitBytes = 16384L;
    /// <summary>
    /// Per-row byte estimates for three- and four-column rows, used only for the estimatedFullBytes
    /// figure reported in the result.
    /// </summary>
    private const int EstimatedBytesPerFullRow3 = 28;
    private const int EstimatedBytesPerFullRow4 = 36;

    public static Task<SmaartExportResult> ExportAsync(
        TransferFunctionExportSnapshot snapshot,
        string outputPath,
        CancellationToken cancellationToken = default,
        SmaartExportResolution resolution = SmaartExportResolution.Compact)
    {
        // Runs the synchronous export on the thread pool. If the token is already cancelled before
        // the work starts, the returned task is cancelled rather than completing with a failed
        // result.
        return Task.Run(
            () => ExportCore(snapshot, outputPath, cancellationToken, resolution),
            cancellationToken);
    }

    /// <summary>Legacy overload — delegates to <see cref="ExportAsync(TransferFunctionExportSnapshot, string, CancellationToken, SmaartExportResolution)"/>.</summary>
    public static Task<SmaartExportResult> ExportAsync(
        SmaartTransferFunctionExportSnapshot legacySnapshot,
        string outputPath,
        CancellationToken cancellationToken = default,
        SmaartExportResolution resolution = SmaartExportResolution.Compact)
    {
        return ExportAsync(
            legacySnapshot.ToTransferFunctionSnapshot(),
            outputPath,
            cancellationToken,
            resolution);
    }

    internal static SmaartExportResult ExportCore(
        TransferFunctionExportSnapshot snapshot,
        string outputPath,
        CancellationToken cancellationToken,
        SmaartExportResolution resolution = SmaartExportResolution.Compact)
    {
        // Each check returns a failed result instead of throwing, so callers only inspect the
        // result object.
        if (snapshot == null)
        {
            return SmaartExportResult.Failed("Export snapshot is missing.");
        }

        if (!snapshot.TryValidate(out string? validationError))
        {
            return SmaartExportResult.Failed(validationError ?? "Export snapshot is invalid.");
        }

        if (string.IsNullOrWhiteSpace(outputPath))
        {
            return SmaartExportResult.Failed("Output path is invalid.");
        }

        // A bare file name yields an empty directory and a root path yields null; both are
        // rejected here.
        string? directory = Path.GetDirectoryName(outputPath);
        if (string.IsNullOrWhiteSpace(directory))
        {
            return SmaartExportResult.Failed("Output directory is invalid.");
        }

        // Creates the destination directory, including missing parents, before the resolution
        // branch, so both paths can place their temporary file there.
        Directory.CreateDirectory(directory);

        if (resolution == SmaartExportResolution.FullResolution)
        {
            return ExportFullResolutionCore(snapshot, outputPath, directory, cancellationToken);
        }

        // Coherence is written only when the snapshot marks it as true coherence and supplies the
        // array; otherwise rows have three columns.
        bool writeCoherence = snapshot.HasTrueCoherence && snapshot.CoherenceValues != null;
        int sourceRowCount = snapshot.FrequenciesHz.Length;
        long estimatedFullBytes = EstimateFullAsciiBytes(sourceRowCount, writeCoherence);
        ResolveExportBand(snapshot, out double startHz, out double endHz);

        int maxRows = SmaartCompactFrequencyGridBuilder.MaxRows;

        // The temporary name starts with a dot and embeds a fresh GUID, so concurrent exports to
        // the same destination do not collide, and it lives in the destination's directory so the
        // final step is a move within that directory.
        string tempPath = Path.Combine(
            directory,
            $".{Path.GetFileName(outputPath)}.{Guid.NewGuid():N}.tmp");

        try
        {
            cancellationToken.ThrowIfCancellationRequested();

            SmaartCompactTraceSampler.SampledTrace sampled;
            long fileSize;

            // Coherence files that exceed the soft size limit are rebuilt
            // on a smaller grid until the size guard floor is reached.
            while (true)
            {
                // An exception here, such as a non-positive sample rate rejected by the grid
                // builder, is caught below and returned as a failed result.
                double[] grid = SmaartCompactFrequencyGridBuilder.Build(
                    snapshot.SampleRateHz,
                    startHz,
                    endHz,
                    maxRows: maxRows);

                if (grid.Length == 0)
                {
                    TryDelete(tempPath);
                    return SmaartExportResult.Failed("Compact frequency grid is empty for the export band.");
                }

                // Nearest-bin sampling of magnitude, phase and, when requested, coherence onto the
                // grid; ValidRowCount is the row count reported in the result and the log.
                sampled = SmaartCompactTraceSampler.SampleNearest(
                    snapshot.FrequenciesHz,
                    snapshot.MagnitudesDb,
                    snapshot.PhasesDegrees,
                    snapshot.CoherenceValues,
                    grid,
                    writeCoherence);

                if (sampled.ValidRowCount == 0)
                {
                    TryDelete(tempPath);
                    return SmaartExportResult.Failed("No valid rows remain after compact sampling.");
                }

                // Each pass rewrites the temporary file from scratch; the returned length drives
                // the shrink decision below.
                fileSize = WriteTempFile(tempPath, snapshot, sampled, writeCoherence, resolution, cancellationToken);

                // Shrinking is only tried for coherence files. Example with the 512-row cap: while
                // the file stays over 16384 bytes it is rebuilt at 448, then 384, then 320 rows;
                // at 320 the cap equals SizeGuardMinRows, so the loop stops and keeps that file
                // even if it is still over the limit.
                bool shrinkGrid = writeCoherence
                    && fileSize > CompactNoiseSoftLimitBytes
                    && maxRows > SmaartCompactFrequencyGridBuilder.SizeGuardMinRows;

                if (!shrinkGrid)
                {
                    break;
                }

                int nextMaxRows = Math.Max(SmaartCompactFrequencyGridBuilder.SizeGuardMinRows, maxRows - 64);
                if (nextMaxRows >= maxRows)
                {
                    break;
                }

                maxRows = nextMaxRows;
                // The oversized temporary file is removed before the next pass, whose write opens
                // with CreateNew.
                TryDelete(tempPath);
            }

            // File.Move without an overwrite flag throws when the destination exists, so the old
            // file is deleted first; between the delete and the move the destination briefly does
            // not exist.
            if (File.Exists(outputPath))
            {
                File.Delete(outputPath);
            }

            File.Move(tempPath, outputPath);

            // The size is re-read from the moved file for the result and the diagnostic log.
            fileSize = new FileInfo(outputPath).Length;

            DiagnosticLog.TraceExport(
                $"tf_smaart_ascii compact source={snapshot.SourceKind} path={outputPath} " +
                $"srcRows={sourceRowCount} outRows={sampled.ValidRowCount} bytes={fileSize} " +
                $"estFull={estimatedFullBytes} band={startHz:F1}-{endHz:F1} " +
                $"coherence={writeCoherence} resolution={resolution}");

            // skippedRowCount is source rows minus sampled rows, floored at zero, so it counts
            // bins not represented on the grid, not only invalid ones: 16385 source bins sampled
            // to 427 rows report 15958 skipped.
            return SmaartExportResult.Succeeded(
                outputPath,
                outputRowCount: sampled.ValidRowCount,
                skippedRowCount: Math.Max(0, sourceRowCount - sampled.ValidRowCount),
                resolution: resolution,
                sourceRowCount: sourceRowCount,
                estimatedFullBytes: estimatedFullBytes,
                outputFileBytes: fileSize,
                fullResolutionAudit: null);
        }
        catch (OperationCanceledException)
        {
            // Cancellation becomes a failed result with its own message and is not logged, unlike
            // the other failures below.
            TryDelete(tempPath);
            return SmaartExportResult.Failed("Export cancelled.");
        }
        catch (Exception ex)
        {
            // Any other error, including I/O failures during the delete or move, removes the
            // temporary file, logs the message and returns it as the failure text.
            TryDelete(tempPath);

            DiagnosticLog.TraceExport(
                $"tf_smaart_ascii fail path={outputPath} err={ex.Message}");

            return SmaartExportResult.Failed(ex.Message);
        }
    }

    internal static SmaartExportResult ExportCore(
        SmaartTransferFunctionExportSnapshot legacySnapshot,
        string outputPath,
        CancellationToken cancellationToken,
        SmaartExportResolution resolution = SmaartExportResolution.Compact)
    {
        return ExportCore(
            legacySnapshot.ToTransferFunctionSnapshot(),
            outputPath,
            cancellationToken,
            resolution);
    }

    private static SmaartExportResult ExportFullResolutionCore(
        TransferFunctionExportSnapshot snapshot,
        string outputPath,
        string directory,
        CancellationToken cancellationToken)
    {
        // Full-resolution output is limited to sweep sources; any other source kind fails before a
        // file is created.
        if (snapshot.SourceKind != TransferFunctionSourceKind.Sweep)
        {
            return SmaartExportResult.Failed("Full Resolution TF export is Sweep-only.");
        }

        bool writeCoherence = snapshot.HasTrueCoherence && snapshot.CoherenceValues != null;
        int sourceRowCount = snapshot.FrequenciesHz.Length;
        long estimatedFullBytes = EstimateFullAsciiBytes(sourceRowCount, writeCoherence);

        string tempPath = Path.Combine(
            directory,
            $".{Path.GetFileName(outputPath)}.{Guid.NewGuid():N}.tmp");

        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Removes a leftover file of the same name, since CreateNew below throws if one
            // exists.
            TryDelete(tempPath);

            int outputRowCount = 0;

            // 8 KB buffer with a sequential-scan hint; UTF-8 without a byte-order mark, so the
            // file begins with the header's first character.
            using (var fileStream = new FileStream(
                       tempPath,
                       FileMode.CreateNew,
                       FileAccess.Write,
                       FileShare.None,
                       8192,
                       FileOptions.SequentialScan))
            using (var writer = new StreamWriter(fileStream, new UTF8Encoding(false)))
            {
                WriteFullResolutionHeader(writer, snapshot, writeCoherence);

                for (int row = 0; row < sourceRowCount; row++)
                {
                    if ((row & (CancellationCheckInterval - 1)) == 0)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                    }

                    double frequencyHz = snapshot.FrequenciesHz[row];
                    double magnitudeDb = snapshot.MagnitudesDb[row];
                    double phaseDeg = snapshot.PhasesDegrees[row];
                    // When coherence is off, a placeholder 0.0 is passed to validation, which
                    // ignores it because requireCoherence is false.
                    double coherence = writeCoherence ? snapshot.CoherenceValues![row] : 0.0;

                    // Rows with a non-finite value or a negative frequency are skipped silently
                    // and show up only in skippedRowCount; a 0 Hz bin passes here, whereas
                    // TryValidateRow would reject it.
                    if (!TryValidateFullResolutionRow(frequencyHz, magnitudeDb, phaseDeg, writeCoherence, coherence, out _))
                    {
                        continue;
                    }

                    writer.Write(FormatFrequency(frequencyHz));
                    writer.Write('\t');
                    // Six decimals for magnitude and phase here, against two in the compact
                    // writer.
                    writer.Write(Format(magnitudeDb, "F6"));
                    writer.Write('\t');
                    writer.Write(Format(phaseDeg, "F6"));
                    if (writeCoherence)
                    {
                        writer.Write('\t');
                        writer.Write(FormatCoherence(coherence));
                    }

                    writer.WriteLine();
                    outputRowCount++;
                }

                writer.Flush();
            }

            if (File.Exists(outputPath))
            {
                File.Delete(outputPath);
            }

            File.Move(tempPath, outputPath);

            long fileSize = new FileInfo(outputPath).Length;

            DiagnosticLog.TraceExport(
                $"tf_smaart_ascii full_resolution source={snapshot.SourceKind} path={outputPath} " +
                $"srcRows={sourceRowCount} outRows={outputRowCount} bytes={fileSize}");

            // The audit object from the snapshot is passed through unchanged; the compact path
            // reports null.
            return SmaartExportResult.Succeeded(
                outputPath,
                outputRowCount: outputRowCount,
                skippedRowCount: Math.Max(0, sourceRowCount - outputRowCount),
                resolution: SmaartExportResolution.FullResolution,
                sourceRowCount: sourceRowCount,
                estimatedFullBytes: estimatedFullBytes,
                outputFileBytes: fileSize,
                fullResolutionAudit: snapshot.FullResolutionAudit);
        }
        catch (OperationCanceledException)
        {
            TryDelete(tempPath);
            return SmaartExportResult.Failed("Export cancelled.");
        }
        catch (Exception ex)
        {
            TryDelete(tempPath);
            // Unlike the compact path, failures here are returned without a diagnostic log entry.
            return SmaartExportResult.Failed(ex.Message);
        }
    }

    /// <summary>
    /// Writes semicolon comment lines describing the export, then appends the same two-line label
    /// and column header the compact format uses, so data rows follow that header. Smoothing and
    /// resampling flags are written as fixed values.
    /// </summary>
    internal static void WriteFullResolutionHeader(
        TextWriter writer,
        TransferFunctionExportSnapshot snapshot,
        bool writeCoherence)
    {
        SmaartFullResolutionExportAudit? audit = snapshot.FullResolutionAudit;

        writer.WriteLine("; Galbevel Tools Analyzer — Smaart Full Resolution TF");
        writer.WriteLine("; Type: Transfer Function");
        writer.WriteLine("; Source: " + snapshot.SourceMetadataLabel);
        writer.WriteLine("; Data Source: " + snapshot.DataSourceDescription);
        writer.WriteLine("; Trace Name: " + snapshot.TraceName);
        writer.WriteLine($"; Exported: {snapshot.CapturedUtc.ToLocalTime():yyyy-MM-dd HH:mm:ss}");
        writer.WriteLine($"; Sample Rate: {snapshot.SampleRateHz} Hz");
        writer.WriteLine($"; FFT Size: {snapshot.FftSize}");
        writer.WriteLine("; Smoothing: Off");
        writer.WriteLine("; IsDisplayResampled: false");
        writer.WriteLine("; IsSmoothed: false");

        // With an audit, DelayMetadataMs comes from the audit at round-trip precision (G17).
        // Without one, it falls back to the snapshot's effective delay when that is finite;
        // otherwise the line is left out.
        if (audit != null)
        {
            writer.WriteLine($"; SourceComplexSnapshotId: {audit.SourceComplexSnapshotId:N}");
            writer.WriteLine("; BinSpacingHz: " + audit.BinSpacingHz.ToString("G17", CultureInfo.InvariantCulture));
            writer.WriteLine($"; ExportedBinCount: {audit.ExportedBinCount}");
            writer.WriteLine($"; PhaseMode: {audit.PhaseMode}");
            writer.WriteLine("; DelayMetadataMs: " + audit.DelayMetadataMs.ToString("G17", CultureInfo.InvariantCulture));
        }
        else if (snapshot.EffectiveDelayMs is double metadataDelayMs && double.IsFinite(metadataDelayMs))
        {
            writer.WriteLine("; DelayMetadataMs: " + metadataDelayMs.ToString("G17", CultureInfo.InvariantCulture));
        }

        // Written independently of the audit branch, so a finite effective delay can appear twice:
        // once as G17 metadata and once here with six decimals.
        if (snapshot.EffectiveDelayMs is double delayMs && double.IsFinite(delayMs))
        {
            writer.WriteLine("; Effective Delay: " + delayMs.ToString("F6", CultureInfo.InvariantCulture) + " ms");
        }

        writer.WriteLine("; Polarity: " + (snapshot.IsPolarityInverted ? "Inverted" : "Normal"));
        writer.WriteLine("; Has Coherence: " + (writeCoherence ? "Yes" : "No"));
        writer.WriteLine("; Resolution: FullResolution");
        writer.WriteLine(writeCoherence
            ? "; Columns: Frequency(Hz)\tMagnitude(dB)\tPhase(deg)\tCoherence"
            : "; Columns: Frequency(Hz)\tMagnitude(dB)\tPhase(deg)");

        WriteCompactSmaartHeader(writer, snapshot, writeCoherence);
    }

    /// <summary>
    /// Picks the band the compact grid covers. Sweep sources default to 50 Hz–20 kHz and others to
    /// 20 Hz–20 kHz when the snapshot gives no bounds. The end is capped at Nyquist, which falls
    /// back to 20 kHz for a non-positive sample rate.
    /// </summary>
    internal static void ResolveExportBand(
        TransferFunctionExportSnapshot snapshot,
        out double startHz,
        out double endHz)
    {
        double nyquist = snapshot.SampleRateHz > 0 ? snapshot.SampleRateHz * 0.5 : 20000.0;

        if (snapshot.SourceKind == TransferFunctionSourceKind.Sweep)
        {
            startHz = snapshot.ExportBandStartHz ?? 50.0;
            endHz = snapshot.ExportBandEndHz ?? 20000.0;
        }
        else
        {
            startHz = snapshot.ExportBandStartHz ?? 20.0;
            endHz = snapshot.ExportBandEndHz ?? 20000.0;
        }

        endHz = Math.Min(endHz, nyquist);

        // The start is raised to one virtual-bin width; at 48 kHz that is 48000 / 32768 =
        // 1.46484375 Hz, so a requested 0.5 Hz start becomes 1.46484375 Hz. Math.Max keeps the
        // divisor positive for a bad sample rate.
        double baseBinHz = SmaartCompactFrequencyGridBuilder.BaseBinHz(Math.Max(1, snapshot.SampleRateHz));
        if (startHz < baseBinHz)
        {
            startHz = baseBinHz;
        }

        if (startHz <= 0.0)
        {
            startHz = 20.0;
        }

        // The negated test also catches NaN. Example: at 48 kHz a requested start of 25000 Hz
        // leaves endHz at 20000, so it is reset to min(20000, 24000) = 20000. The start still
        // exceeds it, the grid comes back empty, and ExportCore fails with the empty-grid message.
        if (!(endHz > startHz))
        {
            endHz = Math.Min(20000.0, nyquist);
        }
    }

    /// <summary>
    /// Rough full-file size: rows times 28 or 36 bytes plus 256 for the header, computed in long to
    /// avoid int overflow. Example: 16385 rows without coherence gives 16385 × 28 + 256 = 459036.
    /// Zero or negative rows give 0.
    /// </summary>
    internal static long EstimateFullAsciiBytes(int sourceRows, bool withCoherence)
    {
        if (sourceRows <= 0)
        {
            return 0L;
        }

        int bytesPerRow = withCoherence ? EstimatedBytesPerFullRow4 : EstimatedBytesPerFullRow3;
        return (long)sourceRows * bytesPerRow + 256L;
    }

    private static long WriteTempFile(
        string tempPath,
        TransferFunctionExportSnapshot snapshot,
        SmaartCompactTraceSampler.SampledTrace sampled,
        bool writeCoherence,
        SmaartExportResolution resolution,
        CancellationToken cancellationToken)
    {
        // Clears a file left by an earlier pass, since CreateNew throws when the path exists.
        TryDelete(tempPath);

        using (var fileStream = new FileStream(
                   tempPath,
                   FileMode.CreateNew,
                   FileAccess.Write,
                   FileShare.None,
                   4096,
                   FileOptions.SequentialScan))
        using (var writer = new StreamWriter(fileStream, new UTF8Encoding(false)))
        {
            // FullMetadata writes only the semicolon metadata block, while every other resolution
            // writes the two-line label and column header; the two header styles are not combined
            // here.
            if (resolution == SmaartExportResolution.FullMetadata)
            {
                WriteMetadata(writer, snapshot, writeCoherence);
            }
            else
            {
                WriteCompactSmaartHeader(writer, snapshot, writeCoherence);
            }

            int rowCount = sampled.FrequenciesHz.Length;
            for (int row = 0; row < rowCount; row++)
            {
                if ((row & (CancellationCheckInterval - 1)) == 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }

                writer.Write(FormatFrequency(sampled.FrequenciesHz[row]));
                writer.Write('\t');
                // Compact rows use two decimals for magnitude and phase, while frequency keeps
                // six.
                writer.Write(Format(sampled.MagnitudesDb[row], "F2"));
                writer.Write('\t');
                writer.Write(Format(sampled.PhasesDegrees[row], "F2"));
                if (writeCoherence)
                {
                    writer.Write('\t');
                    writer.Write(FormatCoherence(sampled.CoherenceValues[row]));
                }

                writer.WriteLine();
            }

            writer.Flush();
        }

        // Measured after the writer is disposed, so all buffered bytes are counted.
        return new FileInfo(tempPath).Length;
    }

    internal static void WriteCompactSmaartHeader(
        TextWriter writer,
        TransferFunctionExportSnapshot snapshot,
        bool writeCoherence)
    {
        // A blank trace name falls back to the snapshot's compact label; otherwise the trimmed
        // name is used.
        string traceLabel = string.IsNullOrWhiteSpace(snapshot.TraceName)
            ? snapshot.CompactSmaartTraceLabel
            : snapshot.TraceName.Trim();

        // The label line has one field per data column: an empty frequency field, the label, then
        // empty fields. This gives "\tLabel\t" for three columns and "\tLabel\t\t" for four.
        writer.Write('\t');
        writer.Write(traceLabel);
        writer.Write('\t');
        if (writeCoherence)
        {
            writer.Write('\t');
        }

        writer.WriteLine();

        writer.Write("Frequency (Hz)\tMagnitude (dB)\tPhase (degrees)");
        if (writeCoherence)
        {
            writer.Write("\tCoherence");
        }

        writer.WriteLine();
    }

    internal static void WriteMetadata(
        TextWriter writer,
        TransferFunctionExportSnapshot snapshot,
        bool writeCoherence)
    {
        writer.WriteLine("; Galbevel Tools Analyzer");
        writer.WriteLine("; Type: Transfer Function");
        writer.WriteLine("; Source: " + snapshot.SourceMetadataLabel);
        writer.WriteLine("; Data Source: " + snapshot.DataSourceDescription);
        writer.WriteLine("; Trace Name: " + snapshot.TraceName);
        writer.WriteLine($"; Exported: {snapshot.CapturedUtc.ToLocalTime():yyyy-MM-dd HH:mm:ss}");
        writer.WriteLine($"; Sample Rate: {snapshot.SampleRateHz} Hz");
        writer.WriteLine($"; FFT Size: {snapshot.FftSize}");
        writer.WriteLine("; Smoothing: " + snapshot.SmoothingLabel);

        if (snapshot.EffectiveDelayMs is double delayMs && double.IsFinite(delayMs))
        {
            // Three decimals here, while the full-resolution header uses six.
            writer.WriteLine("; Effective Delay: " + delayMs.ToString("F3", CultureInfo.InvariantCulture) + " ms");
        }

        writer.WriteLine("; Polarity: " + (snapshot.IsPolarityInverted ? "Inverted" : "Normal"));
        writer.WriteLine("; Has Coherence: " + (writeCoherence ? "Yes" : "No"));
        writer.WriteLine($"; Resolution: {SmaartExportResolution.FullMetadata}");
        writer.WriteLine(writeCoherence
            ? "; Columns: Frequency(Hz)\tMagnitude(dB)\tPhase(deg)\tCoherence"
            : "; Columns: Frequency(Hz)\tMagnitude(dB)\tPhase(deg)");
    }

    internal static void WriteMetadata(TextWriter writer, SmaartTransferFunctionExportSnapshot snapshot)
    {
        WriteMetadata(writer, snapshot.ToTransferFunctionSnapshot(), snapshot.HasTrueCoherence);
    }

    /// <summary>
    /// Requires a finite, strictly positive frequency and finite magnitude and phase; coherence is
    /// checked only when required. The reason names the first failing field.
    /// </summary>
    internal static bool TryValidateRow(
        double frequencyHz,
        double magnitudeDb,
        double phaseDeg,
        bool requireCoherence,
        double coherence,
        out string? reason)
    {
        reason = null;

        if (!double.IsFinite(frequencyHz) || frequencyHz <= 0.0)
        {
            reason = "invalid frequency";
            return false;
        }

        if (!double.IsFinite(magnitudeDb))
        {
            reason = "invalid magnitude";
            return false;
        }

        if (!double.IsFinite(phaseDeg))
        {
            reason = "invalid phase";
            return false;
        }

        if (requireCoherence && !double.IsFinite(coherence))
        {
            reason = "invalid coherence";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Same checks as TryValidateRow except that 0 Hz is accepted, so a DC bin survives
    /// full-resolution export.
    /// </summary>
    internal static bool TryValidateFullResolutionRow(
        double frequencyHz,
        double magnitudeDb,
        double phaseDeg,
        bool requireCoherence,
        double coherence,
        out string? reason)
    {
        reason = null;

        if (!double.IsFinite(frequencyHz) || frequencyHz < 0.0)
        {
            reason = "invalid frequency";
            return false;
        }

        if (!double.IsFinite(magnitudeDb))
        {
            reason = "invalid magnitude";
            return false;
        }

        if (!double.IsFinite(phaseDeg))
        {
            reason = "invalid phase";
            return false;
        }

        if (requireCoherence && !double.IsFinite(coherence))
        {
            reason = "invalid coherence";
            return false;
        }

        return true;
    }

    internal static bool TryValidateRow(
        double frequencyHz,
        double magnitudeDb,
        double phaseDeg,
        double coherence,
        out string? reason)
    {
        // Shorthand that always requires coherence.
        return TryValidateRow(frequencyHz, magnitudeDb, phaseDeg, true, coherence, out reason);
    }

    /// <summary>
    /// Clamps into 0–1 before formatting to two decimals: 1.004 gives "1.00" and -0.2 gives "0.00".
    /// NaN fails both comparisons and is formatted as is.
    /// </summary>
    internal static string FormatCoherence(double value)
    {
        if (value < 0.0)
        {
            value = 0.0;
        }
        else if (value > 1.0)
        {
            value = 1.0;
        }

        return value.ToString("F2", CultureInfo.InvariantCulture);
    }

    internal static string FormatFrequency(double frequencyHz)
    {
        return frequencyHz.ToString("F6", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Invariant culture keeps '.' as the decimal separator, so the tab-separated output parses the
    /// same whatever the machine's locale.
    /// </summary>
    internal static string Format(double value, string format)
    {
        return value.ToString(format, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// True only for strictly increasing values; equal neighbours return false, and empty or
    /// single-element lists return true.
    /// </summary>
    internal static bool IsFrequencyAscending(IReadOnlyList<double> frequencies)
    {
        if (frequencies.Count <= 1)
        {
            return true;
        }

        for (int i = 1; i < frequencies.Count; i++)
        {
            if (frequencies[i] <= frequencies[i - 1])
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Swallows every exception so that cleanup never replaces the result or exception already
    /// being handled.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }
}
