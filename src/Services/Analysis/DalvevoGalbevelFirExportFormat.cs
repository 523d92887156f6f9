using System.Globalization;
using System.IO;
using System.Text;
using MineLix.Models;

namespace MineLix.Services.Analysis;

/// <summary>
/// DALVEVO Galbevel FIR bundle: a headerless one-column <c>.fir</c> (one tap per line, nothing
/// else) and its <c>.fir.meta.json</c> sidecar. Taps passed to the bundle writers are already in
/// the centred DALVEVO layout.
/// </summary>
public static class DalvevoGalbevelFirExportFormat
{
    public const string FirFileExtension = ".fir";

    /// <summary>
    /// Fixed-point with 12 decimals: a plain decimal on every line (the 32-bit DSP keeps about 7
    /// significant digits) and about 16 bytes a line, inside the size range that
    /// <see cref="DalvevoFirHeaderlessFileValidator"/> accepts.
    /// </summary>
    public const string TapNumberFormat = "0.000000000000";

    public sealed record ExportResult(bool Success, string Message, string FirPath, string MetaPath);

    public static string BuildDefaultFileName(string stem, double sampleRateHz, int taps) =>
        BuildName(stem, sampleRateHz, taps, string.Empty);

    public static string BuildLabPreviewFileName(string stem, double sampleRateHz, int taps) =>
        BuildName(stem, sampleRateHz, taps, FirExportFilenameHelper.LabNotOfficialMarker);

    public static string BuildPhaseFailedLabPreviewFileName(string stem, double sampleRateHz, int taps) =>
        BuildName(stem, sampleRateHz, taps, FirExportFilenameHelper.PhaseFailedLabMarker);

    public static string BuildLatencyTestOnlyFileName(string stem, double sampleRateHz, int taps) =>
        BuildName(stem, sampleRateHz, taps, FirExportFilenameHelper.LatencyTestMarker);

    /// <summary>Writes the taps as given, one per line, with no header, comment or blank line.</summary>
    public static void WriteHeaderlessFirFile(IReadOnlyList<double> taps, string firPath)
    {
        FirLabExportPathHelper.EnsureParentDirectoryExists(firPath);
        var sb = new StringBuilder(taps.Count * 18);
        foreach (double tap in taps)
            sb.Append(tap.ToString(TapNumberFormat, CultureInfo.InvariantCulture)).Append("\r\n");
        File.WriteAllText(firPath, sb.ToString(), new UTF8Encoding(false));
    }

    /// <summary>
    /// Unguarded bundle from builder taps: lays them out for DALVEVO and labels the bundle a lab
    /// preview, since no verify gate was passed.
    /// </summary>
    public static ExportResult WriteBundle(double[] taps, PhaseZeroFirPlan plan, string firPath)
    {
        var layout = FirDalvevoTapLayout.ForDalvevoExport(taps);
        return WriteLabPreviewBundle(
            layout,
            plan,
            firPath,
            "Export not routed through the FIR verify gate.",
            null,
            phaseFailedLab: false,
            nearIdentityLab: false,
            plan.PhasePreviewStatus,
            plan.MagnitudeSafetyStatus,
            measuredPolarity: null,
            FirLabRegionSource.SmartAutoSelected,
            finePhaseStatusLabel: null,
            manualRegionWarning: null,
            layout.Length,
            layout.Length == 512 ? "DALVEVO_48K_512TAP" : $"DALVEVO_48K_{layout.Length}TAP_ADVANCED",
            "HeaderlessOneColumn",
            phaseEffectReport: null,
            strongLabPhaseCorrection: false,
            writeEmbeddedInFirHeader: true);
    }

