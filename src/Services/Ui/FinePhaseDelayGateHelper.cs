/*
 * Decides whether Insert Delay and Fine Phase are enabled, and what tooltip, button label or
 * status text each shows, from one GateInput snapshot. Insert Delay needs the signal guards (a
 * measurement, nothing busy, a finite delay, known polarity, no lock yet), a correlation check and
 * a trusted candidate. Fine Phase needs the delay locked through MeasuredDelayLockPolicy.
 * Correlation is checked against 0.55 and 0.7: between the two, the button shows but insertion is
 * blocked. The message builders test conditions in a fixed order so that the first failing one
 * names the reason.
 */
using System.Globalization;
using MineLix.Models;
using MineLix.Services.Measurement;

namespace MineLix.Services.Ui;

public static class FinePhaseDelayGateHelper
{
    public const string BlockedInsertDelayFirst = "Fine Phase blocked: insert delay first.";
    public const string FinePhaseTooltipDelayNotInserted =
        "Find/Insert Delay before Fine Phase.";
    public const string FinePhaseTooltipManualLab =
        "Fine Phase allowed in Lab mode with manually inserted delay.";
    public const string ManualLabFinePhaseStatus =
        "Fine Phase running with Manual Lab delay — Official FIR locked until trusted re-measure.";
    public const string ManualLabFinePhaseRunningStatus =
        "Fine Phase using Manual Lab delay — official FIR locked.";
    public const string ManualLabFinePhaseWeakStatus =
        "Fine Phase WEAK: acoustic delay was manually inserted; re-measure required for official FIR.";
    public const string DelayInsertedContinueFinePhase =
        "Delay inserted — close Delay Finder and run Fine Phase.";
    public const string BlockedCloseDelayFinderFirst =
        "Fine Phase blocked: close Delay Finder first.";
    public const string BlockedDelayNotInserted = "Fine Phase blocked: delay not inserted.";
    public const string BlockedCorrelationTooLow = "Fine Phase blocked: correlation too low.";
    public const string InsertDelayTooltip =
        "Insert measured delay into the TF path (Smaart-style) before Fine Phase. " +
        "Delay is in milliseconds (ms), not sample indices. Large values (100–2100 ms) are DALVEVO OUT / DSP path delay; acoustic speaker delay is usually 1–50 ms.";
    public const string InsertDelayReadyTooltip =
        "Correlation is sufficient to insert delay and continue Fine Phase. Official FIR still requires full gate and Verify After.";
    public const string InsertDelayLowCorrTooltip =
        "Correlation is enough to display measurement, but too low to apply delay for FIR workflow.";

    /// <summary>
    /// Both the Fine Phase gate and the Insert Delay guard use this check, with opposite sense, so
    /// Insert Delay stops being offered once the delay is locked.
    /// </summary>
    public static bool IsDelayLockedForFinePhase(MeasuredDelayLockTrust lockTrust) =>
        MeasuredDelayLockPolicy.IsLockedForFinePhase(lockTrust);

    /// <summary>
    /// Adds three checks to the generic operator-tools Fine Phase test: known polarity, a locked
    /// delay and a finite measured delay (NaN or infinity blocks).
    /// </summary>
    public static bool CanRunFinePhase(GateInput input) =>
        OperatorAutoToolsUiHelper.CanFinePhase(
            input.HasMeasurement,
            input.IsPhaseToolsBusy,
            input.IsMeasuring,
            input.HasPhaseChart,
            input.IsFirVerifyRunning) &&
        input.PolarityKnown &&
        IsDelayLockedForFinePhase(input.MeasuredLockTrust) &&
        double.IsFinite(input.MeasuredDelayMs);

    /// <summary>Correlation passes for enabling Insert Delay.</summary>
    public static bool IsInsertDelayCorrelationPass(double alignmentCorrelation) =>
        AlignmentCorrelationSemantics.IsDelayStrengthPass(alignmentCorrelation, 0.7);

