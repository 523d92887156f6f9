/*
 * Decides whether the phase region selected on a sweep measurement can be analyzed,
 * fine-previewed, fine-applied and exported as FIR, given the caller's level, clip and gate flags,
 * the region analysis, the delay mode and a separate region trust score. Evaluate gathers readable
 * block reasons and computes a severity flag. It then asks ResolveCanExportFir for an export gate
 * and BuildBanner for the banner text. EvaluateForAutoFirZero runs Evaluate again and rewrites the
 * export tooltip, or builds a single blocked reason. The level and clip helpers convert linear
 * peak and RMS values to dBFS and leave the thresholds to MeasurementLevelTrustHelper; no state is
 * kept between calls.
 */
using MineLix.Models;
using MineLix.Services.Measurement;

namespace MineLix.Services.Analysis;

/// <summary>FIR export trust for selected phase region (delay policy aware).</summary>
public static class PhaseRegionTrustValidator
{
    /// <summary>
    /// All inputs for one evaluation. The level, clip and gate flags are taken as given and only
    /// combined here. The trailing optional values default to no last trusted delay, manual delay
    /// not configured and smart lock inactive.
    /// </summary>
    public sealed record Input(
        SweepMeasurementResult Result,
        DelayLockMode DelayMode,
        PhaseRegionBounds? Bounds,
        PhaseRegionAnalysisResult? Analysis,
        ExternalTfAnalysisMetrics? ExternalMetrics,
        bool RefLevelOk,
        bool MicLevelOk,
        bool RefClip,
        bool MicClip,
        bool GateSuspected,
        bool UserAcknowledgedUntrusted,
        TrustedDelayState? LastTrustedDelay = null,
        bool ManualDelayConfigured = false,
        bool SmartDelayLockActive = false);

    /// <summary>
    /// A finite region average coherence below 0.70 adds a block reason, counts as severe, and
    /// shows up again as a locked-export reason; NaN coherence is skipped everywhere.
    /// </summary>
    public const double MinRegionCoherence = 0.70;
    /// <summary>
    /// Auto delay mode needs delay strength passing 0.75 to export; below it, Auto is blocked and
    /// severe.
    /// </summary>
    public const double MinAutoDelayCorrelation = 0.75;
    /// <summary>
    /// Used only with Auto mode for severity and as the floor for offering the untrusted
    /// acknowledgement.
    /// </summary>
    public const double AbsoluteMinCorrelation = 0.55;
    /// <summary>
    /// Only checked when the bounds are valid; a smaller SpanRatio adds the "too narrow" reason.
    /// </summary>
    public const double MinRegionSpanRatio = 1.2;
    /// <summary>
    /// Fewer points only adds a block reason; it does not enter the preview, apply or export gates
    /// here.
    /// </summary>
    public const int MinRegionPoints = 8;
    public const double MaxFineDelayCorrectionMs = 25.0;

    /// <summary>
    /// Chosen by BuildBanner when the result is severe and export was not granted through a smart
    /// or manual gate.
    /// </summary>
    public static readonly string UntrustedBanner =
        "Region untrusted: low correlation/coherence. Fix delay, bypass DSP dynamics, then re-measure.";
    public static readonly string ManualDelayExportBanner =
        "Manual delay trusted by user · FIR export allowed by region coherence.";
    public static readonly string SmartDelayExportBanner =
        "Smart delay lock active · FIR export allowed by region coherence.";

