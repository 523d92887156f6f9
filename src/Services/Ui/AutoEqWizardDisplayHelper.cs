/*
 * Turns Auto EQ wizard status enums, measurement snapshots and session state into display text and
 * OperatorStatusKind severities for the wizard shell. Most statuses come as a pair: a Format
 * method that returns the label and a Map method that returns the severity, and the two are used
 * together for one indicator. Enum values that no arm names fall back to a neutral label such as
 * "Missing", "Idle", "—", "Not Tested" or "Not built". Snapshot text is built once by
 * FormatSnapshotDetailLines, which FormatSnapshotViewBody reuses. Every member is static and keeps
 * no state, so calls need no particular order.
 */
using System.Collections.Generic;
using MineLix.Models;
using MineLix.Models.AutoEq;
using MineLix.Services.Analysis.AutoEq;

namespace MineLix.Services.Ui;

/// <summary>Pure display formatting for the Auto EQ wizard shell.</summary>
public static class AutoEqWizardDisplayHelper
{
    public static string FormatPrerequisiteLabel(bool ready) =>
        ready ? "Ready" : "Missing";

    /// <summary>
    /// InputNotSelected gets its own label, but MapMicDeviceKind sends it to Fail like every other
    /// non-Ready value, so only the text tells the two apart.
    /// </summary>
    public static string FormatMicDeviceLabel(AutoEqMicDeviceStatus status) =>
        status switch
        {
            AutoEqMicDeviceStatus.InputNotSelected => "Input Not Selected",
            AutoEqMicDeviceStatus.Ready => "Ready",
            _ => "Missing",
        };

    public static OperatorStatusKind MapMicDeviceKind(AutoEqMicDeviceStatus status) =>
        status switch
        {
            AutoEqMicDeviceStatus.Ready => OperatorStatusKind.Ready,
            _ => OperatorStatusKind.Fail,
        };

    /// <summary>
    /// Any status other than Good, TooLow or Clipping, Idle included, is shown as "Idle".
    /// </summary>
    public static string FormatMicLevelDuringMeasurementLabel(
        AutoEqMicLevelDuringMeasurementStatus status) =>
        status switch
        {
            AutoEqMicLevelDuringMeasurementStatus.Good => "Good",
            AutoEqMicLevelDuringMeasurementStatus.TooLow => "Too Low",
            AutoEqMicLevelDuringMeasurementStatus.Clipping => "Clipping",
            _ => "Idle",
        };

    /// <summary>
    /// Idle and unnamed values both map to Unknown, so an idle meter reads neutral rather than
    /// failing; TooLow is only a Warning, while Clipping is a Fail.
    /// </summary>
    public static OperatorStatusKind MapMicLevelDuringMeasurementKind(
        AutoEqMicLevelDuringMeasurementStatus status) =>
        status switch
        {
            AutoEqMicLevelDuringMeasurementStatus.Good => OperatorStatusKind.Ready,
            AutoEqMicLevelDuringMeasurementStatus.Idle => OperatorStatusKind.Unknown,
            AutoEqMicLevelDuringMeasurementStatus.TooLow => OperatorStatusKind.Warning,
            AutoEqMicLevelDuringMeasurementStatus.Clipping => OperatorStatusKind.Fail,
            _ => OperatorStatusKind.Unknown,
        };

    public static string FormatPinkNoiseSourceLabel(AutoEqPinkNoiseSourceStatus status) =>
        status == AutoEqPinkNoiseSourceStatus.SourceReady ? "Source Ready" : "Source Missing";

    /// <summary>
    /// Every status except SourceReady is a Fail, matching the "Source Missing" label.
    /// </summary>
    public static OperatorStatusKind MapPinkNoiseSourceKind(AutoEqPinkNoiseSourceStatus status) =>
        status == AutoEqPinkNoiseSourceStatus.SourceReady
            ? OperatorStatusKind.Ready
            : OperatorStatusKind.Fail;

