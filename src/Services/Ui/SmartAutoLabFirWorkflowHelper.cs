/*
 * Decides whether the Auto Lab FIR workflow may run from a sweep measurement, and builds the
 * status and prompt texts shown to the operator. EvaluateLabWorkflowGate checks a GateInput in a
 * fixed order and returns the first block message that applies, and BuildDetailedSnapshot reuses
 * that result for diagnostics. ResolveEffectiveGateTier tries a persisted tier first, then a fresh
 * DSP gate evaluation, then IsCurrentSweepLabEligible. That method tries the full lab-pass check,
 * then IsOperatorInsertedDelayLabEligible, then its own checks. Every member is static and no
 * state is shared between calls.
 */
using MineLix.Models;
using MineLix.Services.Measurement;

namespace MineLix.Services.Ui;

/// <summary>
/// Smart Audio Assistant measurement-to-FIR state machine helpers.
/// </summary>
public static class SmartAutoLabFirWorkflowHelper
{
    /// <summary>
    /// BuildReadyStatusMessage appends this to the ready text, and the delay prompt carries a
    /// similar locked notice.
    /// </summary>
    public const string OfficialLockedSuffix = "Official DALVEVO locked until OfficialPass + Verify PASS.";
    public const string NoMeasurementMessage = "Auto Lab FIR blocked: no sweep measurement.";
    public const string DspPathBlockedMessage = "Auto Lab FIR blocked: DSP path not LabPass.";
    public const string BlockedInsertDelayFirst = "Auto Lab FIR blocked: insert delay first.";
    public const string BlockedNoSafeRegion = "Auto Lab FIR blocked: no safe region found.";
    public const string BlockedPolarityUnknown = "Auto Lab FIR blocked: polarity unknown.";
    public const string BlockedFirBuildFailed = "Auto Lab FIR blocked: FIR build failed.";
    public const string BlockedPhaseToolsBusy = "Auto Lab FIR blocked: phase tools busy.";
    public const string WaitingForPhaseToolsMessage = "Auto Lab FIR waiting for phase tools to finish...";
    public const string PhaseToolsStillRebuildingMessage = "Phase tools still rebuilding — wait or cancel.";
    public const string PhaseToolsTimeoutRecoveredMessage = "Recovered phase tools busy timeout — retry Auto FIR.";
    public const string BlockedMeasuring = "Auto Lab FIR blocked: measurement in progress.";
    public const string CancelledDelayNotInserted = "Auto Lab FIR cancelled — delay not inserted.";
    public const string CancelledNoFileSaved = "Auto Lab FIR cancelled — no file saved.";

    /// <summary>
    /// EvaluateLabWorkflowGate does not read IsDspOfficialPass, GateTier or DelayCandidateMs.
    /// BuildDetailedSnapshot copies GateTier and DelayCandidateMs into the snapshot as they are.
    /// </summary>
    public sealed record GateInput(
        bool HasMeasurement,
        bool IsDspLabPass,
        bool IsDspOfficialPass,
        MeasurementFirGateTier GateTier,
        MeasuredDelayLockTrust DelayLockTrust,
        bool CanInsertDelay,
        bool DelayInserted,
        double AlignmentCorrelation,
        bool IsPhaseToolsBusy,
        bool IsMeasuring,
        bool PolarityKnown,
        bool OverlayPolarityKnown = false,
        double? DelayCandidateMs = null);

    /// <summary>
    /// EvaluateLabWorkflowGate pairs Allowed false with a non-null reason and Allowed true with a
    /// null reason.
    /// </summary>
    public sealed record GateResult(bool Allowed, string? BlockReason);

    /// <summary>
    /// Diagnostic snapshot of each Lab FIR gate factor for recovery UI.
    /// </summary>
    public sealed record DetailedGateSnapshot(
        bool Allowed,
        string? BlockReason,
        MeasurementFirGateTier GateTier,
        double? DelayCandidateMs,
        bool DelayInserted,
        double CorrelationSigned,
        double CorrelationAbs,
        bool PolarityKnown,
        MeasuredPolarityKind? PolarityKind,
        bool CanRun);