    public static PhaseRegionTrustResult Evaluate(Input input)
    {
        // The reasons in this list are for display and for the locked-export text only.
        // CanFineApply and CanExportFir are computed separately and never read it.
        var blocks = new List<string>();
        var bounds = input.Bounds;
        var analysis = input.Analysis;
        var r = input.Result;
        var corr = r.AlignmentCorrelation;
        var autoMode = input.DelayMode == DelayLockMode.Auto;
        var smartMode = input.DelayMode == DelayLockMode.SmartAuto;
        // The region score comes from the same input. Its IsRegionTrusted decides export in
        // ResolveCanExportFir, and its BlockReasons are merged below.
        var regionScore = RegionTrustScoreEvaluator.Evaluate(input);

        // Invalid or missing bounds give one reason, and the span check is skipped in that case.
        if (bounds == null || !bounds.IsValid)
            blocks.Add("No valid frequency region selected.");
        else if (bounds.SpanRatio < MinRegionSpanRatio)
            blocks.Add("Selected region too narrow.");
        if (analysis != null && analysis.PointCount < MinRegionPoints)
            blocks.Add("Too few points in selected region.");
        if (!input.RefLevelOk)
            blocks.Add("REF signal not OK.");
        if (!input.MicLevelOk)
            blocks.Add("MIC signal not OK.");
        if (input.RefClip || input.MicClip)
            blocks.Add("Clipping detected on REF or MIC.");
        if (input.GateSuspected)
            blocks.Add("Gate/dynamics suspected.");
        // This else-if chain adds at most one delay reason, chosen by mode. SmartAuto only
        // complains when the lock is off and strength is also below 0.75, so a strong correlation
        // without a lock adds no reason.
        if (autoMode && AlignmentCorrelationSemantics.IsDelayStrengthBelow(corr, MinAutoDelayCorrelation))
            blocks.Add($"Delay strength {AlignmentCorrelationSemantics.FormatAbs(corr)} < {MinAutoDelayCorrelation:0.00} (Auto Delay).");
        else if (input.DelayMode == DelayLockMode.Manual && !input.ManualDelayConfigured)
            blocks.Add("Manual delay not configured — enter delay and Apply.");
        else if (smartMode && !input.SmartDelayLockActive
                 && AlignmentCorrelationSemantics.IsDelayStrengthBelow(corr, MinAutoDelayCorrelation))
            blocks.Add("Smart Auto delay not locked — run Auto Phase or re-measure.");
        else if (input.DelayMode == DelayLockMode.HoldLastGood
                 && !RegionTrustScoreEvaluator.IsLastTrustedDelayUsable(input.LastTrustedDelay))
            blocks.Add("Hold Last Good delay missing or expired — re-measure or set Manual Delay.");

        // Coherence counts only when it is finite, so a NaN average adds no reason.
        if (analysis != null && double.IsFinite(analysis.AvgCoherence) && analysis.AvgCoherence < MinRegionCoherence)
            blocks.Add($"Region coherence {analysis.AvgCoherence:0.00} < {MinRegionCoherence:0.00}.");
        if (analysis?.UnwrapJumpSuspected == true)
            blocks.Add("Unwrap jump suspected in region.");

        // Region score reasons are appended after the local ones, and exact duplicate strings are
        // dropped.
        foreach (var reason in regionScore.BlockReasons)
        {
            if (!blocks.Contains(reason))
                blocks.Add(reason);
        }

        // Becomes CanAnalyze: a valid region plus at least one phase sample. Levels and clipping
        // do not affect it.
        var hasTrust = bounds != null && bounds.IsValid && r.PhaseRadians.Length > 0;
        // With no analysis, quality starts as Untrusted.
        var quality = analysis?.Quality ?? PhaseRegionQuality.Untrusted;
        var autoLowCorr = autoMode && AlignmentCorrelationSemantics.IsDelayStrengthBelow(corr, MinAutoDelayCorrelation);
        // Severe means any of: level failure, clipping, a suspected gate, an unwrap jump, low
        // finite coherence, or, in Auto mode, strength below 0.75 (this covers the 0.55 term too).
        var severeUntrusted = (autoMode && AlignmentCorrelationSemantics.IsDelayStrengthBelow(corr, AbsoluteMinCorrelation))
                              || input.RefClip
                              || input.MicClip
                              || input.GateSuspected
                              || !input.RefLevelOk
                              || !input.MicLevelOk
                              || analysis?.UnwrapJumpSuspected == true
                              || (analysis != null && double.IsFinite(analysis.AvgCoherence)
                                  && analysis.AvgCoherence < MinRegionCoherence)
                              || autoLowCorr;
        // With the smart lock active and the region trusted, severity is recomputed from the
        // level, clip, gate, unwrap and coherence terms only. It has no correlation term.
        if (smartMode && input.SmartDelayLockActive && regionScore.IsRegionTrusted)
        {
            severeUntrusted = input.RefClip || input.MicClip || input.GateSuspected || !input.RefLevelOk
                              || !input.MicLevelOk || analysis?.UnwrapJumpSuspected == true
                              || (analysis != null && double.IsFinite(analysis.AvgCoherence)
                                  && analysis.AvgCoherence < MinRegionCoherence);
        }
        // The same recomputation applies when a manual delay is configured and the region score is
        // trusted.
        if (input.DelayMode == DelayLockMode.Manual && input.ManualDelayConfigured && regionScore.IsRegionTrusted)
        {
            severeUntrusted = input.RefClip || input.MicClip || input.GateSuspected || !input.RefLevelOk
                              || !input.MicLevelOk || analysis?.UnwrapJumpSuspected == true
                              || (analysis != null && double.IsFinite(analysis.AvgCoherence)
                                  && analysis.AvgCoherence < MinRegionCoherence);
        }

        // Preview needs a valid region with phase data, an analysis, good levels and no clip or
        // gate. It ignores delay, coherence and correlation.
        var canFinePreview = hasTrust
                             && analysis != null
                             && bounds != null && bounds.IsValid
                             && input.RefLevelOk && input.MicLevelOk
                             && !input.RefClip && !input.MicClip && !input.GateSuspected;

        // Apply adds the severity check. For example, Auto mode at strength 0.60 can preview but
        // cannot apply.
        var canFineApply = canFinePreview
                           && !severeUntrusted;

        var gate = ResolveCanExportFir(input, regionScore, canFineApply, canFinePreview);
        // Quality is forced to Untrusted only when the result is severe and export was refused. A
        // severe result that still exports through the acknowledgement path keeps the analysis
        // quality.
        if (severeUntrusted && !gate.CanExport)
            quality = PhaseRegionQuality.Untrusted;

        var banner = BuildBanner(gate, severeUntrusted, quality, hasTrust);

        // The acknowledgement is offered only for severe results whose strength still passes 0.55.
        // For example, Auto at 0.65 is severe and asks for it, while Auto at 0.40 is severe with
        // no acknowledgement offered. The manual and smart warning flags mirror the gate's flags.
        return new PhaseRegionTrustResult
        {
            CanAnalyze = hasTrust,
            CanFinePreview = canFinePreview,
            CanFineApply = canFineApply,
            CanExportFir = gate.CanExport,
            Quality = quality,
            BannerMessage = banner,
            BlockReasons = blocks,
            RequiresUntrustedAcknowledgement = hasTrust && severeUntrusted
                                               && AlignmentCorrelationSemantics.IsDelayStrengthPass(corr, AbsoluteMinCorrelation),
            RegionTrust = regionScore,
            ExportAllowedViaManualDelay = gate.ExportViaManual,
            ExportRequiresManualDelayWarning = gate.ExportViaManual,
            ExportAllowedViaSmartLock = gate.ExportViaSmart,
            ExportRequiresSmartLockWarning = gate.ExportViaSmart,
            ExportTooltip = gate.ExportWarning
        };
    }

