/*
 * Routes an FIR export request through gating, format-specific writing and result reporting.
 * Execute rejects empty taps and, for official (non-lab) exports, a missing or unaccepted
 * verification key or a polarity block. It then marks the path with its route and dispatches on
 * the format. DALVEVO output goes through a tap layout, validation, bundle writing and a read-back
 * check that deletes the files when it fails. The text, CSV and WAV writers write the taps and
 * then a separate metadata sidecar.
 */
using System.Globalization;
using System.IO;
using System.Text;
using MineLix.Models;

namespace MineLix.Services.Analysis;

/// <summary>
/// Gates final exports, writes the requested format, and for DALVEVO verifies the written bundle.
/// </summary>
public static class FirGuardedExportService {
    /// <summary>
    /// IsLabPreview selects the lab route, which skips the verification and polarity gates.
    /// FinePhase and VerifyKey's fingerprint are read only on the official DALVEVO path. The lab
    /// status fields are read only on the lab DALVEVO path. PhaseStatus defaults to Failed when not
    /// set.
    /// </summary>
    public sealed class Request {
        public required double[] Taps { get; init; }

        public required PhaseZeroFirPlan Plan { get; init; }

        public required PhaseRegionBounds Region { get; init; }

        public required PhaseFirExportOptions Options { get; init; }

        public required string FilePath { get; init; }

        public required bool IsLabPreview { get; init; }

        public string? GateReason { get; init; }

        public FirOfficialVerifyState VerifyState { get; init; }

        public FirOfficialVerifyGateKey? VerifyKey { get; init; }

        public FirExportSafetyContext? SafetyContext { get; init; }

        public bool PhaseFailedLab { get; init; }

        public bool NearIdentityLab { get; init; }

        public AutoFirMagnitudeSafetyStatus MagnitudeStatus { get; init; }

        public AutoFirPhasePreviewStatus PhaseStatus { get; init; } = AutoFirPhasePreviewStatus.Failed;

        public FinePhaseViewState? FinePhase { get; init; }

        public FirLabRegionSource LabRegionSource { get; init; }

        public string? FinePhaseStatusLabel { get; init; }

        public string? ManualRegionWarning { get; init; }

        public bool DalvevoAllowAdvanced1024Taps { get; init; }

        public FirPhaseEffectVerificationReport PhaseEffectReport { get; init; }

        public bool StrongLabPhaseCorrection { get; init; }
    }

    /// <summary>
    /// Results built by Fail carry only the message, so paths are null and TapCount and
    /// SampleRateHz are 0.
    /// </summary>
    public sealed class Result {
        public required bool Success { get; init; }

        public required string Message { get; init; }

        public string? FilePath { get; init; }

        public string? SidecarPath { get; init; }

        public bool SidecarCreated { get; init; }

        public int TapCount { get; init; }

        public double SampleRateHz { get; init; }
    }

    public static Result Execute(Request request) {
        if (request.Taps.Length == 0) return Fail("Empty FIR taps.");

        if (!request.IsLabPreview) {
            // A null key always blocks. WriteDalvevo relies on this when it dereferences VerifyKey!
            // on the final path.
            if (request.VerifyKey is null
                || !FirOfficialVerifyGateHelper.AllowsOfficialExport(request.VerifyState, request.VerifyKey))
                return Fail("Official FIR locked: verification required.");

            string? polBlock = PolarityOfficialGateHelper.ResolveOfficialBlockReason(
                request.SafetyContext?.MeasuredPolarity,
                request.SafetyContext?.PolarityChangedSinceLastStable ?? false);
            if (polBlock is not null) return Fail(polBlock);
        }

        // Reaching this line on the official route means both gates passed, so official exports
        // are always marked verified.
        string finalPath = FirExportFilenameHelper.ApplyRouteMarker(
            request.FilePath,
            request.IsLabPreview,
            isOfficialVerified: !request.IsLabPreview);

        try {
            // Unrecognised formats fall back to the one-tap-per-line text writer. Exceptions
            // thrown while writing are returned as a failed Result with their message instead of
            // propagating.
            return request.Options.Format switch {
                PhaseFirExportFormat.DalvevoGalbevelFirHeaderless => WriteDalvevo(request, finalPath),
                PhaseFirExportFormat.FirCompatibleText => WriteTextFamily(request, finalPath, firCompatible: true),
                PhaseFirExportFormat.TxtOneTapPerLine => WriteTextFamily(request, finalPath, firCompatible: false),
                PhaseFirExportFormat.CsvIndexValue => WriteCsv(request, finalPath),
                PhaseFirExportFormat.WavMonoImpulse => WriteWav(request, finalPath),
                _ => WriteTextFamily(request, finalPath, firCompatible: false)
            };
        } catch (Exception ex) {
            return Fail(ex.Message);
        }
    }