    /// <summary>
    /// A null result, meaning no detection outcome is available, shows a dash instead of "Yes" or
    /// "No".
    /// </summary>
    public static string FormatPinkNoiseDetectedLabel(bool? detected) =>
        detected switch
        {
            true => "Yes",
            false => "No",
            _ => "—",
        };

    public static string FormatMicCalibrationLabel(AutoEqMicCalibrationStatus status) =>
        status switch
        {
            AutoEqMicCalibrationStatus.Ready => "Ready",
            AutoEqMicCalibrationStatus.AcceptedUncalibrated => "Accepted Uncalibrated",
            _ => "Missing",
        };

    /// <summary>
    /// AcceptedUncalibrated lets the wizard continue, but with a Warning severity rather than
    /// Ready.
    /// </summary>
    public static OperatorStatusKind MapMicCalibrationKind(AutoEqMicCalibrationStatus status) =>
        status switch
        {
            AutoEqMicCalibrationStatus.Ready => OperatorStatusKind.Ready,
            AutoEqMicCalibrationStatus.AcceptedUncalibrated => OperatorStatusKind.Warning,
            _ => OperatorStatusKind.Fail,
        };

    public static string FormatFirPrerequisiteLabel(AutoEqFirPrerequisiteStatus status) =>
        status switch
        {
            AutoEqFirPrerequisiteStatus.Verified => "Verified",
            AutoEqFirPrerequisiteStatus.BypassedForAutoEq => "Bypassed for Auto EQ",
            _ => "Missing",
        };

    /// <summary>
    /// A FIR stage bypassed for Auto EQ is a Warning; anything neither verified nor bypassed is a
    /// Fail.
    /// </summary>
    public static OperatorStatusKind MapFirPrerequisiteKind(AutoEqFirPrerequisiteStatus status) =>
        status switch
        {
            AutoEqFirPrerequisiteStatus.Verified => OperatorStatusKind.Ready,
            AutoEqFirPrerequisiteStatus.BypassedForAutoEq => OperatorStatusKind.Warning,
            _ => OperatorStatusKind.Fail,
        };

    public static string FormatTargetCurveStatusLabel(AutoEqTargetCurveStatus status) =>
        status switch
        {
            AutoEqTargetCurveStatus.Ready => "Ready",
            AutoEqTargetCurveStatus.Invalid => "Invalid",
            _ => "Missing",
        };

    /// <summary>
    /// Invalid and Missing both end up as Fail, so only FormatTargetCurveStatusLabel distinguishes
    /// them.
    /// </summary>
    public static OperatorStatusKind MapTargetCurveStatusKind(AutoEqTargetCurveStatus status) =>
        status switch
        {
            AutoEqTargetCurveStatus.Ready => OperatorStatusKind.Ready,
            AutoEqTargetCurveStatus.Invalid => OperatorStatusKind.Fail,
            _ => OperatorStatusKind.Fail,
        };

    public static string FormatTargetSourceLabel(AutoEqTargetCurveSourceType sourceType) =>
        sourceType switch
        {
            AutoEqTargetCurveSourceType.Drawn => "Drawn",
            AutoEqTargetCurveSourceType.Loaded => "Loaded",
            AutoEqTargetCurveSourceType.Default => "Default",
            AutoEqTargetCurveSourceType.Imported => "Imported",
            _ => "—",
        };

    /// <summary>
    /// Verified wins over bypassed: (true, true) gives "Verified", (false, true) gives "Bypassed
    /// for Auto EQ", and (false, false) gives "Missing".
    /// </summary>
    public static string FormatFirPrerequisiteLabel(bool verified, bool bypassed) =>
        FormatFirPrerequisiteLabel(verified ? AutoEqFirPrerequisiteStatus.Verified
            : bypassed ? AutoEqFirPrerequisiteStatus.BypassedForAutoEq
            : AutoEqFirPrerequisiteStatus.Missing);

