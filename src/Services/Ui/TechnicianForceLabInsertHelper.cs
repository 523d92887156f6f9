/*
 * Decides whether the technician "Force Lab Insert" action for an untrusted acoustic delay is
 * shown and enabled, and builds the user-facing text around it. EvaluateGate is the entry point.
 * It reads capture facts from the sweep result and asks AcousticDelayInsertGate for a decision,
 * but only outside electronic-loopback contexts. It then combines these into a visibility flag, a
 * stricter enabled flag, a hidden reason, a disabled tooltip and a diagnostic line. The other
 * members are stateless formatters and visibility predicates for the trusted-insert and
 * status-line flows.
 */
using System;
using System.Text;
using MineLix.Models;
using MineLix.Services.Analysis;

namespace MineLix.Services.Ui;

public static class TechnicianForceLabInsertHelper
{
    /// <summary>
    /// User-visible strings. The Hidden* values are returned by ResolveHiddenReason when the button
    /// is not shown; the confirm and status strings are public for callers to display.
    /// </summary>
    public const string ConfirmTitle = "Force Lab Delay Insert?";
    public const string ConfirmMessage =
        "This acoustic delay is not trusted. Use only for lab inspection. Official FIR export will remain locked until a trusted re-measure passes.";
    public const string PostInsertStatusMessage =
        "Manual Lab delay inserted from acoustic estimate. Official FIR locked until trusted re-measure.";
    public const string HiddenPassbandCoherenceTooLow =
        "Force Lab Insert hidden: passband coherence too low.";
    public const string HiddenNoPassbandCoherence =
        "Force Lab Insert hidden: no passband/coherence.";
    /// <summary>
    /// Starts with its own separator so it can be appended directly to an existing header text.
    /// </summary>
    public const string ManualLabInsertedHeaderSuffix = " · Official FIR locked";
    public const string HiddenTechnicianModeInactive =
        "Force Lab Insert hidden: Technician mode not active.";
    public const string HiddenNoValidMeasuredDelay =
        "Force Lab Insert hidden: no valid measured delay.";
    public const string HiddenPolarityUnknown =
        "Force Lab Insert hidden: polarity unknown.";
    public const string HiddenSevereClip =
        "Force Lab Insert hidden: clipping detected during capture.";
    public const string HiddenTrustedCandidate =
        "Force Lab Insert hidden: trusted delay candidate — use Insert Delay.";
    public const string HiddenElectronicLoopback =
        "Force Lab Insert hidden: electronic loopback measurement — use Insert Delay when trusted.";
    public const string HiddenCorrelationBelowLabThreshold =
        "Force Lab Insert hidden: delay strength below 0.50.";
    public const string LabInsertAvailableInTechnicianModeNotice =
        "Lab Insert available in Technician mode.";