    /// <summary>Signal guards for measured-delay UI (result exists, not busy, polarity known, not already locked).</summary>
    public static bool MeetsInsertDelaySignalGuards(GateInput input) =>
        input.HasMeasurement &&
        !input.IsMeasuring &&
        !input.IsPhaseToolsBusy &&
        double.IsFinite(input.MeasuredDelayMs) &&
        input.PolarityKnown &&
        !IsDelayLockedForFinePhase(input.MeasuredLockTrust);

    /// <summary>
    /// True only in the middle band, where the guards pass and correlation clears the 0.55 strength
    /// check but not the 0.7 one; candidate trust is not consulted here.
    /// </summary>
    public static bool IsInsertDelayLowCorrelationBlocked(GateInput input) =>
        MeetsInsertDelaySignalGuards(input) &&
        AlignmentCorrelationSemantics.IsDelayStrengthPass(input.AlignmentCorrelation, 0.55) &&
        !IsInsertDelayCorrelationPass(input.AlignmentCorrelation);

    /// <summary>
    /// The button is visible when insertion is possible or blocked only by low correlation; failing
    /// guards or correlation below the 0.55 check hide it.
    /// </summary>
    public static bool ShouldShowInsertDelayButton(GateInput input) =>
        CanInsertDelay(input) || IsInsertDelayLowCorrelationBlocked(input);

    /// <summary>
    /// All three conditions are required: the signal guards, the 0.7 correlation pass and a trusted
    /// candidate; strong correlation alone is not enough.
    /// </summary>
    public static bool CanInsertDelay(GateInput input) =>
        MeetsInsertDelaySignalGuards(input) &&
        IsInsertDelayCorrelationPass(input.AlignmentCorrelation) &&
        input.DelayCandidateTrusted;

    /// <summary>Legacy alias for <see cref="CanInsertDelay"/>.</summary>
    public static bool CanLockDelay(GateInput input) => CanInsertDelay(input);

    /// <summary>
    /// When the delay is locked, the tooltip depends on whether Fine Phase can run and on lock
    /// trust: ManualLab gets the lab text and any other trust gets the phase-flatten description.
    /// When it is not locked, an untrusted candidate or unknown polarity takes precedence over the
    /// plain insert-first hint.
    /// </summary>
    public static string ResolveFinePhaseTooltip(GateInput input)
    {
        if (IsDelayLockedForFinePhase(input.MeasuredLockTrust))
        {
            if (!CanRunFinePhase(input))
                return BuildBlockedMessage(input);
            if (input.MeasuredLockTrust != MeasuredDelayLockTrust.ManualLab)
            {
                return "Smaart-style phase flatten — unwrap, delay compensate, remove linear baseline. Does not export FIR.";
            }

            return FinePhaseTooltipManualLab;
        }

        if (!input.DelayCandidateTrusted || !input.PolarityKnown)
        {
            return "Delay lock blocked: correlation too low / polarity unknown. Check REF routing or bypass DSP processing.";
        }

        return FinePhaseTooltipDelayNotInserted;
    }

    /// <summary>
    /// Reasons go from most to least specific: an external untrusted-candidate reason, candidate
    /// trust or polarity, already locked, the low-correlation band, then ready. The generic tooltip
    /// covers anything left, such as failing busy or measuring guards. A blocked trust with a blank
    /// BlockReason falls through to the GateInput checks.
    /// </summary>
    public static string ResolveInsertDelayTooltip(GateInput input, DspElectronicLoopbackDiagnosticHelper.DelayCandidateTrust? trust = null)
    {
        if (trust is { IsTrustedCandidate: false } blocked)
        {
            if (!string.IsNullOrWhiteSpace(blocked.BlockReason))
                return blocked.BlockReason;
        }

        if (!input.DelayCandidateTrusted || !input.PolarityKnown)
        {
            return "Delay lock blocked: correlation too low / polarity unknown. Check REF routing or bypass DSP processing.";
        }

        if (IsDelayLockedForFinePhase(input.MeasuredLockTrust))
            return "Delay already inserted — run Fine Phase or re-measure to reset.";
        if (IsInsertDelayLowCorrelationBlocked(input))
            return InsertDelayLowCorrTooltip;
        if (CanInsertDelay(input))
            return InsertDelayReadyTooltip;
        return InsertDelayTooltip;
    }