    /// <summary>
    /// Lab bundle. The sidecar's exportMode tells a latency test (identity impulse), a
    /// phase-failed lab file and a plain lab preview apart; none of them is official.
    /// With <paramref name="writeEmbeddedInFirHeader"/> false only the .fir is written.
    /// </summary>
    public static ExportResult WriteLabPreviewBundle(
        double[] coefficients,
        PhaseZeroFirPlan plan,
        string firPath,
        string gateReason,
        FirExportSafetyContext? safetyContext,
        bool phaseFailedLab,
        bool nearIdentityLab,
        AutoFirPhasePreviewStatus phaseStatus,
        AutoFirMagnitudeSafetyStatus magnitudeStatus,
        MeasuredPolarityReport? measuredPolarity,
        FirLabRegionSource regionSource,
        string? finePhaseStatusLabel,
        string? manualRegionWarning,
        int exportedTapCount,
        string dalvevoProfileId,
        string firFormat,
        FirPhaseEffectVerificationReport? phaseEffectReport,
        bool strongLabPhaseCorrection,
        bool writeEmbeddedInFirHeader)
    {
        var region = new PhaseRegionBounds(plan.RegionLowHz, plan.RegionHighHz);
        string exportMode = nearIdentityLab
            ? FirExportSidecarMetadataWriter.ExportModeLabLatencyTestOnly
            : phaseFailedLab
                ? FirExportSidecarMetadataWriter.ExportModeLabPhaseFailed
                : FirExportSidecarMetadataWriter.ExportModeLabPreview;

        return Write(coefficients, firPath, writeEmbeddedInFirHeader, "DALVEVO Galbevel Lab FIR exported.", () =>
        {
            var effect = ExportedFirEffectAnalyzer.AlignLabPreviewFirEffect(
                plan, phaseEffectReport, nearIdentityLab, phaseFailedLab, phaseStatus);
            var meta = FirExportSidecarMetadataWriter.BuildCommon(
                exportMode,
                official: false,
                plan,
                region,
                PhaseFirExportFormat.DalvevoGalbevelFirHeaderless.ToString(),
                exportedTapCount,
                effect,
                measuredPolarity ?? safetyContext?.MeasuredPolarity,
                safetyContext);
            meta["nearIdentity"] = nearIdentityLab || (bool)meta["nearIdentity"]!;
            meta["phaseFailedLab"] = phaseFailedLab;
            meta["gateReason"] = gateReason;
            meta["phasePreviewStatus"] = phaseStatus.ToString();
            meta["magnitudeSafetyStatus"] = magnitudeStatus.ToString();
            meta["regionSource"] = FirLabRegionSourceMeta.ToMetaString(regionSource);
            meta["finePhaseStatus"] = finePhaseStatusLabel ?? string.Empty;
            meta["manualRegionWarning"] = manualRegionWarning ?? string.Empty;
            meta["dalvevoProfileId"] = dalvevoProfileId;
            meta["firFormat"] = firFormat;
            meta["centerTapIndex"] = FirDalvevoTapLayout.ResolveCenterTapIndex(coefficients.Length);
            meta["strongLabPhaseCorrection"] = strongLabPhaseCorrection;
            if (phaseEffectReport is not null)
            {
                meta["phaseEffect"] = new
                {
                    EffectType = phaseEffectReport.EffectType.ToString(),
                    phaseEffectReport.BeforeMedianAbsPhaseDeg,
                    phaseEffectReport.ActualFirCorrectionMedianDeg,
                    phaseEffectReport.AfterMedianAbsPhaseDeg,
                    phaseEffectReport.ImprovementDeg
                };
            }

            return meta;
        });
    }

    /// <summary>Official bundle after Verify PASS; the sidecar records the verification.</summary>
    public static ExportResult WriteOfficialVerifiedBundle(
        double[] coefficients,
        PhaseZeroFirPlan plan,
        string firPath,
        FirOfficialVerifyState verifyState,
        string measurementFingerprint,
        FirExportSafetyContext? safetyContext = null,
        FinePhaseViewState? finePhase = null,
        MeasuredPolarityReport? measuredPolarity = null,
        bool writeEmbeddedInFirHeader = true)
    {
        var region = new PhaseRegionBounds(plan.RegionLowHz, plan.RegionHighHz);
        return Write(coefficients, firPath, writeEmbeddedInFirHeader, "DALVEVO Galbevel official verified FIR exported.", () =>
        {
            var effect = FirPhaseEffectReportAdapter.FromVerification(
                plan,
                FirPhaseEffectVerifier.Verify(plan, region, plan.TargetPhaseDegrees));
            var meta = FirExportSidecarMetadataWriter.BuildCommon(
                FirExportSidecarMetadataWriter.ExportModeOfficialVerified,
                official: true,
                plan,
                region,
                PhaseFirExportFormat.DalvevoGalbevelFirHeaderless.ToString(),
                coefficients.Length,
                effect,
                measuredPolarity ?? safetyContext?.MeasuredPolarity,
                safetyContext);
            meta["centerTapIndex"] = FirDalvevoTapLayout.ResolveCenterTapIndex(coefficients.Length);
            FirExportSidecarMetadataWriter.AddVerify(meta, verifyState, measurementFingerprint);
            if (finePhase is { IsFineEnabled: true })
            {
                meta["finePhase"] = new
                {
                    finePhase.IsFineTrusted,
                    finePhase.DelayUsedMs,
                    finePhase.FineBandLowHz,
                    finePhase.FineBandHighHz,
                    finePhase.FineResidualRmsDeg
                };
            }

            return meta;
        });
    }

    private static ExportResult Write(
        double[] coefficients,
        string firPath,
        bool writeMeta,
        string successMessage,
        Func<Dictionary<string, object?>> buildMeta)
    {
        string metaPath = writeMeta ? FirExportSidecarMetadataWriter.ResolveSidecarPath(firPath) : string.Empty;
        if (coefficients.Length == 0)
            return new ExportResult(false, "Empty FIR taps.", firPath, metaPath);
        try
        {
            WriteHeaderlessFirFile(coefficients, firPath);
            if (writeMeta)
                FirExportSidecarMetadataWriter.WriteJson(metaPath, buildMeta());
            return new ExportResult(true, successMessage, firPath, metaPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return new ExportResult(false, $"DALVEVO FIR export failed: {ex.Message}", firPath, metaPath);
        }
    }

    private static string BuildName(string stem, double sampleRateHz, int taps, string marker) =>
        string.Create(CultureInfo.InvariantCulture,
            $"{stem}_DALVEVO_Galbevel_{(int)Math.Round(sampleRateHz / 1000.0)}k_{taps}taps{marker}{FirFileExtension}");
}