    /// <summary>
    /// Makes one pass that yields every UI fact, so the show flag, enabled flag, reason texts and
    /// diagnostics always agree with each other.
    /// </summary>
    public static GateResult EvaluateGate(GateInput input)
    {
        var result = input.Measurement;
        var state = input.State;
        var captured = EvaluateCapturedMeasurement(result, input.HasCaptureSnapshot);
        var acousticContext = SupportsForceLabAcousticOverride(input.MeasurementMode);
        // A null decision means the mode is electronic loopback. The delay-finder state is passed
        // only when it holds a measurement, so an empty state cannot affect the acoustic gate.
        AcousticDelayInsertDecision? acoustic = acousticContext
            ? AcousticDelayInsertGate.Evaluate(
                new AcousticDelayInsertGate.EvaluateInput(
                    result,
                    input.HasCaptureSnapshot,
                    input.SelectedRegion,
                    input.MeasurementMode,
                    DelayFinderState: state.HasMeasurement ? state : null))
            : null;
        // This check is deliberately lenient: any state measurement counts, even with no delay
        // value. For example, HasMeasurement false with MeasuredDelayMs 3.2 still gives true,
        // while 0 or NaN falls back to the captured result.
        var delayFinite = state.HasMeasurement || captured.DelayFinite ||
                          (double.IsFinite(state.MeasuredDelayMs) && state.MeasuredDelayMs > 0);
        // A null result always makes this false, even if the state reports a measurement.
        var measurementCaptured = result != null && (captured.MeasurementCaptured || state.HasMeasurement);
        var notInserted = !input.DelayInsertedForWorkflow && !state.IsDelayInserted;
        // With no acoustic decision (loopback), both flags default to the values that keep the
        // button hidden.
        var labInsertAllowed = acoustic?.CanTechnicianForceLabInsert ?? false;
        var hardBlocked = acoustic?.IsHardBlocked ?? false;

        var baseShow = ShouldShowForceLabInsertButton(
            input,
            acousticContext,
            acoustic,
            delayFinite,
            notInserted,
            labInsertAllowed,
            hardBlocked);
        var hiddenReason = ResolveHiddenReason(
            input,
            captured,
            acousticContext,
            acoustic,
            delayFinite,
            measurementCaptured,
            notInserted,
            labInsertAllowed,
            baseShow);

        // Enabling requires visibility plus capture-quality and idle conditions. Polarity here
        // uses IsPolarityKnownForLabInsert, not the captured.PolarityKnown value that is reported
        // in the result and tooltip.
        var can = baseShow &&
                  measurementCaptured &&
                  (result == null || SweepMeasurementPolarityHelper.IsPolarityKnownForLabInsert(result)) &&
                  !captured.ClipCaptured &&
                  !input.IsMeasuring &&
                  !input.IsPhaseToolsBusy &&
                  captured.RefCapturedDuringSweep &&
                  captured.MicCapturedDuringSweep &&
                  !hardBlocked;

        // A tooltip is produced only for a visible but disabled button; hidden or enabled buttons
        // get an empty string.
        var blockedTooltip = baseShow && !can
            ? ResolveBlockedTooltip(input, captured, hardBlocked)
            : string.Empty;

        // Acoustic contexts show the decision's three status lines; otherwise a flag summary
        // explains availability.
        var diagnostic = acoustic != null
            ? BuildAcousticDiagnosticLines(acoustic)
            : BuildAvailabilityDiagnostic(
                input.TechnicianOverrideAllowed,
                delayFinite,
                measurementCaptured,
                captured.PolarityKnown,
                captured.ClipCaptured,
                captured.RefCapturedDuringSweep,
                captured.MicCapturedDuringSweep);

        return new GateResult(
            baseShow,
            can,
            diagnostic,
            hiddenReason,
            blockedTooltip,
            input.TechnicianOverrideAllowed,
            delayFinite,
            measurementCaptured,
            captured.PolarityKnown,
            captured.ClipCaptured,
            captured.RefCapturedDuringSweep,
            captured.MicCapturedDuringSweep,
            acoustic);
    }

    /// <summary>
    /// Runs the full gate each time, so callers that need several outputs should call EvaluateGate
    /// once instead.
    /// </summary>
    public static bool CanForceLabInsert(GateInput input) =>
        EvaluateGate(input).CanForceLabInsert;

    public static bool ShowForceLabInsertButton(GateInput input) =>
        EvaluateGate(input).ShowForceLabInsertButton;

    /// <summary>
    /// Any mode the loopback helper recognises is excluded from the acoustic override; a null mode
    /// is passed to that helper unchanged.
    /// </summary>
    public static bool SupportsForceLabAcousticOverride(SweepTestMeasurementMode? mode) =>
        !DspElectronicLoopbackDiagnosticHelper.IsDspElectronicLoopbackContext(mode);

