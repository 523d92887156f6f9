/*
 * Opens a measurement package, which is a ZIP archive, and turns it into a
 * GalbevelMeasurementSessionDto together with a validation result. Control runs from the file-path
 * overload into the stream overload. The stream overload screens every entry, checks the manifest
 * and its checksums, loads the optional project, device, calibration and notes JSON, and decodes
 * each listed measurement and snapshot. It then loads the listed attachments and last merges
 * attachments/index.json onto them. Any exception at any step, cancellation included, is caught
 * and returned as a failed result with a null session, so callers never see a throw.
 */
using System.IO;
using System.Buffers;
using System.IO.Compression;
using System.Text.Json;
using MineLix.Models.MeasurementPackage;

namespace MineLix.Services.MeasurementPackage;

public static class GalbevelMeasurementPackageReader
{
    /// <summary>
    /// Rejects a missing file, or one over 83,886,080 bytes (80 × 1024 × 1024), before opening it,
    /// then delegates to the stream overload. The stream is opened read-only and asynchronous with
    /// a 65,536-byte buffer, and other readers can still open it. The await using disposes it after
    /// the stream overload completes.
    /// </summary>
    public static async Task<(GalbevelMeasurementSessionDto? Session, GalbevelMeasurementPackageValidationResult Validation)> ReadAsync(
        string filePath,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var fileInfo = new FileInfo(filePath);
            if (!fileInfo.Exists)
                return (null, GalbevelMeasurementPackageValidationResult.Fail("Tệp đo Galbevel bị hỏng hoặc thiếu dữ liệu. / File not found."));
            if (fileInfo.Length > 83_886_080L)
                return (null, GalbevelMeasurementPackageValidationResult.Fail("Tệp đo Galbevel quá lớn. / Package exceeds size limit."));

            await using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, true);
            return await ReadAsync(fs, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Errors from FileInfo or from opening the file end up here, and the exception message
            // is appended to the fixed failure text.
            return (null, GalbevelMeasurementPackageValidationResult.Fail($"Tệp đo Galbevel bị hỏng hoặc thiếu dữ liệu. / {ex.Message}"));
        }
    }

    /// <summary>
    /// The caller owns the stream: the archive is opened with leaveOpen set to true, so disposing
    /// it leaves the stream open. On success it returns the session together with the manifest
    /// validation result. That result may be a non-Ok one flagged IsNewerUnsupportedSchema, so
    /// callers should check both parts.
    /// </summary>
    public static async Task<(GalbevelMeasurementSessionDto? Session, GalbevelMeasurementPackageValidationResult Validation)> ReadAsync(
        Stream stream,
        CancellationToken cancellationToken = default)
    {
        try
        {
            using var zip = new ZipArchive(stream, ZipArchiveMode.Read, true);
            // This pre-scan runs before any entry is decompressed. Each entry name must pass
            // IsSafeZipEntryName, and each entry's declared uncompressed Length must be at most
            // 41,943,040 bytes (40 × 1024 × 1024). One bad entry rejects the whole package.
            foreach (var e in zip.Entries)
            {
                if (!GalbevelMeasurementPackageValidator.IsSafeZipEntryName(e.FullName))
                    return (null, GalbevelMeasurementPackageValidationResult.Fail("Tệp đo Galbevel bị hỏng hoặc thiếu dữ liệu. / Unsafe ZIP entry path."));
                if (e.Length > 41_943_040L)
                    return (null, GalbevelMeasurementPackageValidationResult.Fail("Tệp đo Galbevel bị hỏng hoặc thiếu dữ liệu. / Entry too large."));
            }

            var manifestEntry = zip.GetEntry("manifest.json");
            if (manifestEntry == null)
                return (null, GalbevelMeasurementPackageValidationResult.Fail("Tệp đo Galbevel bị hỏng hoặc thiếu dữ liệu. / Missing manifest."));

            var manifestBytes = await ReadEntryBytesAsync(manifestEntry, cancellationToken).ConfigureAwait(false);
            // The 8,388,608-byte (8 × 1024 × 1024) manifest cap is checked only after the entry
            // has been fully read into memory.
            if (manifestBytes.Length > 8_388_608)
                return (null, GalbevelMeasurementPackageValidationResult.Fail("Tệp đo Galbevel bị hỏng hoặc thiếu dữ liệu. / Manifest too large."));

            var manifest = JsonSerializer.Deserialize<GalbevelMeasurementPackageManifest>(manifestBytes, GalbevelMeasurementPackageJson.Options);
            var validation = GalbevelMeasurementPackageValidator.ValidateManifest(manifest);
            // A manifest of a newer, unsupported schema is not rejected here; reading continues,
            // and that non-Ok validation is what gets returned at the end. For example, Ok false
            // with IsNewerUnsupportedSchema true yields a populated session plus that result. The
            // null check that follows covers JSON that deserializes to null, so manifest can be
            // used safely below.
            if (!validation.Ok && !validation.IsNewerUnsupportedSchema)
                return (null, validation);
            if (manifest == null)
                return (null, validation);

            // Checksums are checked only for manifest entries that are present in the archive; a
            // listed path with no matching entry is skipped rather than failing. For each present
            // entry, both the byte length and the SHA-256 hex string, compared case-insensitively,
            // must match. A path that fails the safety check rejects the package.
            foreach (var expected in manifest.Entries)
            {
                if (!GalbevelMeasurementPackageValidator.IsSafeZipEntryName(expected.Path))
                    return (null, GalbevelMeasurementPackageValidationResult.Fail("Tệp đo Galbevel bị hỏng hoặc thiếu dữ liệu. / Bad checksum path."));
                var entry = zip.GetEntry(expected.Path);
                if (entry == null)
                    continue;
                var bytes = await ReadEntryBytesAsync(entry, cancellationToken).ConfigureAwait(false);
                if (bytes.Length != expected.ByteLength || !string.Equals(GalbevelMeasurementChecksumService.Sha256Hex(bytes), expected.Sha256, StringComparison.OrdinalIgnoreCase))
                    return (null, GalbevelMeasurementPackageValidationResult.Fail("Tệp đo Galbevel bị hỏng hoặc thiếu dữ liệu. / Checksum mismatch."));
            }

            var session = new GalbevelMeasurementSessionDto { Manifest = manifest };

            // The four metadata files are optional. A file that is absent leaves the session's
            // default value. A file whose JSON is the literal null is replaced with a fresh empty
            // object. A file over 8 MiB, or one with malformed JSON, throws and fails the whole
            // read through the outer catch.
            var projectEntry = zip.GetEntry("project.json");
            if (projectEntry != null)
                session.Project = await ReadJsonAsync<GalbevelProjectMetadataDto>(projectEntry, cancellationToken).ConfigureAwait(false) ?? new GalbevelProjectMetadataDto();

            var deviceEntry = zip.GetEntry("device.json");
            if (deviceEntry != null)
                session.Device = await ReadJsonAsync<GalbevelDeviceMetadataDto>(deviceEntry, cancellationToken).ConfigureAwait(false) ?? new GalbevelDeviceMetadataDto();

            var calibEntry = zip.GetEntry("calibration.json");
            if (calibEntry != null)
                session.Calibration = await ReadJsonAsync<GalbevelCalibrationMetadataDto>(calibEntry, cancellationToken).ConfigureAwait(false) ?? new GalbevelCalibrationMetadataDto();

            var notesEntry = zip.GetEntry("notes/technician-notes.json");
            if (notesEntry != null)
                session.Revisions = await ReadJsonAsync<List<GalbevelAnalysisRevisionDto>>(notesEntry, cancellationToken).ConfigureAwait(false) ?? new List<GalbevelAnalysisRevisionDto>();

            // Measurement and snapshot IDs come from the manifest in order, and the session lists
            // keep that order. Any ID that cannot be decoded fails the entire read rather than
            // being skipped.
            foreach (var id in manifest.MeasurementIds)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var measurement = await TryReadMeasurementAsync(zip, id, cancellationToken).ConfigureAwait(false);
                if (measurement == null)
                    return (null, GalbevelMeasurementPackageValidationResult.Fail("Tệp đo Galbevel bị hỏng hoặc thiếu dữ liệu. / Missing required measurement arrays."));
                session.Measurements.Add(measurement);
            }

            foreach (var id in manifest.SnapshotIds)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var snap = await TryReadSnapshotAsync(zip, id, cancellationToken).ConfigureAwait(false);
                if (snap == null)
                    return (null, GalbevelMeasurementPackageValidationResult.Fail("Tệp đo Galbevel bị hỏng hoặc thiếu dữ liệu. / Missing required snapshot arrays."));
                session.Snapshots.Add(snap);
            }

            // Attachments are not all-or-nothing. A blank or unsafe name, a reference to the index
            // file itself, or a name matching no entry is silently skipped. The SHA-256 stored
            // here is computed from the bytes actually read.
            foreach (var name in manifest.AttachmentNames)
            {
                var relative = NormalizeAttachmentRelativePath(name);
                if (string.IsNullOrWhiteSpace(relative) || string.Equals(relative, "index.json", StringComparison.OrdinalIgnoreCase))
                    continue;
                var entryPath = "attachments/" + relative;
                if (!GalbevelMeasurementPackageValidator.IsSafeZipEntryName(entryPath))
                    continue;
                var entry = zip.GetEntry(entryPath);
                // This fallback looks for the bare file name directly under attachments/. Example:
                // the name "attachments\shots\a.png" normalizes to "shots/a.png". If
                // "attachments/shots/a.png" is absent, "attachments/a.png" is tried, and on a hit
                // FileName becomes "a.png".
                if (entry == null)
                {
                    entry = zip.GetEntry("attachments/" + Path.GetFileName(relative));
                    if (entry == null)
                        continue;
                    relative = Path.GetFileName(relative);
                }

                var bytes = await ReadEntryBytesAsync(entry, cancellationToken).ConfigureAwait(false);
                session.Attachments.Add(new GalbevelAttachmentDto
                {
                    FileName = relative,
                    ContentType = GuessContentType(relative),
                    Data = bytes,
                    Sha256 = GalbevelMeasurementChecksumService.Sha256Hex(bytes)
                });
            }

            // This runs after the attachment list is built, because the index only updates
            // attachments already loaded and never adds new ones.
            await TryApplyAttachmentIndexAsync(zip, session, cancellationToken).ConfigureAwait(false);

            return (session, validation);
        }
        catch (Exception ex)
        {
            // Catches everything from the stream path, including OperationCanceledException from
            // the cancellation checks. That means a cancelled read returns a failed result instead
            // of throwing.
            return (null, GalbevelMeasurementPackageValidationResult.Fail($"Tệp đo Galbevel bị hỏng hoặc thiếu dữ liệu. / {ex.Message}"));
        }
    }

    /// <summary>
    /// Returns null unless the meta, frequency and magnitude entries all exist and PointCount is
    /// between 1 and 2,000,000. Each optional array is loaded only when its meta flag is set and
    /// its entry exists. A flag set with no entry leaves that array null rather than failing.
    /// Decoder exceptions are not caught here and reach the caller's catch.
    /// </summary>
    private static async Task<GalbevelMeasurementDto?> TryReadMeasurementAsync(ZipArchive zip, string id, CancellationToken ct)
    {
        var metaEntry = zip.GetEntry($"measurements/{id}.meta.json");
        var freqEntry = zip.GetEntry($"measurements/{id}.freq.bin");
        var magEntry = zip.GetEntry($"measurements/{id}.mag.bin");
        if (metaEntry == null || freqEntry == null || magEntry == null)
            return null;

        var meta = await ReadJsonAsync<MeasurementMetaFile>(metaEntry, ct).ConfigureAwait(false);
        if (meta == null || meta.PointCount <= 0 || meta.PointCount > 2_000_000)
            return null;

        var freqBytes = await ReadEntryBytesAsync(freqEntry, ct).ConfigureAwait(false);
        var magBytes = await ReadEntryBytesAsync(magEntry, ct).ConfigureAwait(false);
        var freq = GalbevelMeasurementBinaryCodec.DecodeArray(freqBytes, meta.PointCount, true);
        var mag = GalbevelMeasurementBinaryCodec.DecodeArray(magBytes, meta.PointCount, true);
        // The string passed with each array is only a field label for SanitizeFinite; the arrays
        // are sanitized in place before being stored on the DTO.
        GalbevelMeasurementPackageValidator.SanitizeFinite(freq, "FrequencyHz");
        GalbevelMeasurementPackageValidator.SanitizeFinite(mag, "MagnitudeDb");

        double[]? phase = null;
        if (meta.HasPhase)
        {
            var pe = zip.GetEntry($"measurements/{id}.phase.bin");
            if (pe != null)
            {
                var pb = await ReadEntryBytesAsync(pe, ct).ConfigureAwait(false);
                phase = GalbevelMeasurementBinaryCodec.DecodeArray(pb, meta.PointCount, true);
                GalbevelMeasurementPackageValidator.SanitizeFinite(phase, "PhaseDeg");
            }
        }

        double[]? coh = null;
        if (meta.HasCoherence)
        {
            var ce = zip.GetEntry($"measurements/{id}.coh.bin");
            if (ce != null)
            {
                var cb = await ReadEntryBytesAsync(ce, ct).ConfigureAwait(false);
                coh = GalbevelMeasurementBinaryCodec.DecodeArray(cb, meta.PointCount, true);
                GalbevelMeasurementPackageValidator.SanitizeFinite(coh, "Coherence01");
            }
        }

        // The validity mask goes through DecodeBoolMask rather than DecodeArray, and it is not
        // passed to SanitizeFinite.
        bool[]? valid = null;
        if (meta.HasValidityMask)
        {
            var ve = zip.GetEntry($"measurements/{id}.valid.bin");
            if (ve != null)
            {
                var vb = await ReadEntryBytesAsync(ve, ct).ConfigureAwait(false);
                valid = GalbevelMeasurementBinaryCodec.DecodeBoolMask(vb, meta.PointCount, true);
            }
        }

        // Null Delay and Settings in the meta file are replaced with empty objects, so the DTO
        // never carries null for those two.
        return new GalbevelMeasurementDto
        {
            MeasurementId = meta.MeasurementId,
            DisplayName = meta.DisplayName,
            MeasurementType = meta.MeasurementType,
            MeasurementProfile = meta.MeasurementProfile,
            TimestampUtc = meta.TimestampUtc,
            FrequencyHz = freq,
            MagnitudeDb = mag,
            PhaseDeg = phase,
            Coherence01 = coh,
            ValidityMask = valid,
            SmoothingSetting = meta.SmoothingSetting,
            DisplayFloorDb = meta.DisplayFloorDb,
            DisplayCeilingDb = meta.DisplayCeilingDb,
            PolarityResult = meta.PolarityResult,
            Delay = meta.Delay ?? new GalbevelDelayMetadataDto(),
            Settings = meta.Settings ?? new GalbevelMeasurementSettingsDto(),
            SnapshotColorArgb = meta.SnapshotColorArgb,
            SnapshotVisibleDefault = meta.SnapshotVisibleDefault,
            SnapshotRole = meta.SnapshotRole
        };
    }

    /// <summary>
    /// Follows the same required-entry and PointCount rules as measurements. The difference is that
    /// the phase and raw-phase arrays have their own length, PhasePointCount, which can differ from
    /// PointCount.
    /// </summary>
    private static async Task<GalbevelSnapshotDto?> TryReadSnapshotAsync(ZipArchive zip, string id, CancellationToken ct)
    {
        var metaEntry = zip.GetEntry($"snapshots/{id}.meta.json");
        var freqEntry = zip.GetEntry($"snapshots/{id}.freq.bin");
        var magEntry = zip.GetEntry($"snapshots/{id}.mag.bin");
        if (metaEntry == null || freqEntry == null || magEntry == null)
            return null;
        var meta = await ReadJsonAsync<SnapshotMetaFile>(metaEntry, ct).ConfigureAwait(false);
        if (meta == null || meta.PointCount <= 0 || meta.PointCount > 2_000_000)
            return null;
        var freqBytes = await ReadEntryBytesAsync(freqEntry, ct).ConfigureAwait(false);
        var magBytes = await ReadEntryBytesAsync(magEntry, ct).ConfigureAwait(false);
        var freq = GalbevelMeasurementBinaryCodec.DecodeArray(freqBytes, meta.PointCount, true);
        var mag = GalbevelMeasurementBinaryCodec.DecodeArray(magBytes, meta.PointCount, true);
        GalbevelMeasurementPackageValidator.SanitizeFinite(freq, "Snapshot.FrequencyHz");
        GalbevelMeasurementPackageValidator.SanitizeFinite(mag, "Snapshot.MagnitudeDb");

        double[]? phaseFreq = null;
        double[]? phase = null;
        // Phase needs both the phasefreq and phase entries. If either one is missing, both stay
        // null, so the two arrays are always present or absent together.
        if (meta.PhasePointCount > 0)
        {
            var pfe = zip.GetEntry($"snapshots/{id}.phasefreq.bin");
            var pe = zip.GetEntry($"snapshots/{id}.phase.bin");
            if (pfe != null && pe != null)
            {
                var pfb = await ReadEntryBytesAsync(pfe, ct).ConfigureAwait(false);
                var pb = await ReadEntryBytesAsync(pe, ct).ConfigureAwait(false);
                phaseFreq = GalbevelMeasurementBinaryCodec.DecodeArray(pfb, meta.PhasePointCount, true);
                phase = GalbevelMeasurementBinaryCodec.DecodeArray(pb, meta.PhasePointCount, true);
                GalbevelMeasurementPackageValidator.SanitizeFinite(phaseFreq, "PhaseFrequencyHz");
                GalbevelMeasurementPackageValidator.SanitizeFinite(phase, "PhaseDeg");
            }
        }

        double[]? coh = null;
        if (meta.HasCoherence)
        {
            var ce = zip.GetEntry($"snapshots/{id}.coh.bin");
            if (ce != null)
            {
                var cb = await ReadEntryBytesAsync(ce, ct).ConfigureAwait(false);
                coh = GalbevelMeasurementBinaryCodec.DecodeArray(cb, meta.PointCount, true);
                GalbevelMeasurementPackageValidator.SanitizeFinite(coh, "Coherence01");
            }
        }

        double[]? rp = null;
        if (meta.HasRawPhase)
        {
            var re = zip.GetEntry($"snapshots/{id}.rawphase.bin");
            if (re != null)
            {
                var rb = await ReadEntryBytesAsync(re, ct).ConfigureAwait(false);
                // Raw phase uses PhasePointCount when it is positive and otherwise falls back to
                // PointCount. For example, PointCount 512 with PhasePointCount 0 decodes 512
                // values.
                var n = meta.PhasePointCount > 0 ? meta.PhasePointCount : meta.PointCount;
                rp = GalbevelMeasurementBinaryCodec.DecodeArray(rb, n, true);
                GalbevelMeasurementPackageValidator.SanitizeFinite(rp, "RawPhaseDeg");
            }
        }

        double[]? rf = null, rm = null;
        if (meta.HasRawMagnitude)
        {
            var rfe = zip.GetEntry($"snapshots/{id}.rawfreq.bin");
            var rme = zip.GetEntry($"snapshots/{id}.rawmag.bin");
            if (rfe != null && rme != null)
            {
                var rfb = await ReadEntryBytesAsync(rfe, ct).ConfigureAwait(false);
                var rmb = await ReadEntryBytesAsync(rme, ct).ConfigureAwait(false);
                // Only here is a decoding failure turned into a null return, which the caller
                // reports as missing snapshot arrays. Other decoding errors in this method
                // propagate as exceptions instead.
                int n = meta.PointCount;
                try
                {
                    rf = GalbevelMeasurementBinaryCodec.DecodeArray(rfb, n, true);
                    rm = GalbevelMeasurementBinaryCodec.DecodeArray(rmb, n, true);
                }
                catch { return null; }
            }
        }

        return new GalbevelSnapshotDto
        {
            SnapshotId = meta.SnapshotId,
            DisplayName = meta.DisplayName,
            TimestampUtc = meta.TimestampUtc,
            MeasurementType = meta.MeasurementType,
            MeasurementProfile = meta.MeasurementProfile,
            SnapshotRole = meta.SnapshotRole,
            ColorArgb = meta.ColorArgb,
            IsVisible = meta.IsVisible,
            MeasurementMode = meta.MeasurementMode,
            FrequencyHz = freq,
            MagnitudeDb = mag,
            PhaseFrequencyHz = phaseFreq,
            PhaseDeg = phase,
            Coherence01 = coh,
            RawPhaseDeg = rp,
            RawMagnitudeFrequencyHz = rf,
            RawMagnitudeDb = rm,
            PolarityResult = meta.PolarityResult,
            Correlation = meta.Correlation,
            Delay = meta.Delay ?? new GalbevelDelayMetadataDto(),
            SmoothingSetting = meta.SmoothingSetting,
            NoiseTfGenerationId = meta.NoiseTfGenerationId,
            NoiseTfSessionId = meta.NoiseTfSessionId,
            MicDigitalTrimDbAtCapture = meta.MicDigitalTrimDbAtCapture,
            RefDigitalTrimDbAtCapture = meta.RefDigitalTrimDbAtCapture,
            NoiseTfPhaseDisplayModeAtCapture = meta.NoiseTfPhaseDisplayModeAtCapture,
            NoiseTfLockedPhaseConventionAtCapture = meta.NoiseTfLockedPhaseConventionAtCapture
        };
    }

    /// <summary>
    /// Reads the whole entry and then deserializes it with the shared package options. Content over
    /// 8,388,608 bytes throws InvalidDataException instead of returning null, so the caller's catch
    /// turns it into a failure.
    /// </summary>
    private static async Task<T?> ReadJsonAsync<T>(ZipArchiveEntry entry, CancellationToken ct)
    {
        var bytes = await ReadEntryBytesAsync(entry, ct).ConfigureAwait(false);
        if (bytes.Length > 8_388_608)
            throw new InvalidDataException("JSON entry too large.");
        return JsonSerializer.Deserialize<T>(bytes, GalbevelMeasurementPackageJson.Options);
    }

    /// <summary>
    /// Buffers the whole decompressed entry in memory. The earlier 40 MiB declared-length check on
    /// each entry is what bounds this buffer.
    /// </summary>
    private static async Task<byte[]> ReadEntryBytesAsync(ZipArchiveEntry entry, CancellationToken ct)
    {
        await using var es = entry.Open();
        using var ms = new MemoryStream();
        await es.CopyToAsync(ms, ct).ConfigureAwait(false);
        return ms.ToArray();
    }

    /// <summary>
    /// Mirrors one element of the JSON array in attachments/index.json. Its property initializers
    /// supply the values used when a field is absent from the JSON.
    /// </summary>
    private sealed class AttachmentIndexEntry
    {
        public string AttachmentId { get; set; } = "";
        public string FileName { get; set; } = "";
        /// <summary>
        /// Because this default is not blank, an index record that omits ContentType overwrites the
        /// guessed type with image/png.
        /// </summary>
        public string ContentType { get; set; } = "image/png";
        public GalbevelAttachmentKind Kind { get; set; }
        public DateTime CreatedUtc { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public double DpiX { get; set; }
        public double DpiY { get; set; }
        public List<string>? RelatedMeasurementIds { get; set; }
        public List<string>? RelatedSnapshotIds { get; set; }
        public string? Sha256 { get; set; }
        public string? Caption { get; set; }
        public string? CaptureSource { get; set; }
    }

    /// <summary>
    /// Merges index metadata onto attachments already loaded; any error while reading or applying
    /// the index is swallowed. Records are matched by normalized file name, case-insensitively, and
    /// only the first attachment with that name is updated. Records that match nothing are ignored.
    /// </summary>
    private static async Task TryApplyAttachmentIndexAsync(ZipArchive zip, GalbevelMeasurementSessionDto session, CancellationToken ct)
    {
        var e = zip.GetEntry("attachments/index.json");
        if (e == null)
            return;
        try
        {
            var list = await ReadJsonAsync<List<AttachmentIndexEntry>>(e, ct).ConfigureAwait(false);
            if (list == null || list.Count == 0)
                return;
            foreach (var i in list)
            {
                if (string.IsNullOrWhiteSpace(i.FileName))
                    continue;
                var relative = NormalizeAttachmentRelativePath(i.FileName);
                var target = session.Attachments.FirstOrDefault(a => string.Equals(a.FileName, relative, StringComparison.OrdinalIgnoreCase));
                if (target != null)
                {
                    // Some fields keep the loaded value when the index value is blank, null or
                    // default: AttachmentId, ContentType, CreatedUtc, the related ID lists and
                    // Sha256. Kind, size, DPI, Caption and CaptureSource are always overwritten,
                    // even with zero or null.
                    target.AttachmentId = string.IsNullOrWhiteSpace(i.AttachmentId) ? target.AttachmentId : i.AttachmentId;
                    target.ContentType = string.IsNullOrWhiteSpace(i.ContentType) ? target.ContentType : i.ContentType;
                    target.Kind = i.Kind;
                    target.CreatedUtc = i.CreatedUtc == default ? target.CreatedUtc : i.CreatedUtc;
                    target.Width = i.Width;
                    target.Height = i.Height;
                    target.DpiX = i.DpiX;
                    target.DpiY = i.DpiY;
                    target.RelatedMeasurementIds = i.RelatedMeasurementIds ?? target.RelatedMeasurementIds;
                    target.RelatedSnapshotIds = i.RelatedSnapshotIds ?? target.RelatedSnapshotIds;
                    // A non-null Sha256 in the index replaces the hash computed from the
                    // attachment bytes.
                    target.Sha256 = i.Sha256 ?? target.Sha256;
                    target.Caption = i.Caption;
                    target.CaptureSource = i.CaptureSource;
                }
            }
        }
        catch { /* ignore optional index */ }
    }

    /// <summary>
    /// Treats null as an empty string, turns backslashes into forward slashes, trims whitespace and
    /// leading slashes, and strips one leading "attachments/" prefix, ignoring case. For example, "
    /// /Attachments\x.png" becomes "x.png". A blank result is skipped by the caller.
    /// </summary>
    private static string NormalizeAttachmentRelativePath(string name)
    {
        var n = (name ?? "").Replace('\\', '/').Trim().TrimStart('/');
        const string p = "attachments/";
        if (n.StartsWith(p, StringComparison.OrdinalIgnoreCase))
            n = n[p.Length..];
        return n;
    }

    /// <summary>
    /// Maps the extension, ignoring case, to a MIME type; an unknown or missing extension yields
    /// application/octet-stream.
    /// </summary>
    private static string GuessContentType(string fileName)
    {
        var ext = Path.GetExtension(fileName).ToLowerInvariant();
        return ext switch
        {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".webp" => "image/webp",
            ".gif" => "image/gif",
            _ => "application/octet-stream",
        };
    }

    /// <summary>
    /// Shape of measurements/{id}.meta.json. Its flags decide which optional binary entries are
    /// looked for, and PointCount sets the length of every decoded array.
    /// </summary>
    private sealed class MeasurementMetaFile
    {
        public string MeasurementId { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public GalbevelMeasurementTypeDto MeasurementType { get; set; }
        public GalbevelMeasurementProfileDto MeasurementProfile { get; set; }
        public DateTime TimestampUtc { get; set; }
        public int PointCount { get; set; }
        public bool HasPhase { get; set; }
        public bool HasCoherence { get; set; }
        public bool HasValidityMask { get; set; }
        public string? SmoothingSetting { get; set; }
        public double? DisplayFloorDb { get; set; }
        public double? DisplayCeilingDb { get; set; }
        public string? PolarityResult { get; set; }
        public GalbevelDelayMetadataDto? Delay { get; set; }
        public GalbevelMeasurementSettingsDto? Settings { get; set; }
        public uint? SnapshotColorArgb { get; set; }
        /// <summary>
        /// Defaults to true when the JSON omits the property.
        /// </summary>
        public bool SnapshotVisibleDefault { get; set; } = true;
        public GalbevelSnapshotRoleDto SnapshotRole { get; set; }
    }

    /// <summary>
    /// Shape of snapshots/{id}.meta.json. PhasePointCount greater than zero is what enables the
    /// phasefreq and phase entries, since no separate flag exists for them.
    /// </summary>
    private sealed class SnapshotMetaFile
    {
        public string SnapshotId { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public DateTime TimestampUtc { get; set; }
        public GalbevelMeasurementTypeDto MeasurementType { get; set; }
        public GalbevelMeasurementProfileDto MeasurementProfile { get; set; }
        public GalbevelSnapshotRoleDto SnapshotRole { get; set; }
        public uint ColorArgb { get; set; }
        public bool IsVisible { get; set; }
        public string? MeasurementMode { get; set; }
        public int PointCount { get; set; }
        public int PhasePointCount { get; set; }
        public bool HasCoherence { get; set; }
        public bool HasRawPhase { get; set; }
        public bool HasRawMagnitude { get; set; }
        public string? PolarityResult { get; set; }
        public double? Correlation { get; set; }
        public GalbevelDelayMetadataDto? Delay { get; set; }
        public string? SmoothingSetting { get; set; }
        public long? NoiseTfGenerationId { get; set; }
        public long? NoiseTfSessionId { get; set; }
        public double? MicDigitalTrimDbAtCapture { get; set; }
        public double? RefDigitalTrimDbAtCapture { get; set; }
        public string? NoiseTfPhaseDisplayModeAtCapture { get; set; }
        public string? NoiseTfLockedPhaseConventionAtCapture { get; set; }
    }
}