    /// <summary>
    /// Uses the official thresholds, not the lab ones.
    /// </summary>
    public static bool IsRefMicLevelOk(SweepMeasurementResult result)
        => IsRefMicLevelOfficialOk(result);

    /// <summary>Official REF/MIC level gate (dBFS).</summary>
    public static bool IsRefMicLevelOfficialOk(SweepMeasurementResult result)
    {
        // Each linear value becomes dBFS first, and both REF and MIC must pass for true.
        double refPeak = LinearToDbfs(result.RefPeakLinear);
        double refRms = LinearToDbfs(result.RefRmsLinear);
        double micPeak = LinearToDbfs(result.MicPeakLinear);
        double micRms = LinearToDbfs(result.MicRmsLinear);
        return MeasurementLevelTrustHelper.IsLevelOkForTrusted(refPeak, refRms)
               && MeasurementLevelTrustHelper.IsLevelOkForTrusted(micPeak, micRms);
    }

    /// <summary>Lab REF/MIC level gate (dBFS).</summary>
    public static bool IsRefMicLevelLabOk(SweepMeasurementResult result)
    {
        // Same conversion as the official gate, checked against the lab thresholds instead.
        double refPeak = LinearToDbfs(result.RefPeakLinear);
        double refRms = LinearToDbfs(result.RefRmsLinear);
        double micPeak = LinearToDbfs(result.MicPeakLinear);
        double micRms = LinearToDbfs(result.MicRmsLinear);
        return MeasurementLevelTrustHelper.IsLevelOkForLab(refPeak, refRms)
               && MeasurementLevelTrustHelper.IsLevelOkForLab(micPeak, micRms);
    }

