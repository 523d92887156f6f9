/*
 * Writes one measurement session as a ZIP package of JSON metadata and binary arrays, built in a
 * temporary file that is then moved over the target path. WriteAsync stamps the session manifest,
 * then writes the project, device, calibration and notes entries, each measurement, each snapshot,
 * the attachments and their index, and the manifest last. Every entry except the manifest goes
 * through WriteBytesEntryAsync, which checks the path and size and adds a SHA-256 record to a
 * shared list. The manifest holds that list, so it can only be written after every other entry.
 * The caller's session object is changed along the way: its manifest, attachment file names and
 * missing attachment hashes are filled in.
 */
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MineLix.Models.MeasurementPackage;

namespace MineLix.Services.MeasurementPackage;

/// <summary>
/// Ghi package .titanmeasure (ZIP + JSON + binary float64-LE).
/// Entry stream-style; manifest luôn ghi cuối vì checksum các entry đã biết khi tạo.
/// </summary>
public static class GalbevelMeasurementPackageWriter
{
    /// <summary>
    /// Package extension; the two filter strings below use the "description|pattern" format of file
    /// dialog filters, one Vietnamese and one English.
    /// </summary>
    public const string FileExtension = ".titanmeasure";
    public const string FileFilterVi = "Tệp đo Galbevel (*.titanmeasure)|*.titanmeasure";
    public const string FileFilterEn = "Galbevel Measurement File (*.titanmeasure)|*.titanmeasure";