    public static string ResolveLockDelayTooltip(GateInput input, DspElectronicLoopbackDiagnosticHelper.DelayCandidateTrust? trust = null) =>
        ResolveInsertDelayTooltip(input, trust);

    /// <summary>
    /// Builds the Fine Phase blocked reason on the assumption that Delay Finder is closed.
    /// </summary>
    public static string BuildBlockedMessage(GateInput input) =>
        BuildFinePhaseBlockedReason(input, isDelayFinderOpen: false);

    /// <summary>
    /// Returns the first failing condition. While the delay is unlocked only polarity, candidate
    /// trust and correlation are reported; the busy, chart and FIR verify checks apply only once it
    /// is locked.
    /// </summary>
    public static string BuildFinePhaseBlockedReason(GateInput input, bool isDelayFinderOpen)
    {
        if (!input.HasMeasurement)
            return "Measure first.";
        if (!IsDelayLockedForFinePhase(input.MeasuredLockTrust))
        {
            if (!input.PolarityKnown)
                return "Delay lock blocked: correlation too low / polarity unknown. Check REF routing or bypass DSP processing.";
            if (!input.DelayCandidateTrusted)
            {
                // An untrusted candidate with weak correlation gets the short correlation message;
                // an untrusted candidate with passing correlation gets the combined
                // correlation/polarity text.
                if (!AlignmentCorrelationSemantics.IsDelayStrengthPass(input.AlignmentCorrelation, 0.7))
                    return BlockedCorrelationTooLow;
                return "Delay lock blocked: correlation too low / polarity unknown. Check REF routing or bypass DSP processing.";
            }

            // For example, 12.5 becomes "12.5 ms", and a NaN delay shows "—".
            var delayLabel = FormatDelayMs(input.MeasuredDelayMs);
            if (!AlignmentCorrelationSemantics.IsDelayStrengthPass(input.AlignmentCorrelation, 0.7))
            {
                return $"Fine Phase blocked: correlation {input.AlignmentCorrelation.ToString("0.00", CultureInfo.InvariantCulture)} is below trusted threshold. Insert delay {delayLabel} first.";
            }

            return $"Fine Phase blocked: delay not inserted. Measured delay: {delayLabel} — click Insert Delay.";
        }

        // With Delay Finder open, a runnable Fine Phase prompts the user to close it and continue;
        // otherwise the open finder itself is reported as the blocker.
        if (isDelayFinderOpen && CanRunFinePhase(input))
            return DelayInsertedContinueFinePhase;
        if (isDelayFinderOpen)
            return BlockedCloseDelayFinderFirst;

        if (!input.PolarityKnown)
            return "Delay lock blocked: correlation too low / polarity unknown. Check REF routing or bypass DSP processing.";
        if (input.IsMeasuring)
            return "Fine Phase blocked: wait for measurement to complete.";
        if (input.IsPhaseToolsBusy)
        {
            // This logs on every call that reaches the branch, so rebuilding the message
            // repeatedly while busy logs each time.
            PhaseToolsBusyLifecycleHelper.LogBlockedCommand("FinePhase", "phase tools busy");
            return "Fine Phase blocked: phase tools busy.";
        }

        if (!input.HasPhaseChart)
            return "Fine Phase blocked: no phase chart available.";
        if (input.IsFirVerifyRunning)
            return "Fine Phase blocked: FIR verify in progress.";
        if (!double.IsFinite(input.MeasuredDelayMs))
            return BlockedDelayNotInserted;

        return BlockedInsertDelayFirst;
    }

    /// <summary>
    /// ManualLab trust adds the note that official FIR stays locked; any other trust gets the plain
    /// continue text.
    /// </summary>
    public static string BuildPostInsertStatusMessage(MeasuredDelayLockTrust lockTrust, double delayMs)
    {
        var delayLabel = FormatDelayMs(delayMs);
        if (lockTrust != MeasuredDelayLockTrust.ManualLab)
            return $"Delay inserted: {delayLabel} — Continue to Fine Phase.";
        return $"Delay inserted: {delayLabel} — Continue to Fine Phase (Manual Lab — Official FIR locked).";
    }