    public static bool IsRefMicLevelLabOk(
        SweepCorrelationDiagnostics? diagnostics,
        SweepMeasurementResult result)
    {
        // The diagnostics' dBFS values are used only after a successful run with finite peaks; the
        // RMS values are passed through without a finiteness check.
        if (diagnostics is { Success: true }
            && double.IsFinite(diagnostics.RefPeakDbfs)
            && double.IsFinite(diagnostics.MicPeakDbfs))
        {
            return MeasurementLevelTrustHelper.IsLevelLabOk(
                diagnostics.RefPeakDbfs,
                diagnostics.RefRmsDbfs,
                diagnostics.MicPeakDbfs,
                diagnostics.MicRmsDbfs);
        }

        // Otherwise the lab check falls back to the linear levels stored on the measurement.
        return IsRefMicLevelLabOk(result);
    }

    public static bool IsClipDetected(SweepMeasurementResult result)
    {
        // Clipping is judged from peak levels only; RMS is not used.
        double refPeak = LinearToDbfs(result.RefPeakLinear);
        double micPeak = LinearToDbfs(result.MicPeakLinear);
        return MeasurementLevelTrustHelper.IsClip(refPeak)
               || MeasurementLevelTrustHelper.IsClip(micPeak);
    }

    private static double LinearToDbfs(double linear)
    {
        // The negated comparison also catches zero, negative values and NaN, which all map to
        // negative infinity.
        if (!(linear > 1e-12))
            return double.NegativeInfinity;

        // For example, 0.5 gives about -6.02 dBFS and 1.0 gives 0 dBFS.
        return 20.0 * Math.Log10(linear);
    }