    private static Result WriteDalvevo(Request request, string finalPath) {
        // The 1024-tap option is honoured only for lab exports. Official exports always use
        // ForDalvevoExport with a fixed profile id and one-column headerless format.
        bool advancedRequested = request.IsLabPreview && request.DalvevoAllowAdvanced1024Taps;
        // The identity impulse keeps the input length. The official branch below reads
        // request.Taps rather than source, so this swap affects only lab exports.
        double[] source = request.NearIdentityLab
            ? FirExportTapValidator.BuildCausalIdentityImpulse(
                request.Taps.Length > 0 ? request.Taps.Length : 512)
            : request.Taps;
        var prepared = request.IsLabPreview
            ? DalvevoFirExportTapPolicy.PrepareForLabExport(source, advancedRequested)
            : new DalvevoFirExportTapPolicy.PrepareResult(
                FirDalvevoTapLayout.ForDalvevoExport(request.Taps),
                request.Taps.Length,
                "DALVEVO_48K_512TAP",
                "HeaderlessOneColumn",
                UsedAdvanced1024: false);

        // The DALVEVO layout can still yield no coefficients, even though the input taps were
        // non-empty.
        if (prepared.Coefficients.Length == 0) return Fail("Empty FIR taps after DALVEVO layout.");

        DalvevoGalbevelFirExportFormat.ExportResult dalvevo;
        // Lab coefficients are checked against the phase-effect report and lab flags. Official
        // ones must pass the centered-tap check for the exported count, with a generic reason when
        // the validator gives none.
        if (request.IsLabPreview) {
            if (!FirExportTapValidator.TryValidateLabPhaseExport(
                    prepared.Coefficients,
                    request.PhaseEffectReport,
                    request.NearIdentityLab,
                    request.PhaseFailedLab,
                    out string? labBlock))
                return Fail(labBlock!);
        } else {
            var validation = FirExportTapValidator.ValidateDalvevoCenteredTaps(prepared.Coefficients, prepared.ExportedTapCount);
            if (!validation.IsValid)
                return Fail(validation.BlockReason ?? "FIR export blocked — generated taps are all zero / invalid.");
        }

        if (request.IsLabPreview) {
            // The lab bundle records the gate reason, defaulting to "Export locked.", the lab
            // status fields, and the tap count, profile and format chosen by the layout above.
            dalvevo = DalvevoGalbevelFirExportFormat.WriteLabPreviewBundle(
                prepared.Coefficients,
                request.Plan,
                finalPath,
                request.GateReason ?? "Export locked.",
                null,
                request.PhaseFailedLab,
                request.NearIdentityLab,
                request.PhaseStatus,
                request.MagnitudeStatus,
                request.SafetyContext?.MeasuredPolarity,
                request.LabRegionSource,
                request.FinePhaseStatusLabel,
                request.ManualRegionWarning,
                prepared.ExportedTapCount,
                prepared.DalvevoProfileId,
                prepared.FirFormat,
                request.PhaseEffectReport,
                request.StrongLabPhaseCorrection,
                true);
        } else {
            // The official bundle gets the verification state, the key's measurement fingerprint,
            // the fine-phase view and the measured polarity, but a null safety context.
            dalvevo = DalvevoGalbevelFirExportFormat.WriteOfficialVerifiedBundle(
                prepared.Coefficients,
                request.Plan,
                finalPath,
                request.VerifyState,
                request.VerifyKey!.MeasurementFingerprint,
                safetyContext: null,
                finePhase: request.FinePhase,
                measuredPolarity: request.SafetyContext?.MeasuredPolarity,
                writeEmbeddedInFirHeader: true);
        }

        return VerifyDalvevoWriteOrFail(dalvevo, request, prepared.ExportedTapCount);
    }

    private static Result VerifyDalvevoWriteOrFail(
        DalvevoGalbevelFirExportFormat.ExportResult dalvevo,
        Request request,
        int exportedTapCount) {
        // A failed write reports whatever paths the writer returned and the input tap count;
        // nothing is deleted.
        if (!dalvevo.Success) {
            return new Result {
                Success = false,
                Message = dalvevo.Message,
                FilePath = dalvevo.FirPath,
                SidecarPath = dalvevo.MetaPath,
                SidecarCreated = false,
                TapCount = request.Taps.Length,
                SampleRateHz = request.Plan.SampleRateHz
            };
        }

        string written = dalvevo.FirPath;
        string sidecar = dalvevo.MetaPath;
        // The expected tap count is passed only for lab exports; official exports pass null.
        var verify = FirLabExportPathHelper.VerifyDalvevoLabBundle(
            written,
            sidecar,
            request.IsLabPreview ? exportedTapCount : null);

        if (verify.Success) {
            // TapCount here is the exported count from the layout, which can differ from the input
            // length.
            return new Result {
                Success = true,
                Message = dalvevo.Message,
                FilePath = dalvevo.FirPath,
                SidecarPath = dalvevo.MetaPath,
                SidecarCreated = !string.IsNullOrWhiteSpace(dalvevo.MetaPath),
                TapCount = exportedTapCount,
                SampleRateHz = request.Plan.SampleRateHz
            };
        }

        // Both written files are deleted before the failure is reported, and that Result carries
        // no paths.
        FirLabExportPathHelper.TryDeleteIfExists(dalvevo.FirPath);
        FirLabExportPathHelper.TryDeleteIfExists(dalvevo.MetaPath);
        return Fail("Export verification failed: " + verify.FailureReason);
    }