    /// <summary>
    /// With no result, every flag is false, which makes both the show and enable checks fail
    /// downstream.
    /// </summary>
    internal static CapturedMeasurementGate EvaluateCapturedMeasurement(
        SweepMeasurementResult? result,
        bool hasCaptureSnapshot)
    {
        if (result == null)
        {
            return new CapturedMeasurementGate(false, false, false, false, false, false, false);
        }

        // A capture snapshot counts as evidence for both channels. Otherwise a level above 1e-9
        // (linear) is required, so exact-zero RMS and peak read as not captured.
        var refCaptured = hasCaptureSnapshot ||
                          result.RefRmsLinear > 1e-9 ||
                          result.RefPeakLinear > 1e-9;
        // MIC capture can also be inferred from phase data whose length matches the frequency
        // grid. For example, 512 frequencies with 512 phases gives true, while 512 and 511 gives
        // false unless a level is present.
        var micCaptured = hasCaptureSnapshot ||
                          result.MicRmsLinear > 1e-9 ||
                          result.MicPeakLinear > 1e-9 ||
                          (result.FrequenciesHz is { Length: > 0 } &&
                           result.PhaseRadians is { Length: > 0 } &&
                           result.PhaseRadians.Length == result.FrequenciesHz.Length);
        var clip = PhaseRegionTrustValidator.IsClipDetected(result);
        var polarityKnown = SweepMeasurementPolarityHelper.IsPolarityKnown(result);
        // Zero, negative, NaN and infinite delays all count as not finite.
        var delayFinite = double.IsFinite(result.TotalMeasuredDelayMs) && result.TotalMeasuredDelayMs > 0;
        // An impulse response alone counts as an estimate, even when no positive delay was
        // computed.
        var hasDelayEstimate = delayFinite ||
                               result.ImpulseResponse is { Length: > 0 } ||
                               result.GatedImpulseResponse is { Length: > 0 };

        return new CapturedMeasurementGate(
            true,
            refCaptured,
            micCaptured,
            clip,
            polarityKnown,
            delayFinite,
            hasDelayEstimate);
    }

    /// <summary>
    /// Every condition must hold. The check does not look at capture quality or busy state;
    /// EvaluateGate applies those only to the enabled flag.
    /// </summary>
    public static bool ShouldShowForceLabInsertButton(
        GateInput input,
        bool acousticContext,
        AcousticDelayInsertDecision? acousticDecision,
        bool delayFinite,
        bool notInserted,
        bool labInsertAllowed,
        bool hardBlocked) =>
        input.TechnicianOverrideAllowed &&
        acousticContext &&
        notInserted &&
        delayFinite &&
        labInsertAllowed &&
        !hardBlocked &&
        acousticDecision != null;

    /// <summary>
    /// Checks run in priority order and the first match wins, so reordering changes which reason
    /// the user sees. A shown button always yields an empty reason.
    /// </summary>
    private static string ResolveHiddenReason(
        GateInput input,
        CapturedMeasurementGate captured,
        bool acousticContext,
        AcousticDelayInsertDecision? acousticDecision,
        bool delayFinite,
        bool measurementCaptured,
        bool notInserted,
        bool labInsertAllowed,
        bool show)
    {
        if (show)
        {
            return string.Empty;
        }

        if (!input.TechnicianOverrideAllowed)
        {
            // Outside Technician mode, a reason is given only when the acoustic gate would have
            // allowed a lab insert; otherwise nothing is hinted.
            return labInsertAllowed ? HiddenTechnicianModeInactive : string.Empty;
        }

        if (!notInserted)
        {
            // Reached when either the workflow flag or the state says inserted. An actual state
            // insert stays silent, while a trusted candidate points the user to the normal insert.
            return stateInsertedOrTrustedMessage(input.State);
        }

        if (!acousticContext)
        {
            return HiddenElectronicLoopback;
        }

        if (!measurementCaptured || !delayFinite)
        {
            return HiddenNoValidMeasuredDelay;
        }

        if (captured.ClipCaptured)
        {
            return HiddenSevereClip;
        }

        // The acoustic gate's own explanation takes precedence over the generic polarity and
        // threshold messages below.
        if (!labInsertAllowed &&
            acousticDecision != null &&
            !string.IsNullOrWhiteSpace(acousticDecision.ForceLabHiddenReason))
        {
            return acousticDecision.ForceLabHiddenReason;
        }

        if (!captured.PolarityKnown)
        {
            return HiddenPolarityUnknown;
        }

        if (acousticDecision is { IsHardBlocked: true })
        {
            // Wraps the decision's reason in the shared prefix and a trailing period.
            return "Force Lab Insert hidden: " + acousticDecision.Reason + ".";
        }

        // The fallback when the acoustic gate refuses without giving any reason text.
        if (!labInsertAllowed)
        {
            return HiddenCorrelationBelowLabThreshold;
        }

        return string.Empty;
    }