    /// <summary>
    /// Reports progress in the range 0 to 0.99 while entries are written and reports 1 only after
    /// the finished package has been moved into place. On any failure, including cancellation, the
    /// temp file is deleted and the original exception is rethrown, so the target path is never
    /// left half written.
    /// </summary>
    public static async Task WriteAsync(
        string filePath,
        GalbevelMeasurementSessionDto session,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        ArgumentNullException.ThrowIfNull(session);

        // A bare file name has no directory part and yields an empty result, so nothing is created
        // for it.
        var dir = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        // The package is built beside the target under a ".tmp" suffix; if a file already exists
        // there, FileMode.Create truncates it.
        var tempPath = filePath + ".tmp";

        try
        {
            // leaveOpen keeps the file stream open when the archive is disposed. The archive
            // writes its central directory on dispose, and the inner using ends before the outer
            // one, so the ZIP is complete before the stream is flushed and closed.
            await using (var fs = new FileStream(tempPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None, 65536, true))
            using (var zip = new ZipArchive(fs, ZipArchiveMode.Create, leaveOpen: true))
            {
                // Collects path, SHA-256 and byte length for each written entry; it becomes the
                // manifest's entry list.
                var entries = new List<GalbevelPackageEntryChecksum>();
                var step = 0;
                // Progress denominator: fixed steps plus one per measurement, snapshot and
                // attachment; Math.Max guards against division by zero.
                var totalSteps = 7 + session.Measurements.Count + session.Snapshots.Count + session.Attachments.Count;
                // Progress is capped at 0.99 so that 1 is reported only after the move succeeds.
                void AdvanceProgress()
                {
                    step++;
                    progress?.Report(Math.Clamp(step / (double)Math.Max(1, totalSteps), 0, 0.99));
                }

                // Creates a manifest if the session has none, then overwrites its format, version
                // and content fields on the caller's object.
                session.Manifest ??= new GalbevelMeasurementPackageManifest();
                session.Manifest.FormatName = "Galbevel Measurement Package";
                session.Manifest.SchemaVersion = 1;
                session.Manifest.ChecksumVersion = 1;
                session.Manifest.MinimumReaderVersion = "2.2.0";
                session.Manifest.CreatedUtc = DateTime.UtcNow;
                session.Manifest.ArrayPrecision = "float64-le";
                session.Manifest.Compression = "deflate";
                // The ID lists are taken from the session collections before any entry is written,
                // in the same order the entries are written below.
                session.Manifest.MeasurementIds = session.Measurements.Select(m => m.MeasurementId).ToList();
                session.Manifest.SnapshotIds = session.Snapshots.Select(s => s.SnapshotId).ToList();
                session.Manifest.HasProject = true;
                session.Manifest.HasDevice = true;
                session.Manifest.HasCalibration = true;
                session.Manifest.RevisionCount = session.Revisions.Count;

                await WriteJsonEntryAsync(zip, "project.json", session.Project, entries, cancellationToken).ConfigureAwait(false);
                AdvanceProgress();
                await WriteJsonEntryAsync(zip, "device.json", session.Device, entries, cancellationToken).ConfigureAwait(false);
                AdvanceProgress();
                await WriteJsonEntryAsync(zip, "calibration.json", session.Calibration, entries, cancellationToken).ConfigureAwait(false);
                AdvanceProgress();
                await WriteJsonEntryAsync(zip, "notes/technician-notes.json", session.Revisions, entries, cancellationToken).ConfigureAwait(false);
                AdvanceProgress();

                foreach (var m in session.Measurements)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    await WriteMeasurementAsync(zip, m, entries, cancellationToken).ConfigureAwait(false);
                    AdvanceProgress();
                }

                foreach (var s in session.Snapshots)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    await WriteSnapshotAsync(zip, s, entries, cancellationToken).ConfigureAwait(false);
                    AdvanceProgress();
                }

                // Case-insensitive so that names differing only by case, such as "A.png" and
                // "a.png", still get distinct entry paths.
                var usedAttachmentPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var att in session.Attachments)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // The cleaned name is made unique among those already used in this package,
                    // then stored back on the attachment so the index and manifest record the real
                    // entry name.
                    var rel = UniqueAttachmentPath(AttachmentRelativePath(att.FileName), usedAttachmentPaths);
                    var path = "attachments/" + rel;
                    att.FileName = rel;
                    // A hash is filled in only when none is set and there is data; an attachment
                    // with an existing Sha256 value keeps it as given.
                    if (string.IsNullOrWhiteSpace(att.Sha256) && att.Data is { Length: > 0 })
                        att.Sha256 = GalbevelMeasurementChecksumService.Sha256Hex(att.Data);
                    await WriteBytesEntryAsync(zip, path, att.Data, entries, cancellationToken).ConfigureAwait(false);
                    AdvanceProgress();
                }

                // The index is built after the loop so that it sees the renamed FileName and any
                // computed Sha256 values.
                var attIndex = session.Attachments.Select(a => new GalbevelAttachmentIndexEntry
                {
                    AttachmentId = a.AttachmentId,
                    FileName = a.FileName,
                    ContentType = a.ContentType,
                    Kind = a.Kind,
                    CreatedUtc = a.CreatedUtc,
                    Width = a.Width,
                    Height = a.Height,
                    DpiX = a.DpiX,
                    DpiY = a.DpiY,
                    RelatedMeasurementIds = a.RelatedMeasurementIds,
                    RelatedSnapshotIds = a.RelatedSnapshotIds,
                    Sha256 = a.Sha256,
                    Caption = a.Caption,
                    CaptureSource = a.CaptureSource
                }).ToList();
                await WriteJsonEntryAsync(zip, "attachments/index.json", attIndex, entries, cancellationToken).ConfigureAwait(false);
                AdvanceProgress();

                // AttachmentNames and Entries must be set before the manifest is serialized below;
                // the manifest is passed a null list, so it records no checksum for itself.
                session.Manifest.AttachmentNames = session.Attachments.Select(a => a.FileName).ToList();
                session.Manifest.Entries = entries;
                await WriteJsonEntryAsync(zip, "manifest.json", session.Manifest, entries: null, cancellationToken).ConfigureAwait(false);
                AdvanceProgress();
            }

            // File.Move with the overwrite flag replaces an existing package in one step. The
            // target is touched only after the temp file has been fully written and closed.
            File.Move(tempPath, filePath, overwrite: true);
            // Reached only after the move, so listeners see 1 only for a package that is in place.
            progress?.Report(1);
        }
        catch
        {
            try
            {
                // Cleanup errors are swallowed so that the exception from the write, not one from
                // deleting, reaches the caller.
                if (File.Exists(tempPath))
                    File.Delete(tempPath);
            }
            catch
            {
                // ignored
            }

            // Rethrows the original exception with its stack trace unchanged.
            throw;
        }
    }

    /// <summary>
    /// Validates the arrays and then writes one JSON meta entry plus binary entries for frequency
    /// and magnitude, and for phase, coherence and validity mask when present. Any validator
    /// exception aborts the whole package through the catch in WriteAsync.
    /// </summary>
    private static async Task WriteMeasurementAsync(
        ZipArchive zip,
        GalbevelMeasurementDto m,
        List<GalbevelPackageEntryChecksum> entries,
        CancellationToken ct)
    {
        // The finite checks run before the length checks, and both run before any entry for this
        // measurement is created.
        GalbevelMeasurementPackageValidator.SanitizeFinite(m.FrequencyHz, nameof(m.FrequencyHz));
        GalbevelMeasurementPackageValidator.SanitizeFinite(m.MagnitudeDb, nameof(m.MagnitudeDb));
        GalbevelMeasurementPackageValidator.RequireSameLength(m.FrequencyHz, m.MagnitudeDb, "Frequency/Magnitude");

        // Phase and coherence are checked only when they are not null; they are validated against
        // the frequency array, which sets the point count.
        if (m.PhaseDeg is { } ph)
        {
            GalbevelMeasurementPackageValidator.SanitizeFinite(ph, nameof(m.PhaseDeg));
            GalbevelMeasurementPackageValidator.RequireSameLength(m.FrequencyHz, ph, "Frequency/Phase");
        }

        if (m.Coherence01 is { } coh)
        {
            GalbevelMeasurementPackageValidator.SanitizeFinite(coh, nameof(m.Coherence01));
            GalbevelMeasurementPackageValidator.RequireSameLength(m.FrequencyHz, coh, "Frequency/Coherence");
        }

        // The Has* flags use the same non-empty test as the conditional writes below, so a flag is
        // true exactly when its .bin entry exists.
        var meta = new MeasurementMetaFile
        {
            MeasurementId = m.MeasurementId,
            DisplayName = m.DisplayName,
            MeasurementType = m.MeasurementType,
            MeasurementProfile = m.MeasurementProfile,
            TimestampUtc = m.TimestampUtc,
            PointCount = m.FrequencyHz.Length,
            HasPhase = m.PhaseDeg is { Length: > 0 },
            HasCoherence = m.Coherence01 is { Length: > 0 },
            HasValidityMask = m.ValidityMask is { Length: > 0 },
            SmoothingSetting = m.SmoothingSetting,
            DisplayFloorDb = m.DisplayFloorDb,
            DisplayCeilingDb = m.DisplayCeilingDb,
            PolarityResult = m.PolarityResult,
            Delay = m.Delay,
            Settings = m.Settings,
            SnapshotColorArgb = m.SnapshotColorArgb,
            SnapshotVisibleDefault = m.SnapshotVisibleDefault,
            SnapshotRole = m.SnapshotRole
        };

        // The measurement ID goes into the entry names unchanged; WriteBytesEntryAsync rejects the
        // name if IsSafeZipEntryName fails for it.
        var id = m.MeasurementId;
        await WriteJsonEntryAsync(zip, $"measurements/{id}.meta.json", meta, entries, ct).ConfigureAwait(false);
        await WriteBytesEntryAsync(zip, $"measurements/{id}.freq.bin", GalbevelMeasurementBinaryCodec.EncodeArray(m.FrequencyHz), entries, ct).ConfigureAwait(false);
        await WriteBytesEntryAsync(zip, $"measurements/{id}.mag.bin", GalbevelMeasurementBinaryCodec.EncodeArray(m.MagnitudeDb), entries, ct).ConfigureAwait(false);
        if (m.PhaseDeg is { Length: > 0 } phase)
            await WriteBytesEntryAsync(zip, $"measurements/{id}.phase.bin", GalbevelMeasurementBinaryCodec.EncodeArray(phase), entries, ct).ConfigureAwait(false);
        if (m.Coherence01 is { Length: > 0 } coherence)
            await WriteBytesEntryAsync(zip, $"measurements/{id}.coh.bin", GalbevelMeasurementBinaryCodec.EncodeArray(coherence), entries, ct).ConfigureAwait(false);
        if (m.ValidityMask is { Length: > 0 } vm)
            await WriteBytesEntryAsync(zip, $"measurements/{id}.valid.bin", GalbevelMeasurementBinaryCodec.EncodeBoolMask(vm), entries, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Like WriteMeasurementAsync, but snapshots can carry a separate phase frequency axis and raw
    /// phase and raw magnitude arrays. Only frequency and magnitude are checked for finite values
    /// and matching length here.
    /// </summary>
    private static async Task WriteSnapshotAsync(
        ZipArchive zip,
        GalbevelSnapshotDto s,
        List<GalbevelPackageEntryChecksum> entries,
        CancellationToken ct)
    {
        GalbevelMeasurementPackageValidator.SanitizeFinite(s.FrequencyHz, "Snapshot.FrequencyHz");
        GalbevelMeasurementPackageValidator.SanitizeFinite(s.MagnitudeDb, "Snapshot.MagnitudeDb");
        GalbevelMeasurementPackageValidator.RequireSameLength(s.FrequencyHz, s.MagnitudeDb, "Snapshot Frequency/Magnitude");

        var meta = new SnapshotMetaFile
        {
            SnapshotId = s.SnapshotId,
            DisplayName = s.DisplayName,
            TimestampUtc = s.TimestampUtc,
            MeasurementType = s.MeasurementType,
            MeasurementProfile = s.MeasurementProfile ?? GalbevelMeasurementProfileDto.Unknown,
            SnapshotRole = s.SnapshotRole,
            ColorArgb = s.ColorArgb,
            IsVisible = s.IsVisible,
            MeasurementMode = s.MeasurementMode,
            PointCount = s.FrequencyHz.Length,
            PhasePointCount = s.PhaseDeg?.Length ?? 0,
            HasCoherence = s.Coherence01 is { Length: > 0 },
            HasRawPhase = s.RawPhaseDeg is { Length: > 0 },
            HasRawMagnitude = s.RawMagnitudeDb is { Length: > 0 } && s.RawMagnitudeFrequencyHz is { Length: > 0 },
            PolarityResult = s.PolarityResult,
            Correlation = s.Correlation,
            Delay = s.Delay,
            SmoothingSetting = s.SmoothingSetting,
            NoiseTfGenerationId = s.NoiseTfGenerationId,
            NoiseTfSessionId = s.NoiseTfSessionId,
            MicDigitalTrimDbAtCapture = s.MicDigitalTrimDbAtCapture,
            RefDigitalTrimDbAtCapture = s.RefDigitalTrimDbAtCapture,
            NoiseTfPhaseDisplayModeAtCapture = s.NoiseTfPhaseDisplayModeAtCapture,
            NoiseTfLockedPhaseConventionAtCapture = s.NoiseTfLockedPhaseConventionAtCapture
        };

        var id = s.SnapshotId;
        await WriteJsonEntryAsync(zip, $"snapshots/{id}.meta.json", meta, entries, ct).ConfigureAwait(false);
        await WriteBytesEntryAsync(zip, $"snapshots/{id}.freq.bin", GalbevelMeasurementBinaryCodec.EncodeArray(s.FrequencyHz), entries, ct).ConfigureAwait(false);
        await WriteBytesEntryAsync(zip, $"snapshots/{id}.mag.bin", GalbevelMeasurementBinaryCodec.EncodeArray(s.MagnitudeDb), entries, ct).ConfigureAwait(false);

        if (s.PhaseDeg is { Length: > 0 } ph)
        {
            // Falls back to the main frequency axis when no phase axis is given, so a phasefreq
            // entry is always written alongside a phase entry.
            var phFreq = s.PhaseFrequencyHz is { Length: > 0 } fph ? fph : s.FrequencyHz;
            await WriteBytesEntryAsync(zip, $"snapshots/{id}.phasefreq.bin", GalbevelMeasurementBinaryCodec.EncodeArray(phFreq), entries, ct).ConfigureAwait(false);
            await WriteBytesEntryAsync(zip, $"snapshots/{id}.phase.bin", GalbevelMeasurementBinaryCodec.EncodeArray(ph), entries, ct).ConfigureAwait(false);
        }

        if (s.Coherence01 is { Length: > 0 } coh)
            await WriteBytesEntryAsync(zip, $"snapshots/{id}.coh.bin", GalbevelMeasurementBinaryCodec.EncodeArray(coh), entries, ct).ConfigureAwait(false);

        if (s.RawPhaseDeg is { Length: > 0 } rph)
            await WriteBytesEntryAsync(zip, $"snapshots/{id}.rawphase.bin", GalbevelMeasurementBinaryCodec.EncodeArray(rph), entries, ct).ConfigureAwait(false);

        if (s.RawMagnitudeDb is { Length: > 0 } rm)
        {
            // Raw magnitude without its own frequency array is skipped entirely; neither rawfreq
            // nor rawmag is written.
            if (s.RawMagnitudeFrequencyHz is { Length: > 0 } rf)
            {
                await WriteBytesEntryAsync(zip, $"snapshots/{id}.rawfreq.bin", GalbevelMeasurementBinaryCodec.EncodeArray(rf), entries, ct).ConfigureAwait(false);
                await WriteBytesEntryAsync(zip, $"snapshots/{id}.rawmag.bin", GalbevelMeasurementBinaryCodec.EncodeArray(rm), entries, ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Serializes with the package's shared JSON options to UTF-8 bytes, so the recorded checksum
    /// covers exactly the bytes stored in the entry.
    /// </summary>
    private static async Task WriteJsonEntryAsync<T>(ZipArchive zip, string path, T value, List<GalbevelPackageEntryChecksum>? entries, CancellationToken ct)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value, GalbevelMeasurementPackageJson.Options);
        await WriteBytesEntryAsync(zip, path, bytes, entries, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Creates one deflate entry and writes the data in one call. Passing a null list writes the
    /// entry without a checksum record, which is how the manifest is stored.
    /// </summary>
    private static async Task WriteBytesEntryAsync(
        ZipArchive zip,
        string path,
        byte[] data,
        List<GalbevelPackageEntryChecksum>? entries,
        CancellationToken ct)
    {
        // Both checks run before CreateEntry, so a rejected path or oversized payload never leaves
        // an entry in the archive.
        if (!GalbevelMeasurementPackageValidator.IsSafeZipEntryName(path))
            throw new InvalidOperationException("Unsafe package path: " + path);
        // The limit applies to the uncompressed bytes: 40 × 1024 × 1024 = 41,943,040 bytes; one
        // byte more throws.
        if (data.Length > 40L * 1024 * 1024)
            throw new InvalidOperationException("Entry too large: " + path);

        var entry = zip.CreateEntry(path, CompressionLevel.Optimal);
        await using (var stream = entry.Open())
        {
            await stream.WriteAsync(data, ct).ConfigureAwait(false);
        }

        // Backslashes are turned into forward slashes for the recorded path, and the hash and
        // length are taken from the uncompressed data.
        entries?.Add(new GalbevelPackageEntryChecksum
        {
            Path = path.Replace('\\', '/'),
            Sha256 = GalbevelMeasurementChecksumService.Sha256Hex(data),
            ByteLength = data.Length
        });
    }

    /// <summary>Đường dẫn tương đối dưới <c>attachments/</c> (thư mục con được giữ nguyên; không vượt .. / abs).</summary>
    private static string AttachmentRelativePath(string? name)
    {
        // Normalizes to forward slashes and strips leading slashes and one "attachments/" prefix.
        // For example "\attachments\..\x/y.png" becomes "../x/y.png", the ".." segment is dropped,
        // and the result is "x/y.png".
        var raw = (name ?? "").Replace('\\', '/').Trim().TrimStart('/');
        if (raw.StartsWith("attachments/", StringComparison.OrdinalIgnoreCase))
            raw = raw["attachments/".Length..];

        // Removing empty and whitespace-only segments collapses "a//b" and "a/ /b" to "a/b".
        var segments = raw.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var safe = new List<string>(segments.Length);
        foreach (var seg in segments)
        {
            if (seg is "." or "..")
                continue;
            safe.Add(SanitizeFileName(seg));
        }

        // A null, empty or all-dot name such as "../.." falls back to "attachment.bin".
        if (safe.Count == 0)
            return "attachment.bin";
        return string.Join('/', safe);
    }

    /// <summary>
    /// Adds the first unused candidate to the set and returns it. For "img/photo.png" already used,
    /// it tries "img/photo-2.png", then "-3", and so on, inserting before the last dot of the
    /// file-name part.
    /// </summary>
    private static string UniqueAttachmentPath(string rel, HashSet<string> used)
    {
        var candidate = rel;
        var slash = rel.LastIndexOf('/');
        var dot = rel.LastIndexOf('.');
        // A dot that starts the file name or sits in a folder name is not treated as an extension:
        // ".hidden" becomes ".hidden-2" and "dir.v1/readme" becomes "dir.v1/readme-2".
        if (dot <= slash + 1)
            dot = rel.Length;
        for (var n = 2; !used.Add(candidate); n++)
            candidate = rel[..dot] + "-" + n + rel[dot..];
        return candidate;
    }

    private static string SanitizeFileName(string name)
    {
        // The set of invalid characters comes from the running platform, so the same name can be
        // changed differently on different operating systems.
        var invalid = Path.GetInvalidFileNameChars();
        var sb = new StringBuilder(name.Length);
        foreach (var c in name)
            sb.Append(Array.IndexOf(invalid, c) >= 0 ? '_' : c);
        var s = sb.ToString().Trim();
        // A segment that is empty after trimming falls back to "attachment.bin".
        return string.IsNullOrEmpty(s) ? "attachment.bin" : s;
    }

    /// <summary>
    /// The shape of each measurements/{id}.meta.json entry; the arrays themselves are stored in the
    /// separate .bin entries.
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
        public GalbevelDelayMetadataDto Delay { get; set; } = new();
        public GalbevelMeasurementSettingsDto Settings { get; set; } = new();
        public uint? SnapshotColorArgb { get; set; }
        public bool SnapshotVisibleDefault { get; set; } = true;
        public GalbevelSnapshotRoleDto SnapshotRole { get; set; }
    }

    /// <summary>
    /// The shape of each snapshots/{id}.meta.json entry, including the capture-time trim and phase
    /// settings copied from the snapshot.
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
        public GalbevelDelayMetadataDto Delay { get; set; } = new();
        public string? SmoothingSetting { get; set; }
        public long? NoiseTfGenerationId { get; set; }
        public long? NoiseTfSessionId { get; set; }
        public double? MicDigitalTrimDbAtCapture { get; set; }
        public double? RefDigitalTrimDbAtCapture { get; set; }
        public string? NoiseTfPhaseDisplayModeAtCapture { get; set; }
        public string? NoiseTfLockedPhaseConventionAtCapture { get; set; }
    }

    /// <summary>
    /// The shape of each item in attachments/index.json; FileName is the path relative to
    /// "attachments/" after renaming.
    /// </summary>
    private sealed class GalbevelAttachmentIndexEntry
    {
        public string AttachmentId { get; set; } = "";
        public string FileName { get; set; } = "";
        public string ContentType { get; set; } = "image/png";
        public GalbevelAttachmentKind Kind { get; set; }
        public DateTime CreatedUtc { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public double DpiX { get; set; }
        public double DpiY { get; set; }
        public List<string> RelatedMeasurementIds { get; set; } = new();
        public List<string> RelatedSnapshotIds { get; set; } = new();
        public string? Sha256 { get; set; }
        public string? Caption { get; set; }
        public string? CaptureSource { get; set; }
    }
}
