/*
 * Reduces live wizard flags and signal readings to the prerequisite statuses the Auto EQ wizard
 * shows. It then decides whether measurement may start and what lock reason or footer text to
 * show. The Map and Resolve methods each turn one input into a status enum, and
 * AreMeasurementPrerequisitesMet requires all six readiness flags. BuildStepLockReason and
 * BuildFooterLabel walk the flags in a fixed priority order and return text for the first unmet
 * one. The footer also checks the audio device, live mic level and step state before falling back
 * to AutoEqWizardDisplayHelper.
 */
using MineLix.Models;
using MineLix.Models.AutoEq;
using MineLix.Services.Ui;

namespace MineLix.Services.Analysis.AutoEq;

/// <summary>Maps live wizard state into auto-owned prerequisite banner and step lock rules.</summary>
public static class AutoEqWizardPrerequisiteHelper
{
    /// <summary>
    /// This mapping yields only InputNotSelected or Ready, never the Missing status tested further
    /// down.
    /// </summary>
    public static AutoEqMicDeviceStatus MapMicDeviceStatus(bool micSelected)
    {
        if (!micSelected)
            return AutoEqMicDeviceStatus.InputNotSelected;

        return AutoEqMicDeviceStatus.Ready;
    }

    public static bool IsMicDeviceReady(AutoEqMicDeviceStatus status) => status == AutoEqMicDeviceStatus.Ready;

    /// <summary>
    /// Clipping takes precedence over everything. With a finite RMS, a level at or below −52 dBFS
    /// is TooLow, and above it only a Low band counts as TooLow. Without a finite RMS (the
    /// default), the band alone decides, and NoSignal or Low are TooLow.
    /// </summary>
    public static AutoEqMicLevelDuringMeasurementStatus MapMicLevelDuringMeasurement(
        LiveSignalBand micBand,
        bool clippingDetected,
        double aggregateRmsDbFs = double.NegativeInfinity)
    {
        if (clippingDetected || micBand == LiveSignalBand.Clip)
            return AutoEqMicLevelDuringMeasurementStatus.Clipping;

        if (double.IsFinite(aggregateRmsDbFs))
        {
            if (aggregateRmsDbFs <= -52.0)
                return AutoEqMicLevelDuringMeasurementStatus.TooLow;

            return micBand == LiveSignalBand.Low
                ? AutoEqMicLevelDuringMeasurementStatus.TooLow
                : AutoEqMicLevelDuringMeasurementStatus.Good;
        }

        return micBand is LiveSignalBand.NoSignal or LiveSignalBand.Low
            ? AutoEqMicLevelDuringMeasurementStatus.TooLow
            : AutoEqMicLevelDuringMeasurementStatus.Good;
    }

    public static AutoEqPinkNoiseSourceStatus ResolvePinkNoiseSourceStatus(bool sourceReady) =>
        sourceReady
            ? AutoEqPinkNoiseSourceStatus.SourceReady
            : AutoEqPinkNoiseSourceStatus.SourceMissing;

    public static AutoEqMicCalibrationStatus ResolveMicCalibrationStatus(
        bool micCalibrationReady,
        bool micCalibrationBypassAccepted)
    {
        // A finished calibration reports Ready whatever the bypass flag says; the bypass only
        // matters when calibration is missing.
        if (!micCalibrationReady)
        {
            return micCalibrationBypassAccepted
                ? AutoEqMicCalibrationStatus.AcceptedUncalibrated
                : AutoEqMicCalibrationStatus.Missing;
        }

        return AutoEqMicCalibrationStatus.Ready;
    }

    /// <summary>
    /// True exactly when ResolveMicCalibrationStatus would return Ready or AcceptedUncalibrated.
    /// </summary>
    public static bool IsMicCalibrationSatisfied(bool micCalibrationReady, bool micCalibrationBypassAccepted) =>
        micCalibrationReady || micCalibrationBypassAccepted;

    public static AutoEqFirPrerequisiteStatus ResolveFirStatus(
        bool firVerified,
        bool firBypassAcceptedForAutoEq)
    {
        // As with calibration, the bypass flag is consulted only when FIR is not verified.
        if (!firVerified)
        {
            return firBypassAcceptedForAutoEq
                ? AutoEqFirPrerequisiteStatus.BypassedForAutoEq
                : AutoEqFirPrerequisiteStatus.Missing;
        }

        return AutoEqFirPrerequisiteStatus.Verified;
    }