    /// <summary>
    /// Returns the first failing prerequisite in this fixed order. Conditions not listed here, such
    /// as the lab-insert polarity check disagreeing with captured.PolarityKnown, fall through to
    /// the generic message.
    /// </summary>
    private static string ResolveBlockedTooltip(
        GateInput input,
        CapturedMeasurementGate captured,
        bool hardBlocked)
    {
        if (hardBlocked)
        {
            return "Force Lab Insert blocked: measurement hard-blocked.";
        }

        if (input.IsMeasuring)
        {
            return "Force Lab Insert blocked: measurement in progress.";
        }

        if (input.IsPhaseToolsBusy)
        {
            return "Force Lab Insert blocked: phase tools busy.";
        }

        if (!captured.RefCapturedDuringSweep)
        {
            return "Force Lab Insert blocked: REF not captured during sweep.";
        }

        if (!captured.MicCapturedDuringSweep)
        {
            return "Force Lab Insert blocked: MIC not captured during sweep.";
        }

        if (!captured.PolarityKnown)
        {
            return "Force Lab Insert blocked: polarity unknown.";
        }

        if (captured.ClipCaptured)
        {
            return "Force Lab Insert blocked: clipping detected during capture.";
        }

        return "Force Lab Insert blocked: prerequisites not met.";
    }

    /// <summary>
    /// Joins the three decision lines with newlines in the order trusted, lab, official FIR.
    /// </summary>
    public static string BuildAcousticDiagnosticLines(
        AcousticDelayInsertDecision decision) =>
        $"{decision.TrustedInsertLine}\n{decision.LabInsertLine}\n{decision.OfficialFirLine}";

    /// <summary>
    /// Separates a real insert (silent) from a trusted but not yet inserted candidate.
    /// </summary>
    private static string stateInsertedOrTrustedMessage(DelayFinderState state) =>
        state.IsDelayInserted
            ? string.Empty
            : state.IsDelayCandidateTrusted
                ? HiddenTrustedCandidate
                : string.Empty;

    /// <summary>
    /// Builds one line listing each input flag under a label. The invariant culture keeps the text
    /// identical across locales.
    /// </summary>
    private static string BuildAvailabilityDiagnostic(
        bool technician,
        bool delayFinite,
        bool measurementCaptured,
        bool polarityKnown,
        bool clip,
        bool refCaptured,
        bool micCaptured)
    {
        var sb = new StringBuilder("Force Lab availability:");
        sb.Append(
            System.Globalization.CultureInfo.InvariantCulture,
            $" Technician: {BoolText(technician)}");
        sb.Append(
            System.Globalization.CultureInfo.InvariantCulture,
            $" · delay finite: {BoolText(delayFinite)}");
        sb.Append(
            System.Globalization.CultureInfo.InvariantCulture,
            $" · measurement captured: {BoolText(measurementCaptured)}");
        sb.Append(
            System.Globalization.CultureInfo.InvariantCulture,
            $" · polarity known: {BoolText(polarityKnown)}");
        sb.Append(
            System.Globalization.CultureInfo.InvariantCulture,
            $" · clip: {BoolText(clip)}");
        sb.Append(
            System.Globalization.CultureInfo.InvariantCulture,
            $" · REF captured: {BoolText(refCaptured)}");
        sb.Append(
            System.Globalization.CultureInfo.InvariantCulture,
            $" · MIC captured: {BoolText(micCaptured)}");
        return sb.ToString();
    }

    /// <summary>
    /// Produces lowercase text that does not depend on culture.
    /// </summary>
    private static string BoolText(bool value) => value ? "true" : "false";

    /// <summary>
    /// The trusted insert is offered only for a trusted candidate that has not been inserted yet.
    /// </summary>
    public static bool ShouldShowTrustedInsertButton(
        bool isDelayCandidateTrusted,
        bool isDelayInserted) =>
        isDelayCandidateTrusted && !isDelayInserted;

    /// <summary>
    /// The untrusted notice is shown when there is a measurement that is neither trusted nor
    /// inserted.
    /// </summary>
    public static bool ShouldShowUntrustedNotice(
        bool hasMeasurement,
        bool isDelayCandidateTrusted,
        bool isDelayInserted) =>
        hasMeasurement && !isDelayCandidateTrusted && !isDelayInserted;