    /// <summary>
    /// Uses the same precedence as the bool overload of FormatFirPrerequisiteLabel, so label and
    /// severity always describe the same resolved status.
    /// </summary>
    public static OperatorStatusKind MapFirPrerequisiteKind(bool verified, bool bypassed) =>
        MapFirPrerequisiteKind(verified ? AutoEqFirPrerequisiteStatus.Verified
            : bypassed ? AutoEqFirPrerequisiteStatus.BypassedForAutoEq
            : AutoEqFirPrerequisiteStatus.Missing);

    public static OperatorStatusKind MapPrerequisiteKind(bool ready) =>
        ready ? OperatorStatusKind.Ready : OperatorStatusKind.Fail;

    public static string FormatSignalChannelLabel(AutoEqSignalChannelStatus status) =>
        status switch
        {
            AutoEqSignalChannelStatus.Ok => "OK",
            AutoEqSignalChannelStatus.Low => "Low",
            AutoEqSignalChannelStatus.Missing => "Missing",
            AutoEqSignalChannelStatus.Clipping => "Clipping",
            AutoEqSignalChannelStatus.Unstable => "Unstable",
            AutoEqSignalChannelStatus.WrongTone => "Wrong Tone",
            _ => "Not Tested",
        };

    /// <summary>
    /// Only Low is treated as recoverable (Warning); Missing, Clipping, Unstable and WrongTone all
    /// fail, and untested or unnamed values stay Unknown.
    /// </summary>
    public static OperatorStatusKind MapSignalChannelKind(AutoEqSignalChannelStatus status) =>
        status switch
        {
            AutoEqSignalChannelStatus.Ok => OperatorStatusKind.Ready,
            AutoEqSignalChannelStatus.Low => OperatorStatusKind.Warning,
            AutoEqSignalChannelStatus.Missing => OperatorStatusKind.Fail,
            AutoEqSignalChannelStatus.Clipping => OperatorStatusKind.Fail,
            AutoEqSignalChannelStatus.Unstable => OperatorStatusKind.Fail,
            AutoEqSignalChannelStatus.WrongTone => OperatorStatusKind.Fail,
            _ => OperatorStatusKind.Unknown,
        };

    public static string FormatSignalPreflightStatusLabel(AutoEqSignalPreflightStatus status) =>
        status switch
        {
            AutoEqSignalPreflightStatus.Pass => "Pass",
            AutoEqSignalPreflightStatus.Warning => "Warning",
            AutoEqSignalPreflightStatus.Fail => "Fail",
            AutoEqSignalPreflightStatus.Testing => "Testing",
            _ => "Not Tested",
        };

    /// <summary>
    /// NaN and infinities print a dash instead of a number; finite values are rounded to one
    /// decimal, e.g. ("RMS", -12.34) gives "RMS: -12.3 dBFS".
    /// </summary>
    public static string FormatDbFsLine(string label, double dbFs)
    {
        if (!double.IsFinite(dbFs))
            return $"{label}: —";
        return $"{label}: {dbFs:0.0} dBFS";
    }

    /// <summary>
    /// Both scores are rounded to whole numbers, e.g. 87.6 and 90.2 give "MIC 88 / REF 90".
    /// </summary>
    public static string FormatToneStabilityLine(double micScore, double refScore) =>
        $"Tone Stability: MIC {micScore:0} / REF {refScore:0}";

    public static string FormatStepStatusBadge(AutoEqStepStatus status) =>
        status switch
        {
            AutoEqStepStatus.Locked => "Locked",
            AutoEqStepStatus.Ready => "Ready",
            AutoEqStepStatus.Measuring => "Measuring",
            AutoEqStepStatus.Pass => "Pass",
            AutoEqStepStatus.Warning => "Warning",
            AutoEqStepStatus.Fail => "Fail",
            AutoEqStepStatus.RetakeRequired => "Retake",
            AutoEqStepStatus.Invalidated => "Invalidated",
            _ => "—",
        };