    /// <summary>
    /// Neither live mic level nor the audio-device flag is part of this gate; they only affect the
    /// footer text.
    /// </summary>
    public static bool AreMeasurementPrerequisitesMet(AutoEqWizardPrerequisites prerequisites) =>
        prerequisites.TargetCurveReady
        && prerequisites.PinkNoiseSourceReady
        && prerequisites.MicDeviceReady
        && prerequisites.MicCalibrationSatisfied
        && prerequisites.FirVerifiedOrBypassed
        && prerequisites.SignalPreflightPass;

    /// <summary>
    /// The order of checks sets which blocker the user sees first, and null means nothing blocks.
    /// </summary>
    public static string? BuildStepLockReason(AutoEqWizardPrerequisites prerequisites)
    {
        if (!prerequisites.TargetCurveReady)
            return "Load, draw, or use default target curve first.";

        if (prerequisites.MicDeviceStatus == AutoEqMicDeviceStatus.InputNotSelected)
            return "Mic input not selected — choose a mic first.";

        if (prerequisites.MicDeviceStatus == AutoEqMicDeviceStatus.Missing)
            return "Mic device missing — connect mic / enable input first.";

        if (!prerequisites.MicCalibrationSatisfied)
            return "Mic calibration missing — calibrate mic or accept uncalibrated.";

        if (!prerequisites.FirVerifiedOrBypassed)
            return "FIR verify or bypass required.";

        if (!prerequisites.PinkNoiseSourceReady)
            return "Pink noise source not ready — select signal and output.";

        if (!prerequisites.SignalPreflightPass)
            return "Signal preflight required";

        return null;
    }

    public static string? BuildFooterLabel(
        AutoEqWizardPrerequisites prerequisites,
        AutoEqWizardSessionState session)
    {
        if (!prerequisites.TargetCurveReady)
            return "Load, draw, or use default target curve first.";

        if (prerequisites.MicDeviceStatus == AutoEqMicDeviceStatus.InputNotSelected)
            return "Select mic input first";

        if (prerequisites.MicDeviceStatus == AutoEqMicDeviceStatus.Missing)
            return "Connect Mic / enable input first";

        if (!prerequisites.MicCalibrationSatisfied)
            return "Calibrate Mic or Accept Uncalibrated";

        if (!prerequisites.FirVerifiedOrBypassed)
            return "Verify FIR or Bypass FIR first";

        if (!prerequisites.PinkNoiseSourceReady)
            return "Select Pink Noise source first";

        // The audio-device check comes before preflight, so the user picks a device before being
        // asked to run the 1 kHz test.
        if (!prerequisites.SignalPreflightAudioDeviceReady)
            return "Select audio device before 1 kHz test";

        if (!prerequisites.SignalPreflightPass)
            return "Run 1 kHz MIC/REF test first";

        // Live mic level is only reported once every setup gate above has passed.
        if (prerequisites.MicLevelDuringMeasurement == AutoEqMicLevelDuringMeasurementStatus.Clipping)
            return "Reduce mic input gain";

        if (prerequisites.MicLevelDuringMeasurement == AutoEqMicLevelDuringMeasurementStatus.TooLow)
            return "Mic level too low during measurement — increase mic gain or pink noise level.";

        var step = session.CurrentStep;
        // Guards the enum-to-index cast so an unset step, or one beyond the Steps list, is
        // skipped. A failed step asks for a retake numbered from 1, so index 2 gives "Retake Step
        // 3".
        if (step is { } s && (int)s is >= 0 && (int)s < session.Steps.Count)
        {
            var row = session.Steps[(int)s];
            if (row.Status == AutoEqStepStatus.Fail)
                return $"Retake Step {(int)s + 1}";
        }

        // For the Center step, the first row's CanMeasure flag decides whether to prompt for the
        // first measurement.
        if (step == AutoEqWizardStep.Center && session.Steps.Count > 0 && session.Steps[0].CanMeasure)
            return "Measure Step 1";

        // Any state not caught above falls through to the shared Auto EQ button label.
        return AutoEqWizardDisplayHelper.BuildAutoEqButtonLabel(session);
    }
}