    /// <summary>
    /// Builds a detailed snapshot for diagnostics using the same rules as
    /// <see cref="EvaluateLabWorkflowGate"/>.
    /// </summary>
    public static DetailedGateSnapshot BuildDetailedSnapshot(GateInput input, MeasuredPolarityKind? polarityKind = null)
    {
        var gate = EvaluateLabWorkflowGate(input);
        var corrSigned = input.AlignmentCorrelation;
        // The signed value is kept next to the absolute one, so the snapshot still shows an
        // inverted correlation.
        var corrAbs = AlignmentCorrelationSemantics.Abs(corrSigned);
        // CanRun is set from the same gate result as Allowed, so the two fields always match.
        return new DetailedGateSnapshot(
            Allowed: gate.Allowed,
            BlockReason: gate.BlockReason,
            GateTier: input.GateTier,
            DelayCandidateMs: input.DelayCandidateMs,
            DelayInserted: input.DelayInserted,
            CorrelationSigned: corrSigned,
            CorrelationAbs: corrAbs,
            PolarityKnown: input.PolarityKnown,
            PolarityKind: polarityKind,
            CanRun: gate.Allowed);
    }

    /// <summary>
    /// The checks run in order and the first one that fails wins. For example, if phase tools are
    /// busy and there is also no measurement, the result is BlockedPhaseToolsBusy.
    /// </summary>
    public static GateResult EvaluateLabWorkflowGate(GateInput input)
    {
        if (input.IsPhaseToolsBusy)
            return new GateResult(false, BlockedPhaseToolsBusy);
        if (input.IsMeasuring)
            return new GateResult(false, BlockedMeasuring);
        if (!input.HasMeasurement)
            return new GateResult(false, NoMeasurementMessage);
        if (!input.PolarityKnown)
        {
            // False is passed because this branch only runs when polarity is unknown. A null
            // reason from the helper falls back to BlockedPolarityUnknown.
            var polarityReason = MeasurementPolarityGateHelper.ResolveLabPolarityBlockReason(
                polarityKnownForGate: false,
                overlayPolarityKnown: input.OverlayPolarityKnown);
            return new GateResult(false, polarityReason ?? BlockedPolarityUnknown);
        }

        if (!input.IsDspLabPass)
            return new GateResult(false, DspPathBlockedMessage);

        // The delay block needs all four conditions together. If the correlation is trusted, or a
        // delay lock exists, or a delay is already inserted, or one can still be inserted, the
        // gate passes.
        if (!DelayTrustPolicy.IsDelayTrustedForTf(input.AlignmentCorrelation)
            && input.DelayLockTrust == MeasuredDelayLockTrust.NotMeasured
            && !input.DelayInserted
            && !input.CanInsertDelay)
        {
            return new GateResult(false, BlockedInsertDelayFirst);
        }

        return new GateResult(true, null);
    }

    /// <summary>
    /// Trusted fine phase is enough on its own. Otherwise the build needs a DSP lab pass and active
    /// fine phase, plus either a measured delay lock or a trusted correlation.
    /// </summary>
    public static bool CanProceedToLabFirBuild(
        bool isFinePhaseTrusted,
        bool isFinePhaseActive,
        bool isDspLabPass,
        double alignmentCorrelation,
        MeasuredDelayLockTrust delayLockTrust) =>
        isFinePhaseTrusted
        || (isDspLabPass
            && isFinePhaseActive
            && (delayLockTrust != MeasuredDelayLockTrust.NotMeasured
                || DelayTrustPolicy.IsDelayTrustedForTf(alignmentCorrelation)));

    /// <summary>
    /// A null, NaN, infinite, zero or negative candidate never prompts. A candidate of 1.5 ms
    /// prompts only if no lock exists, no delay was inserted and the correlation is trusted.
    /// </summary>
    public static bool ShouldPromptDelayInsert(
        MeasuredDelayLockTrust delayLockTrust,
        bool delayInserted,
        double? delayCandidateMs,
        double alignmentCorrelation) =>
        delayLockTrust == MeasuredDelayLockTrust.NotMeasured
        && !delayInserted
        && delayCandidateMs is { } candidateMs
        && double.IsFinite(candidateMs)
        && candidateMs > 0
        && DelayTrustPolicy.IsDelayTrustedForTf(alignmentCorrelation);