    /// <summary>
    /// Measuring shares the Warning severity with Warning and RetakeRequired, so a step in progress
    /// is not shown as Ready; Locked and Invalidated stay neutral.
    /// </summary>
    public static OperatorStatusKind MapStepStatusKind(AutoEqStepStatus status) =>
        status switch
        {
            AutoEqStepStatus.Pass => OperatorStatusKind.Ready,
            AutoEqStepStatus.Ready => OperatorStatusKind.Ready,
            AutoEqStepStatus.Measuring => OperatorStatusKind.Warning,
            AutoEqStepStatus.Warning => OperatorStatusKind.Warning,
            AutoEqStepStatus.RetakeRequired => OperatorStatusKind.Warning,
            AutoEqStepStatus.Fail => OperatorStatusKind.Fail,
            AutoEqStepStatus.Locked => OperatorStatusKind.Unknown,
            AutoEqStepStatus.Invalidated => OperatorStatusKind.Unknown,
            _ => OperatorStatusKind.Unknown,
        };

    /// <summary>
    /// Returns an empty string for a null report or a None severity, so no mismatch text appears.
    /// Otherwise it appends the median, maximum broadband and low/mid/high differences after the
    /// message, each with one decimal.
    /// </summary>
    public static string FormatMismatchDetail(AutoEqSpeakerPairMismatchReport? report)
    {
        if (report == null || report.Severity == AutoEqSpeakerMismatchSeverity.None)
            return string.Empty;
        return $"{report.Message} Δmed {report.MedianDifferenceDb:0.0} dB · max {report.MaxBroadbandDifferenceDb:0.0} dB · " +
               $"L/M/H {report.LowBandDifferenceDb:0.0}/{report.MidBandDifferenceDb:0.0}/{report.HighBandDifferenceDb:0.0} dB";
    }

    public static AutoEqSnapshotDetailLines FormatSnapshotDetailLines(
        AutoEqMeasurementSnapshot? snapshot)
    {
        // A null snapshot yields HasDetail false with every text field null.
        if (snapshot == null)
            return new AutoEqSnapshotDetailLines(false, null, null, null, null, null, null, null, null, null);

        // A non-positive required duration falls back to 15 seconds, e.g. AverageSeconds 12.5 with
        // RequiredAverageSeconds 0 gives "12.5 / 15 s"; whole numbers drop the decimal.
        var required = snapshot.RequiredAverageSeconds > 0 ? snapshot.RequiredAverageSeconds : 15d;
        var secondsText = $"{snapshot.AverageSeconds:0.#} / {required:0.#} s";

        // The UTC capture time is converted to local time and printed with the culture's short "g"
        // date-time pattern.
        return new AutoEqSnapshotDetailLines(
            HasDetail: true,
            CapturedAtText: snapshot.CapturedAtUtc.ToLocalTime().ToString("g"),
            AcceptedRequiredSecondsText: secondsText,
            Smoothing: snapshot.Smoothing,
            RmsText: AutoEqLevelTelemetryHelper.FormatUiDbFs(snapshot.RmsDbFs),
            PeakText: AutoEqLevelTelemetryHelper.FormatUiDbFs(snapshot.PeakDbFs),
            StabilityText: $"{snapshot.NoiseStabilityScore:0}/100",
            PinkNoiseDetectedText: FormatPinkNoiseDetectedLabel(snapshot.PinkNoiseDetected),
            FailReasonText: snapshot.FailReason == AutoEqMeasurementFailReason.None
                ? null
                : FormatFailReasonLabel(snapshot.FailReason),
            FingerprintShort: FormatFingerprintShort(snapshot.Fingerprint));
    }

    public static string FormatFailReasonLabel(AutoEqMeasurementFailReason reason) =>
        AutoEqMeasurementFailMessageHelper.FormatFailReasonLabel(reason);

    /// <summary>
    /// Needs at least 32 frequency points and, checked separately, at least 32 finite magnitude
    /// values, so NaN-filled spectra are not drawn. The snapshot must not be null.
    /// </summary>
    public static bool HasDrawableSpectrum(AutoEqMeasurementSnapshot snapshot) =>
        snapshot.FrequencyHz.Length >= 32 &&
        CountFiniteSpectrumBins(snapshot.MagnitudeDb) >= 32;