    /// <summary>
    /// Uses up to two decimals, so 3 becomes "Delay inserted: 3 ms"; a non-finite delay drops the
    /// number entirely.
    /// </summary>
    public static string FormatDelayInsertedStatusText(double delayMs)
    {
        if (!double.IsFinite(delayMs))
            return "Delay inserted";
        return $"Delay inserted: {delayMs.ToString("0.##", CultureInfo.InvariantCulture)} ms";
    }

    /// <summary>
    /// Labels are chosen in this order: untrusted outside the low band, already inserted,
    /// non-finite delay, low-correlation band, then the normal label. For example, 12.5 ms with
    /// correlation passing 0.7 gives "Insert Delay 12.50 ms".
    /// </summary>
    public static string FormatInsertDelayButtonText(
        double measuredDelayMs,
        double alignmentCorrelation,
        bool delayCandidateTrusted,
        bool alreadyInserted = false)
    {
        // The throwaway GateInput has a measurement, idle tools, a phase chart, known polarity and
        // None trust. The check therefore reduces to a finite delay, the lock policy for None and
        // the correlation band, so an untrusted candidate in the low band still gets a delay
        // label.
        if (!delayCandidateTrusted && !IsInsertDelayLowCorrelationBlocked(new GateInput(
                true,
                MeasuredDelayLockTrust.None,
                measuredDelayMs,
                alignmentCorrelation,
                false,
                false,
                true,
                false,
                DelayCandidateTrusted: false)))
        {
            return "No trusted acoustic delay candidate";
        }

        if (alreadyInserted && double.IsFinite(measuredDelayMs))
            return "Delay inserted " + measuredDelayMs.ToString("0.##", CultureInfo.InvariantCulture) + " ms";
        if (!double.IsFinite(measuredDelayMs))
            return "Insert Delay";
        var delayLabel = measuredDelayMs.ToString("0.00", CultureInfo.InvariantCulture);
        // This is the same middle band as IsInsertDelayLowCorrelationBlocked but without the
        // guards; this label uses two fixed decimals, unlike the inserted label's "0.##".
        if (AlignmentCorrelationSemantics.IsDelayStrengthPass(alignmentCorrelation, 0.55) &&
            !IsInsertDelayCorrelationPass(alignmentCorrelation))
            return "Insert Delay " + delayLabel + " ms (Low corr)";
        return "Insert Delay " + delayLabel + " ms";
    }

    /// <summary>Backward-compatible overload using trust flag as proxy for strong correlation.</summary>
    public static string FormatInsertDelayButtonText(
        double measuredDelayMs,
        bool trustedCandidate = true,
        bool alreadyInserted = false) =>
        FormatInsertDelayButtonText(measuredDelayMs, trustedCandidate ? 0.7 : 0.0, trustedCandidate, alreadyInserted);

    /// <summary>
    /// Always formats the not-yet-inserted label; the overload above maps the trust flag to a
    /// correlation of 0.7 when trusted and 0.0 otherwise.
    /// </summary>
    public static string FormatLockDelayButtonText(
        double measuredDelayMs,
        bool trustedCandidate = true) =>
        FormatInsertDelayButtonText(measuredDelayMs, trustedCandidate, alreadyInserted: false);

    /// <summary>
    /// Used by the blocked and post-insert messages; a non-finite delay renders as an em dash
    /// rather than a number.
    /// </summary>
    private static string FormatDelayMs(double delayMs) =>
        double.IsFinite(delayMs)
            ? delayMs.ToString("0.##", CultureInfo.InvariantCulture) + " ms"
            : "—";

    /// <summary>
    /// Every gate and message here reads this record. DelayCandidateTrusted and PolarityKnown
    /// default to true, so callers that omit them count as trusted with known polarity. Argument
    /// order matters for positional construction.
    /// </summary>
    public sealed record GateInput(
        bool HasMeasurement,
        MeasuredDelayLockTrust MeasuredLockTrust,
        double MeasuredDelayMs,
        double AlignmentCorrelation,
        bool IsPhaseToolsBusy,
        bool IsMeasuring,
        bool HasPhaseChart,
        bool IsFirVerifyRunning,
        bool DelayCandidateTrusted = true,
        bool PolarityKnown = true);
}