    /// <summary>
    /// Decides export in this order: the acknowledgement override, then the region-trust
    /// requirement, then the first matching arm of the delay-mode switch.
    /// </summary>
    private static ExportGate ResolveCanExportFir(
        Input input,
        RegionTrustScore regionScore,
        bool canFineApply,
        bool canFinePreview)
    {
        var corr = input.Result.AlignmentCorrelation;
        // Once the user has acknowledged, export is allowed regardless of region trust, delay mode
        // or correlation, as long as the preview conditions hold. Neither the manual nor the smart
        // flag is set on this path.
        if (input.UserAcknowledgedUntrusted && canFinePreview
            && input.Analysis != null
            && !input.RefClip && !input.MicClip
            && !input.GateSuspected && input.RefLevelOk && input.MicLevelOk)
        {
            return new ExportGate(true, false, false, "Lab untrusted export — debug only.");
        }

        // Without acknowledgement, an untrusted region score always blocks, with an empty tooltip.
        if (!regionScore.IsRegionTrusted)
        {
            return new ExportGate(false, false, false, string.Empty);
        }

        // Auto needs passing strength and no severity (canFineApply); the other modes need only
        // canFinePreview plus their delay condition. Only Manual sets ExportViaManual and only
        // SmartAuto sets ExportViaSmart, which drive the banners and warning flags. Manual that
        // fails preview shows up to three region score reasons.
        return input.DelayMode switch
        {
            DelayLockMode.Auto when AlignmentCorrelationSemantics.IsDelayStrengthPass(corr, MinAutoDelayCorrelation)
                                    && canFineApply =>
                new ExportGate(true, false, false, "Region trusted. FIR export available."),
            DelayLockMode.Auto =>
                new ExportGate(
                    false,
                    false,
                    false,
                    $"Correlation {corr:0.00}. Use Smart Auto or Manual Delay in More."),
            DelayLockMode.SmartAuto when input.SmartDelayLockActive && canFinePreview =>
                new ExportGate(
                    true,
                    false,
                    true,
                    $"Smart delay lock active. Region coherence {regionScore.AvgCoherence * 100:0}%. FIR export allowed."),
            DelayLockMode.SmartAuto =>
                new ExportGate(false, false, false, "Smart Auto delay not locked yet."),
            DelayLockMode.Manual when !input.ManualDelayConfigured =>
                new ExportGate(false, false, false, "Enter manual delay and Apply before export."),
            DelayLockMode.Manual when canFinePreview =>
                new ExportGate(
                    true,
                    true,
                    false,
                    $"Manual delay active. Region coherence {regionScore.AvgCoherence * 100:0}%. FIR export allowed."),
            DelayLockMode.Manual =>
                new ExportGate(
                    false,
                    false,
                    false,
                    string.Join(" ", regionScore.BlockReasons.Take(3))),
            DelayLockMode.HoldLastGood when RegionTrustScoreEvaluator.IsLastTrustedDelayUsable(
                                                input.LastTrustedDelay)
                                            && canFinePreview =>
                new ExportGate(true, false, false, "Hold Last Good delay active. Region trusted for FIR export."),
            DelayLockMode.HoldLastGood =>
                new ExportGate(false, false, false, "Hold Last Good delay missing or expired."),
            _ => new ExportGate(false, false, false, string.Empty)
        };
    }

    /// <summary>
    /// The first match wins: smart export, manual export, severe, Warning quality, ready, then the
    /// selection prompt. So a severe result overrides a Warning quality, and a non-severe result
    /// that cannot export falls to the prompt.
    /// </summary>
    private static string BuildBanner(ExportGate exportGate, bool severeUntrusted, PhaseRegionQuality quality, bool canAnalyze)
    {
        if (exportGate.ExportViaSmart && exportGate.CanExport)
            return SmartDelayExportBanner;
        if (exportGate.ExportViaManual && exportGate.CanExport)
            return ManualDelayExportBanner;
        if (severeUntrusted)
            return UntrustedBanner;
        if (quality == PhaseRegionQuality.Warning)
            return "Region warning — review slope/coherence before export.";
        if (canAnalyze && exportGate.CanExport)
            return "Region ready — analyze / fine / export when trusted.";
        return "Select a frequency region on the phase chart.";
    }

    /// <summary>AUTO FIR trust derived from the base region trust.</summary>
    public static PhaseAutoFirTrustResult EvaluateForAutoFirZero(Input input)
    {
        // Runs the full region evaluation, then adapts its outcome for the AUTO FIR view.
        var baseTrust = Evaluate(input);

        // Works out equal to CanAnalyze, since that already requires valid bounds.
        var autoFirCanPreview = baseTrust.CanAnalyze && input.Bounds != null && input.Bounds.IsValid;
        var autoFirCanExport = baseTrust.CanExportFir;
        var autoFirExportBlocked = string.Empty;
        var autoFirExportTip = baseTrust.ExportTooltip;
        // True whenever export was granted through the manual or smart gate.
        var lowCorr = baseTrust.ExportRequiresManualDelayWarning || baseTrust.ExportRequiresSmartLockWarning;

        if (!autoFirCanExport)
        {
            autoFirExportBlocked = BuildAutoFirExportBlockedReason(input, baseTrust);
        }
        else if (autoFirCanExport)
        {
            // When the region is untrusted, export can only have come from the acknowledgement
            // path, which sets neither flag. In that case the lab tooltip from the gate is kept.
            if (baseTrust.RegionTrust?.IsRegionTrusted == true)
                autoFirExportTip = "REGION READY — FIR export available";
            else if (baseTrust.ExportRequiresSmartLockWarning)
                autoFirExportTip = SmartDelayLockEvaluator.SmartLockExportWarning;
            else if (baseTrust.ExportRequiresManualDelayWarning)
                autoFirExportTip = baseTrust.RegionTrust?.IsRegionTrusted == true
                    ? "REGION READY — FIR export available"
                    : "Export uses manual delay. Re-measure after importing FIR.";
        }

        return new PhaseAutoFirTrustResult(
            baseTrust,
            autoFirCanPreview,
            autoFirCanExport,
            autoFirExportBlocked,
            lowCorr,
            autoFirExportTip,
            baseTrust.RegionTrust);
    }