    /// <summary>
    /// Either an inserted delay or any lock trust other than NotMeasured is enough.
    /// </summary>
    public static bool IsDelayReadyForLabRegionSelection(
        MeasuredDelayLockTrust delayLockTrust,
        bool delayInserted) =>
        delayInserted || delayLockTrust != MeasuredDelayLockTrust.NotMeasured;

    /// <summary>
    /// The invariant culture keeps the decimal point fixed, and "0.##" trims trailing zeros: 2.456
    /// gives "2.46" and 3 gives "3".
    /// </summary>
    public static string BuildDelayInsertPrompt(double delayMs) =>
        string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"Use measured delay {delayMs:0.##} ms for Lab FIR?\n\nOfficial DALVEVO export stays locked.");

    public static string BuildReadyStatusMessage(
        double lowHz,
        double highHz,
        double correlation,
        double delayMs)
    {
        // The high edge alone picks the unit for both ends. For example, 800 and 2500 give
        // "0.8–2.5 kHz", while 200 and 900 give "200–900 Hz". The band text uses the current
        // culture before it is placed into the invariant message.
        var band = highHz >= 1000
            ? $"{lowHz / 1000:0.0}–{highHz / 1000:0.0} kHz"
            : $"{lowHz:0}–{highHz:0} Hz";
        return string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"Auto Lab FIR ready — region {band}, delay strength {AlignmentCorrelationSemantics.FormatAbs(correlation)}, delay {delayMs:0.##} ms. {OfficialLockedSuffix}");
    }

    /// <summary>
    /// Applies the same kHz/Hz rule as the band text in BuildReadyStatusMessage.
    /// </summary>
    public static string FormatRegionBandLabel(PhaseRegionBounds bounds) =>
        bounds.HighHz >= 1000
            ? $"{bounds.LowHz / 1000:0.0}–{bounds.HighHz / 1000:0.0} kHz"
            : $"{bounds.LowHz:0}–{bounds.HighHz:0} Hz";

    /// <summary>
    /// Operator used Insert Measured Delay but forced status rebuild hasn't finished yet.
    /// Require real alignment/magnitude evidence before allowing Lab FIR (never official).
    /// </summary>
    public static bool IsOperatorInsertedDelayLabEligible(
        SweepMeasurementResult result,
        double alignmentCorrelation,
        SweepCorrelationDiagnostics? diagnostics,
        MeasuredDelayLockTrust operatorDelayTrust,
        bool isAcousticTf = false,
        MeasuredPolarityReport? cachedPolarityReport = null)
    {
        // Only ManualInserted or Verified trust continues. NotMeasured and any other value return
        // false.
        if (operatorDelayTrust is not (MeasuredDelayLockTrust.ManualInserted or MeasuredDelayLockTrust.Verified))
            return false;
        // The correlation passes if it is either trusted for TF or meets delay strength at the 0.7
        // threshold.
        if (!DelayTrustPolicy.IsDelayTrustedForTf(alignmentCorrelation)
            && !AlignmentCorrelationSemantics.IsDelayStrengthPass(alignmentCorrelation, 0.7))
            return false;
        if (!MeasurementPolarityGateHelper.IsKnownForFirGate(
                result,
                isAcousticTf,
                alignmentCorrelation,
                cachedPolarityReport))
            return false;
        // RMS levels at or below 1e-9 on either channel are treated as no signal.
        if (result.RefRmsLinear <= 1e-9 || result.MicRmsLinear <= 1e-9)
            return false;
        // Responses with fewer than 32 frequency points are rejected.
        if (result.FrequenciesHz.Length < 32)
            return false;
        // Clipping is checked only when diagnostics exist and succeeded, and only for peaks that
        // are finite. Null or failed diagnostics skip this check.
        if (diagnostics is { Success: true }
            && ((double.IsFinite(diagnostics.RefPeakDbfs) && MeasurementLevelTrustHelper.IsClip(diagnostics.RefPeakDbfs))
                || (double.IsFinite(diagnostics.MicPeakDbfs) && MeasurementLevelTrustHelper.IsClip(diagnostics.MicPeakDbfs))))
        {
            return false;
        }

        return true;
    }

    public static bool IsCurrentSweepLabEligible(
        SweepMeasurementResult? result,
        ExternalTfAnalysisMetrics? metrics,
        SweepCorrelationDiagnostics? diagnostics,
        MeasuredDelayLockTrust operatorDelayTrust,
        bool isAcousticTf = false,
        MeasuredPolarityReport? cachedPolarityReport = null)
    {
        // A missing sweep can never be lab eligible.
        if (result is null) return false;

        // A full DSP lab pass returns early, before the weaker checks below run.
        if (metrics is not null
            && diagnostics is { Success: true }
            && DspPathValidationHelper.IsLabPass(result, metrics, diagnostics, operatorDelayTrust))
        {
            return true;
        }

        // The correlation at the forced delay is preferred, and the sweep's own correlation is
        // used only when there are no metrics.
        var corrAtForced = metrics?.AlignmentCorrelationAtForcedDelay ?? result.AlignmentCorrelation;
        if (IsOperatorInsertedDelayLabEligible(
                result,
                corrAtForced,
                diagnostics,
                operatorDelayTrust,
                isAcousticTf,
                cachedPolarityReport))
        {
            return true;
        }

        // With NotMeasured trust, only a TF-trusted correlation passes here. With any other trust,
        // a 0.7 delay strength is also enough.
        if (!DelayTrustPolicy.IsDelayTrustedForTf(corrAtForced)
            && (operatorDelayTrust == MeasuredDelayLockTrust.NotMeasured
                || !AlignmentCorrelationSemantics.IsDelayStrengthPass(corrAtForced, 0.7)))
        {
            return false;
        }

        if (!MeasurementPolarityGateHelper.IsKnownForFirGate(result, isAcousticTf, corrAtForced, cachedPolarityReport))
            return false;
        if (result.RefRmsLinear <= 1e-9 || result.MicRmsLinear <= 1e-9)
            return false;
        if (result.FrequenciesHz.Length < 32)
            return false;
        // Pre-deconvolution diagnostics can reject the sweep only when they succeeded. The out
        // reason is discarded.
        if (diagnostics is { Success: true }
            && !ExternalTfMeasurementService.MeetsPreDeconvDiagnostics(diagnostics, out _))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Resolves the tier in this order: a kept persisted tier, then a fresh LabPass/OfficialPass
    /// evaluation, then a LabPass upgrade from sweep eligibility, and otherwise the persisted tier.
    /// </summary>
    public static MeasurementFirGateTier ResolveEffectiveGateTier(
        MeasurementFirGateTier persistedTier,
        bool persistedDspLabPass,
        SweepMeasurementResult? result,
        ExternalTfAnalysisMetrics? metrics,
        SweepCorrelationDiagnostics? diagnostics,
        MeasuredDelayLockTrust operatorDelayTrust)
    {
        // A persisted lab-pass tier is kept as is unless it is Fail.
        if (persistedDspLabPass && persistedTier != MeasurementFirGateTier.Fail)
            return persistedTier;

        // A fresh evaluation counts only if it reaches LabPass or OfficialPass. A lower tier falls
        // through to the eligibility check.
        if (metrics is not null
            && diagnostics is { Success: true }
            && result is not null)
        {
            var evaluated = DspPathValidationHelper.EvaluateFirGate(result, metrics, diagnostics, operatorDelayTrust);
            if (evaluated.Tier is MeasurementFirGateTier.LabPass or MeasurementFirGateTier.OfficialPass)
                return evaluated.Tier;
        }

        // Polarity is checked here with the defaults: not acoustic TF and no cached report. If the
        // sweep is not eligible, the persisted tier is returned unchanged, which may be Fail.
        if (!IsCurrentSweepLabEligible(result, metrics, diagnostics, operatorDelayTrust))
            return persistedTier;

        // This fallback only raises the tier to LabPass, never to OfficialPass.
        return MeasurementFirGateTier.LabPass;
    }
}
