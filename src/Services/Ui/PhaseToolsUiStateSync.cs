/*
 * Projects one snapshot of measurement, analysis and busy flags onto a PhaseToolsUiState, so every
 * enable flag, text line and status badge comes from the same Input. Apply first works out shared
 * conditions: export permission, low alignment correlation and trust. It then sets action flags
 * through FirVerifyActionGate, formats the region, delay, mode and coherence lines, and picks a
 * status badge by precedence. Only the target is written and nothing is kept between calls, so
 * Apply must be run again whenever any input changes.
 */
using MineLix.Models;
using MineLix.Services.Analysis;
using MineLix.Services.Measurement;

namespace MineLix.Services.Ui;

public static class PhaseToolsUiStateSync
{
    /// <summary>
    /// Immutable snapshot of everything Apply reads; Trust, Result, Analysis and Bounds may be
    /// null, and each has its own fallback below.
    /// </summary>
    public sealed record Input(
        bool HasMeasurement,
        bool HasRegion,
        bool IsMeasuring,
        bool IsPhaseToolsBusy,
        bool HasActiveFinePreview,
        bool CanUndoAppliedFine,
        bool HasPhaseChart,
        bool IsFirVerifyRunning,
        PhaseRegionTrustResult? Trust,
        SweepMeasurementResult? Result,
        PhaseRegionAnalysisResult? Analysis,
        double DisplayDelayMs,
        PhaseRegionBounds? Bounds,
        DelayLockMode DelayMode,
        bool SmartDelayLockActive);

    public static void Apply(PhaseToolsUiState target, Input input)
    {
        var trust = input.Trust;
        var canExport = trust?.CanExportFir == true;
        // A missing result gives correlation 0, but IsLowCorr is still false unless HasMeasurement
        // is true.
        var corr = input.Result?.AlignmentCorrelation ?? 0;
        var isLowCorr = input.HasMeasurement && AlignmentCorrelationSemantics.IsDelayStrengthBelow(corr, 0.75);
        // Only Excellent or Good quality counts as trusted; null trust or any other quality gives
        // false.
        var isTrusted = input.HasMeasurement && trust != null &&
                        trust.Quality is PhaseRegionQuality.Excellent or PhaseRegionQuality.Good;

        target.HasMeasurement = input.HasMeasurement;
        target.HasRegion = input.HasRegion;
        target.IsMeasuring = input.IsMeasuring;
        target.IsTrusted = isTrusted;
        target.IsLowCorr = isLowCorr;

        // Shared readiness for auto phase, auto FIR, export and restore; CanPolarity below ignores
        // IsPhaseToolsBusy.
        var analysisUiReady = input.HasMeasurement && input.HasPhaseChart &&
                              !input.IsMeasuring && !input.IsPhaseToolsBusy;
        target.CanAutoPhase = FirVerifyActionGate.CanRunAutoPhase(
            input.IsFirVerifyRunning,
            analysisUiReady && (input.HasRegion || input.HasMeasurement));
        target.CanAutoFir = FirVerifyActionGate.CanRunAutoFir(
            input.IsFirVerifyRunning,
            analysisUiReady && (input.HasRegion || input.HasMeasurement));
        target.CanAutoFirExport = FirVerifyActionGate.CanExportFir(
            input.IsFirVerifyRunning,
            analysisUiReady && canExport);
        // Restore needs either a live fine preview or an applied fine result that can still be
        // undone.
        target.CanRestore = analysisUiReady && (input.HasActiveFinePreview || input.CanUndoAppliedFine);
        target.CanPolarity = input.HasMeasurement && input.HasPhaseChart && !input.IsMeasuring;

        var bounds = input.Bounds;
        if (bounds != null && bounds.IsValid)
        {
            // Example: LowHz 20 and HighHz 12500 give "20 Hz → 12.5 kHz", while HighHz 800 gives
            // "20 Hz → 800 Hz".
            target.RegionLine = bounds.HighHz >= 1000
                ? $"{bounds.LowHz:0} Hz → {bounds.HighHz / 1000.0:0.##} kHz"
                : $"{bounds.LowHz:0} Hz → {bounds.HighHz:0} Hz";
        }
        else
        {
            target.RegionLine = "— Hz → — Hz";
        }

        target.DelayLine = input.HasMeasurement
            ? $"{input.DisplayDelayMs:0.###} ms"
            : "—";

        target.ModeLine = PhaseToolsStatusHelper.FormatDelayModeLabel(
            input.DelayMode, input.SmartDelayLockActive);

        // A null Analysis or a NaN or infinite coherence shows a dash; a coherence of 0.934 shows
        // "93%".
        target.CohLine = input.Analysis is { AvgCoherence: var coh } && double.IsFinite(coh)
            ? $"{coh * 100:0}%"
            : "—";

        // Badge precedence is measuring, then no measurement, then busy, so a first measurement in
        // progress shows MEASURING rather than IDLE.
        if (input.IsMeasuring)
        {
            target.StatusBadge = "MEASURING";
            target.StatusTooltip = "Measurement in progress — Phase Tools paused.";
        }
        else if (!input.HasMeasurement)
        {
            target.StatusBadge = "IDLE";
            target.StatusTooltip = "Run Measure with Magnitude + Phase to enable Phase Tools.";
        }
        else if (input.IsPhaseToolsBusy)
        {
            target.StatusBadge = "BUSY";
            target.StatusTooltip = "Phase analysis running…";
        }
        else
        {
            // The detailed evaluation runs only when a measurement exists and neither measuring
            // nor phase analysis is running.
            var status = PhaseToolsStatusHelper.Evaluate(
                input.Result,
                trust,
                input.DelayMode,
                input.SmartDelayLockActive,
                input.HasActiveFinePreview,
                canExport,
                input.Analysis?.AvgCoherence);
            target.StatusBadge = status.BadgeText;
            target.StatusTooltip = status.Tooltip;
        }

        target.PanelOpacity = input.IsMeasuring ? 0.72 : 1.0;
    }
}