    /// <summary>
    /// Returns the first matching reason, in this order: no phase data, no region, REF level, MIC
    /// level, clipping, gate, region-score coherence, analysis coherence, delay, then up to three
    /// base reasons, then a generic message.
    /// </summary>
    private static string BuildAutoFirExportBlockedReason(Input input, PhaseRegionTrustResult baseTrust)
    {
        if (input.Result.PhaseRadians.Length == 0)
            return "Export locked: No measurement.";

        if (input.Bounds == null || !input.Bounds.IsValid)
            return "Export locked: No region selected.";

        if (!input.RefLevelOk)
            return "Export locked: REF too low.";
        if (!input.MicLevelOk)
            return "Export locked: MIC too low.";
        if (input.RefClip || input.MicClip)
            return "Export locked: Clipping detected.";
        if (input.GateSuspected)
            return "Export locked: Gate suspected.";

        var regionTrust = baseTrust.RegionTrust;
        // Only a region score that exists and is untrusted is scanned, for its first reason
        // mentioning coherence, ignoring case.
        if (regionTrust is { IsRegionTrusted: false })
        {
            foreach (var reason in regionTrust.BlockReasons)
            {
                if (reason.Contains("coherence", StringComparison.OrdinalIgnoreCase))
                    return "Export locked: Region coherence too low. " + reason;
            }
        }

        if (input.Analysis != null && double.IsFinite(input.Analysis.AvgCoherence)
            && input.Analysis.AvgCoherence < MinRegionCoherence)
        {
            return $"Export locked: Region coherence too low ({input.Analysis.AvgCoherence:0.00} < {MinRegionCoherence:0.00}).";
        }

        var corr = input.Result.AlignmentCorrelation;
        // The delay counts as untrusted per mode: Auto by strength below 0.75, the others by their
        // lock, configuration or last-good state. Unknown modes count as valid.
        var delayInvalid = input.DelayMode switch
        {
            DelayLockMode.Auto => AlignmentCorrelationSemantics.IsDelayStrengthBelow(corr, MinAutoDelayCorrelation),
            DelayLockMode.SmartAuto => !input.SmartDelayLockActive,
            DelayLockMode.Manual => !input.ManualDelayConfigured,
            DelayLockMode.HoldLastGood => !RegionTrustScoreEvaluator.IsLastTrustedDelayUsable(input.LastTrustedDelay),
            _ => false
        };
        if (delayInvalid)
            return "Export locked: Delay not trusted. Run Auto Phase/Smart Lock or enter Manual Delay.";

        // Falls back to the merged block reasons, capped at three and joined with spaces.
        if (baseTrust.BlockReasons.Count > 0)
            return "Export locked: " + string.Join(" ", baseTrust.BlockReasons.Take(3));

        return "Export locked: Region untrusted.";
    }

    /// <summary>
    /// ExportWarning becomes the export tooltip, and the two via-flags feed both the banner choice
    /// and the warning outputs.
    /// </summary>
    private sealed record ExportGate(bool CanExport, bool ExportViaManual, bool ExportViaSmart, string ExportWarning);
}
