/*
 * Turns the FIR gate evaluator's tier into pass, lab-pass and warning answers for DSP path
 * validation, and builds the measurement readiness text shown to the operator. IsPass, IsLabPass
 * and EvaluateFirGate all pass the same inputs to MeasurementFirGateEvaluator.Evaluate, and
 * IsWarningOnly builds on the first two before checking delay trust. FormatReadinessSection reads
 * a MeasurementReadinessState and an optional current I/O fingerprint. It writes one line per
 * status, then a fingerprint match label, a reason and the fingerprint description. The class
 * keeps no state between calls.
 */
using System.Globalization;
using System.Text;
using MineLix.Models;
using MineLix.Services.Measurement;

namespace MineLix.Services.Ui;

/// <summary>
/// DSP path validation pass/fail via <see cref="MeasurementFirGateEvaluator"/>.
/// </summary>
public static class DspPathValidationHelper
{
    /// <summary>
    /// Only the OfficialPass tier counts here, so a LabPass result returns false. In every case
    /// failureDetail is copied from the gate result.
    /// </summary>
    public static bool IsPass(
        SweepMeasurementResult result,
        ExternalTfAnalysisMetrics? metrics,
        SweepCorrelationDiagnostics? diagnostics,
        out string failureDetail,
        MeasuredDelayLockTrust operatorDelayTrust = MeasuredDelayLockTrust.None)
    {
        var gate = MeasurementFirGateEvaluator.Evaluate(result, metrics, diagnostics, operatorDelayTrust);
        failureDetail = gate.FailureDetail;
        return gate.Tier == MeasurementFirGateTier.OfficialPass;
    }

    /// <summary>True for official PASS or lab PASS.</summary>
    public static bool IsLabPass(
        SweepMeasurementResult result,
        ExternalTfAnalysisMetrics? metrics,
        SweepCorrelationDiagnostics? diagnostics,
        MeasuredDelayLockTrust operatorDelayTrust = MeasuredDelayLockTrust.None)
    {
        var tier = MeasurementFirGateEvaluator.Evaluate(result, metrics, diagnostics, operatorDelayTrust).Tier;
        return tier is MeasurementFirGateTier.OfficialPass or MeasurementFirGateTier.LabPass;
    }

    /// <summary>
    /// Exposes the whole gate result, tier and detail together, for the same inputs the boolean
    /// helpers take.
    /// </summary>
    public static MeasurementFirGateEvaluator.GateResult EvaluateFirGate(
        SweepMeasurementResult result,
        ExternalTfAnalysisMetrics? metrics,
        SweepCorrelationDiagnostics? diagnostics,
        MeasuredDelayLockTrust operatorDelayTrust = MeasuredDelayLockTrust.None)
    {
        return MeasurementFirGateEvaluator.Evaluate(result, metrics, diagnostics, operatorDelayTrust);
    }

    /// <summary>
    /// TF completed but delay not FIR-eligible — operator guidance / hold last good delay.
    /// </summary>
    public static bool IsWarningOnly(
        SweepMeasurementResult result,
        ExternalTfAnalysisMetrics? metrics,
        SweepCorrelationDiagnostics? diagnostics,
        out string? warningDetail)
    {
        // Set first so that every false return leaves the out value null.
        warningDetail = null;
        // Any missing input means "no warning", not a failure.
        if (result == null || metrics == null || diagnostics == null)
        {
            return false;
        }

        // A pass at either tier is not a warning. These calls use the default None delay trust,
        // because this method takes no trust argument.
        if (IsPass(result, metrics, diagnostics, out _))
        {
            return false;
        }

        if (IsLabPass(result, metrics, diagnostics))
        {
            return false;
        }

        var alignmentCorr = metrics.AlignmentCorrelationAtForcedDelay;
        // The warning fires only when the gate failed and DelayTrustPolicy judges the alignment
        // correlation at the forced delay untrusted. A gate failure with trusted correlation
        // returns false and no detail.
        if (!DelayTrustPolicy.IsDelayTrustedForTf(alignmentCorr))
        {
            // Invariant culture fixes the decimal point, so a correlation of 0.8734 prints as
            // 0.873.
            warningDetail = string.Create(
                CultureInfo.InvariantCulture,
                $"Delay untrusted: corr {alignmentCorr:0.000}. Holding last good delay / check gate, ref, DSP dynamics.");
            return true;
        }

        return false;
    }

    /// <summary>
    /// Unlike the loopback label, LabPass has its own text here, and every other value, such as
    /// Unknown, reads as not validated.
    /// </summary>
    public static string FormatStatusLabel(ValidationStatusKind status) =>
        status switch
        {
            ValidationStatusKind.Pass => "PASS",
            ValidationStatusKind.LabPass => "LAB PASS",
            ValidationStatusKind.Fail => "FAIL",
            ValidationStatusKind.Expired => "EXPIRED",
            _ => "UNKNOWN (session not validated)"
        };