    private static Result WriteTextFamily(Request request, string finalPath, bool firCompatible) {
        // Text formats never reach this method as DALVEVO, which WriteDalvevo handles, so the
        // sidecar is always written despite embeddedMeta being true.
        var headerLines = request.IsLabPreview
            ? FirExportSidecarMetadataWriter.BuildLabHeaderLines(request.GateReason)
            : FirExportSidecarMetadataWriter.BuildOfficialHeaderLines(request.VerifyState, request.VerifyKey);

        WriteTextWithHeader(request.Taps, finalPath, headerLines, firCompatible, request);
        string? sidecar = WriteSidecarIfNeeded(request, finalPath, embeddedMeta: true);
        return Success(finalPath, sidecar, request);
    }

    private static Result WriteCsv(Request request, string finalPath) {
        var headerLines = request.IsLabPreview
            ? FirExportSidecarMetadataWriter.BuildLabHeaderLines(request.GateReason)
            : FirExportSidecarMetadataWriter.BuildOfficialHeaderLines(request.VerifyState, request.VerifyKey);

        var sb = new StringBuilder();
        // Each header line that lacks '#' gets a "# " prefix ahead of the index,value header. G17
        // with the invariant culture keeps every value round-trippable and always uses '.' as the
        // decimal separator.
        foreach (string line in headerLines) sb.AppendLine(line.StartsWith('#') ? line : "# " + line);
        sb.AppendLine("index,value");
        for (int i = 0; i < request.Taps.Length; i++) sb.AppendLine(FormattableString.Invariant($"{i},{request.Taps[i]:G17}"));
        File.WriteAllText(finalPath, sb.ToString(), Encoding.UTF8);
        string? sidecar = WriteSidecarIfNeeded(request, finalPath, embeddedMeta: false);
        return Success(finalPath, sidecar, request);
    }

    private static Result WriteWav(Request request, string finalPath) {
        // PhaseFirExportService writes the WAV body from the options, region and plan, and the
        // metadata always goes to a sidecar.
        PhaseFirExportService.WriteFile(request.Taps, request.Options, request.Region, finalPath, request.Plan);
        string? sidecar = WriteSidecarIfNeeded(request, finalPath, embeddedMeta: false);
        return Success(finalPath, sidecar, request);
    }

    /// <summary>
    /// Writes lab or official metadata next to finalPath and returns the resolved sidecar path. It
    /// writes nothing and returns null only when metadata is embedded and the format is DALVEVO.
    /// </summary>
    private static string? WriteSidecarIfNeeded(Request request, string finalPath, bool embeddedMeta) {
        if (embeddedMeta && request.Options.Format == PhaseFirExportFormat.DalvevoGalbevelFirHeaderless)
            return null;

        if (request.IsLabPreview) {
            FirExportSidecarMetadataWriter.WriteLabSidecar(
                finalPath,
                request.Plan,
                request.Region,
                request.Options.Format,
                request.GateReason,
                request.SafetyContext);
        } else {
            FirExportSidecarMetadataWriter.WriteOfficialSidecar(
                finalPath,
                request.Plan,
                request.Region,
                request.Options.Format,
                request.VerifyState,
                request.VerifyKey,
                request.SafetyContext);
        }

        return FirExportSidecarMetadataWriter.ResolveSidecarPath(finalPath);
    }

    private static void WriteTextWithHeader(
        double[] taps,
        string path,
        IReadOnlyList<string> headerLines,
        bool firCompatible,
        Request request) {
        var sb = new StringBuilder();
        foreach (string line in headerLines)
            sb.AppendLine(line.StartsWith('#') ? line : "# " + line);

        if (firCompatible) {
            sb.AppendLine("# MineLix — FIR phase correction");
            // The sample rate comes from Options rather than Plan, and the region edges are
            // rounded to whole hertz.
            sb.AppendLine(FormattableString.Invariant($"# SampleRate={request.Options.SampleRateHz:0}"));
            sb.AppendLine(FormattableString.Invariant($"# Taps={taps.Length}"));
            sb.AppendLine(FormattableString.Invariant($"# Region={request.Region.LowHz:0}-{request.Region.HighHz:0} Hz"));
            sb.AppendLine("# Format: one tap per line");
        }

        for (int i = 0; i < taps.Length; i++)
            sb.AppendLine(taps[i].ToString("G17", CultureInfo.InvariantCulture));

        File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
    }

    /// <summary>
    /// For non-DALVEVO formats the tap count is the input length, unchanged by any layout.
    /// </summary>
    private static Result Success(string finalPath, string? sidecar, Request request) => new() {
        Success = true,
        Message = request.IsLabPreview ? "Lab FIR exported." : "Official verified FIR exported.",
        FilePath = finalPath,
        SidecarPath = sidecar,
        SidecarCreated = !string.IsNullOrWhiteSpace(sidecar),
        TapCount = request.Taps.Length,
        SampleRateHz = request.Plan.SampleRateHz
    };

    private static Result Fail(string message) => new() { Success = false, Message = message };
}