    /// <summary>
    /// Counts the entries that are neither NaN nor infinite.
    /// </summary>
    private static int CountFiniteSpectrumBins(IReadOnlyList<double> magnitudeDb)
    {
        var count = 0;
        for (var i = 0; i < magnitudeDb.Count; i++)
        {
            if (double.IsFinite(magnitudeDb[i]))
                count++;
        }

        return count;
    }

    /// <summary>
    /// Null or blank fingerprints show a dash; longer ones are cut to their first 8 characters.
    /// </summary>
    public static string FormatFingerprintShort(string? fingerprint)
    {
        if (string.IsNullOrWhiteSpace(fingerprint))
            return "—";
        return fingerprint.Length <= 8 ? fingerprint : fingerprint[..8];
    }

    /// <summary>
    /// Unlike the detail lines, this reads Step, ResponseSanityStatus and the full Fingerprint
    /// straight from the snapshot, so it needs a non-null snapshot. The fail-reason line appears
    /// only when there is a reason.
    /// </summary>
    public static string FormatSnapshotViewBody(AutoEqMeasurementSnapshot snapshot)
    {
        var lines = FormatSnapshotDetailLines(snapshot);
        return $"{snapshot.Step}\n" +
               $"Captured: {lines.CapturedAtText}\n" +
               $"Accepted: {lines.AcceptedRequiredSecondsText}\n" +
               $"Smoothing: {lines.Smoothing}\n" +
               $"Pink noise detected: {lines.PinkNoiseDetectedText}\n" +
               (string.IsNullOrWhiteSpace(lines.FailReasonText)
                   ? string.Empty
                   : $"Fail reason: {lines.FailReasonText}\n") +
               $"RMS: {lines.RmsText} · Peak: {lines.PeakText}\n" +
               $"Stability: {lines.StabilityText}\n" +
               $"Response sanity: {snapshot.ResponseSanityStatus}\n" +
               $"Fingerprint: {snapshot.Fingerprint}\n" +
               $"Bins: {snapshot.FrequencyHz.Length}";
    }

    /// <summary>
    /// Picks the first match in this order: ready state, footer label, block reason, then the next
    /// incomplete step. For example, when the session is not ready, both texts are blank and the
    /// next step is 3, the label is "Complete Step 3 first".
    /// </summary>
    public static string BuildAutoEqButtonLabel(AutoEqWizardSessionState session)
    {
        if (session.AutoEqReady)
            return session.IsOfficialAutoEqEligible ? "Auto EQ Ready" : "Auto EQ Ready (Candidate)";

        if (!string.IsNullOrWhiteSpace(session.PrerequisiteFooterLabel))
            return session.PrerequisiteFooterLabel!;

        if (!string.IsNullOrWhiteSpace(session.AutoEqReadyBlockReason))
            return session.AutoEqReadyBlockReason!;

        // With no next step number known, the label points at Step 1.
        return session.NextIncompleteStepNumber is { } next
            ? $"Complete Step {next} first"
            : "Complete Step 1 first";
    }

    public static string FormatSolverStatus(AutoEqSolverStatus status) =>
        status switch
        {
            AutoEqSolverStatus.Built => "Built",
            AutoEqSolverStatus.BuiltWithWarnings => "Built with warnings",
            AutoEqSolverStatus.Failed => "Failed",
            AutoEqSolverStatus.Invalidated => "Invalidated",
            _ => "Not built",
        };

    /// <summary>
    /// Text fields for one snapshot's detail panel; when HasDetail is false, every other field is
    /// null.
    /// </summary>
    public sealed record AutoEqSnapshotDetailLines(
        bool HasDetail,
        string? CapturedAtText,
        string? AcceptedRequiredSecondsText,
        string? Smoothing,
        string? RmsText,
        string? PeakText,
        string? StabilityText,
        string? PinkNoiseDetectedText,
        string? FailReasonText,
        string? FingerprintShort);
}