    public static string FormatReadinessSection(
        MeasurementReadinessState state,
        MeasurementIoFingerprint? currentFingerprint = null)
    {
        var sb = new StringBuilder();
        sb.AppendLine("--- Measurement readiness ---");
        sb.AppendLine(
            CultureInfo.InvariantCulture,
            $"Electrical loopback: {ElectricalLoopbackPassHelper.FormatStatusLabel(state.ElectricalLoopback.Status)}");
        sb.AppendLine(
            CultureInfo.InvariantCulture,
            $"DSP path: {FormatStatusLabel(state.DspPath.Status)}");
        sb.AppendLine(
            CultureInfo.InvariantCulture,
            $"Acoustic measurement readiness: {FormatAcousticReadiness(state.ComputeAcousticReadiness())}");
        var fpMatch = ResolveFingerprintMatchLabel(state, currentFingerprint);
        sb.AppendLine(CultureInfo.InvariantCulture, $"Fingerprint match: {fpMatch}");

        // The state's own reason is the default. When both statuses are Unknown it becomes the
        // not-validated text. Otherwise, if either status is Expired, it becomes the I/O-changed
        // text.
        var reason = state.BuildAcousticReadinessReason();
        if (state.ElectricalLoopback.Status == ValidationStatusKind.Unknown
            && state.DspPath.Status == ValidationStatusKind.Unknown)
        {
            reason = "Session not validated — run Electrical loopback and DSP path validation for trusted acoustic EQ/export.";
        }
        else if (state.ElectricalLoopback.Status == ValidationStatusKind.Expired
            || state.DspPath.Status == ValidationStatusKind.Expired)
        {
            reason = "I/O config changed — validation EXPIRED; re-run Electrical loopback and DSP path if needed.";
        }

        sb.AppendLine(CultureInfo.InvariantCulture, $"Reason: {reason}");

        if (currentFingerprint != null)
        {
            sb.AppendLine(
                CultureInfo.InvariantCulture,
                $"Current I/O fingerprint: {MeasurementReadinessFingerprintHelper.DescribeFingerprint(currentFingerprint)}");
        }

        // TrimEnd drops the newline left by the last AppendLine.
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// The label rules apply in order. No current fingerprint gives a dash. A stored fingerprint
    /// that differs from the current one gives "no". "yes" needs loopback Pass, DSP Pass or
    /// LabPass, and a stored match. After that, both Unknown gives "n/a" and anything else gives
    /// "partial".
    /// </summary>
    private static string ResolveFingerprintMatchLabel(
        MeasurementReadinessState state,
        MeasurementIoFingerprint? currentFingerprint)
    {
        if (currentFingerprint == null)
        {
            return "—";
        }

        // Only these statuses are compared, so Expired entries are skipped and can fall through to
        // "partial". A null stored fingerprint is not counted as a mismatch.
        if (state.ElectricalLoopback.Status is ValidationStatusKind.Pass or ValidationStatusKind.Fail)
        {
            var storedLb = state.ElectricalLoopback.IoFingerprint;
            if (storedLb != null && !MeasurementReadinessFingerprintHelper.Matches(storedLb, currentFingerprint))
            {
                return "no";
            }
        }

        if (state.DspPath.Status is ValidationStatusKind.Pass or ValidationStatusKind.Fail
            or ValidationStatusKind.LabPass)
        {
            var storedDsp = state.DspPath.IoFingerprint;
            if (storedDsp != null && !MeasurementReadinessFingerprintHelper.Matches(storedDsp, currentFingerprint))
            {
                return "no";
            }
        }

        // The "is Pass or LabPass" pattern applies to the DSP status alone. The condition
        // therefore reads: loopback Pass, and DSP Pass-or-LabPass, and a stored match.
        if (state.ElectricalLoopback.Status == ValidationStatusKind.Pass
            && state.DspPath.Status is ValidationStatusKind.Pass or ValidationStatusKind.LabPass
            && MeasurementReadinessFingerprintHelper.MatchesAnyStored(state, currentFingerprint))
        {
            return "yes";
        }

        return state.ElectricalLoopback.Status == ValidationStatusKind.Unknown && state.DspPath.Status == ValidationStatusKind.Unknown
            ? "n/a"
            : "partial";
    }

    /// <summary>
    /// Ready and Warning have their own labels, and every other value shows as BLOCKED.
    /// </summary>
    public static string FormatAcousticReadiness(AcousticMeasurementReadinessKind readiness) =>
        readiness switch
        {
            AcousticMeasurementReadinessKind.Ready => "READY",
            AcousticMeasurementReadinessKind.Warning => "WARNING",
            _ => "BLOCKED"
        };
}