    /// <summary>
    /// Operator mode reuses the trusted-insert rule, so operators never get an untrusted insert
    /// button.
    /// </summary>
    public static bool ShouldShowOperatorInsertButton(
        bool isOperatorMode,
        bool isDelayCandidateTrusted,
        bool isDelayInserted) =>
        isOperatorMode && ShouldShowTrustedInsertButton(isDelayCandidateTrusted, isDelayInserted);

    /// <summary>
    /// Shows up to two decimals with the invariant culture. For example, 4.5 gives "Force Lab
    /// Insert 4.5 ms" and 12.0 gives "Force Lab Insert 12 ms"; zero, negative or non-finite values
    /// drop the number.
    /// </summary>
    public static string FormatForceLabInsertButtonText(double measuredDelayMs) =>
        double.IsFinite(measuredDelayMs) && measuredDelayMs > 0
            ? "Force Lab Insert " + measuredDelayMs.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " ms"
            : "Force Lab Insert";

    /// <summary>
    /// The notice text is chosen in priority order: lab insert available, then the hard-block
    /// reason, then the trusted-insert line with its blocked prefix removed, then a generic
    /// message. A null decision goes straight to the generic message.
    /// </summary>
    public static string FormatUntrustedNoticeText(AcousticDelayInsertDecision? decision = null) =>
        decision is { CanTechnicianForceLabInsert: true }
            ? LabInsertAvailableInTechnicianModeNotice
            : decision is { IsHardBlocked: true } && !string.IsNullOrWhiteSpace(decision.Reason)
                ? decision.Reason
                : decision != null && !string.IsNullOrWhiteSpace(decision.TrustedInsertLine)
                    ? decision.TrustedInsertLine.Replace("Trusted Insert: blocked — ", string.Empty)
                    : "Measurement blocked — correlation or capture quality insufficient.";

    /// <summary>
    /// No finite check is made here, so callers pass the inserted value; NaN would print as "NaN".
    /// </summary>
    public static string BuildPostInsertStatusMessage(double delayMs) =>
        "Step 3/6 · Delay manually inserted: " +
        delayMs.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) +
        " ms · Next: Fine Phase · Official FIR locked";

    public static string BuildDelayFinderStatusLine(double delayMs) =>
        "Manual Lab delay inserted: " +
        delayMs.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) +
        " ms — not official.";

    public static string BuildFinePhaseRunningStatus(bool isFineWeak) =>
        isFineWeak
            ? "Fine Phase WEAK: acoustic delay was manually inserted; re-measure required for official FIR."
            : "Fine Phase using Manual Lab delay — official FIR locked.";

    /// <summary>
    /// Raw inputs to the gate. DelayInsertedForWorkflow lets the workflow mark an insert that the
    /// delay-finder state may not reflect yet.
    /// </summary>
    public sealed record GateInput(
        bool TechnicianOverrideAllowed,
        SweepMeasurementResult? Measurement,
        DelayFinderState State,
        bool HasCaptureSnapshot,
        SweepTestMeasurementMode? MeasurementMode,
        bool IsMeasuring,
        bool IsPhaseToolsBusy,
        bool DelayInsertedForWorkflow = false,
        PhaseRegionBounds? SelectedRegion = null);

    /// <summary>
    /// The gate output. The flag fields repeat the intermediate values so the UI and diagnostics
    /// can show why the button is hidden or disabled.
    /// </summary>
    public sealed record GateResult(
        bool ShowForceLabInsertButton,
        bool CanForceLabInsert,
        string AvailabilityDiagnosticLine,
        string HiddenReasonLine,
        string BlockedTooltip,
        bool TechnicianOverrideAllowed,
        bool DelayFinite,
        bool MeasurementCaptured,
        bool PolarityKnown,
        bool ClipCaptured,
        bool RefCapturedDuringSweep,
        bool MicCapturedDuringSweep,
        AcousticDelayInsertDecision? AcousticDecision = null);

    /// <summary>
    /// Facts derived only from the sweep result and snapshot flag; all are false when no result
    /// exists.
    /// </summary>
    internal sealed record CapturedMeasurementGate(
        bool MeasurementCaptured,
        bool RefCapturedDuringSweep,
        bool MicCapturedDuringSweep,
        bool ClipCaptured,
        bool PolarityKnown,
        bool DelayFinite,
        bool HasDelayEstimate);
}
